namespace Evdara.WifiAgent.Beacon;

/// <summary>
/// Carries no members, so records compare equal as values.
/// </summary>
public record SsidIntent;
