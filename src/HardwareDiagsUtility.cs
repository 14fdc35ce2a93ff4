using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    /// <summary>State the plugin keeps between scans.</summary>
    public static class HardwareDiagsUtility
    {
        /// <summary>The last complete enumeration a scheduled scan received.</summary>
        public static EnumerationData? CachedEnumerationData { get; set; }
    }

    /// <summary>A complete enumeration with the categories that hold devices.</summary>
    public class EnumerationData
    {
        public SystemInformation systemInformation { get; set; }
        public List<DiagCategory> DiagCategories { get; set; }
    }
}
