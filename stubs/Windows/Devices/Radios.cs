// Stand-in for Windows.Devices.Radios: the simulated card's Wi-Fi radio (see SimulatedCard.cs).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Devices.Radios
{
    public enum RadioState { Unknown, On, Off, Disabled }

    public enum RadioKind { Other, WiFi, MobileBroadband, Bluetooth, FM }

    public class Radio
    {
        /// <summary>The name of the radio, which for Wi-Fi is its adapter's connection name.</summary>
        public string Name => "Wi-Fi";
        public RadioKind Kind => RadioKind.WiFi;
        public RadioState State => SimulatedCard.RadioState;

        public static Task<IReadOnlyList<Radio>> GetRadiosAsync() => Task.FromResult<IReadOnlyList<Radio>>(new[] { new Radio() });
    }
}
