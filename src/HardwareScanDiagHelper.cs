/*
 * Tracks the end of each hardware scan and turns it into follow-up work. It subscribes to the flow
 * manager's scan-status event. A first completion during a BSOD scan triggers an internal
 * available-components command. Any other completion reports step timeouts as errors, uploads
 * debug logs and clears the shared HardwareScanningInfo request state. Finally it signals any
 * waiter that the agent may be disposed. Its remaining members serve the rest of the plugin: they
 * map shim error codes to error details, build progress responses from the shared request sources,
 * append raw responses to debug files, and hold a device-to-index map with its counter.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Data;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.ShimLayer;
using Torritix.SupportAssist.Client.Utilities;
using System.Runtime.Versioning;
using static Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    [SupportedOSPlatform("windows")]
    public class HardwareScanDiagHelper : IHardwareScanDiagHelper
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(HardwareScanDiagHelper));
        private string programDataDir;
        private readonly IPluginResolver PluginResolver;

        private readonly IMessageRouterManager MessageRouter;

        private readonly ResponseHandler ResponseHandler;

        /// <summary>
        /// Resolved through the plugin resolver on every access rather than stored, so each read
        /// asks the external plugin again and may be null if the cast fails.
        /// </summary>
        public ICentralDataStore DataStore => (PluginResolver.GetExternalPlugin(PluginAgent, typeof(ICentralDataStore)) as ICentralDataStore);
        /// <summary>
        /// Blocks synchronously on the async install-details call; the result is cached by ??=, but
        /// a null result is not, so a later read queries the data store again.
        /// </summary>
        public string ProgramDataDir { get { return programDataDir ??= DataStore?.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ProgramDataDir; } }
        public IPolicyManager PolicyManager => (PluginResolver.GetExternalPlugin(PluginAgent, typeof(IPolicyManager)) as IPolicyManager);

        public HardwareScanningInfo ScanningData { get; set; }

        public HardwareScanDiagHelper(IFlowManager flowManager, IMessageRouterManager messageRouterManager, IPluginResolver pluginResolver, ResponseHandler responseHandler, HardwareScanningInfo scanningData)
        {
            // Removing before adding leaves at most one subscription of this instance's handler on
            // the flow manager.
            flowManager.OnScanStatusChanged -= OnScanStatusChanged;
            flowManager.OnScanStatusChanged += OnScanStatusChanged;
            MessageRouter = messageRouterManager;
            PluginResolver = pluginResolver;
            ResponseHandler = responseHandler;
            ScanningData = scanningData;
            DeviceIndexMapping = new Dictionary<string, int>();
            // The device counter starts at 1, matching the value ResetDeviceMapping restores.
            DeviceCounter = 1;
        }

        /// <summary>
        /// This Function would be invoked when Scan is completed either due to timeout or successful completion.
        /// </summary>
        /// <param name="status"></param>
        private void OnScanStatusChanged(object sender, FlowManagerReturnData status)
        {
            Logger.Debug("OnScanStatusChanged called with status :" + status);
            // A BSOD scan finishes in two stages: the first completion clears the flag and starts
            // the follow-up command, returning early so ScanRequest stays intact, because
            // GetCurrentAvailableComponentCommand reads its BsodRequestArgs; the next completion,
            // with the flag now false, takes the normal path below.
            if (ScanningData.BsodScanInfoStatus.IsBsodScan)
            {
                ScanningData.BsodScanInfoStatus.IsBsodScan = false;
                // Run on the thread pool so the flow manager's event call is not held up by
                // routing the follow-up request.
                Task.Run(() => RunScript());
                return;//Slot scan of Bsod will be completed at this point
            }
            Logger.Info("Scan status changed reason:" + status.completedReason + ", flow step:" + status.flowStepName);
            // Must run before ScanRequest is cleared below, because the timeout path needs the
            // current request and request sources to address the error message.
            HandleScanStatusChangedEvents(status);
            // Resetting to an empty list rather than null keeps later readers such as
            // GetProgressResponse and UploadDebugLogsOnFailure working without a null request
            // list.
            ScanningData.RequestSources = new List<RequestDetails>();
            ScanningData.ScanRequest = null;
            ScanningData.DiagRunningInformation = null;
            SignalScanReadinessEvent();
        }

        /// <summary>
        /// Signals the Disposal waiter that current scans is completed and aggent can be disposed.
        /// </summary>
        private void SignalScanReadinessEvent()
        {
            Task.Run(() =>
            {
                // If no waiter has created the readiness event, there is nothing to signal and the
                // call does nothing.
                if (ScanningData.ScanReadinessCheckEvent != null)
                {
                    ScanningData.ScanReadinessCheckEvent.Set();
                }
            });
        }

        public void ResetDeviceMapping()
        {
            DeviceIndexMapping.Clear();
            DeviceCounter = 1;
        }

        public Dictionary<string, int> DeviceIndexMapping { get; set; }
        public int DeviceCounter { get; set; }

        private void RunScript()
        {
            // The command is built before RecentResponseData is cleared, and both happen before
            // the request is routed internally.
            BaseCommand scriptCommand = GetCurrentAvailableComponentCommand();
            ScanningData.RecentResponseData = null;
            MessageRouter.ProcessInternalRequest(scriptCommand);
        }

        /// <summary>
        /// Constructs the command based on request for reteriving current available components 
        /// </summary>
        /// <returns></returns>
        private BaseCommand GetCurrentAvailableComponentCommand()
        {
            SelectedDeviceInfo selectedDeviceInfo = new SelectedDeviceInfo()
            {
                ScriptFileName = ScanningData.ScriptList.First()
            };

            // The follow-up command carries over the request details, language, parent handle and
            // process id of the original BSOD request, so its response reaches the same client.
            var bsodArgs = ScanningData.ScanRequest.Arguments as BsodRequestArgs;

            return new BaseCommand
            {
                MessageId = HardwareDiagsCommandTable.GetCurrentAvailableCompCommand.MessageID,
                Command = HardwareDiagsCommandTable.GetCurrentAvailableCompCommand.Command,
                Arguments = new RunTestArgs
                {
                    RequestDetails = bsodArgs.RequestDetails,
                    Language = bsodArgs.Language,
                    ParentHandle = bsodArgs.ParentHandle,
                    ProcessId = bsodArgs.ProcessId,
                    SelectedDevices = new List<SelectedDeviceInfo> { selectedDeviceInfo }
                }
            };
        }

        /// <summary>
        /// Method to log iDIAG Response to debug files
        /// </summary>
        /// <param name="fileName">file in which content has to be logged</param>
        /// <param name="content">content to be logged</param>
        /// <param name="iscleanupRequired">boolean to check wether old data has to be cleared or not before adding new content</param>
        public void WriteIdiagResponseToFile(string fileName, string content, bool iscleanupRequired = false)
        {
            try
            {
                // Each entry is preceded by a blank-line separator holding the local time, which
                // keeps appended responses apart in the file.
                content = "\n\n*******************************************" + DateTime.Now.ToString() + "*******************************************\n" + content;

                // The file lives in the process's current working directory, not in
                // ProgramDataDir.
                var path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
                // When cleanup is requested the old file is deleted first, so the file ends up
                // holding only this entry.
                if (iscleanupRequired)
                {
                    File.Delete(path);
                }
                File.AppendAllText(path, content);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the progress response for the current diagnostics run
        /// </summary>
        public MessageResponse GetProgressResponse(DiagsRunningInformation diagsRunningInfo, DiagnosticProgress currentProgress, ErrorDetails hwDiagsError)
        {
            return new MessageResponse
            {
                ErrorDetails = hwDiagsError,
                Progress = currentProgress.Progress,
                RequestDetails = ScanningData.RequestSources,
                ResponseData = diagsRunningInfo
            };
        }

        private bool HandleScanStatusChangedEvents(FlowManagerReturnData status)
        {
            // A cancelled scan reports nothing and returns false; any reason other than CANCEL or
            // TIMEOUT also returns false without reporting.
            if (status.completedReason == ECompletedReason.CANCEL)
            {
                return false;
            }
            bool requestRemoved = false;
            if(status.completedReason == ECompletedReason.TIMEOUT) // when execution of any flow step took more time this is seen.
            {
                // The timeout handler runs before ScanRequest is nulled, because it needs the
                // request to send the error.
                HandleStepTimeOutEvent(status.flowStepName);
                ScanningData.ScanRequest = null;
                requestRemoved = true;
            }            
            return requestRemoved;
        }

        private void HandleStepTimeOutEvent(string flowName)
        {
            Logger.Error("Scan timeout happened, aborting the scan");
            ErrorDetails errorDetails = HardwareDiagsErrorInfo.UnhandledTimeOut;
            // With no request in progress the error message is skipped, but debug logs are still
            // collected and possibly uploaded below.
            if (ScanningData.ScanRequest != null)
            {
                // A step name that matches none of the cases below keeps the UnhandledTimeOut
                // error set above.
                EHwFlowName applicableStep = EnumUtility<EHwFlowName>.TryParse(flowName);
                switch (applicableStep)
                {
                    case EHwFlowName.Initialize:
                        errorDetails = HardwareDiagsErrorInfo.InitializeTimeOut;
                        break;
                    case EHwFlowName.GetSystemInformation:
                        errorDetails = HardwareDiagsErrorInfo.SystemInformationTimeOut;
                        break;
                    case EHwFlowName.GetDiagsInformation:
                        errorDetails = HardwareDiagsErrorInfo.DiagsInformationTimeOut;
                        break;
                    case EHwFlowName.SendResponseToClient:
                        errorDetails = HardwareDiagsErrorInfo.SendResponseTimeOut;
                        break;
                    case EHwFlowName.RunDiagnostics:
                        errorDetails = HardwareDiagsErrorInfo.RunDiagnosticsTimeOut;
                        break;
                    case EHwFlowName.GetBsodInfo:
                        errorDetails = HardwareDiagsErrorInfo.GetBSODInfoTimeOut;
                        break;
                    case EHwFlowName.GetFullSysInfo:
                        errorDetails = HardwareDiagsErrorInfo.GetFullSysInfoTimeOut;
                        break;
                    case EHwFlowName.GetAppCrashInfo:
                        errorDetails = HardwareDiagsErrorInfo.GetAppCrashInfoTimeOut;
                        break;                    
                    case EHwFlowName.TerminateSession:
                        errorDetails = HardwareDiagsErrorInfo.TerminateSessionTimeOut;
                        break;
                    default:
                        break;
                }
                this.ResponseHandler.SendErrorMessageToInternalClient(ScanningData.ScanRequest, errorDetails, ScanningData.RequestSources);                
            }
            UploadDebugLogsOnFailure();
        }

       public void UploadDebugLogsOnFailure()
        {
            // Always gathers the same three log types: agent collect, modules collect and TSR
            // results.
            List<DebugLogsRequest> debugLogs = new List<DebugLogsRequest>();
            debugLogs.Add(CommonUtility.GetDebugLogInfo(EDebugLogType.AgentCollect));
            debugLogs.Add(CommonUtility.GetDebugLogInfo(EDebugLogType.ModulesCollect));
            debugLogs.Add(CommonUtility.GetDebugLogInfo(EDebugLogType.TSRResults));
            if (ScanningData.RequestSources != null && ScanningData.RequestSources.Count > 0)
            {
                var request = ScanningData.RequestSources.FirstOrDefault();
                // Upload happens only when at least one request source exists and the first one
                // did not come from the SupportAssist UI; a null first entry also leads to upload.
                if (request is null || !(request.ScanSource == EScanSource.SupportAssistUI))
                {
                    (PluginResolver.GetExternalPlugin(PluginAgent, typeof(IFileUpload)) as IFileUpload).UploadDebugLogsAsync(debugLogs);
                }
            }
        }

        public ErrorDetails MapShimErrorCode(ShimErrorCode errorCode)
        {
            // DataCollectionFailed and GetSystemInformationFailed share one error; any code not
            // listed here maps to UnknownShimException.
            switch (errorCode)
            {
                case ShimErrorCode.ProcessAlreadyExists:
                    return HardwareDiagsErrorInfo.ProcessAlreadyRunning;
                case ShimErrorCode.DataCollectionFailed:
                case ShimErrorCode.GetSystemInformationFailed:
                    return HardwareDiagsErrorInfo.DataCollectionException;
                case ShimErrorCode.IntializeShimFailed:
                    return HardwareDiagsErrorInfo.IntializeShimException;
                case ShimErrorCode.CategorizationConversionFailed:
                    return HardwareDiagsErrorInfo.CategorizationConversionException;
                case ShimErrorCode.DeregistrationFailed:
                    return HardwareDiagsErrorInfo.DeRegistration;
                case ShimErrorCode.DiagnosticClientPluginLoadFailure:
                    return HardwareDiagsErrorInfo.DiagnosticClientPluginLoadFailure;
                case ShimErrorCode.InstrumentationClientPluginLoadFailure:
                    return HardwareDiagsErrorInfo.InstrumentationClientPluginLoadFailure;
                case ShimErrorCode.InvalidScriptConfiguration:
                    return HardwareDiagsErrorInfo.InvalidScriptConfiguration;
                default:
                    return HardwareDiagsErrorInfo.UnknownShimException;
            }
        }
    }
}
