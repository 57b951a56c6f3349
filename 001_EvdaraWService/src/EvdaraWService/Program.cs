/*
 * Loads the event-log catalog from LogEntries.yaml, then hands control to the service host with a
 * new EvdaraService. A failure in either step is written with Log, which does not depend on the
 * catalog being loaded.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using EvdaraWService;
using YamlDotNet.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization.NamingConventions;

namespace EvdaraWService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Logger.ReadYAMLFile("LogEntries.yaml");

                ServiceBase.Run(new EvdaraService());
            }
            catch (Exception e)
            {
                Logger.Log("Evdara-WindowsService", "Main catch: " + e.Message, EventLogEntryType.Error, 1409, 1);
            }
        }
    }

    /// <summary>
    /// Start and End event IDs for one message type in LogMetadata.
    /// </summary>
    public class Range
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
