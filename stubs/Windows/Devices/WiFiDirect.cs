// Stand-in for Windows.Devices.WiFiDirect: a publisher that advertises its SSID on the simulated
// card (see SimulatedCard.cs), seen by every scan while it is started.
using System.IO;

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectAdvertisementPublisherStatus { Created, Started, Stopped, Aborted }

    public enum WiFiDirectAdvertisementListenStateDiscoverability { None, Normal, Intensive }

    public class WiFiDirectLegacySettings
    {
        public bool IsEnabled { get; set; }
        public string Ssid { get; set; }
    }

    public class WiFiDirectAdvertisement
    {
        public WiFiDirectAdvertisementListenStateDiscoverability ListenStateDiscoverability { get; set; }
        public bool IsAutonomousGroupOwnerEnabled { get; set; }
        public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
    }

    public class WiFiDirectAdvertisementPublisher
    {
        private WiFiDirectAdvertisementPublisherStatus status;
        private string beacon;

        public WiFiDirectAdvertisement Advertisement { get; } = new WiFiDirectAdvertisement();

        /// <summary>A started publisher goes Aborted when the card can no longer beacon (radio off, device problem).</summary>
        public WiFiDirectAdvertisementPublisherStatus Status
        {
            // Aborted is found only on reading Status. Windows also raises StatusChanged, which
            // this stub lacks.
            get
            {
                if (status == WiFiDirectAdvertisementPublisherStatus.Started && !SimulatedCard.CanBeacon) End(WiFiDirectAdvertisementPublisherStatus.Aborted);
                return status;
            }
        }

        public void Start()
        {
            if (status == WiFiDirectAdvertisementPublisherStatus.Started) return;
            if (!SimulatedCard.CanBeacon)
            {
                status = WiFiDirectAdvertisementPublisherStatus.Aborted;
                return;
            }
            beacon = SimulatedCard.StartBeacon(Advertisement.LegacySettings.IsEnabled ? Advertisement.LegacySettings.Ssid : "");
            status = WiFiDirectAdvertisementPublisherStatus.Started;
        }

        public void Stop()
        {
            if (status != WiFiDirectAdvertisementPublisherStatus.Aborted) End(WiFiDirectAdvertisementPublisherStatus.Stopped);
        }

        private void End(WiFiDirectAdvertisementPublisherStatus end)
        {
            if (beacon != null) File.Delete(beacon);
            beacon = null;
            status = end;
        }
    }
}
