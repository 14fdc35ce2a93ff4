/*
 * Constant pairs naming the plugin's commands, grouped under seven MessageID values: enumeration,
 * running tests, blue screens, full system information, app crashes, termination and cancelling.
 * Within a group the Command values name the entry command and the steps after it. The same
 * Command text recurs across groups ("Initialize" under four, "Initiate" under two), so only the
 * pair identifies a command. Two pairs are each declared twice under different class names and
 * cannot be told apart by comparing values.
 */
namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper
{
    /// <summary>
    /// The plugin's commands: MessageID names the handler (MessageID + "Api") that the router hands
    /// the command to, and Command the step that handler runs.
    /// </summary>
    public static class HardwareDiagsCommandTable
    {
        /// <summary>
        /// These strings become handler names by appending "Api", so "HardwareDevice" leads to
        /// "HardwareDeviceApi"; changing one renames the handler the router looks for.
        /// </summary>
        private const string HardwareDevice = "HardwareDevice", HardwareDiags = "HardwareDiags", Bsod = "Bsod",
            FullSysInfo = "FullSysInfo", SystemHistory = "SystemHistory", Terminate = "Terminate", CancelJob = "CancelJob";

        public static class DoEnumerationCommand { public const string MessageID = HardwareDevice, Command = "DoEnumeration"; }
        public static class InitializeShimLayerforEnumerationCommand { public const string MessageID = HardwareDevice, Command = "Initialize"; }
        public static class GetSysInfofrEnumerationCommand { public const string MessageID = HardwareDevice, Command = "GetSysInfo"; }
        public static class GetDiagInfofrEnumerationCommand { public const string MessageID = HardwareDevice, Command = "GetDiagInfo"; }
        public static class SendEnumerationResponseToClientCommand { public const string MessageID = HardwareDevice, Command = "SendEnumerationResponseToClient"; }

        public static class RunTestCommand { public const string MessageID = HardwareDiags, Command = "RunDiags"; }
        /// <summary>
        /// Same pair as RunTestCommand, ("HardwareDiags", "RunDiags"), so nothing that compares
        /// MessageID and Command can tell the two apart.
        /// </summary>
        public static class GetCurrentAvailableCompCommand { public const string MessageID = HardwareDiags, Command = "RunDiags"; }
        public static class RunDiagnosticsCommand { public const string MessageID = HardwareDiags, Command = "RunDiagnostics"; }

        public static class BSODCallCommand { public const string MessageID = Bsod, Command = "Initiate"; }
        public static class InitializeShimLayerforBSODCommand { public const string MessageID = Bsod, Command = "Initialize"; }
        public static class GetBSODInfoCommand { public const string MessageID = Bsod, Command = "GetBSODInfo"; }

        public static class ProcessFullSysInfoCommand { public const string MessageID = FullSysInfo, Command = "Initiate"; }
        /// <summary>
        /// A const may read one declared after it in the same class: nameof(Initiate) yields
        /// "Initiate", so Command is "Initiate" and this pair equals ProcessFullSysInfoCommand's.
        /// </summary>
        public static class InitiateFullSysInfoCommand { public const string MessageID = FullSysInfo, Command = Initiate, Initiate = nameof(Initiate); }
        public static class InitializeShimLayerforFullSysInfoCommand { public const string MessageID = FullSysInfo, Command = Initialize, Initialize = nameof(Initialize); }
        public static class GetFullSysInfoCommand { public const string MessageID = FullSysInfo, Command = GetFullSysInfo, GetFullSysInfo = nameof(GetFullSysInfo); }

        public static class GetAppCrashDetailsCommand { public const string MessageID = SystemHistory, Command = "GetAppCrash"; }
        public static class InitializeShimLayerforAppCrashCommand { public const string MessageID = SystemHistory, Command = "Initialize"; }
        public static class GetAppCrashInfoCommand { public const string MessageID = SystemHistory, Command = "GetAppCrashInfo"; }

        public static class TerminateCommand { public const string MessageID = Terminate, Command = "CloseAgent"; }
        public static class TerminateSessionCommand { public const string MessageID = Terminate, Command = "TerminateSession"; }

        /// <summary>
        /// Both parts are "CancelJob"; IsValidCancelJobRequest requires both to match before it
        /// checks the request id.
        /// </summary>
        public static class CancelJobCommand { public const string MessageID = CancelJob, Command = CancelJob; }
    }
}
