/*
 * Holds state shared across threads: intended beaconing state and SSID on one side, and the actual
 * state, SSID, its source and MAC address on the other, plus flags asking for a status report.
 * Each field is read and written through Volatile, so writes are seen across threads without
 * locks. Setting either intent sets IntentChanged, and setting any request flag to true sets
 * StatusRequested.
 */
using Evdara.WifiAgent.Beacon.Messages;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace Evdara.WifiAgent.Beacon
{
    public class BeaconerControlState
    {
        private State intendedState;
        public State IntendedState
        {
            // Unsafe.As views the enum field as an int, so Volatile.Read, which has no enum
            // overload, can be used; State must be int-sized for this.
            get => (State)Volatile.Read(ref Unsafe.As<State, int>(ref intendedState));

            set
            {
                // The value is written before the event is set, so a waiter woken by IntentChanged
                // reads the new state.
                Volatile.Write(ref Unsafe.As<State, int>(ref intendedState), (int)value);
                IntentChanged.Set();
            }
        }
        /// <summary>
        /// Starts unset; this class only ever sets it.
        /// </summary>
        public AsyncManualResetEvent IntentChanged { get; } = new(false);

        private SsidIntent? intendedSsid;
        public SsidIntent? IntendedSsid
        {
            get => Volatile.Read(ref intendedSsid);
            set
            {
                Volatile.Write(ref intendedSsid, value);
                IntentChanged.Set();   
            }
        }

        private State actualState;
        public State ActualState { set => Volatile.Write(ref Unsafe.As<State, int>(ref actualState), (int)value); }

        private string? actualSsid;
        public string? ActualSsid
        {
            get => Volatile.Read(ref actualSsid);
            set => Volatile.Write(ref actualSsid, value);
        }


        private SsidIntent? actualSsidSource;
        public SsidIntent? ActualSsidSource
        {
            get => Volatile.Read(ref actualSsidSource);
            set => Volatile.Write(ref actualSsidSource, value);
        }


        private PhysicalAddress? actualMac;
        public PhysicalAddress? ActualMac
        {
            get => Volatile.Read(ref actualMac);
            set => Volatile.Write(ref actualMac, value);
        }

        private bool stateRequested;
        public bool StateRequested
        {
            get => Volatile.Read(ref stateRequested);
            set
            {
                Volatile.Write(ref stateRequested, value);
                // Only true sets the event; clearing the flag after a report does not wake
                // waiters.
                if (value) { StatusRequested.Set(); }
            }
        }

        private bool ssidRequested;
        public bool SsidRequested
        {
            get => Volatile.Read(ref ssidRequested);
            set
            {
                Volatile.Write(ref ssidRequested, value);
                if (value) { StatusRequested.Set(); }
            }
        }

        private bool macRequested;
        public bool MacRequested
        {
            get => Volatile.Read(ref macRequested);
            set
            {
                Volatile.Write(ref macRequested, value);
                if (value) { StatusRequested.Set(); }
            }
        }

        /// <summary>
        /// Writes the fields directly rather than through the properties, so StatusRequested is set
        /// once instead of three times.
        /// </summary>
        public void RequestAllStatus()
        {
            Volatile.Write(ref stateRequested, true);
            Volatile.Write(ref ssidRequested, true);
            Volatile.Write(ref macRequested, true);
            StatusRequested.Set();
        }

        public AsyncManualResetEvent StatusRequested { get; } = new(false);

    }
}
