namespace Evdara.WifiAgent.Event;

/// <summary>
/// Named log IDs; each value is an ID of LogEntries.yaml, where its English message stands.
/// </summary>
public static class MessageEN
{
    public enum MessageLogID
    {
        WifiDirect_beacon_mac = 54011,
        Advertiser_start_exception = 54421,
        Advertiser_stop_exception = 54422,
        Timeout_while_stopping_advertiser_publisher = 54423,
        WifiDirect_beacon_unhealthy_publisher_status = 54901,
        WifiDirect_beacon_unhealthy_started = 54902,
        WifiDirect_beacon_mac_failure = 54903,
        WifiDirect_beacon_mac_cached_failure = 54904,
    }
}
