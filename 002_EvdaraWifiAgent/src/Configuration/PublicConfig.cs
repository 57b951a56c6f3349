namespace Evdara.WifiAgent.Configuration;

/// <summary>
/// This class is used to deserialize the value for log threshold
/// </summary>
class PublicConfig
{
    public PublicLoggingSection? Logging { get; set; }

    public MqttSection? Mqtt { get; set; }
}

class PublicLoggingSection
{
    /// <summary>
    /// Only this named subsection is read for the debug and console-logging switches.
    /// </summary>
    public PublicLoggingConfig? QuataVia { get; set; }
}

class PublicLoggingConfig
{
    public bool Debug { get; set; }
    public bool LogToConsole { get; set; }
}
