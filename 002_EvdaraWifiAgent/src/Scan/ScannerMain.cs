/*
 * Runs the scanner as a background task that reports through an unbounded notification channel and
 * is steered through a shared ScannerControlState. At startup it answers status requests as
 * Created until an intended scan interval has been applied. It then probes the scan interface and
 * hands control to a chain of Scanner stages, each of which returns the next. The channel is
 * completed when the chain ends.
 */
using Evdara.WifiAgent.Scan.Messages;
using Evdara.WifiAgent.Scan.Windows;
using Evdara.WifiAgent.SsidMessaging;
using Evdara.WifiAgent.Windows;
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Evdara.WifiAgent.Scan
{
    public static class ScannerMain
    {
        public static ScannerContext Start()
        {
            var controlState = new ScannerControlState();
            var notificationChannel = Channel.CreateUnbounded<Notification>();

            // The loop runs on the thread pool; the returned context gives the caller the control
            // state, the reader side of the channel and the task to await.
            var task = Task.Run(() => Run(controlState, notificationChannel));

            return new ScannerContext(controlState, notificationChannel.Reader, task);
        }

        /// <summary>
        /// Answers status requests with the given state and applies a new interval intent. The
        /// startup loop below and every Scanner stage share it.
        /// </summary>
        internal static async Task ServeRequests(ScannerControlState controlState, Channel<Notification> notificationChannel, State state)
        {
            // Resetting before reading the flags means a request made after this point sets the
            // event again, so the next wait does not miss it.
            controlState.StatusRequested.Reset();
            if (controlState.StateRequested)
            {
                controlState.StateRequested = false;
                await notificationChannel.Writer.WriteAsync(new StateNotification(state));
            }
            // An interval request stays pending while no actual interval exists and is answered
            // once one has been applied.
            if (controlState.IntervalRequested && controlState.ActualScanInterval is not null)
            {
                controlState.IntervalRequested = false;
                await notificationChannel.Writer.WriteAsync(new IntervalNotification(controlState.ActualScanInterval.Value));
            }
            // Reset before reading the intent, for the same reason as StatusRequested above.
            controlState.IntentChanged.Reset();
            var currentInterval = controlState.IntendedScanInterval;
            // A change to null is recorded without sending a notification.
            if (currentInterval != controlState.ActualScanInterval)
            {
                controlState.ActualScanInterval = currentInterval;
                if (currentInterval is not null) await notificationChannel.Writer.WriteAsync(new IntervalNotification(currentInterval.Value));
            }
        }

        private static async Task Run(ScannerControlState controlState, Channel<Notification> notificationChannel)
        {
            // Startup
            Logger.LogByID(53007, "created");
            await notificationChannel.Writer.WriteAsync(new StateNotification(State.Created));
            // Exits only after ServeRequests has copied an intended interval to
            // ActualScanInterval. Each wait ends on either event or after 1000 ms.
            while (controlState.ActualScanInterval is null)
            {
                await ServeRequests(controlState, notificationChannel, State.Created);

                await Task.WhenAny(
                    Task.Delay(1000),
                    controlState.IntentChanged.WaitAsync(),
                    controlState.StatusRequested.WaitAsync());
            }

            var commonState = new ScannerCommonState()
            {
                ControlState = controlState,
                NotificationChannel = notificationChannel,
                SsidCodec = new Codec(),
            };
            Scanner? scanner = null;

            // Probe
            var scanInterface = await ScanInterface.Initialize();
            // With no scan interface, the chain starts in the aborted stage instead of the stopped
            // one.
            scanner = scanInterface is null ? new AbortedScanner(commonState) : new StoppedScanner(scanInterface, commonState);

            // Iterate Scanner
            while (scanner is not null)
            {
                try
                {
                    // Each stage returns the next stage to run, or null to end the loop.
                    scanner = await scanner.Run();
                }
                catch (Exception ex)
                {
                    // An exception from any stage is logged, and the chain restarts from the
                    // aborted stage.
                    Logger.LogByID(53405, ex.Message, ex.StackTrace ?? "");
                    scanner = new AbortedScanner(commonState);
                }
            }

            // Shutdown
            notificationChannel.Writer.Complete();
        }
    }
}
