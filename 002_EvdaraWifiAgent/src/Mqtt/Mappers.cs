using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evdara.WifiAgent.Beacon;
using Evdara.WifiAgent.Scan;
using Evdara.WifiAgent.Scan.Messages;

namespace Evdara.WifiAgent.Mqtt;

/// <summary>
/// Turns MQTT messages into the intents and status requests of the beaconer and the scanner, and
/// their notifications into MQTT messages. Topics are relative to TopicRoot; README.md lists them.
/// </summary>
public static class Mappers
{
    public const string TopicRoot = "evdara/wifiAgent/";

    /// <summary>
    /// The Mqtt classes carry public fields, and enums travel by name.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Applies one message from an "in/..." topic. Returns false when the topic or the payload is
    /// not understood, and nothing changes then.
    /// </summary>
    public static bool ApplyMessage(string topic, string payload, BeaconerControlState beaconer, ScannerControlState scanner)
    {
        switch (topic.StartsWith(TopicRoot) ? topic[TopicRoot.Length..] : topic)
        {
            case "in/beacon/state" when payload is "Started" or "Stopped":
                beaconer.IntendedState = Enum.Parse<Beacon.Messages.State>(payload);
                return true;
            case "in/beacon/ssid":
                beaconer.IntendedSsid = new SsidStaticIntent(payload);
                return true;
            case "in/beacon/sensorData" when ToSensorData(payload) is { } sensorData:
                beaconer.IntendedSsid = new SsidSensorDataIntent(sensorData);
                return true;
            case "in/beacon/status":
                beaconer.RequestAllStatus();
                return true;
            case "in/scan/state" when payload is "Started" or "Stopped":
                scanner.IntendedState = Enum.Parse<Scan.Messages.State>(payload);
                return true;
            case "in/scan/interval" when int.TryParse(payload, out var millis) && millis > 0:
                scanner.IntendedScanInterval = TimeSpan.FromMilliseconds(millis);
                return true;
            case "in/scan/status":
                scanner.RequestAllStatus();
                return true;
        }
        return false;
    }

    /// <summary>
    /// SensorDataHeader.sensorType tells which sensor data class the same JSON holds. A CurrentUser
    /// without a username can't be encoded, so it is not understood.
    /// </summary>
    private static object? ToSensorData(string payload)
    {
        try
        {
            return JsonSerializer.Deserialize<SensorDataHeader>(payload, JsonOptions)?.sensorType switch
            {
                SsidMessaging.SensorDataType.CurrentUser => JsonSerializer.Deserialize<SensorDataCurrentUser>(payload, JsonOptions) is { username: not null } user ? user : null,
                SsidMessaging.SensorDataType.ActionCommandAck => JsonSerializer.Deserialize<SensorDataActionCommandAck>(payload, JsonOptions),
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static (string Topic, string Payload) Map(Beacon.Messages.Notification notification) => notification switch
    {
        Beacon.Messages.MacNotification m => ("out/beacon/mac", Json(new { Mac = m.Mac is null ? null : MappedScanResult.StringifyMac(m.Mac) })),
        _ => ("out/beacon/" + Kind(notification), Json(notification)),
    };

    public static (string Topic, string Payload) Map(Scan.Messages.Notification notification) => notification switch
    {
        ScanResultNotification r => ("out/scan/networks", Json(r.Networks.Select(n => new MappedScanResult(r.Timestamp, n)))),
        ActionCommandNotification a => ("out/scan/actionCommand", Json(new ActionCommand { action = a.Command.action, nonce = a.Command.nonce, publisher = MappedScanResult.StringifyMac(a.Bssid) })),
        _ => ("out/scan/" + Kind(notification), Json(notification)),
    };

    /// <summary>
    /// "StateNotification" gives "state", "IntervalNotification" "interval".
    /// </summary>
    private static string Kind(object notification)
    {
        var name = notification.GetType().Name.Replace("Notification", "");
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    private static string Json(object value) => JsonSerializer.Serialize(value, value.GetType(), JsonOptions);
}
