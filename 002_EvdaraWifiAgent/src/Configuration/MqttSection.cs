namespace Evdara.WifiAgent.Configuration;

/// <summary>
/// This class is used to deserialize the values in the section of the config that refers to MQTT
/// </summary>
class MqttSection
{
    /// <summary>
    /// Field initialisers are the defaults kept when the MQTT section omits a value.
    /// </summary>
    private string _host = "127.0.0.1";
    private int _port = 1887;
    private ushort _qos = 1;
    /// <summary>
    /// Reconnect period, 1000 by default; the unit is not set here.
    /// </summary>
    private int _reconnectPeriod = 1000;

    public string Host { get { return _host; } }
    public int Port { get { return _port; } }
    public int ReconnectPeriod { get { return _reconnectPeriod; } }

    public Credential? Credential { get; set; }
}
