using Evdara.WifiAgent.Scan.Messages;
using System.Net.NetworkInformation;
using Windows.Devices.WiFi;

namespace Evdara.WifiAgent.Scan.Windows
{
    /// <summary>
    /// Scans through the first Wi-Fi adapter that Windows reports.
    /// </summary>
    public class ScanInterface
    {
        private readonly WiFiAdapter _adapter;

        private ScanInterface(WiFiAdapter adapter)
        {
            _adapter = adapter;
        }

        /// <summary>
        /// Returns null when there is no Wi-Fi adapter.
        /// </summary>
        public static async Task<ScanInterface?> Initialize()
        {
            var adapters = await WiFiAdapter.FindAllAdaptersAsync();
            return adapters.Count == 0 ? null : new ScanInterface(adapters[0]);
        }

        /// <summary>
        /// Throws when the scan fails, for example with the radio off.
        /// </summary>
        public async Task<IReadOnlyList<NetworkInfo>> Scan()
        {
            await _adapter.ScanAsync();
            return _adapter.NetworkReport.AvailableNetworks
                .Select(x => new NetworkInfo(x.Ssid, PhysicalAddress.Parse(x.Bssid), x.NetworkRssiInDecibelMilliwatts, x.ChannelCenterFrequencyInKilohertz))
                .ToList();
        }
    }
}
