using Newtonsoft.Json;

namespace Evdara.WifiAgent.Configuration;

/// <summary>
/// The agent's settings, read from their JSON files beside the program: the public config
/// (config.json) and the install data (installData.json) once, the Evdara data (evdaraData.json)
/// when LoadEvdaraData is called. A missing file leaves its part null.
/// </summary>
class Config
{
    public static Config Singleton { get; } = new();

    public PublicConfig? Public { get; } = Read<PublicConfig>("config.json");

    public InstallData? Install { get; } = Read<InstallData>("installData.json");

    /// <summary>
    /// EvdaraData's assetEncryptionKey, the key the SSID codec seals and opens sensor data with.
    /// </summary>
    public string? SensorDataKey { get; private set; }

    /// <summary>
    /// Reads evdaraData.json when it was written after since, and takes its key.
    /// </summary>
    public void LoadEvdaraData(DateTime since)
    {
        if (File.GetLastWriteTime(Path.Combine(AppContext.BaseDirectory, "evdaraData.json")) > since)
        {
            SensorDataKey = Read<EvdaraData>("evdaraData.json")?.AssetEncryptionKey;
        }
    }

    private static T? Read<T>(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }
}
