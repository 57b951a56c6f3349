using System.Threading.Channels;

namespace Evdara.WifiAgent.Beacon;

/// <summary>
/// A beacon on one adapter: starts, renames and stops the advertised SSID and checks its health.
/// </summary>
public interface IBeaconInterface : IDisposable
{
    ChannelReader<BeaconInterfaceNotification> Notifications { get; }
    Task<bool> StartBeacon(string ssid);
    Task<bool> UpdateSsid(string ssid);
    Task<bool> StopBeacon();
    Task<bool> IsHealthyAndStopped();
    Task<bool> IsHealthyAndStarted();
}

public record BeaconInterfaceNotification;

internal interface IBeaconAbortHandler
{
    Task<AbortResolutionResult> AttemptResolution(IBeaconInterface? beaconInterface);
}

/// <summary>
/// What an abort handler's attempt ends with; the interface, when any, is the one to go on with.
/// </summary>
internal record AbortResolutionResult(IBeaconInterface? FinalBeaconInterface);

/// <summary>
/// The attempt failed; the handler is called again after Delay.
/// </summary>
internal record AbortResolutionFailure(IBeaconInterface? FinalBeaconInterface, TimeSpan Delay) : AbortResolutionResult(FinalBeaconInterface);
