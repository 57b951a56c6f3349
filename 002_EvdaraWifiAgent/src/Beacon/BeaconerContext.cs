using System.Threading.Channels;

namespace Evdara.WifiAgent.Beacon;

/// <summary>
/// What BeaconerMain.Start hands its caller: the control state to set intents and requests on,
/// the notifications to read, and the beaconer's task.
/// </summary>
public record BeaconerContext(BeaconerControlState ControlState, ChannelReader<Messages.Notification> Notifications, Task Task);
