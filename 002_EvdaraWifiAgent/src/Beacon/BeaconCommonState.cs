using System.Net.Sockets;
using System.Threading.Channels;

namespace Evdara.WifiAgent.Beacon;

/// <summary>
/// State shared by the beaconer's parts: control status, the notification queue and the SSID codec.
/// </summary>
class BeaconCommonState
{
    /// <summary>
    /// The current beacon status
    /// </summary>
    public BeaconerControlState ControlState {  get; set; }

    public Channel<Messages.Notification> NotificationChannel { get; set; }

    public SsidMessaging.Codec SsidCodec {get; set;}
}
