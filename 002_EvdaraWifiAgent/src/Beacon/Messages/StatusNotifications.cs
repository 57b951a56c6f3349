using System.Net.NetworkInformation;

namespace Evdara.WifiAgent.Beacon.Messages;

public enum State { Created, Stopped, Started, Aborted }

public record StateNotification(State State) : Notification;

public record SsidNotification(string Ssid) : Notification;

/// <summary>
/// A null Mac is published as {"Mac":null}.
/// </summary>
public record MacNotification(PhysicalAddress? Mac) : Notification;
