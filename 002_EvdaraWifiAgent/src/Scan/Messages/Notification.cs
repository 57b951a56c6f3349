namespace Evdara.WifiAgent.Scan.Messages;

/// <summary>
/// Base message type. The system can actually talk to itself exactly
/// as well as it talks to the outside world, so this type represents
/// _all_ messages exchanged within the system.
///
/// This is relevant when we're trying to trace something down as
/// debugging amorphous message chains can be very difficult when its
/// just not exactly clear by _inspection_ which were presumed to be
/// externally originated or not.
///
/// Notifications can either go out on the air waves (such as to MQTT),
/// or locally to a consumer somewhere waiting for that type of message
/// to arrive.
/// </summary>
public abstract record Notification;
