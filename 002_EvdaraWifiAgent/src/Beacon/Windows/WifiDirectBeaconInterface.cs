/*
 * Wraps a Windows Wi-Fi Direct advertisement publisher that broadcasts an SSID to legacy Wi-Fi
 * clients. Initialize configures the publisher and fixed timeouts; StartBeacon and StopBeacon then
 * drive it by polling its Status every 10 ms until it reaches the wanted state, fails or times
 * out. UpdateSsid chains StopBeacon and StartBeacon, because the SSID is applied only just before
 * Start. The two health checks combine publisher status with a NetworkSummary snapshot of radios
 * and virtual adapters. GetMacAddress is static and keeps the last seen adapter address in static
 * fields shared by all callers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using Windows.Devices.WiFiDirect;
using Evdara.WifiAgent.Beacon.Messages;
using Evdara.WifiAgent.Event;
using Evdara.WifiAgent.Windows;

using Evdara.WifiAgent.Beacon;

namespace Evdara.WifiAgent.Beacon.Windows
{
    /// <summary>
    /// These are expected to be fairly gentle, we don't care if just one packet gets through in a reasonably short time
    /// </summary>
    class WifiDirectBeaconInterface : IBeaconInterface, IDisposable
    {
        System.Threading.Channels.Channel<BeaconInterfaceNotification> notificationChannel = System.Threading.Channels.Channel.CreateUnbounded<BeaconInterfaceNotification>();
        public ChannelReader<BeaconInterfaceNotification> Notifications => notificationChannel.Reader;

        /// <summary>
        /// Set only by Initialize and cleared by Dispose; members dereference it with the
        /// null-forgiving operator, so they assume Initialize succeeded and Dispose has not run.
        /// </summary>
        public WiFiDirectAdvertisementPublisher? WfdPublisher { get; private set; }
        /// <summary>
        /// The three timing values are required, so any object initializer must supply them;
        /// Initialize uses 30 s, 3 s and 5 s.
        /// </summary>
        public required TimeSpan StopTimeout { get; init; }
        public required TimeSpan StartTimeout { get; init; }
        public required TimeSpan StopRetryInterval { get; init; }

        /// <summary>
        /// Any exception while building or configuring the publisher yields null instead of
        /// propagating, so callers must check the result before use.
        /// </summary>
        public static async Task<WifiDirectBeaconInterface?> Initialize()
        {
            try
            {
                var wfdPublisher = new WiFiDirectAdvertisementPublisher();
                // Intensive discoverability, autonomous group owner and enabled legacy settings
                // together let ordinary Wi-Fi clients see the device as an access point that
                // advertises LegacySettings.Ssid.
                wfdPublisher.Advertisement.ListenStateDiscoverability = WiFiDirectAdvertisementListenStateDiscoverability.Intensive;
                wfdPublisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
                wfdPublisher.Advertisement.LegacySettings.IsEnabled = true;



                return new WifiDirectBeaconInterface {
                    WfdPublisher = wfdPublisher,
                    StopTimeout = TimeSpan.FromSeconds(30),
                    StartTimeout = TimeSpan.FromSeconds(3),
                    StopRetryInterval = TimeSpan.FromSeconds(5)
                };
            }
            catch (Exception x)
            {
                return null;
            }
        }
        /// <summary>
        /// Stops a started publisher, which otherwise keeps advertising. After Dispose, every
        /// member that dereferences WfdPublisher throws. StopBeacon, UpdateSsid and the health
        /// checks do not catch that first dereference.
        /// </summary>
        public void Dispose()
        {
            // Stop is called only in the Started state, and Dispose does not wait for the Stopped
            // state.
            if (WfdPublisher?.Status == WiFiDirectAdvertisementPublisherStatus.Started) WfdPublisher.Stop();
            WfdPublisher = null;
        }
        public async Task<bool> StartBeacon(string ssid)
        {
            try
            {
                // The SSID is written before Start; UpdateSsid stops a running publisher first, so
                // a new SSID takes effect on the restart.
                WfdPublisher!.Advertisement.LegacySettings.Ssid = ssid;
                var startTime = DateTime.UtcNow;
                WfdPublisher.Start();
                // Polls every 10 ms for at most StartTimeout, about 300 polls with the 3 s
                // default. A timeout returns false without calling Stop.
                while (WfdPublisher.Status != WiFiDirectAdvertisementPublisherStatus.Started && (DateTime.UtcNow - startTime) < StartTimeout)
                {
                    await Task.Delay(10);
                }
                return WfdPublisher.Status == WiFiDirectAdvertisementPublisherStatus.Started;
            }
            catch (Exception x)
            {
                // Exceptions, including the null dereference after Dispose, are caught here, so
                // StartBeacon reports failure instead of throwing.
                Logger.LogByID(MessageEN.MessageLogID.Advertiser_start_exception, new string[] { x.Message, x.StackTrace ?? "" });
                return false;
            }
        }
        public async Task<bool> UpdateSsid(string ssid)
        {
            // Only a Started publisher is stopped first; any other status goes straight to
            // StartBeacon.
            if (WfdPublisher!.Status == WiFiDirectAdvertisementPublisherStatus.Started)
            {
                if (!await StopBeacon())
                {
                    return false;
                }
            }
            return await StartBeacon(ssid);
        }
        public async Task<bool> StopBeacon()
        {


            // An already stopped or never started publisher succeeds immediately without calling Stop.
            if (WfdPublisher!.Status is WiFiDirectAdvertisementPublisherStatus.Stopped or WiFiDirectAdvertisementPublisherStatus.Created)
            {
                return true;
            }
            try
            {
                // Both clocks start together: stopStartTime bounds the whole wait, lastStopCall
                // paces the repeated Stop calls.
                DateTime stopStartTime = DateTime.UtcNow;
                DateTime lastStopCall = DateTime.UtcNow;

                WfdPublisher!.Stop();
                while (WfdPublisher!.Status != WiFiDirectAdvertisementPublisherStatus.Stopped)
                {
                    var utcNow = DateTime.UtcNow;
                    // Stop is reissued whenever StopRetryInterval has passed. With 5 s and a 30 s
                    // timeout, that is roughly six or seven Stop calls before giving up.
                    if (utcNow - lastStopCall > StopRetryInterval)
                    {
                        lastStopCall = utcNow;
                        WfdPublisher!.Stop();
                    }
                    // Aborted means the stop cannot complete, so it fails at once instead of
                    // waiting out StopTimeout.
                    if (WfdPublisher!.Status == WiFiDirectAdvertisementPublisherStatus.Aborted)
                    {
                        return false;
                    }
                    if (utcNow - stopStartTime > StopTimeout)
                    {
                        Logger.LogByID(MessageEN.MessageLogID.Timeout_while_stopping_advertiser_publisher);
                        return false;
                    }
                    await Task.Delay(10);
                }
                return true;

            }

            catch (Exception x)
            {
                Logger.LogByID(MessageEN.MessageLogID.Advertiser_stop_exception, new string[] { x.Message, x.StackTrace ?? "" });
                return false;
            }
        }

        /// <summary>
        /// The checks run in order and the first one that fails logs its reason and returns false.
        /// The checks are: the publisher is Created or Stopped, at least one physical radio is On,
        /// no virtual interface has a notable problem code, and no parent adapter has too many
        /// troubled virtual interfaces.
        /// </summary>
        public async Task<bool> IsHealthyAndStopped()
        {


            if (WfdPublisher!.Status != WiFiDirectAdvertisementPublisherStatus.Created && WfdPublisher!.Status != WiFiDirectAdvertisementPublisherStatus.Stopped)
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_publisher_status, new string[] { $"WFD Publisher status is {WfdPublisher!.Status}" });
                return false;
            }

            var ns = await NetworkSummary.GetSummary();

            if (!ns.PhysicalInterfaces.Any(x => x.RadioState == global::Windows.Devices.Radios.RadioState.On))
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_publisher_status, new string[] { "No network interfaces found with radio in the On state" });
                return false;
            }

            if (ns.VirtualInterfaces.Any(x => x.ProblemCode != null && DeviceTree.NOTABLE_PROBLEM_CODES.Contains(x.ProblemCode.Value)))
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_publisher_status, new string[] { "WifiDirect interface has notable problem code" });
                return false;
            }
            // A virtual interface counts only when both it and its parent have a problem code
            // outside the ignorable set. For example, three such interfaces under one parent Id
            // give a group of 3 > 2 and fail, while two pass.
            if (ns.VirtualInterfaces
                .Where(x => x.ParentSummary != null && x.ParentSummary.ProblemCode != null && !DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES.Contains(x.ParentSummary.ProblemCode.Value))
                .Where(x => x.ProblemCode != null && !DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES.Contains(x.ProblemCode.Value))
                .GroupBy(x => x.ParentSummary.Id).Where(x => x.Count() > 2).Any())
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_publisher_status, new string[] { $"Too many WiFi Direct adapters" });
                return false;

            }

            return true;
        }

        /// <summary>
        /// Like IsHealthyAndStopped but requires Started and, instead of the radio check, requires
        /// at least one virtual interface in the Up state.
        /// </summary>
        public async Task<bool> IsHealthyAndStarted()
        {
            if (WfdPublisher!.Status != WiFiDirectAdvertisementPublisherStatus.Started)
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_started, new string[] { $"WFD Publisher status is {WfdPublisher!.Status}" });
                return false;
            }
            var ns = await NetworkSummary.GetSummary();
            if (ns.VirtualInterfaces.Any(x => x.ProblemCode != null && DeviceTree.NOTABLE_PROBLEM_CODES.Contains(x.ProblemCode.Value)))
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_started, new string[] { "WifiDirect interface has notable problem code" });
                return false;
            }
            if (!ns.VirtualInterfaces.Any(x => x.OperationalStatus == OperationalStatus.Up))
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_started, new string[] { "No WifiDirect interfaces found in the Up state." });
                return false;
            }
            if (ns.VirtualInterfaces
                .Where(x => x.ParentSummary != null && x.ParentSummary.ProblemCode != null && !DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES.Contains(x.ParentSummary.ProblemCode.Value))
                .Where(x => x.ProblemCode != null && !DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES.Contains(x.ProblemCode.Value))
                .GroupBy(x => x.ParentSummary.Id).Where(x => x.Count() > 2).Any())
            {
                Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_unhealthy_started, new string[] { $"Too many WiFi Direct adapters" });
                return false;

            }
            return true;
        }

        /// <summary>
        /// Shared across every call: lastGoodMac holds the latest address found, and
        /// hasLoggedCachedMac limits failure logging to once per run of misses.
        /// </summary>
        static PhysicalAddress? lastGoodMac = null;
        static bool hasLoggedCachedMac = false;

        public static PhysicalAddress? GetMacAddress()
        {

            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Find the Wi-Fi Direct Virtual Adapter
            var wifiDirectAdapter = networkInterfaces.FirstOrDefault(adapter =>
                adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
                adapter.Description.StartsWith("Microsoft Wi-Fi Direct Virtual Adapter") &&
                adapter.OperationalStatus == OperationalStatus.Up
            );

            if (wifiDirectAdapter != null)
            {
                var mac = wifiDirectAdapter.GetPhysicalAddress();
                var macStr = mac.ToString();
                var macDescription = wifiDirectAdapter.Description;
                var opStatus = wifiDirectAdapter.OperationalStatus.ToString();

                // Used only for the log. PhysicalAddress.ToString gives unseparated hex, so
                // "0A1B2C3D4E5F" becomes "0A:1B:2C:3D:4E:5F".
                macStr = string.Join(":", Enumerable.Range(0, macStr.Length / 2).Select(i => macStr.Substring(i * 2, 2)));

                // Logs only when the address differs from the cached one, including the first
                // success when the cache is null.
                if (!mac.Equals(lastGoodMac))
                {
                    Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_mac, new string[] { macStr, macDescription, opStatus });
                }
                // Re-arms failure logging so that the next miss after this success is logged
                // again.
                hasLoggedCachedMac = false;
                lastGoodMac = mac;


                return mac;
            } else
            {
                // On a miss the cached address is returned, or null if none was ever found, so
                // callers cannot tell a live address from a stale one.
                if (!hasLoggedCachedMac)
                {
                    if (lastGoodMac == null)
                    {
                        Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_mac_failure);
                    }
                    else
                    {
                        Logger.LogByID(MessageEN.MessageLogID.WifiDirect_beacon_mac_cached_failure, new string[] { lastGoodMac.ToString() });
                    }
                    hasLoggedCachedMac = true;

                }
            }
            // Only the miss path reaches here; a success returns the fresh address earlier.
            return lastGoodMac;
        }
    }
}
