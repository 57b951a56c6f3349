using System.Threading.Channels;

namespace Evdara.WifiAgent.Scan;

/// <summary>
/// What ScannerMain.Start hands its caller: the control state, the notifications and the task.
/// </summary>
public record ScannerContext(ScannerControlState ControlState, ChannelReader<Messages.Notification> Notifications, Task Task);

/// <summary>
/// State shared by the scanner's stages.
/// </summary>
class ScannerCommonState
{
    public required ScannerControlState ControlState { get; init; }

    public required Channel<Messages.Notification> NotificationChannel { get; init; }

    public required SsidMessaging.Codec SsidCodec { get; init; }
}

internal interface IScanAbortHandler
{
    Task<AbortResolutionResult> AttemptResolution();
}

internal abstract record AbortResolutionResult;

/// <summary>
/// The attempt failed; the handler is called again after Delay.
/// </summary>
internal record AbortResolutionFailure(TimeSpan Delay) : AbortResolutionResult;

/// <summary>
/// The attempt found a working adapter; scanning goes on with ScanInterface.
/// </summary>
internal record AbortResolutionSuccess(Windows.ScanInterface ScanInterface) : AbortResolutionResult;
