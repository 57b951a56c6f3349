using System.Diagnostics;
using Evdara.WifiAgent.Configuration;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Evdara.WifiAgent;

/// <summary>
/// Writes log entries by ID from the catalog LogEntries.yaml beside the program, read on first use:
/// a metadata document, then the entries. Entries go to the console when the public config's
/// logging.quataVia.logToConsole is set, else to the event log.
/// </summary>
public static class Logger
{
    private const string SOURCE = "Evdara-WifiAgent";

    private static Dictionary<int, LogEntryData>? logStrings;

    /// <summary>
    /// Reads the catalog (a path relative to the program's folder) and makes it the one in use.
    /// </summary>
    internal static Dictionary<int, LogEntryData> ReadYAMLFile(string filePath)
    {
        var fullPath = Path.Combine(AppContext.BaseDirectory, filePath);
        var entries = new Dictionary<int, LogEntryData>();
        if (File.Exists(fullPath))
        {
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            var parser = new Parser(new StringReader(File.ReadAllText(fullPath)));
            parser.Consume<StreamStart>();
            deserializer.Deserialize<LogMetadata>(parser);
            if (parser.Accept<DocumentStart>(out _))
            {
                entries = deserializer.Deserialize<Dictionary<int, LogEntryData>>(parser);
            }
        }
        else
        {
            // Without a catalog nothing can be looked up, so this one is written as is.
            Write(SOURCE, $"File not found: {fullPath}", EventLogEntryType.Error, 52404, 99);
        }
        return logStrings = entries;
    }

    private static LogEntryData? GetLogDetails(int id)
    {
        var catalog = logStrings ?? ReadYAMLFile("LogEntries.yaml");
        // An unknown ID is reported as 52402 with that ID, unless 52402 is itself missing.
        if (!catalog.TryGetValue(id, out var logEntryData) || logEntryData == null)
        {
            if (id != 52402) { LogByID(52402, id.ToString()); }
            return null;
        }
        // Source and Message are required. A missing one is reported as 52401, naming the field.
        if (logEntryData.Source == null) { LogByID(52401, "source", id.ToString()); return null; }
        if (logEntryData.Message == null) { LogByID(52401, "message", id.ToString()); return null; }

        // Defaults, as the service has them; a TaskCategory of 0 counts as unset.
        logEntryData.Severity ??= "Information";
        if (logEntryData.TaskCategory == 0) { logEntryData.TaskCategory = 99; }
        return logEntryData;
    }

    public static void LogByID(Event.MessageEN.MessageLogID id, params string[] placeholders) => LogByID((int)id, placeholders);

    /// <summary>
    /// Placeholders fill {0}, {1}, … of the catalog's message. Sources containing "debug", in any
    /// case, are written only when debug is on: installData.json's config.debugEnabled when set,
    /// else config.json's logging.quataVia.debug.
    /// </summary>
    public static void LogByID(int id, params string[] placeholders)
    {
        var logData = GetLogDetails(id);
        if (logData == null) { return; }

        var message = "";
        try
        {
            message = string.Format(logData.Message!, placeholders);
        }
        catch (FormatException ex)
        {
            // The entry is still written, with an empty message.
            LogByID(52403, id.ToString(), ex.Message);
        }

        if (logData.Source!.Contains("debug", StringComparison.OrdinalIgnoreCase))
        {
            var config = Config.Singleton;
            if ((config.Install?.Config.DebugEnabled ?? config.Public?.Logging?.QuataVia?.Debug) != true) { return; }
            message = "VERBOSE - " + message;
        }
        var severity = logData.Severity switch
        {
            "Warning" => EventLogEntryType.Warning,
            "Error" => EventLogEntryType.Error,
            _ => EventLogEntryType.Information,
        };
        Write(logData.Source, message, severity, id, logData.TaskCategory);
    }

    private static void Write(string source, string message, EventLogEntryType severity, int id, short category)
    {
        if (Config.Singleton.Public?.Logging?.QuataVia?.LogToConsole == true)
        {
            Console.WriteLine($"{DateTime.Now:s} {severity} {id} {source}: {message}");
        }
        else
        {
            EventLog.WriteEntry(source, message, severity, id, category);
        }
    }
}
