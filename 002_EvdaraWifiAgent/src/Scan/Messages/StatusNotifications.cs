using System.Net.NetworkInformation;

namespace Evdara.WifiAgent.Scan.Messages;

public enum State { Created, Stopped, Started, Aborted }

public record StateNotification(State State) : Notification;

public record IntervalNotification(TimeSpan Interval) : Notification;

/// <summary>
/// One network that a scan saw.
/// </summary>
public record NetworkInfo(string Ssid, PhysicalAddress Bssid, double RssiInDbm, long ChannelCenterFrequencyInKhz);

/// <summary>
/// The networks of one scan; Timestamp is in Unix milliseconds.
/// </summary>
public record ScanResultNotification(long Timestamp, IReadOnlyList<NetworkInfo> Networks) : Notification;

/// <summary>
/// An action command that the codec decoded from the SSID of the network at Bssid.
/// </summary>
public record ActionCommandNotification(Mqtt.ActionCommand Command, PhysicalAddress Bssid) : Notification;
