namespace Evdara.WifiAgent;

/// <summary>
/// Log Entry Data fields
/// </summary>
public class LogEntryData
{
    /// <summary>
    /// Log entry source name.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Log entry message.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Log entry remarks.
    /// </summary>
    public string? Remarks { get; set; }

    /// <summary>
    /// Log entry severity level.
    /// </summary>
    public string? Severity { get; set; }

    /// <summary>
    /// Log entry task category.
    /// </summary>
    public short TaskCategory { get; set; }
    
    /// <summary>
    /// Event log entry suggested action.
    /// </summary>
    /// <value>Recommended action text</value>
    public string? RecommendedAction { get; set; }
}
