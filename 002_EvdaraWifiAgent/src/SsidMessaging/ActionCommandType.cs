namespace Evdara.WifiAgent.SsidMessaging;

/// <summary>
/// The action an action command asks for, and its acknowledgement answers.
/// </summary>
public enum ActionCommandType
{
    Ping,
}
