/*
 * An abort resolution result for success, passing the final beacon interface to its base.
 */
namespace Evdara.WifiAgent.Beacon;

internal record AbortResolutionSuccess : AbortResolutionResult
{
    public AbortResolutionSuccess(IBeaconInterface finalBeaconInterface) : base(finalBeaconInterface) {}
}
