using Evdara.WifiAgent.Windows;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Radios;

namespace Evdara.WifiAgent.Scan.Windows
{
    internal class ScanAbortHandler : IScanAbortHandler
    {
        /// <summary>
        /// Remembers the previous summary so the full network state is logged once, and after that
        /// only when it changes.
        /// </summary>
        NetworkSummary? _lastSummary = null;

        public async Task<AbortResolutionResult> AttemptResolution()
        {
            try
            {
                var summary = await NetworkSummary.GetSummary();

                if (_lastSummary == null)
                {
                    // This is the first time we are refreshing the Network Summary. Log the state of the system.
                    LogNetworkState(summary);
                }
                else
                {
                    // This is not the first time we are refreshing the Network Summary. Log the changes.
                    LogNetworkChange(_lastSummary, summary);
                }

                _lastSummary = summary;

                // Case a. No interface has its radio turned on.
                if (!summary.PhysicalInterfaces.Any(x => x.RadioState == RadioState.On))
                {
                    Logger.LogByID(53901);
                    return new AbortResolutionFailure(TimeSpan.FromMilliseconds(5000));
                }

                // Case b. A radio is on, but the scan interface could not be initialized.
                var scanInterface = await ScanInterface.Initialize();
                if (scanInterface == null)
                {
                    Logger.LogByID(53404);
                    return new AbortResolutionFailure(TimeSpan.FromMilliseconds(200));
                }

                // Success!
                return new AbortResolutionSuccess(scanInterface);
            }
            catch (Exception ex)
            {
                Logger.LogByID(53406, ex.Message, ex.StackTrace ?? "");
                return new AbortResolutionFailure(TimeSpan.FromMilliseconds(5000));
            }
        }

        private static void LogNetworkChange(NetworkSummary previous, NetworkSummary current)
        {
            // Interfaces are compared pairwise in order, so the same interfaces listed in a
            // different order also count as a change.
            if (previous.PhysicalInterfaces.Count() != current.PhysicalInterfaces.Count() ||
                previous.PhysicalInterfaces.Zip(current.PhysicalInterfaces).Any(x => x.First != x.Second))
            {
                LogNetworkState(current);
            }
        }

        public static void LogNetworkState(NetworkSummary summary)
        {
            // Field values are inserted without JSON escaping, so a name holding a quote or
            // backslash yields invalid JSON in the log.
            var interfacesJsonList = summary.PhysicalInterfaces.Select(
                x => $"{{\"name\": \"{x.Name}\", \"guid\": \"{x.Guid}\", \"mac\": \"{x.MacAddress}\", \"status\": \"{x.OperationalStatus}\", \"radioState\": \"{x.RadioState}\"}}").ToList();

            var networkSummaryJson = "{\"physicalInterfaces\": [" + string.Join(',', interfacesJsonList) + "]}";

            Logger.LogByID(53004, networkSummaryJson);
        }
    }
}
