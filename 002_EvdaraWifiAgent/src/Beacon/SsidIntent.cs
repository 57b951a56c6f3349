namespace Evdara.WifiAgent.Beacon;

/// <summary>
/// Carries no members, so records compare equal as values.
/// </summary>
public record SsidIntent;

/// <summary>
/// A fixed network name, beaconed as given once Codec.IsValidSsid accepts it.
/// </summary>
public record SsidStaticIntent(string Ssid) : SsidIntent;

/// <summary>
/// Sensor data (Mqtt.SensorDataCurrentUser or Mqtt.SensorDataActionCommandAck), beaconed as the
/// SSID the codec encodes from it.
/// </summary>
public record SsidSensorDataIntent(object SensorData) : SsidIntent;
