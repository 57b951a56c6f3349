namespace Evdara.WifiAgent.Configuration;

class EvdaraData
{
    public required string AssetEncryptionKey { get; set; }
}

class InstallConfig
{
    /// <summary>
    /// Nullable so an absent setting can be told apart from an explicit false.
    /// </summary>
    public bool? DebugEnabled { get; set; }
}

class InstallData
{
    public required string Env { get; set; }
    public required string MqttSecret { get; set; }
    public required InstallConfig Config { get; set; }
}
