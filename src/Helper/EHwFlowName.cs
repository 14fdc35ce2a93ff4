namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper
{
    /// <summary>
    /// Names of the flow steps. The first member is the default that an unknown step name parses
    /// to, so it must not be one of the names that map to a specific timeout error.
    /// </summary>
    public enum EHwFlowName
    {
        FLOW_INITIALIZE,
        FLOW_GETSYSINFO,
        FLOW_GETDIAGINFO,
        FLOW_SENDENUMERATIONRESPONSETOCLIENT,
        Initialize,
        GetSystemInformation,
        GetDiagsInformation,
        SendResponseToClient,
        FetchSystemInfo,
        FetchDiagsInfo,
        SendEnumrationToClient,
        RunDiags,
        RunDiagnostics,
        InitializeBSOD,
        GetBSODInfo,
        GetBsodInfo,
        Initialization,
        RunSyncForFullSysInfo,
        GetFullSysInfo,
        GetAppCrashInfo,
        CloseUI,
        TerminateSession
    }
}
