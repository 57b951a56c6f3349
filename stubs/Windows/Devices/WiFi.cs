// Stand-in for Windows.Devices.WiFi: the simulated card's adapter and its scans (see SimulatedCard.cs).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Radios;

namespace Windows.Devices.WiFi
{
    public class WiFiAdapter
    {
        public WiFiNetworkReport NetworkReport { get; private set; } = new WiFiNetworkReport(new WiFiAvailableNetwork[0]);

        /// <summary>No adapter while the device is disabled.</summary>
        public static Task<IReadOnlyList<WiFiAdapter>> FindAllAdaptersAsync() =>
            Task.FromResult<IReadOnlyList<WiFiAdapter>>(SimulatedCard.Disabled("wifi") ? new WiFiAdapter[0] : new[] { new WiFiAdapter() });

        public Task ScanAsync()
        {
            if (SimulatedCard.RadioState != RadioState.On)
            {
                throw new InvalidOperationException("The Wi-Fi radio is " + SimulatedCard.RadioState);
            }
            NetworkReport = new WiFiNetworkReport(SimulatedCard.Networks());
            return Task.CompletedTask;
        }
    }

    public class WiFiNetworkReport
    {
        public WiFiNetworkReport(IReadOnlyList<WiFiAvailableNetwork> availableNetworks) { AvailableNetworks = availableNetworks; }

        public IReadOnlyList<WiFiAvailableNetwork> AvailableNetworks { get; }
    }

    public class WiFiAvailableNetwork
    {
        /// <summary>
        /// Windows gives this class no public constructor; here a scan builds each one from SSID,
        /// BSSID, RSSI and frequency.
        /// </summary>
        public WiFiAvailableNetwork(string ssid, string bssid, double rssi, int channelCenterFrequencyInKilohertz)
        {
            Ssid = ssid;
            Bssid = bssid;
            NetworkRssiInDecibelMilliwatts = rssi;
            ChannelCenterFrequencyInKilohertz = channelCenterFrequencyInKilohertz;
        }

        public string Ssid { get; }
        public string Bssid { get; }
        public double NetworkRssiInDecibelMilliwatts { get; }
        public int ChannelCenterFrequencyInKilohertz { get; }
    }
}
