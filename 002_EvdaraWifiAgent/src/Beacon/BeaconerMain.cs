/*
 * Starts a background task that drives Wi-Fi Direct beaconing and hands back the shared control
 * state, the notification reader and the task. The task first brings the interface up briefly
 * under a random SSID to learn its MAC address. It then waits, answering status requests through
 * ServeRequests, until an SSID has been applied and a sensor data key is loaded. After that it
 * chooses a stopped or aborted beaconer and runs the state chain until a state returns null, then
 * completes the channel.
 */
using Evdara.WifiAgent.Beacon.Messages;
using Evdara.WifiAgent.Beacon.Windows;
using Evdara.WifiAgent.Configuration;
using Evdara.WifiAgent.SsidMessaging;

#pragma warning disable CA1031

namespace Evdara.WifiAgent.Beacon;

public static class BeaconerMain
{
    public static BeaconerContext Start()
    {
        var controlState = new BeaconerControlState();
        // Unbounded, so writes from the beaconing task never wait for a reader.
        var notificationChannel = System.Threading.Channels.Channel.CreateUnbounded<Messages.Notification>();
        var task = Task.Run(() => Run(controlState, notificationChannel));
        return new BeaconerContext(controlState, notificationChannel.Reader, task);
    }

    /// <summary>
    /// Answers status requests with the given state and applies a new SSID intent. Returns true
    /// when a new SSID was applied. The wait loop below and every Beaconer state share it.
    /// </summary>
    internal static async Task<bool> ServeRequests(BeaconerControlState controlState, System.Threading.Channels.Channel<Messages.Notification> notificationChannel, SsidMessaging.Codec ssidCodec, Messages.State state)
    {
        // Reset before the flags are read, so a request that arrives during this pass sets the
        // event again and wakes the next wait.
        controlState.StatusRequested.Reset();
        if (controlState.StateRequested) {
            // Each flag is cleared before its notification is written, so one request yields one
            // notification.
            controlState.StateRequested = false;
            await notificationChannel.Writer.WriteAsync(new StateNotification(state));
        }
        if (controlState.SsidRequested) {
            controlState.SsidRequested = false;
            // Before any SSID has been applied, the reply carries an empty string.
            await notificationChannel.Writer.WriteAsync(new SsidNotification(controlState.ActualSsid ?? ""));
        }
        if (controlState.MacRequested) {
            controlState.MacRequested = false;
            await notificationChannel.Writer.WriteAsync(new MacNotification(controlState.ActualMac));
        }
        controlState.IntentChanged.Reset();
        var nextSsidIntent = controlState.IntendedSsid;
        // An intent that is already the current source is skipped, and the method returns false.
        if (nextSsidIntent != null && nextSsidIntent != controlState.ActualSsidSource) {
            if (nextSsidIntent is SsidStaticIntent sStatic) {
                // An invalid static SSID leaves the source unchanged, so the method returns false
                // and the same intent is tried again on the next call.
                if (SsidMessaging.Codec.IsValidSsid(sStatic.Ssid)) {
                    controlState.ActualSsidSource = nextSsidIntent;
                    controlState.ActualSsid = sStatic.Ssid;
                    Logger.LogByID(54002, sStatic.Ssid);
                }
            } else if (nextSsidIntent is SsidSensorDataIntent sSensor) {
                // Sensor data intents are always adopted; the codec turns the data into the SSID
                // text.
                var ssid = ssidCodec.EncodeSensorData(sSensor.SensorData);
                controlState.ActualSsidSource = nextSsidIntent;
                controlState.ActualSsid = ssid;
                Logger.LogByID(54002, ssid);
            }
            // This also runs when a static intent was rejected, re-sending the earlier SSID if
            // there is one.
            if (controlState.ActualSsid != null) {
                await notificationChannel.Writer.WriteAsync(new SsidNotification(controlState.ActualSsid));
            }
            // True only when this call adopted the new intent.
            return controlState.ActualSsidSource == nextSsidIntent;
        }
        return false;
    }

    private static async Task Run(BeaconerControlState controlState, System.Threading.Channels.Channel<Messages.Notification> notificationChannel)
    {
        var ssidCodec = new SsidMessaging.Codec();

        Logger.LogByID(54003, "created");
        await notificationChannel.Writer.WriteAsync(new StateNotification(Messages.State.Created));

        var beaconInterface = await WifiDirectBeaconInterface.Initialize();

        // Substring(20) of a 36-character GUID string leaves a random 16-character SSID, used only
        // to bring the interface up so its MAC can be read.
        if (beaconInterface != null && await beaconInterface.StartBeacon(Guid.NewGuid().ToString().Substring(20))) {
            controlState.ActualMac = WifiDirectBeaconInterface.GetMacAddress();
            await Task.Delay(100); // sometimes it takes a while for MAC to detect interface?
            // If stopping fails, the interface is discarded and initialized again after the wait
            // loop.
            if (!await beaconInterface.StopBeacon()) {
                beaconInterface.Dispose();
                beaconInterface = null;
            }
        }

        // The first load gets DateTime.MinValue, and each later load gets the time of the previous
        // attempt.
        var sensorBase = DateTime.MinValue;

        while (controlState.ActualSsid == null
            || Config.Singleton.SensorDataKey == null) {
            if (Config.Singleton.SensorDataKey == null) {
                Config.Singleton.LoadEvdaraData(sensorBase);
                sensorBase = DateTime.Now;
            }
            await ServeRequests(controlState, notificationChannel, ssidCodec, Messages.State.Created);
            await Task.WhenAny(Task.Delay(1000), controlState.IntentChanged.WaitAsync(), controlState.StatusRequested.WaitAsync());
        }

        var commonState = new BeaconCommonState { ControlState = controlState, NotificationChannel = notificationChannel, SsidCodec = ssidCodec };

        Beaconer? beaconer = null;
        if (beaconInterface == null) {
            beaconInterface = await WifiDirectBeaconInterface.Initialize();
        }
        // If initialization fails again, beaconing starts aborted with no interface.
        if (beaconInterface == null) {
            beaconer = new AbortedBeaconer(null, commonState);
        } else {
            beaconer = new StoppedBeaconer(beaconInterface, commonState);
        }
        // Repeats the MAC probe when the first one did not run or failed; a failed start or stop
        // makes the first state aborted.
        if (commonState.ControlState.ActualMac == null && beaconInterface != null) {
            if (await beaconInterface.StartBeacon(Guid.NewGuid().ToString().Substring(20))) {
                commonState.ControlState.ActualMac = WifiDirectBeaconInterface.GetMacAddress();
                await Task.Delay(100); // sometimes it takes a while for MAC to detect interface?
                if (!await beaconInterface.StopBeacon()) {
                    beaconer = new AbortedBeaconer(beaconInterface, commonState);
                }
            } else {
                beaconer = new AbortedBeaconer(beaconInterface, commonState);
            }
        }

        // Each state's Run returns the next state; an exception is logged and restarts from an
        // aborted state with no interface.
        do {
            try {
                beaconer = await beaconer.Run();
            } catch (Exception x) {
                Logger.LogByID(54008, x.Message, x.StackTrace ?? "");
                beaconer = new AbortedBeaconer(null, commonState);
            }
        } while (beaconer != null);

        // Completing the writer lets readers of the channel see that beaconing has ended.
        notificationChannel.Writer.Complete();
    }
}
