/*
 * Fixed error answers for the plugin, each an ErrorNumber and an English description built once
 * through the one factory below when the class is first used. Numbers fall in three blocks:
 * HWD-1000 to HWD-1017 for requests the plugin rejects or fails to handle, HWD-2000 to HWD-2008
 * for failures of the diagnostics engine, and HWD-3000 to HWD-3009 for steps that ran out of time.
 * No two fields share a number, so ErrorNumber alone tells a receiver which error it got.
 * ResponseHandler.SendErrorMessageToInternalClient can carry one of these to the host as a final
 * 100% response.
 */
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    /// <summary>The errors the plugin answers its callers with.</summary>
    public static class HardwareDiagsErrorInfo
    {
        public static readonly ErrorDetails InvalidRequest = Error("HWD-1000", "The request is invalid.");
        /// <summary>
        /// The description holds a {0} placeholder that nothing here fills, so it reaches a caller
        /// literally unless formatted first; string.Format with "DoEnumeration" would give "The
        /// request DoEnumeration could not be processed."
        /// </summary>
        public static readonly ErrorDetails RequestProcessingError = Error("HWD-1001", "The request {0} could not be processed.");
        public static readonly ErrorDetails UserScanInProgress = Error("HWD-1002", "Another scan started by the user is in progress.");
        public static readonly ErrorDetails WebScanInProgress = Error("HWD-1003", "Another scan started from the web is in progress.");
        public static readonly ErrorDetails EnumerationRequestRunning = Error("HWD-1004", "Another scan is running; the test could not start.");
        public static readonly ErrorDetails InvalidCancelJobCommand = Error("HWD-1005", "The cancel request is malformed.");
        public static readonly ErrorDetails NoScanToCancel = Error("HWD-1006", "No scan is running to cancel.");
        /// <summary>
        /// Describes the case where HardwareDiagsPluginUtility.IsCancelRequestSourceIsPartofListner
        /// is false: no listener of the running scan has the cancel's request id.
        /// </summary>
        public static readonly ErrorDetails InvalidCancelScanRequest = Error("HWD-1007", "The cancel request does not come from a listener of the running scan.");
        public static readonly ErrorDetails TerminateCallFailed = Error("HWD-1008", "The session could not be terminated.");
        public static readonly ErrorDetails FullSysInfoCallFailed = Error("HWD-1009", "Full system information could not be generated.");
        public static readonly ErrorDetails AppCrashFailed = Error("HWD-1010", "App crash information could not be collected.");
        public static readonly ErrorDetails BSODProcessFailed = Error("HWD-1011", "The blue screen diagnosis could not start.");
        public static readonly ErrorDetails InvalidBSODRequest = Error("HWD-1012", "The blue screen request is invalid.");
        public static readonly ErrorDetails BSODCallFailed = Error("HWD-1013", "The blue screen diagnosis failed.");
        public static readonly ErrorDetails EnumerationRequestProcessingFailed = Error("HWD-1014", "The enumeration request could not be processed.");
        public static readonly ErrorDetails EnumerationInvocationFailed = Error("HWD-1015", "The device enumeration failed.");
        public static readonly ErrorDetails DiagRequestProcessingFailed = Error("HWD-1016", "The diagnostics request could not be processed.");
        public static readonly ErrorDetails DiagProgressProcessingFailed = Error("HWD-1017", "The diagnostics result could not be processed.");

        /// <summary>
        /// Engine-side failures start here; HWD-2008 at the end of this block has the most general
        /// description and fits an engine failure that none of the others names.
        /// </summary>
        public static readonly ErrorDetails ProcessAlreadyRunning = Error("HWD-2000", "The diagnostics engine is already running.");
        public static readonly ErrorDetails DataCollectionException = Error("HWD-2001", "The diagnostics engine could not collect the system data.");
        public static readonly ErrorDetails IntializeShimException = Error("HWD-2002", "The diagnostics engine could not be initialized.");
        public static readonly ErrorDetails CategorizationConversionException = Error("HWD-2003", "The diagnostics engine could not categorize the devices.");
        public static readonly ErrorDetails DeRegistration = Error("HWD-2004", "The plugin could not unregister from the diagnostics engine.");
        public static readonly ErrorDetails DiagnosticClientPluginLoadFailure = Error("HWD-2005", "The diagnostic client plugin failed to load.");
        public static readonly ErrorDetails InstrumentationClientPluginLoadFailure = Error("HWD-2006", "The instrumentation client plugin failed to load.");
        public static readonly ErrorDetails InvalidScriptConfiguration = Error("HWD-2007", "The diagnostic script configuration is invalid.");
        public static readonly ErrorDetails UnknownShimException = Error("HWD-2008", "The diagnostics engine failed.");

        /// <summary>
        /// Timeouts start here: HWD-3001 to HWD-3009 each name one step, such as initializing the
        /// engine or reading blue screens, while HWD-3000 names no step and fits a timeout none of
        /// them covers.
        /// </summary>
        public static readonly ErrorDetails UnhandledTimeOut = Error("HWD-3000", "The scan timed out.");
        public static readonly ErrorDetails InitializeTimeOut = Error("HWD-3001", "Initializing the diagnostics engine timed out.");
        public static readonly ErrorDetails SystemInformationTimeOut = Error("HWD-3002", "Reading the system information timed out.");
        public static readonly ErrorDetails DiagsInformationTimeOut = Error("HWD-3003", "Reading the diagnostics list timed out.");
        public static readonly ErrorDetails SendResponseTimeOut = Error("HWD-3004", "Sending the response timed out.");
        public static readonly ErrorDetails RunDiagnosticsTimeOut = Error("HWD-3005", "Running the diagnostics timed out.");
        public static readonly ErrorDetails GetBSODInfoTimeOut = Error("HWD-3006", "Reading the blue screens timed out.");
        public static readonly ErrorDetails GetFullSysInfoTimeOut = Error("HWD-3007", "Reading the full system information timed out.");
        public static readonly ErrorDetails GetAppCrashInfoTimeOut = Error("HWD-3008", "Reading the app crashes timed out.");
        public static readonly ErrorDetails TerminateSessionTimeOut = Error("HWD-3009", "Terminating the session timed out.");

        /// <summary>
        /// Each call makes a new ErrorDetails with only ErrorNumber and Description set, so any
        /// other member keeps its default. The factory reads no field, so the order in which the
        /// fields above are declared does not matter.
        /// </summary>
        private static ErrorDetails Error(string number, string description) => new ErrorDetails { ErrorNumber = number, Description = description };
    }
}
