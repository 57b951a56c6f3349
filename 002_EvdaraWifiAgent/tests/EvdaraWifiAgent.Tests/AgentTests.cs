using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Channels;
using Evdara.WifiAgent.Beacon;
using Evdara.WifiAgent.Beacon.Messages;
using Evdara.WifiAgent.Beacon.Windows;
using Evdara.WifiAgent.Mqtt;
using Evdara.WifiAgent.Scan;
using Evdara.WifiAgent.Scan.Windows;
using Evdara.WifiAgent.SsidMessaging;
using MQTTnet;
using Xunit;
using BeaconState = Evdara.WifiAgent.Beacon.Messages.State;
using ScanState = Evdara.WifiAgent.Scan.Messages.State;

// Tests share the process's settings, log switches and simulated Wi-Fi card, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evdara.WifiAgent.Tests;

/// <summary>
/// The beacon, the scanner and the broker wiring, each run as the agent runs them, on a
/// simulated Wi-Fi card of its own.
/// </summary>
[Collection("WifiSim")]
public class AgentTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own simulation folder.
    /// </summary>
    private readonly string sim = Directory.CreateTempSubdirectory("evdara-wifi-sim").FullName;

    /// <summary>
    /// The variable is process-wide, which is why tests do not run in parallel.
    /// </summary>
    public AgentTests() => Environment.SetEnvironmentVariable("EVDARA_WIFI_SIM", sim);

    /// <summary>
    /// Writing "Off" or "On" switches the simulated radio.
    /// </summary>
    private void Radio(string state) => File.WriteAllText(Path.Combine(sim, "radio"), state);

    /// <summary>
    /// The first notification of type T that matches, within 30 s.
    /// </summary>
    private static async Task<T> Next<T>(IAsyncEnumerable<object> notifications, Func<T, bool>? match = null)
    {
        // When the timeout fires, the enumeration throws OperationCanceledException, so a missing
        // notification fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await foreach (var n in notifications.WithCancellation(timeout.Token))
        {
            if (n is T t && (match?.Invoke(t) ?? true)) return t;
        }
        // Reached only when the stream completes without a match.
        throw new TimeoutException();
    }

    /// <summary>
    /// Initialize returns null without an adapter, and the ! lets such a test fail there.
    /// </summary>
    private static async Task<IReadOnlyList<Scan.Messages.NetworkInfo>> Scan() => await (await ScanInterface.Initialize())!.Scan();

    [Fact]
    public async Task Beacon_advertises_the_intended_ssid_and_recovers_from_radio_off()
    {
        var beacon = BeaconerMain.Start();
        // Every Next call reads this one enumeration, so each wait sees only notifications after
        // the previous match.
        var n = beacon.Notifications.ReadAllAsync();
        beacon.ControlState.IntendedSsid = new SsidStaticIntent("EvdaraBeaconTest");
        beacon.ControlState.IntendedState = BeaconState.Started;
        Assert.Equal("EvdaraBeaconTest", (await Next<SsidNotification>(n)).Ssid);
        await Next<StateNotification>(n, x => x.State == BeaconState.Started);
        // The test's own scan sees the beacon on the shared simulated card.
        Assert.Contains(await Scan(), x => x.Ssid == "EvdaraBeaconTest");

        Radio("Off");
        // The radio going off must abort the beacon. Turning it back on must restart it without a
        // new request.
        await Next<StateNotification>(n, x => x.State == BeaconState.Aborted);
        Radio("On");
        await Next<StateNotification>(n, x => x.State == BeaconState.Started);

        beacon.ControlState.IntendedState = BeaconState.Stopped;
        await Next<StateNotification>(n, x => x.State == BeaconState.Stopped);
        Assert.DoesNotContain(await Scan(), x => x.Ssid == "EvdaraBeaconTest");
        // RequestAllStatus sends the state and MAC again even though nothing changed.
        beacon.ControlState.RequestAllStatus();
        await Next<StateNotification>(n, x => x.State == BeaconState.Stopped);
        await Next<MacNotification>(n);
    }

    [Fact]
    public async Task Scanner_reports_networks_and_decoded_action_commands_and_recovers_from_radio_off()
    {
        // DateTime.MinValue counts the key file as changed, so SensorDataKey is loaded before
        // encoding.
        Configuration.Config.Singleton.LoadEvdaraData(DateTime.MinValue);
        var command = new Codec().EncodeSensorData(new SensorDataActionCommandAck { action = ActionCommandType.Ping, nonce = 7 });
        // Each line holds the SSID, the BSSID, the RSSI in dBm and the centre frequency in kHz.
        // The second SSID is the encoded command.
        File.WriteAllLines(Path.Combine(sim, "networks"), ["Office,00:11:22:33:44:55,-61,2437000", $"{command},00:11:22:33:44:66,-70,5500000"]);
        var scanner = ScannerMain.Start();
        var n = scanner.Notifications.ReadAllAsync();
        // Set before starting, and the first IntervalNotification echoes it.
        scanner.ControlState.IntendedScanInterval = TimeSpan.FromMilliseconds(300);
        scanner.ControlState.IntendedState = ScanState.Started;
        Assert.Equal(TimeSpan.FromMilliseconds(300), (await Next<Scan.Messages.IntervalNotification>(n)).Interval);
        var office = Assert.Single((await Next<Scan.Messages.ScanResultNotification>(n)).Networks, x => x.Ssid == "Office");
        Assert.Equal((PhysicalAddress.Parse("00-11-22-33-44-55"), -61.0, 2437000L), (office.Bssid, office.RssiInDbm, office.ChannelCenterFrequencyInKhz));
        var decoded = await Next<Scan.Messages.ActionCommandNotification>(n);
        // The BSSID is the one from the command's scan line, so a command stays tied to the
        // network that beaconed it.
        Assert.Equal((ActionCommandType.Ping, (byte)7, "00:11:22:33:44:66"), (decoded.Command.action, decoded.Command.nonce, MappedScanResult.StringifyMac(decoded.Bssid)));

        Radio("Off");
        await Next<Scan.Messages.StateNotification>(n, x => x.State == ScanState.Aborted);
        Radio("On");
        await Next<Scan.Messages.StateNotification>(n, x => x.State == ScanState.Started);
        scanner.ControlState.IntendedState = ScanState.Stopped;
        await Next<Scan.Messages.StateNotification>(n, x => x.State == ScanState.Stopped);
    }

    [Fact]
    public async Task Ssid_intents_apply_valid_static_names_and_encoded_sensor_data_only()
    {
        var cs = new BeaconerControlState();
        var channel = Channel.CreateUnbounded<Beacon.Messages.Notification>();
        var codec = new Codec();
        // Returns whether an SSID change was applied while the beacon is in the given state.
        Task<bool> Serve() => BeaconerMain.ServeRequests(cs, channel, codec, BeaconState.Stopped);

        cs.IntendedSsid = new SsidStaticIntent("Valid");
        Assert.True(await Serve());
        // The same intent again is no change.
        Assert.False(await Serve());
        cs.IntendedSsid = new SsidStaticIntent(new string('x', 33));
        // 33 bytes fails IsValidSsid and leaves the previous SSID in place.
        Assert.False(await Serve());
        Assert.Equal("Valid", cs.ActualSsid);

        cs.IntendedSsid = new SsidSensorDataIntent(new SensorDataActionCommandAck { action = ActionCommandType.Ping, nonce = 9 });
        Assert.True(await Serve());
        // The applied SSID is the codec's sealed encoding, not readable text.
        Assert.Equal(9, codec.DecodeActionCommand(cs.ActualSsid!)!.nonce);
    }

    /// <summary>
    /// (2412 − 2407) / 5 = 1, and 2484 is the special channel 14. (5500 − 5000) / 5 = 100, and
    /// (6115 − 5950) / 5 = 33. 3000 MHz is in no band and gives −1.
    /// </summary>
    [Theory]
    [InlineData(2412000, 1)]
    [InlineData(2484000, 14)]
    [InlineData(5500000, 100)]
    [InlineData(6115000, 33)]
    [InlineData(3000000, -1)]
    public void Mapped_scan_result_channel_comes_from_the_frequency_band(long kHz, int channel)
    {
        var result = new MappedScanResult(1, new Scan.Messages.NetworkInfo("n", PhysicalAddress.Parse("A1-B2-C3-D4-E5-F6"), -50.6, kHz));
        // Frequency is whole MHz, and the BSSID text is upper case with colons.
        Assert.Equal((channel, (int)(kHz / 1000), "A1:B2:C3:D4:E5:F6"), (result.Channel, result.Frequency, result.BSSID));
    }

    [Fact]
    public void Messages_without_what_their_sensor_type_needs_or_naming_another_state_change_nothing()
    {
        var (beaconer, scanner) = (new BeaconerControlState(), new ScannerControlState());
        // A CurrentUser without userType and username is rejected.
        Assert.False(Mappers.ApplyMessage(Mappers.TopicRoot + "in/beacon/sensorData", """{"sensorType":"CurrentUser"}""", beaconer, scanner));
        // Aborted can be reported but not requested, for the beacon and the scanner alike.
        Assert.False(Mappers.ApplyMessage(Mappers.TopicRoot + "in/beacon/state", "Aborted", beaconer, scanner));
        Assert.False(Mappers.ApplyMessage(Mappers.TopicRoot + "in/scan/state", "Aborted", beaconer, scanner));
        // Nothing was applied, so each intent keeps its initial value.
        Assert.Equal((null, BeaconState.Created, ScanState.Created), (beaconer.IntendedSsid, beaconer.IntendedState, scanner.IntendedState));
    }

    [Fact]
    public async Task Beacon_abort_handler_backs_off_waits_while_no_radio_is_on_and_restarts_a_faulty_adapter()
    {
        IBeaconAbortHandler handler = new BeaconAbortHandler();
        File.WriteAllText(Path.Combine(sim, "wfd.problem"), "12"); // a problem that is neither notable nor ignorable: the test beacon fails
        // Every call here must fail, and each failure's delay is compared.
        async Task<TimeSpan> Attempt() => Assert.IsType<Beacon.AbortResolutionFailure>(await handler.AttemptResolution(null)).Delay;

        // While a radio is on, the delay doubles from 200 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(200), await Attempt());
        Assert.Equal(TimeSpan.FromMilliseconds(400), await Attempt());
        Radio("Off");
        // With no radio on, the wait is a flat 5 s.
        Assert.Equal(TimeSpan.FromSeconds(5), await Attempt());
        Radio("On");
        // The backoff starts again at 200 ms once the radio is back.
        Assert.Equal(TimeSpan.FromMilliseconds(200), await Attempt());
        File.WriteAllText(Path.Combine(sim, "wfd.problem"), "43"); // a notable problem: restarting the Wi-Fi Direct adapter clears it
        Assert.IsType<Beacon.AbortResolutionSuccess>(await handler.AttemptResolution(null));
    }

    [Fact]
    public async Task Broker_messages_reach_the_agent_and_notifications_come_back()
    {
        // Port 1887 keeps the test clear of a broker on the default 1883.
        using var broker = Process.Start("mosquitto", "-p 1887");
        var beacon = BeaconerMain.Start();
        var scanner = ScannerMain.Start();
        using var stop = new CancellationTokenSource();
        var agent = Program.Run(beacon, scanner, stop.Token);
        var received = Channel.CreateUnbounded<object>();
        using var client = new MqttClientFactory().CreateMqttClient();
        // Topics are stored without TopicRoot so they compare with the short names below.
        client.ApplicationMessageReceivedAsync += e => received.Writer.WriteAsync((e.ApplicationMessage.Topic[Mappers.TopicRoot.Length..], e.ApplicationMessage.ConvertPayloadToString() ?? "")).AsTask();
        // Gives mosquitto time to listen before the client connects.
        await Task.Delay(500);
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1887).Build());
        await client.SubscribeAsync(Mappers.TopicRoot + "out/#");
        var messages = received.Reader.ReadAllAsync();
        async Task<string> Exchange(string topic, string payload, string outTopic, string? contains = null)
        {
            await client.PublishStringAsync(Mappers.TopicRoot + topic, payload);
            // A null contains matches any payload on the topic.
            return (await Next<(string Topic, string Payload)>(messages, x => x.Topic == outTopic && x.Payload.Contains(contains ?? ""))).Payload;
        }
        try
        {
            await Exchange("in/beacon/status", "", "out/beacon/state", "Created");
            await Exchange("in/beacon/ssid", "EvdaraMqttTest", "out/beacon/ssid", "EvdaraMqttTest");
            await Exchange("in/beacon/state", "Started", "out/beacon/state", "Started");
            await Exchange("in/scan/status", "", "out/scan/state", "Created");
            // The interval goes in as milliseconds and comes back as TimeSpan text, so 400 gives
            // 00:00:00.4.
            await Exchange("in/scan/interval", "400", "out/scan/interval", "00:00:00.4");
            // The scanner finds the beacon started two steps earlier on the same simulated card.
            await Exchange("in/scan/state", "Started", "out/scan/networks", "\"SSID\":\"EvdaraMqttTest\"");
            // sensorData replaces the static SSID with an encoded one.
            await Exchange("in/beacon/sensorData", """{"sensorType":"CurrentUser","userType":2,"username":"alice"}""", "out/beacon/ssid");
            var intent = Assert.IsType<SsidSensorDataIntent>(beacon.ControlState.ActualSsidSource);
            Assert.Equal("alice", Assert.IsType<SensorDataCurrentUser>(intent.SensorData).username);
        }
        finally
        {
            // Both are stopped even when an exchange fails, so neither keeps running into the next
            // test.
            beacon.ControlState.IntendedState = BeaconState.Stopped;
            scanner.ControlState.IntendedState = ScanState.Stopped;
            stop.Cancel();
            broker?.Kill();
        }
        // Cancelling the token must end Program.Run with a cancellation, not with another fault.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => agent);
    }
}
