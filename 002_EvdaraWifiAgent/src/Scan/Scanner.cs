using Evdara.WifiAgent.Scan.Messages;
using Evdara.WifiAgent.Scan.Windows;

namespace Evdara.WifiAgent.Scan;

/// <summary>
/// One stage of the scanner. Run works in that stage until it changes and returns the next one;
/// ScannerMain runs them in turn, and an exception from a stage leads to AbortedScanner.
/// </summary>
internal abstract class Scanner(ScannerCommonState commonState)
{
    protected ScannerCommonState CommonState { get; } = commonState;
    protected ScannerControlState ControlState => CommonState.ControlState;
    protected abstract State State { get; }

    public abstract Task<Scanner?> Run();

    /// <summary>
    /// Sets ActualState and tells the listeners of the new state.
    /// </summary>
    protected async Task Announce()
    {
        ControlState.ActualState = State;
        Logger.LogByID(53007, State.ToString().ToLowerInvariant());
        await CommonState.NotificationChannel.Writer.WriteAsync(new StateNotification(State));
    }

    /// <summary>
    /// Serves requests and intents until the time given has passed or the intended state is
    /// another than the one this stage keeps.
    /// </summary>
    protected async Task WaitUntil(DateTime until, State keep)
    {
        await ScannerMain.ServeRequests(ControlState, CommonState.NotificationChannel, State);
        for (var left = until - DateTime.UtcNow; left > TimeSpan.Zero && ControlState.IntendedState == keep; left = until - DateTime.UtcNow)
        {
            await Task.WhenAny(Task.Delay(left), ControlState.IntentChanged.WaitAsync(), ControlState.StatusRequested.WaitAsync());
            await ScannerMain.ServeRequests(ControlState, CommonState.NotificationChannel, State);
        }
    }
}

internal class StoppedScanner(ScanInterface scanInterface, ScannerCommonState commonState) : Scanner(commonState)
{
    protected override State State => State.Stopped;

    public override async Task<Scanner?> Run()
    {
        await Announce();
        while (ControlState.IntendedState != State.Started)
        {
            await WaitUntil(DateTime.UtcNow.AddSeconds(1), ControlState.IntendedState);
        }
        return new StartedScanner(scanInterface, CommonState);
    }
}

internal class StartedScanner(ScanInterface scanInterface, ScannerCommonState commonState) : Scanner(commonState)
{
    protected override State State => State.Started;

    public override async Task<Scanner?> Run()
    {
        await Announce();
        while (ControlState.IntendedState != State.Stopped)
        {
            var nextScan = DateTime.UtcNow + ControlState.ActualScanInterval!.Value;
            var networks = await scanInterface.Scan();
            var writer = CommonState.NotificationChannel.Writer;
            await writer.WriteAsync(new ScanResultNotification(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), networks));
            foreach (var network in networks)
            {
                var command = CommonState.SsidCodec.DecodeActionCommand(network.Ssid);
                if (command != null)
                {
                    await writer.WriteAsync(new ActionCommandNotification(command, network.Bssid));
                }
            }
            await WaitUntil(nextScan, State.Started);
        }
        return new StoppedScanner(scanInterface, CommonState);
    }
}

internal class AbortedScanner(ScannerCommonState commonState) : Scanner(commonState)
{
    /// <summary>
    /// One handler for the life of the process, so it logs the whole network state once, then
    /// only its changes.
    /// </summary>
    private static readonly IScanAbortHandler abortHandler = new ScanAbortHandler();

    protected override State State => State.Aborted;

    public override async Task<Scanner?> Run()
    {
        await Announce();
        while (true)
        {
            var result = await abortHandler.AttemptResolution();
            if (result is AbortResolutionSuccess success)
            {
                return new StoppedScanner(success.ScanInterface, CommonState);
            }
            var retryAt = DateTime.UtcNow + ((AbortResolutionFailure)result).Delay;
            while (DateTime.UtcNow < retryAt)
            {
                await WaitUntil(retryAt, ControlState.IntendedState);
            }
        }
    }
}
