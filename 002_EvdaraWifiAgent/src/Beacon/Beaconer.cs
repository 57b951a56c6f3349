using Evdara.WifiAgent.Beacon.Messages;
using Evdara.WifiAgent.Beacon.Windows;

namespace Evdara.WifiAgent.Beacon;

/// <summary>
/// One state of the beaconer. Run works in that state until the state changes and returns the
/// next one; BeaconerMain runs them in turn.
/// </summary>
internal abstract class Beaconer(IBeaconInterface? beaconInterface, BeaconCommonState commonState)
{
    /// <summary>
    /// How long a state waits for an intent or request before it checks the beacon's health again.
    /// </summary>
    protected static readonly TimeSpan HealthCheckInterval = TimeSpan.FromSeconds(5);

    protected IBeaconInterface? BeaconInterface { get; } = beaconInterface;
    protected BeaconCommonState CommonState { get; } = commonState;
    protected BeaconerControlState ControlState => CommonState.ControlState;
    protected abstract State State { get; }

    public abstract Task<Beaconer?> Run();

    /// <summary>
    /// Sets ActualState and tells the listeners of the new state.
    /// </summary>
    protected async Task Announce()
    {
        ControlState.ActualState = State;
        Logger.LogByID(54003, State.ToString().ToLowerInvariant());
        await CommonState.NotificationChannel.Writer.WriteAsync(new StateNotification(State));
    }

    protected Task<bool> ServeRequests() => BeaconerMain.ServeRequests(ControlState, CommonState.NotificationChannel, CommonState.SsidCodec, State);

    protected Task Wait(TimeSpan timeout) => Task.WhenAny(Task.Delay(timeout), ControlState.IntentChanged.WaitAsync(), ControlState.StatusRequested.WaitAsync());

    /// <summary>
    /// Reads the MAC of the running beacon and reports it when it changed.
    /// </summary>
    protected async Task ReportMac()
    {
        var mac = WifiDirectBeaconInterface.GetMacAddress();
        if (mac != null && !mac.Equals(ControlState.ActualMac))
        {
            ControlState.ActualMac = mac;
            await CommonState.NotificationChannel.Writer.WriteAsync(new MacNotification(mac));
        }
    }
}

internal class StoppedBeaconer(IBeaconInterface beaconInterface, BeaconCommonState commonState) : Beaconer(beaconInterface, commonState)
{
    protected override State State => State.Stopped;

    public override async Task<Beaconer?> Run()
    {
        await Announce();
        while (true)
        {
            await ServeRequests();
            if (ControlState.IntendedState == State.Started)
            {
                if (!await BeaconInterface!.StartBeacon(ControlState.ActualSsid!))
                {
                    return new AbortedBeaconer(BeaconInterface, CommonState);
                }
                await ReportMac();
                return new StartedBeaconer(BeaconInterface, CommonState);
            }
            if (!await BeaconInterface!.IsHealthyAndStopped())
            {
                return new AbortedBeaconer(BeaconInterface, CommonState);
            }
            await Wait(HealthCheckInterval);
        }
    }
}

internal class StartedBeaconer(IBeaconInterface beaconInterface, BeaconCommonState commonState) : Beaconer(beaconInterface, commonState)
{
    protected override State State => State.Started;

    public override async Task<Beaconer?> Run()
    {
        await Announce();
        while (true)
        {
            if (await ServeRequests())
            {
                if (!await BeaconInterface!.UpdateSsid(ControlState.ActualSsid!))
                {
                    return new AbortedBeaconer(BeaconInterface, CommonState);
                }
                await ReportMac();
            }
            if (ControlState.IntendedState == State.Stopped)
            {
                return await BeaconInterface!.StopBeacon() ? new StoppedBeaconer(BeaconInterface, CommonState) : new AbortedBeaconer(BeaconInterface, CommonState);
            }
            if (!await BeaconInterface!.IsHealthyAndStarted())
            {
                return new AbortedBeaconer(BeaconInterface, CommonState);
            }
            await Wait(HealthCheckInterval);
        }
    }
}

internal class AbortedBeaconer(IBeaconInterface? beaconInterface, BeaconCommonState commonState) : Beaconer(beaconInterface, commonState)
{
    /// <summary>
    /// One handler for the life of the process, so its counters and backoff carry over from one
    /// abort to the next.
    /// </summary>
    private static readonly IBeaconAbortHandler abortHandler = new BeaconAbortHandler();

    protected override State State => State.Aborted;

    public override async Task<Beaconer?> Run()
    {
        await Announce();
        var beaconInterface = BeaconInterface;
        while (true)
        {
            var result = await abortHandler.AttemptResolution(beaconInterface);
            if (result is AbortResolutionSuccess)
            {
                return new StoppedBeaconer(result.FinalBeaconInterface!, CommonState);
            }
            beaconInterface = result.FinalBeaconInterface;
            // Requests and SSID intents are still served while the next attempt is due.
            var retryAt = DateTime.UtcNow + ((AbortResolutionFailure)result).Delay;
            for (var left = retryAt - DateTime.UtcNow; left > TimeSpan.Zero; left = retryAt - DateTime.UtcNow)
            {
                await ServeRequests();
                await Wait(left);
            }
        }
    }
}
