/*
 * Enumeration kinds: system information and the diagnostics list.
 */
namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers
{
    public enum IDiagsEnumType
    {
        SystemInfo,
        DiagsList
    }
}
