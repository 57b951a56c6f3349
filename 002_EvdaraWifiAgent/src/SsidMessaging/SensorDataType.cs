namespace Evdara.WifiAgent.SsidMessaging;

/// <summary>
/// The kind of sensor data: SensorDataHeader.sensorType over MQTT, and the first byte the codec seals.
/// </summary>
public enum SensorDataType
{
    CurrentUser,
    ActionCommandAck,
}
