namespace Evdara.WifiAgent;

/// <summary>
/// Event Log metadata.
/// </summary>
public class LogMetadata
{
}
