using Newtonsoft.Json;

namespace Evdara.WifiAgent.Configuration;

/// <summary>
/// This class is used to deserialize the values in the section of the config that refers to MQTT
/// </summary>
class MqttSection
{
    /// <summary>
    /// Field initialisers are the defaults kept when the MQTT section omits a value.
    /// </summary>
    [JsonProperty("host")]
    private string _host = "127.0.0.1";
    [JsonProperty("port")]
    private int _port = 1887;
    [JsonProperty("qos")]
    private ushort _qos = 1;
    /// <summary>
    /// Reconnect period, 1000 by default; the unit is not set here.
    /// </summary>
    [JsonProperty("reconnectPeriod")]
    private int _reconnectPeriod = 1000;

    public string Host { get { return _host; } }
    public int Port { get { return _port; } }
    public ushort Qos { get { return _qos; } }
    public int ReconnectPeriod { get { return _reconnectPeriod; } }

    public Credential? Credential { get; set; }
}

/// <summary>
/// The broker login: the user name from the MQTT section; the password is InstallData.MqttSecret.
/// </summary>
class Credential
{
    public string? Username { get; set; }
}
