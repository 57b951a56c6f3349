using Evdara.WifiAgent.Beacon;
using Evdara.WifiAgent.Configuration;
using Evdara.WifiAgent.Mqtt;
using Evdara.WifiAgent.Scan;
using MQTTnet;
using MQTTnet.Protocol;

namespace Evdara.WifiAgent;

/// <summary>
/// The agent's start: the beaconer and the scanner, and the broker connection that carries their
/// intents in and their notifications out. Runs until the process is ended.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        // With CancellationToken.None, Run never returns.
        await Run(BeaconerMain.Start(), ScannerMain.Start(), CancellationToken.None);
    }

    /// <summary>
    /// Connects to the broker of MqttSection, and connects again each ReconnectPeriod (ms) while
    /// the connection is lost. Ends only by the cancellation, with OperationCanceledException.
    /// </summary>
    internal static async Task Run(BeaconerContext beaconer, ScannerContext scanner, CancellationToken cancel)
    {
        // Without an mqtt section, MqttSection's defaults are used.
        var section = Config.Singleton.Public?.Mqtt ?? new MqttSection();
        // Qos is cast as is; MQTT defines levels 0 to 2.
        var qos = (MqttQualityOfServiceLevel)section.Qos;
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer(section.Host, section.Port)
            .WithCredentials(section.Credential?.Username, Config.Singleton.Install?.MqttSecret)
            .Build();
        using var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e =>
        {
            // A message with no payload becomes "", which in/beacon/ssid takes as an empty SSID.
            var payload = e.ApplicationMessage.ConvertPayloadToString() ?? "";
            if (!Mappers.ApplyMessage(e.ApplicationMessage.Topic, payload, beaconer.ControlState, scanner.ControlState))
            {
                // 55402 carries the topic and payload of a message that changed nothing.
                Logger.LogByID(55402, e.ApplicationMessage.Topic, payload);
            }
            return Task.CompletedTask;
        };

        async Task Publish<T>(System.Threading.Channels.ChannelReader<T> notifications, Func<T, (string Topic, string Payload)> map)
        {
            await foreach (var notification in notifications.ReadAllAsync(cancel))
            {
                // Each notification is mapped before waiting, so while disconnected each publisher
                // holds one notification and reads no more.
                var (topic, payload) = map(notification);
                while (!client.IsConnected) await Task.Delay(section.ReconnectPeriod, cancel);
                // The connection may drop after the check. A publish that fails is logged as 55403
                // and not retried.
                try
                {
                    await client.PublishStringAsync(Mappers.TopicRoot + topic, payload, qos, cancellationToken: cancel);
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    Logger.LogByID(55403, topic, x.Message);
                }
            }
        }
        // The publishers start before the first connect and wait on IsConnected. The task is not
        // awaited, so their faults are not seen here.
        _ = Task.WhenAll(Publish<Beacon.Messages.Notification>(beaconer.Notifications, Mappers.Map), Publish<Scan.Messages.Notification>(scanner.Notifications, Mappers.Map));

        while (true)
        {
            if (!client.IsConnected)
            {
                try
                {
                    await client.ConnectAsync(options, cancel);
                    // Subscribing after each connect keeps in/# messages coming after a reconnect,
                    // whatever the broker kept of the session.
                    await client.SubscribeAsync(Mappers.TopicRoot + "in/#", qos, cancel);
                    Logger.LogByID(55001, section.Host, section.Port.ToString());
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    // A failed connect is logged and tried again after ReconnectPeriod.
                    Logger.LogByID(55401, section.Host, section.Port.ToString(), x.Message);
                }
            }
            // Cancellation ends Run here, or in ConnectAsync, with OperationCanceledException.
            await Task.Delay(section.ReconnectPeriod, cancel);
        }
    }
}
