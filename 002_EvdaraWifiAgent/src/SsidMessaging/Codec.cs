using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Evdara.WifiAgent.Configuration;

namespace Evdara.WifiAgent.SsidMessaging;

/// <summary>
/// Sensor data SSIDs. An SSID is the base64url text (no padding) of salt ‖ ciphertext ‖ tag, at
/// most 24 bytes so that the text stays within 32: salt is 4 random bytes; with K the UTF-8 bytes
/// of Config.SensorDataKey, ciphertext is the payload XOR HMAC-SHA256(K, 0x00 ‖ salt) and tag the
/// first 4 bytes of HMAC-SHA256(K, 0x01 ‖ salt ‖ ciphertext). The payload is a SensorDataType
/// byte, then for CurrentUser the userType byte and the username's UTF-8 bytes (the first 14),
/// for ActionCommandAck the ActionCommandType byte and the nonce. Action commands that other
/// devices beacon have the ActionCommandAck form, so one decoding serves both; an SSID whose tag,
/// length or type does not fit decodes to null.
/// </summary>
public class Codec
{
    private const int SALT_LENGTH = 4, TAG_LENGTH = 4, MAX_LENGTH = 24;

    /// <summary>
    /// 1 to 32 bytes of UTF-8, the 802.11 limit.
    /// </summary>
    public static bool IsValidSsid(string ssid) => Encoding.UTF8.GetByteCount(ssid) is >= 1 and <= 32;

    /// <summary>
    /// Null while there is no sensor data key.
    /// </summary>
    public string? EncodeSensorData(object sensorData)
    {
        byte[] payload = sensorData switch
        {
            Mqtt.SensorDataCurrentUser user => [(byte)SensorDataType.CurrentUser, user.userType,
                .. Encoding.UTF8.GetBytes(user.username).Take(MAX_LENGTH - SALT_LENGTH - TAG_LENGTH - 2)],
            Mqtt.SensorDataActionCommandAck ack => [(byte)SensorDataType.ActionCommandAck, (byte)ack.action, ack.nonce],
            _ => throw new ArgumentException($"Not sensor data: {sensorData.GetType()}", nameof(sensorData)),
        };
        if (Key() is not { } key) { return null; }
        var salt = RandomNumberGenerator.GetBytes(SALT_LENGTH);
        byte[] body = [.. salt, .. Xor(key, salt, payload)];
        return Base64Url.EncodeToString([.. body, .. Tag(key, body)]);
    }

    public Mqtt.ActionCommand? DecodeActionCommand(string ssid)
    {
        var bytes = new byte[MAX_LENGTH];
        if (Key() is not { } key || !Base64Url.IsValid(ssid) || !Base64Url.TryDecodeFromChars(ssid, bytes, out var length)
            || length != SALT_LENGTH + 3 + TAG_LENGTH) { return null; }
        var body = bytes[..(length - TAG_LENGTH)];
        if (!CryptographicOperations.FixedTimeEquals(Tag(key, body), bytes.AsSpan(body.Length, TAG_LENGTH))) { return null; }
        var payload = Xor(key, body[..SALT_LENGTH], body[SALT_LENGTH..]);
        if (payload[0] != (byte)SensorDataType.ActionCommandAck) { return null; }
        return new Mqtt.ActionCommand { action = (ActionCommandType)payload[1], nonce = payload[2] };
    }

    private static byte[]? Key() => Config.Singleton.SensorDataKey is { } key ? Encoding.UTF8.GetBytes(key) : null;

    private static byte[] Xor(ReadOnlySpan<byte> key, byte[] salt, byte[] data)
    {
        var stream = HMACSHA256.HashData(key, [0, .. salt]);
        return data.Select((b, i) => (byte)(b ^ stream[i])).ToArray();
    }

    private static byte[] Tag(ReadOnlySpan<byte> key, byte[] body) => HMACSHA256.HashData(key, [1, .. body])[..TAG_LENGTH];
}
