/*
 * Writes Windows event-log entries described by a YAML catalog keyed by event ID. ReadYAMLFile
 * loads the second YAML document into the static LogStrings table with int keys. LogByID looks an
 * ID up through GetLogDetails, which fills in a default severity and category, formats the text
 * with its placeholders, and writes it under the entry's source. Entries whose source contains
 * "debug" get a VERBOSE prefix and are written only when config.json sets debug to true. Log
 * writes directly without the catalog, so it can report before the table exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WindowsService1;
using YamlDotNet.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization.NamingConventions;
using System.Reflection.Emit;

namespace EvdaraWService
{
    /// <summary>
    /// One catalog entry, filled by YamlDotNet from camelCase keys such as source and message;
    /// Severity and TaskCategory may be absent and then get defaults in GetLogDetails.
    /// </summary>
    public class LogEntryData
    {
        public string Source { get; set; }
        public string Message { get; set; }
        public string Severity { get; set; }
        public Int16 TaskCategory { get; set; }
        public string Remarks { get; set; }
        public string RecommendedAction { get; set; }
    }

    public class Logger
    {
        /// <summary>
        /// Holds the Dictionary&lt;int, LogEntryData&gt; that ReadYAMLFile assigns, with lookups
        /// resolved at run time; it stays null until that call.
        /// </summary>
        public static dynamic LogStrings;

        /// <summary>
        /// Returns the entry for eventId, or null. A missing ID or entry reports 2402, and a
        /// missing source or message reports 2401 with the field name. A missing severity becomes
        /// Information and a zero category becomes 99; these defaults are written into the shared
        /// entry, so later calls see them.
        /// </summary>
        public static LogEntryData GetLogDetails(int eventId)
        {
            if (LogStrings.ContainsKey(eventId) == false) { LogByID(2402, new string[] { eventId.ToString() }); return null; }
            var logEntryData = LogStrings[eventId];

            if (logEntryData == null) { LogByID(2402, new string[] { eventId.ToString() }); return null; }
            if (logEntryData.Source == null) { LogByID(2401, new string[] { "source", eventId.ToString() }); return null; }
            if (logEntryData.Message == null) { LogByID(2401, new string[] { "message", eventId.ToString() }); return null; }

            if (logEntryData.Severity == null)
            {
                logEntryData.Severity = "Information";
            }

            if (logEntryData.TaskCategory == 0)
            {
                logEntryData.TaskCategory = 99;
            }

            return logEntryData;
        }

        /// <summary>
        /// Copies the entries into a dictionary keyed by int. A key that does not parse is skipped
        /// and reported straight to the event log. Two keys that parse to the same number, such as
        /// 0100 and 100, keep the value enumerated last.
        /// </summary>
        internal static Dictionary<int, LogEntryData> keysToInt(Dictionary<string, LogEntryData> logEntryData)
        {
            var convertedLogStrings = new Dictionary<int, LogEntryData>();

            foreach (var kvp in logEntryData)
            {
                if (int.TryParse(kvp.Key, out int intKey))
                {
                    convertedLogStrings[intKey] = kvp.Value;
                }
                else
                {
                    EventLog.WriteEntry("Evdara-WindowsService", $"Error: Key '{kvp.Key}' could not be converted to an integer.", EventLogEntryType.Error);
                }
            }

            return convertedLogStrings;
        }


        /// <summary>
        /// Reads config.json beside the executable by text search, not by JSON parsing. It finds
        /// "debug":, takes the text up to the next comma or closing brace, and passes it to
        /// bool.Parse. For {"debug": true}, the text after the key trims to true}, and cutting at
        /// the brace gives true. A missing file or key gives false. The file is read again on every
        /// debug-source entry.
        /// </summary>
        public static bool DebugEnabled()
        {
            string fileName = "config.json";
            string directoryBase = AppDomain.CurrentDomain.BaseDirectory;
            string fullPath = Path.Combine(directoryBase, fileName);

            LogByID(2002, new string[] { fullPath, File.Exists(fullPath).ToString()});

            if (File.Exists(fullPath))
            {
                LogByID(2001, new string[] { Directory.GetCurrentDirectory() });
                string content = File.ReadAllText(fullPath);

                // Locate debug flag
                string debugKey = "\"debug\":";
                int startIndex = content.IndexOf(debugKey);
                if (startIndex == -1) return false; // Key not found

                // Extract flag value
                startIndex += debugKey.Length;
                string flagValue = content.Substring(startIndex).Trim();
                int endOfValue = flagValue.IndexOfAny(new char[] { ',', '}' });

                return bool.Parse(flagValue.Substring(0, endOfValue).Trim());
            }
            return false;
        }

        /// <summary>
        /// Resolves filePath against the executable's folder and reports through Log, since the
        /// catalog is not loaded yet. The first YAML document holds metadata and is deserialized
        /// and discarded. The second becomes LogStrings. The metadata returned is the newly created
        /// object.
        /// </summary>
        internal static Tuple<LogMetadata, Dictionary<int, LogEntryData>> ReadYAMLFile(string filePath)
        {
            string directoryBase = AppDomain.CurrentDomain.BaseDirectory;


            string fullPath = Path.Combine(directoryBase, filePath);

            Log("Evdara-WindowsService", $"installPath: {directoryBase})", EventLogEntryType.Information, 2003, 2);

            LogMetadata metadata = new LogMetadata();
            Dictionary<int, LogEntryData> logEntries = new Dictionary<int, LogEntryData>();

            Log("Evdara-WindowsService", string.Format("File.Exists({0}): {1}", fullPath, System.IO.File.Exists(fullPath)), EventLogEntryType.Information, 2002, 2);

            if (System.IO.File.Exists(fullPath))
            {
                string yamlContent = System.IO.File.ReadAllText(fullPath);

                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(CamelCaseNamingConvention.Instance)
                    .Build();

                // Process the file
                using (var stringReader = new StringReader(yamlContent))
                {
                    var parser = new Parser(stringReader);
                    // Consumes the stream-start event so that the parser rests on the first
                    // DocumentStart the loop tests.
                    parser.Consume<ParsingEvent>();

                    int i = 0;

                    while (parser.Accept<DocumentStart>(out var _))
                    {
                        // First document is Metadata.
                        // Second document is LogStrings.
                        if (i == 0)
                        {
                            // Deserializing consumes the whole document and leaves the parser at
                            // the next DocumentStart.
                            deserializer.Deserialize<object>(parser);
                        }
                        else if (i == 1)
                        {
                            // This seems to be the best way to get the Logstrings info out into a dictionary.
                            // But this causes the keys to be indexed as string instead of int.
                            // That means they can't be used as effectively with start/end ranges.
                            logEntries = keysToInt(deserializer.Deserialize<Dictionary<string, LogEntryData>>(parser));
                            LogStrings = logEntries; // Convert the unordered log entries into a static variable that all the logger functions can see. This is the LogStrings.XXXX
                        }

                        i++;
                    }
                }

            }
            else
            {
                // With no file, LogStrings stays null and the returned dictionary is empty.
                Log("Evdara-WindowsService", $"File not found: {fullPath}", EventLogEntryType.Error, 2404, 2);
            }

            return Tuple.Create(metadata, logEntries);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "error" or any unknown text is written as
        /// Information.
        /// </summary>
        public static EventLogEntryType ToEventLogEntryType(string severity)
        {
            switch (severity)
            {
                case "Information":
                    return EventLogEntryType.Information;
                case "Warning":
                    return EventLogEntryType.Warning;
                case "Error":
                    return EventLogEntryType.Error;
                default:
                    // Default case if severity does not match any known values
                    return EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// Unlike LogByID, an entry from a debug source is written whatever config.json says; it
        /// only gains the VERBOSE prefix.
        /// </summary>
        internal static void Log(string source, string message, EventLogEntryType severity, int eventID, short category)
        {
            if (source != null && source.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0)
                message = "VERBOSE - " + message;
            EventLog.WriteEntry(source, message, severity, eventID, category);
        }

        // LogByID is for use with dynamic string content only.
        internal static void LogByID(int ID, string[] placeholders)
        {
            var logData = GetLogDetails(ID);

            if (logData == null) { return; }

            var message = "";

            // Check for debug entries and move on if debug is disabled.
            EventLogEntryType severity = ToEventLogEntryType(logData.Severity);

            // The conversion of LogEntryData to a dynamic type results in incorrect structure so
            // we use a string replacement escape code technique to allow us to
            // retrieve the correct log string from the yaml file.
            // Example for YAML file string: {0} - [{1}] {2}

            try
            {
                // Placeholders fill {0}, {1} and so on in the catalog text. A format error, such
                // as {2} with only two values, reports 2403 and leaves message empty, and the
                // empty message is still written below.
                message = string.Format(logData.Message, placeholders);
            }
            catch (Exception ex)
            {
                LogByID(2403, new string[] { ID.ToString(), ex.Message });
            }

            // The source name, matched without regard to case, decides whether the entry is
            // debug-only.
            if (logData.Source.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message = "VERBOSE - " + message;
                if (DebugEnabled())
                {
                    EventLog.WriteEntry(logData.Source, message, severity, ID, logData.TaskCategory);
                }
            }
            else
            {
                EventLog.WriteEntry(logData.Source, message, severity, ID, logData.TaskCategory);
            }
        }

        /// <summary>
        /// Overload for entries without placeholders: the catalog text is written as it is, without
        /// string.Format, so braces in it are kept literally.
        /// </summary>
        internal static void LogByID(int ID)
        {
            var logData = GetLogDetails(ID);

            if (logData == null) { return; }

            EventLogEntryType severity = ToEventLogEntryType(logData.Severity);
            string message = logData.Message;

            if (logData.Source.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message = "VERBOSE - " + message;
                if (DebugEnabled())
                {
                    EventLog.WriteEntry(logData.Source, message, severity, ID, logData.TaskCategory);
                }
            }
            else
            {
                EventLog.WriteEntry(logData.Source, message, severity, ID, logData.TaskCategory);
            }
        }
    }

    /// <summary>
    /// Shape of the YAML metadata document; ReadYAMLFile discards that document, so no instance is
    /// filled from the file.
    /// </summary>
    public class LogMetadata
    {
        public string Version { get; set; }
        public string Name { get; set; }
        public int Id { get; set; }
        public MessageTypes MessageTypes { get; set; }
        public Dictionary<string, string> Categories { get; set; }
    }

    /// <summary>
    /// Holds one Range of event IDs for each message type.
    /// </summary>
    public class MessageTypes
    {
        public Range Informational { get; set; }
        public Range Warning { get; set; }
        public Range Error { get; set; }
        public Range Debug { get; set; }
        public Range Unassigned { get; set; }
    }
}
