// Stand-in for System.Diagnostics.EventLog (the Windows event log), for net10.0 only: net48 under
// Mono has the real one. Writes one file an entry as Mono's local event log does with
// MONO_EVENTLOG_TYPE=local:FOLDER, FOLDER/Application/<n>.log, so one reader serves both; when
// MONO_EVENTLOG_TYPE is not local:FOLDER, FOLDER is <temp>/EvdaraEventLog. See README.md.
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    public enum EventLogEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 4,
    }

    public static class EventLog
    {
        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID, short category)
        {
            var setting = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? "";
            var folder = Path.Combine(setting.StartsWith("local:") ? setting.Substring(6) : Path.Combine(Path.GetTempPath(), "EvdaraEventLog"), "Application");
            Directory.CreateDirectory(folder);
            var text = $"InstanceID: {eventID}\nEntryType: {(int)type}\nSource: {source}\nCategory: {category}\n" +
                $"TimeGenerated: {DateTime.Now:yyyyMMddHHmmssfff}\nReplacementStrings: 1\n{message}\0";
            // Entries are numbered on from the highest; CreateNew moves on past a number that
            // another writer took first.
            var next = Directory.GetFiles(folder, "*.log").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0).DefaultIfEmpty().Max() + 1;
            while (true)
            {
                try
                {
                    using (var writer = new StreamWriter(new FileStream(Path.Combine(folder, next + ".log"), FileMode.CreateNew)))
                    {
                        writer.Write(text);
                        return;
                    }
                }
                catch (IOException) when (File.Exists(Path.Combine(folder, next + ".log")))
                {
                    next++;
                }
            }
        }
    }
}
