using Evdara.WifiAgent.Configuration;
using Evdara.WifiAgent.Mqtt;
using Evdara.WifiAgent.SsidMessaging;
using Xunit;

namespace Evdara.WifiAgent.Tests;

/// <summary>
/// The Logger's rules, the SSID codec and the settings. The Logger's tests swap the process's
/// catalog, console and log switches, so they stay in this one class, which runs one at a time.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// One LogByID on the shipped catalog plus test entries, with the given switches; returns what
    /// reached the console and the event log.
    /// </summary>
    private static (string Console, string EventLog) Log(bool toConsole, bool? installDebug, bool publicDebug, int id, params string[] placeholders)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var catalog = Path.Combine(folder, "LogEntries.yaml");
        // The test IDs are appended to the shipped catalog, so shipped entries such as 52401 to
        // 52403 still resolve.
        File.WriteAllText(catalog, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LogEntries.yaml")) + """

            59001: { message: 'no source' }
            59002: { source: Test, message: '{0} and {1}' }
            59003: { source: Test-Debug, message: 'debug {0}' }
            """);
        var quataVia = Config.Singleton.Public!.Logging!.QuataVia!;
        var install = Config.Singleton.Install!.Config;
        var console = new StringWriter();
        var originalConsole = Console.Out;
        // With local:<folder>, event log entries are written as files under the folder and read
        // back below.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        (quataVia.LogToConsole, quataVia.Debug, install.DebugEnabled) = (toConsole, publicDebug, installDebug);
        Console.SetOut(console);
        try
        {
            Logger.ReadYAMLFile(catalog);
            Logger.LogByID(id, placeholders);
        }
        finally
        {
            Console.SetOut(originalConsole);
            (quataVia.LogToConsole, quataVia.Debug, install.DebugEnabled) = (false, false, null);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            // Reloads the shipped catalog so later tests do not see the test entries.
            Logger.ReadYAMLFile("LogEntries.yaml");
        }
        var entries = Path.Combine(folder, "Application");
        // Each entry is one file under Application, and no folder means nothing reached the event
        // log.
        return (console.ToString(), Directory.Exists(entries) ? string.Concat(Directory.GetFiles(entries).Select(File.ReadAllText)) : "");
    }

    [Fact]
    public void Placeholders_fill_the_message_and_severity_and_category_default()
    {
        var (console, eventLog) = Log(false, null, false, 59002, "a", "b");
        // EntryType 4 is Information. The entry names no category, so 99 is the default.
        Assert.Contains("InstanceID: 59002\nEntryType: 4\nSource: Test\nCategory: 99\n", eventLog);
        // The message is stored NUL-terminated.
        Assert.Contains("\na and b\0", eventLog);
        Assert.DoesNotContain("a and b", console);
    }

    [Fact]
    public void LogToConsole_writes_to_the_console_instead_of_the_event_log()
    {
        var (console, eventLog) = Log(true, null, false, 59002, "a", "b");
        Assert.Contains("Information 59002 Test: a and b", console);
        Assert.DoesNotContain("a and b", eventLog);
    }

    [Fact]
    public void Unknown_IDs_missing_sources_and_bad_placeholders_are_reported()
    {
        Assert.Contains("Error 52402 Evdara-WifiAgent: Unknown log ID 59999", Log(true, null, false, 59999).Console);
        Assert.Contains("Error 52401 Evdara-WifiAgent: Log entry 59001 has no source", Log(true, null, false, 59001).Console);
        // One placeholder for a message that needs two is reported, and the entry is still
        // written, with an empty message.
        var badPlaceholders = Log(true, null, false, 59002, "a").Console;
        Assert.Contains("Error 52403 Evdara-WifiAgent: Bad placeholders for log ID 59002", badPlaceholders);
        Assert.Contains("59002 Test: " + Environment.NewLine, badPlaceholders);
    }

    [Fact]
    public void Debug_sources_are_written_only_when_debug_is_on_install_data_first()
    {
        Assert.DoesNotContain("debug x", Log(true, null, false, 59003, "x").Console);
        Assert.Contains("VERBOSE - debug x", Log(true, null, true, 59003, "x").Console);
        // Install data false wins over public Debug true.
        Assert.DoesNotContain("debug x", Log(true, false, true, 59003, "x").Console);
        // Install data true wins over public Debug false.
        Assert.Contains("VERBOSE - debug x", Log(true, true, false, 59003, "x").Console);
    }

    [Fact]
    public void IsValidSsid_takes_1_to_32_bytes_of_UTF8()
    {
        Assert.False(Codec.IsValidSsid(""));
        Assert.True(Codec.IsValidSsid(new string('a', 32)));
        Assert.False(Codec.IsValidSsid(new string('a', 33)));
        // 17 × 'é' is only 17 characters but 34 UTF-8 bytes.
        Assert.False(Codec.IsValidSsid(new string('é', 17)));
    }

    [Fact]
    public void An_acknowledgement_decodes_as_the_action_command_and_nothing_else_does()
    {
        Config.Singleton.LoadEvdaraData(DateTime.MinValue);
        var codec = new Codec();
        var ssid = codec.EncodeSensorData(new SensorDataActionCommandAck { action = ActionCommandType.Ping, nonce = 42 })!;
        var command = codec.DecodeActionCommand(ssid)!;
        Assert.True(Codec.IsValidSsid(ssid));
        Assert.Equal((ActionCommandType.Ping, (byte)42, (string?)null), (command.action, command.nonce, command.publisher));

        // Character 8 holds bits of the sealed nonce alone: only the tag tells that it was altered.
        Assert.Null(codec.DecodeActionCommand(ssid[..8] + (ssid[8] == 'A' ? 'B' : 'A') + ssid[9..]));
        // 11 characters decode to 8 bytes, not the 11 an action command needs.
        Assert.Null(codec.DecodeActionCommand("HomeNetwork"));
        // Sensor data of another type, of the same length, is no action command.
        Assert.Null(codec.DecodeActionCommand(codec.EncodeSensorData(new SensorDataCurrentUser { userType = 1, username = "a" })!));
        // 40 × 'é' is 80 bytes, cut to 14, so the SSID stays within 32.
        Assert.True(Codec.IsValidSsid(codec.EncodeSensorData(new SensorDataCurrentUser { userType = 1, username = new string('é', 40) })!));
    }

    [Fact]
    public void Settings_take_the_mqtt_section_and_the_key_once_its_file_is_there_and_changed()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "evdaraData.json");
        var shipped = File.ReadAllText(path);
        var publicPath = Path.Combine(AppContext.BaseDirectory, "config.json");
        var shippedPublic = File.ReadAllText(publicPath);
        // config.json is read when Config is constructed, so the file is restored right after.
        File.WriteAllText(publicPath, """{"mqtt":{"host":"broker.test","port":1999,"qos":2}}""");
        var config = new Config();
        File.WriteAllText(publicPath, shippedPublic);
        var mqtt = config.Public!.Mqtt!;
        // ReconnectPeriod 1000 is the value used when the file leaves it out.
        Assert.Equal(("broker.test", 1999, (ushort)2, 1000), (mqtt.Host, mqtt.Port, mqtt.Qos, mqtt.ReconnectPeriod));
        File.Delete(path);
        try
        {
            config.LoadEvdaraData(DateTime.MinValue);
            // With the file gone, there is no key.
            Assert.Null(config.SensorDataKey);
        }
        finally
        {
            File.WriteAllText(path, shipped);
        }
        config.LoadEvdaraData(DateTime.Now.AddMinutes(1));
        // A time after the file's last write does not reload, so the key stays null.
        Assert.Null(config.SensorDataKey);
        config.LoadEvdaraData(DateTime.Now.AddMinutes(-1));
        // A time before the last write reloads and takes the shipped key.
        Assert.Contains($"\"{config.SensorDataKey}\"", shipped);
    }
}
