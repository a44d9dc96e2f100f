/*
 * Holds zone-aware thresholds: a minimum percent of healthy local destinations (default 70) and a
 * minimum local endpoint count (default 1).
 */
namespace Titanium.Web.Proxy.Abstractions.Clusters
{
    /// <summary>Zone-aware minimum-local healthy percent.</summary>
    public sealed class ZoneAwareConfig
    {
        public int MinLocalHealthyPercent
        {
            get;
            init;
        } = 70;

        public int MinLocalEndpoints
        {
            get;
            init;
        } = 1;
    }
}
