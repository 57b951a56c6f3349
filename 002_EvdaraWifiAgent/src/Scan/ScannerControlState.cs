/*
 * Holds the state shared between callers and the scanner loop. Callers set the intended state and
 * interval, and the loop records the actual values. Two async events wake the loop when the intent
 * changes or status is requested. Fields are read and written with volatile operations, and each
 * setter stores its value before setting its event, so a woken waiter sees the new value.
 */
using Evdara.WifiAgent.Scan.Messages;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Evdara.WifiAgent.Scan
{
    public class ScannerControlState
    {
        public AsyncManualResetEvent IntentChanged { get; } = new AsyncManualResetEvent(false);

        public AsyncManualResetEvent StatusRequested { get; } = new AsyncManualResetEvent(false);

        private State intendedState;
        public State IntendedState
        {
            // Unsafe.As treats the enum field as an int so that Volatile.Read and Volatile.Write
            // can act on it.
            get => (State)Volatile.Read(ref Unsafe.As<State, int>(ref intendedState));
            set
            {
                Volatile.Write(ref Unsafe.As<State, int>(ref intendedState), (int)value);
                IntentChanged.Set();
            }
        }

        /// <summary>
        /// -1 stands for null; a 2 second interval is stored as 20,000,000 ticks.
        /// </summary>
        private long intendedScanTicks = -1;
        public TimeSpan? IntendedScanInterval
        {
            get
            {
                var ticks = Volatile.Read(ref intendedScanTicks);
                // Any negative tick count reads back as null.
                return ticks < 0 ? null : TimeSpan.FromTicks(ticks);
            }
            set
            {
                Volatile.Write(ref intendedScanTicks, value?.Ticks ?? -1);
                IntentChanged.Set();
            }
        }

        private State actualState;
        public State ActualState
        {
            set => Volatile.Write(ref Unsafe.As<State, int>(ref actualState), (int)value);
        }

        private long actualScanTicks = -1;
        public TimeSpan? ActualScanInterval
        {
            get
            {
                var ticks = Volatile.Read(ref actualScanTicks);
                return ticks < 0 ? null : TimeSpan.FromTicks(ticks);
            }
            set => Volatile.Write(ref actualScanTicks, value?.Ticks ?? -1);
        }

        private bool stateRequested = false;
        /// <summary>
        /// Setting false clears the flag without waking the loop; only true sets StatusRequested.
        /// </summary>
        public bool StateRequested
        {
            get => Volatile.Read(ref stateRequested);
            set
            {
                Volatile.Write(ref stateRequested, value);
                if (value) StatusRequested.Set();
            }
        }

        private bool intervalRequested = false;
        public bool IntervalRequested
        {
            get => Volatile.Read(ref intervalRequested);
            set
            {
                Volatile.Write(ref intervalRequested, value);
                if (value) StatusRequested.Set();
            }
        }

        /// <summary>
        /// Raises both flags before a single Set, so one wake-up lets the loop answer both requests
        /// in the same pass.
        /// </summary>
        public void RequestAllStatus()
        {
            Volatile.Write(ref stateRequested, true);
            Volatile.Write(ref intervalRequested, true);
            StatusRequested.Set();
        }
    }
}
