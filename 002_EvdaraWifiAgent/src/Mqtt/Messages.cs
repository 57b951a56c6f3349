using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Evdara.WifiAgent.Mqtt;

public class SensorDataHeader
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SsidMessaging.SensorDataType sensorType;
}

public class SensorDataCurrentUser
{
    public byte userType;
    public string username;
}

public class SensorDataActionCommandAck
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SsidMessaging.ActionCommandType action;

    public byte nonce;
}

public class ActionCommand
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SsidMessaging.ActionCommandType action;

    public byte nonce;

    public string publisher;
}

public class MappedScanResult
{
    public long Timestamp { get; init; }

    public string BSSID { get; init; }

    public string SSID { get; init; }

    public int RSSI { get; init; }

    public int Channel { get; init; }

    public int Frequency { get; init; }

    /// <summary>
    /// Frequency is truncated to whole MHz, so a centre of 2437500 kHz gives Frequency 2437 while
    /// the channel lookup uses the unrounded 2437.5.
    /// </summary>
    public MappedScanResult(long timestamp, Scan.Messages.NetworkInfo result)
    {
        var frequencyMHz = result.ChannelCenterFrequencyInKhz / 1000.0;
        var bssid = StringifyMac(result.Bssid);
        Timestamp = timestamp;
        SSID = result.Ssid;
        BSSID = bssid;
        Frequency = (int)frequencyMHz;
        Channel = FrequencyToChannel(frequencyMHz);
        RSSI = (int)result.RssiInDbm;
    }

    /// <summary>
    /// PhysicalAddress.ToString yields uppercase hex with no separators; this inserts a colon every
    /// two characters, e.g. "A1B2C3D4E5F6" becomes "A1:B2:C3:D4:E5:F6".
    /// </summary>
    public static string StringifyMac(System.Net.NetworkInformation.PhysicalAddress mac)
    {
        var macStr = mac.ToString();
        return string.Join(":", Enumerable.Range(0, macStr.Length / 2)
                                          .Select(i => macStr.Substring(i * 2, 2)));
    }

    private static int FrequencyToChannel(double frequencyMHz)
    {
        if (frequencyMHz>=2400 && frequencyMHz <= 2484)
        {
            if (frequencyMHz == 2484)
            {
                return 14;
            }
            // 2.4 GHz channels sit 5 MHz apart from channel 1 at 2412 MHz, e.g. 2437 MHz gives
            // (25/5)+1 = 6; 2484 is special-cased because it breaks that spacing.
            return (int)Math.Round((frequencyMHz - 2412)/5.0) + 1;
        }
        else if (frequencyMHz >= 5180 && frequencyMHz <= 5825)
        {
            // 5 GHz channels count from 36 at 5180 MHz in 5 MHz steps, e.g. 5500 MHz gives 64+36 =
            // 100.
            return (int) Math.Round((frequencyMHz - 5180) / 5.0) + 36;
        }
        else if (frequencyMHz >= 5955 && frequencyMHz <= 7115)
        {
            // 6 GHz channels restart at 1 from 5955 MHz, so 6115 MHz gives 33.
            return (int)Math.Round((frequencyMHz - 5955) / 5.0) + 1;
        }
        // Frequencies outside every band are logged and reported as channel -1 rather than
        // rejected.
        Logger.LogByID(53408, frequencyMHz.ToString());
        return -1;
    }
}
