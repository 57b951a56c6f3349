/*
 * Declares an empty abstract record, usable only as a base for derived records.
 */
namespace Evdara.WifiAgent.Beacon.Messages
{
    public abstract record Notification
    {
    }
}
