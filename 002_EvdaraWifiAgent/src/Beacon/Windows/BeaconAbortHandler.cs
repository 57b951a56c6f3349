/*
 * Recovers a Wi-Fi Direct beacon through a ladder of checks that gets more drastic at each step.
 * Each call releases the old interface, takes a network snapshot, and waits while no radio is on.
 * It then restarts parents that have clusters of faulted virtual interfaces, then faulted virtual
 * interfaces and their parents. If none of those checks finds a problem, it test-starts a beacon.
 * Any failure returns a retry delay, and BackoffOrRemediate escalates unexplained failures from
 * short waits to adapter restarts. Counters and the last snapshot live on the instance, so they
 * only accumulate when the same handler serves successive calls.
 */
using Evdara.WifiAgent.Windows;
using System.Net.NetworkInformation;
using Windows.Devices.Radios;

namespace Evdara.WifiAgent.Beacon.Windows
{
    internal class BeaconAbortHandler : IBeaconAbortHandler
    {
        /// <summary>
        /// Retry delays in milliseconds for the first four unexplained failures, indexed by
        /// failuresWithNoProblemsDetected.
        /// </summary>
        private static readonly int[] BACKOFF_INTERVALS = { 200, 400, 800, 1600 };
        /// <summary>
        /// Previous call's snapshot, compared with the new one so that full state is logged on the
        /// first call and whenever the interfaces change.
        /// </summary>
        private NetworkSummary _lastSummary;

        /// <summary>
        /// UTC start of a run of calls with no radio on; it stays null while some radio is on, so
        /// the start and end of an outage are each logged once.
        /// </summary>
        private DateTime? _startOfNoActivePhysicalAdapters;
        /// <summary>
        /// Counts unexplained failures across calls; every branch that finds and acts on a real
        /// problem resets it to 0, so backoff restarts at 200 ms.
        /// </summary>
        private int failuresWithNoProblemsDetected;
        /// <summary>
        /// Counts calls that found a parent with more than two faulted virtual interfaces; the
        /// first call without one resets it to 0.
        /// </summary>
        private int tooManyAdaptersCycles;

        /// <summary>
        /// Returns a failure carrying a retry delay, or a success carrying the tested beacon
        /// resource. Each check that finds a problem acts and returns at once, so the later beacon
        /// test runs only when every earlier check passes.
        /// </summary>
        public async Task<AbortResolutionResult> AttemptResolution(IBeaconInterface beaconInterface)
        {
            // The old interface is released before probing; ?. lets a caller pass null.
            beaconInterface?.Dispose();
            var summary = await NetworkSummary.GetSummary();

            if (_lastSummary == null)
            {
                LogNetworkState(summary);
            }
            else
            {
                LogNetworkChange(_lastSummary, summary);
            }
            _lastSummary = summary;

            //If no adapters are RadioStateOn, that's even worse
            if (!summary.PhysicalInterfaces.Any(x => x.RadioState == RadioState.On))
            {
                if (!_startOfNoActivePhysicalAdapters.HasValue)
                {
                    Logger.LogByID(54005);
                }
                // ?? keeps the first timestamp across repeated outage calls.
                _startOfNoActivePhysicalAdapters = _startOfNoActivePhysicalAdapters ?? DateTime.UtcNow;
                // Clearing both counters means that once a radio returns, backoff begins again at
                // 200 ms and the cluster restart count starts fresh.
                failuresWithNoProblemsDetected = 0;
                tooManyAdaptersCycles = 0;
                return new AbortResolutionFailure(null, TimeSpan.FromMilliseconds(5000));
            }
            else
            {
                if (_startOfNoActivePhysicalAdapters.HasValue)
                {
                    Logger.LogByID(54006);
                }
                _startOfNoActivePhysicalAdapters = null;
            }
            //Restart any physical adapter with more than two Wifi Direct interfaces that Windows has given a error code to, with a limit of three attempts
            var misbehavingVirtualAdapters = from x in summary.VirtualInterfaces
                                             where x.ParentSummary?.ProblemCode != null
                                             && !DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES.Contains(x.ParentSummary.ProblemCode.Value)
                                             where x.ProblemCode != null
                                             && !DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES.Contains(x.ProblemCode.Value)
                                             group x by x.ParentSummary.Id into vSummaryGroup
                                             where vSummaryGroup.Count() > 2
                                             select vSummaryGroup;
            // The counter rises here and again inside the loop, so it grows by two per call.
            // Starting from 0, the first such call sees 1 and restarts the parent, ending at 2.
            // The next call sees 3 and only logs 54416.
            if (misbehavingVirtualAdapters.Any())
            {
                tooManyAdaptersCycles++;
            }
            // The loop returns after its first group, so at most one parent is handled per call;
            // other groups wait for a later call.
            foreach (var wifiDirectAdapterGroup in misbehavingVirtualAdapters)
            {
                failuresWithNoProblemsDetected = 0;
                if (tooManyAdaptersCycles < 3) {
                    Logger.LogByID(54010, [wifiDirectAdapterGroup.Key]);
                    DeviceTree.TryDisableDevice(wifiDirectAdapterGroup.Key);
                    await Task.Delay(1000);
                    DeviceTree.TryEnableDevice(wifiDirectAdapterGroup.Key);
                } else {
                    Logger.LogByID(54416, [wifiDirectAdapterGroup.Key]);
                }
                tooManyAdaptersCycles++;
                return new AbortResolutionFailure(null, TimeSpan.FromMinutes(2));
            }
            tooManyAdaptersCycles = 0;
            //Restart any Wifi Direct interfaces that Windows has given a error code to
            foreach (var wifiDirectAdapter in summary.VirtualInterfaces)
            {
                // Status is read live from the device tree rather than from the snapshot, so codes
                // set after the summary was taken are seen.
                var status = DeviceTree.GetDeviceStatusAndProblemCode(wifiDirectAdapter.Id);
                if (status.ProblemCode != null && DeviceTree.NOTABLE_PROBLEM_CODES.Contains(status.ProblemCode.Value))
                {
                    failuresWithNoProblemsDetected = 0;
                    Logger.LogByID(54007, [wifiDirectAdapter.Id, status.ProblemCode.Value.ToString()]);
                    DeviceTree.TryDisableDevice(wifiDirectAdapter.Id);
                    await Task.Delay(100);
                    DeviceTree.TryEnableDevice(wifiDirectAdapter.Id);
                }
            }

            // This re-reads every status after the restarts above, so only virtual interfaces
            // still showing a notable code mark their parent. ToHashSet restarts a parent once
            // even with several such children, and parentless interfaces are dropped.
            var misbehavingPhysicalAdapters = (from wifiDirectAdapter in summary.VirtualInterfaces
                                              let status = DeviceTree.GetDeviceStatusAndProblemCode(wifiDirectAdapter.Id)
                                              where status.ProblemCode != null && DeviceTree.NOTABLE_PROBLEM_CODES.Contains(status.ProblemCode.Value)
                                              select wifiDirectAdapter.ParentSummary?.Id).Where(x => x != null).ToHashSet();
            foreach (var physicalAdapter in misbehavingPhysicalAdapters)
            {
                //Restart any Wi-Fi physical interfaces with one or more misbehaving Wi-Fi Direct interfaces
                Logger.LogByID(54008, [physicalAdapter]);
                DeviceTree.TryDisableDevice(physicalAdapter);
                await Task.Delay(100);
                DeviceTree.TryEnableDevice(physicalAdapter);
            }
            if (misbehavingPhysicalAdapters.Any()) {
                failuresWithNoProblemsDetected = 0;
                return new AbortResolutionFailure(null, TimeSpan.FromMinutes(2));
            }
            // Reaching this point means no problem was detected, so each failing step below hands
            // off to BackoffOrRemediate.
            var resource = await WifiDirectBeaconInterface.Initialize();
            if (resource == null)
            {
                Logger.LogByID(54407, ["Initialize"]);
                return await BackoffOrRemediate(null, summary);
            }
            // testSsid is fixed for this handler's lifetime, so every test beacon uses the same
            // name.
            if ((await resource.StartBeacon(testSsid)) == false)
            {
                Logger.LogByID(54407, ["Start"]);
                resource.Dispose();
                return await BackoffOrRemediate(null, summary);
            }
            //https://learn.microsoft.com/en-us/answers/questions/6765/wifidirectadvertisementpublisher-stop()-semantics
            //Once Start is called, dropping the publisher won't actually shut down the Beacon; only Stop does, which Dispose calls!
            WifiDirectBeaconInterface.GetMacAddress();
            //Fetch the MAC address for this SSID before stopping

            await Task.Delay(100);
            // The beacon runs for about 100 ms before it is stopped. If Stop fails, the resource
            // is disposed and the call backs off; on success, the stopped resource is returned and
            // the state is logged again.
            if ((await resource.StopBeacon()) == false)
            {
                Logger.LogByID(54407, ["Stop"]);
                resource.Dispose();
                return await BackoffOrRemediate(null, summary);
            }
            LogNetworkState(summary);
            return new AbortResolutionSuccess(resource);
        }
        private static void LogNetworkChange(NetworkSummary lastRun, NetworkSummary currentRun)
        {
            // Counts are compared first because Zip stops at the shorter list. Pairs are compared
            // with != in order, so a mere reordering also counts as a change.
            var hasChanged = lastRun.PhysicalInterfaces.Count != currentRun.PhysicalInterfaces.Count ||
            lastRun.VirtualInterfaces.Count != currentRun.VirtualInterfaces.Count
             || lastRun.PhysicalInterfaces.Zip(currentRun.PhysicalInterfaces).Any(x => x.First != x.Second) ||
             lastRun.VirtualInterfaces.Zip(currentRun.VirtualInterfaces).Any(x => x.First != x.Second);
            if (hasChanged)
            {
                LogNetworkState(currentRun);
            }
        }
        public static void LogNetworkState(NetworkSummary summary)
        {
            // Each interface becomes one JSON-shaped object built by string interpolation. A
            // virtual interface without a parent gets an empty physicalInterface, since null
            // interpolates as an empty string.
            var physicalInterfaces = summary.PhysicalInterfaces.Select(x => $"{{\"name\": \"{x.Name}\", \"guid\": \"{x.Guid}\", \"mac\": \"{x.MacAddress}\", \"deviceStatus\": \"{x.DeviceStatus}\", \"problemCode\": \"{x.ProblemCode}\", \"status\": \"{x.OperationalStatus}\", \"radioState\": \"{x.RadioState}\"}}").ToList();
            var wifiDirectInterfaces = summary.VirtualInterfaces.Select(x => $"{{\"name\": \"{x.Name}\", \"guid\": \"{x.Guid}\", \"mac\": \"{x.MacAddress}\", \"deviceStatus\": \"{x.DeviceStatus}\", \"problemCode\": \"{x.ProblemCode}\", \"status\": \"{x.OperationalStatus}\", \"physicalInterface\": \"{x.ParentSummary?.Guid}\"}}").ToList();
            var networkDetails = $"{{\"physicalInterfaces\": [{string.Join(',', physicalInterfaces)}], \"wifiDirectInterfaces\": [{string.Join(',', wifiDirectInterfaces)}]}}";
            Logger.LogByID(54004, [networkDetails]);
        }

        /// <summary>
        /// A default-format Guid string has 36 characters, so [30..] keeps its last 6.
        /// </summary>
        private string testSsid = Guid.NewGuid().ToString()[30..];
        /// <summary>
        /// failuresWithNoProblemsDetected moves through three phases. From 0 to 3 it returns 200,
        /// 400, 800 or 1600 ms and increments. From 4 to 7 it restarts adapters and increments.
        /// From 8 on it logs 54415 and waits two minutes without incrementing, so it stays there
        /// until a problem branch resets it.
        /// </summary>
        private async Task<AbortResolutionResult> BackoffOrRemediate(
           IBeaconInterface beaconInterface,
           NetworkSummary currentNetworkSummary)
        {
            if (failuresWithNoProblemsDetected < BACKOFF_INTERVALS.Length)
            {
                var backoffTime = TimeSpan.FromMilliseconds(BACKOFF_INTERVALS[failuresWithNoProblemsDetected]);
                failuresWithNoProblemsDetected++;
                return new AbortResolutionFailure(beaconInterface, backoffTime);
            }
            if (failuresWithNoProblemsDetected - BACKOFF_INTERVALS.Length > 3)
            {
                Logger.LogByID(54415);
                return new AbortResolutionFailure(beaconInterface, TimeSpan.FromMinutes(2));
            }

            // Unlike the set in AttemptResolution, this takes every distinct parent of any virtual
            // interface, with no problem-code filter.
            var misbehavingPhysicalAdapters = (from wifiDirectAdapter in currentNetworkSummary.VirtualInterfaces
                                               select wifiDirectAdapter.ParentSummary?.Id).Where(x => x != null).ToHashSet();
            // All parents are disabled before any is re-enabled, so they are down together during
            // the one-second pause.
            foreach (var physicalAdapter in misbehavingPhysicalAdapters)
            {
                Logger.LogByID(54009, [physicalAdapter]);
                DeviceTree.TryDisableDevice(physicalAdapter);
            }
            await Task.Delay(1000);
            foreach (var physicalAdapter in misbehavingPhysicalAdapters)
            {
                DeviceTree.TryEnableDevice(physicalAdapter);
            }
            failuresWithNoProblemsDetected++;
            // The result carries null rather than the beaconInterface argument.
            return new AbortResolutionFailure(null, TimeSpan.FromMinutes(2));
        }
    }
}
