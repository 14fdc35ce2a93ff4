using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.Annotations.Attributes.Utilities;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DiagsHelper.HwDiags;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.HardwareDiags;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Utility;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.ShimLayer;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ErrorInfo = Torritix.SupportAssist.Client.DomainModel.ErrorDetails;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    [SupportedOSPlatform("windows")]
    [Plugin("{6AA494DC-D9D7-431C-9C1B-E762738B50B1}", "HardwareDiag plugin", Version = "1.0")]
    [Descriptor(Description = "Hardware diagnostic plugin")]
    [Publisher(Name = "Torritix Inc.", Website = "https://torritix.example", Support = "SupportAssist Client")]
    [PublishedInterface(typeof(IHardwareDiagnostics))]
    public class HardwareDiags : IAgentPlugin, IFrameworkPlugin, IHardwareDiagnostics, ISupportAssistPluginType
    {
        #region Variable

        private const string PluginName = "HardwareDiag plugin";
        private const string PluginVersion = "1.0";
        private const string PluginId = "{6AA494DC-D9D7-431C-9C1B-E762738B50B1}";
        private const string PluginDesc = "Hardware diagnostic plugin";
        private const string PublisherCompany = "Torritix Inc.";
        private const string PublisherWebsite = "https://torritix.example";
        private const string PublisherSupport = "SupportAssist Client";

        private readonly ILogger Logger = LogManager.GetLogger(typeof(HardwareDiags));

        private static readonly object _syncObject = new object();
        private static readonly object _requestSyncObj = new object();

        /// <summary>
        /// Diag Test Run Information
        /// </summary>
        private DiagsRunningInformation diagsRunningInformation = null;

        /// <summary>
        /// Hold Termination timeout period
        /// </summary>
        private int ScheduleScanCancellerEventTimeout { get; set; } = 120;

        /// <summary>
        /// Hold Plugin agent
        /// </summary>
        public static IAgent PluginAgent { get; set; }

        /// <summary>
        /// Stores the AutoReset Event for Schedule Scan cancellation
        /// </summary>
        private AutoResetEvent ScheduleScanCancellerEvent;

        public static IServiceProvider DependencyContainer { get; set; }

        /// <summary>
        /// MessageTracker instance
        /// </summary>
        private static IMessageTracker MessageTracker => DependencyContainer.GetService<IMessageTracker>();

        /// <summary>
        /// IMessageRouterManager instance
        /// </summary>
        private static IMessageRouterManager MessageRouter => DependencyContainer.GetService<IMessageRouterManager>();

        /// <summary>
        /// IDiagsHelper instance
        /// </summary>
        private static IDiagsHelper DiagsHelper => DependencyContainer.GetService<IDiagsHelper>();

        /// <summary>
        /// IScanHelper instance
        /// </summary>
        private static IHardwareScanDiagHelper ScanHelper => DependencyContainer.GetService<IHardwareScanDiagHelper>();

        /// <summary>
        /// PluginResolver instance
        /// </summary>
        private static IPluginResolver PluginResolver => DependencyContainer.GetService<IPluginResolver>();

        /// <summary>
        /// ResponseHandler instance
        /// </summary>
        private static ResponseHandler? ResponseHandler
            => DependencyContainer.GetService<ResponseHandler>();

        /// <summary>
        /// Holds maximum waiting time for parallel scan to complete
        /// </summary>
        private int MaximumParallelScanWaitingTimeInSecs { get; set; } = 300;

        /// <summary>
        /// Signalled by ResetState or by a failure in RunHardwareScan. It auto-resets, releasing
        /// one waiter per signal.
        /// </summary>
        private readonly AutoResetEvent waitForScanComplete = new AutoResetEvent(false);

        #endregion

        public HardwareDiags(IAgent agent)
        {
            PluginAgent = agent;
            DependencyContainer = DiagsContainer.Container;
        }

        public event EventHandler<MessageResponse>? OnProgressChanged;

        /// <summary>
        /// Get serive type anme
        /// </summary>
        /// <returns></returns>
        public Task<EServiceType> GetServiceTypeAsync() { return Task.Run(() => { return EServiceType.HardwareDiags; }); }

        /// <summary>
        /// Get agent plugin info
        /// </summary>
        /// <returns></returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion
            };
        }

        /// <summary>
        ///  Start the plugin while installing the plugins.
        /// </summary>
        public void OnStartPlugin()
        {
            // Clears a terminate left from a previous session. Otherwise EnumerationRunning would
            // refuse every request.
            Utility.Utility.SetIsTerminatedFlag(false);
            ShimLayerInitialization.PluginAgent = PluginAgent;

            if (ResponseHandler != null)
            {
                // Unsubscribing first keeps the handler registered once if the plugin is started
                // more than once.
                ResponseHandler.OnProgressStatusMessageReceive -= OnProgessChanged;
                ResponseHandler.OnProgressStatusMessageReceive += OnProgessChanged;
            }

            Logger.Info("Hardware Diagnostics Plugin load is initilized.");
        }

        /// <summary>
        /// Stops the plugin and unregisters it from the shim layer.
        /// </summary>
        public void OnStopPlugin()
        {
            // Unregistration runs in the background, so the terminated flag is set only after
            // UnRegisterAsync completes. The caller does not wait for either step.
            _ = Task.Run(() =>
            {
                this.Logger.Info($"Plugin stopped:{EServiceType.HardwareDiags}");
                var shimLayerInitialization = DependencyContainer.GetService<IShimLayerInitialization>();
                // Unregister with shim layer
                shimLayerInitialization?.UnRegisterAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                Utility.Utility.SetIsTerminatedFlag(true);
            });
        }

        /// <summary>
        /// GetSystemInfo API from DAPI.
        /// </summary>
        /// <param name="systemInfoRequest"> Enumeration request</param>
        /// <returns></returns>
        public Task GetSystemInfoAsync(SystemInfoRequest systemInfoRequest)
        {
            return Task.Run(() =>
            {
                // The shared static lock processes system-info, run-test, full-sys-info, app-crash
                // and BSOD requests one at a time. A request waiting in EnumerationRunning holds it
                // for up to the parallel-scan timeout.
                lock (_requestSyncObj)
                {
                    Logger.Debug("Enumeration request Input : " + JsonSerializer.Serialize(systemInfoRequest));
                    var validatedRequestForEnumeration = HardwareDiagsPluginUtility.ValidateAndFormEnumerationRequest(systemInfoRequest);
                    if (ProceedRequest(validatedRequestForEnumeration))
                    {
                        RunGetSystemInfo(validatedRequestForEnumeration!);
                    }
                }
            });
        }

        /// <summary>
        /// RunTest API from DAPI.
        /// </summary>
        /// <param name="runTestRequest">RunTet Request</param>
        public Task RunTestAsync(RunTestRequest runTestRequest)
        {
            return Task.Run(() =>
            {
                lock (_requestSyncObj)
                {
                    this.Logger.Debug("RunTest request Input : " + JsonSerializer.Serialize(runTestRequest));
                    var validatedRequestForRunTest = HardwareDiagsPluginUtility.ValidateAndFormRunTestRequest(runTestRequest);
                    if (ProceedRequest(validatedRequestForRunTest))
                    {
                        ExecuteRunTest(validatedRequestForRunTest!);
                    }
                }
            });
        }

        /// <summary>
        /// Invokes RunTest Api and Process the hardware test result
        /// </summary>
        /// <returns></returns>
        public async Task<DiagsRunningInformation> RunTestAsync()
        {
            // Resetting the field first keeps a previous scan's result from being returned if this
            // run fails.
            diagsRunningInformation = null;
            await Task.Run(() =>
            {
                Logger.Debug($"Running Hardware scan by scan source : {EScanSource.SupportAssist}");
                diagsRunningInformation = RunHardwareScan();
            });
            return diagsRunningInformation;
        }

        /// <summary>
        /// CancelJob API from Dapi
        /// </summary>
        /// <param name="request">Request details.</param>
        public Task CancelJobAsync(RequestDetails request)
        {
            return Task.Run(() =>
            {
                this.Logger.Debug("Cancel job request Input : " + JsonSerializer.Serialize(request));
                var validatedCancelJobRequest = HardwareDiagsPluginUtility.GetCommandFromCancelJobMessage(request);
                if (ProceedRequest(validatedCancelJobRequest))
                {
                    RunCancelJob(validatedCancelJobRequest!);
                }
            });
        }


        /// <summary>
        /// GetJobStatus API from DAPI.
        /// </summary>
        /// <param name="request">Request </param>
        public Task GetJobStatusAsync(BaseCommand request)
        {
            return Task.Run(() =>
            {
                this.Logger.Debug("Get job status request Input : " + JsonSerializer.Serialize(request));
                if (ProceedRequest(request))
                {
                    RunGetJobStatus(request!);
                }
            });
        }

        /// <summary>
        /// Terminate API from Dapi
        /// </summary>
        /// <param name="terminateRequest">Terminate request</param>
        public Task TerminateAsync(TerminateSessionRequest terminateRequest)
        {
            return Task.Run(() =>
            {
                this.Logger.Debug("Terminate request Input : " + JsonSerializer.Serialize(terminateRequest));
                RunTerminateRequest(HardwareDiagsPluginUtility.GetTerminateMessageFromTerminateApiMessage(terminateRequest));
            });
        }

        /// <summary>
        /// Generate FullSys info interface
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Task GenerateFullSysInfoAsync(FullSysInfoRequest request)
        {
            return Task.Run(() =>
            {
                this.Logger.Debug("Generate FullSysInfo request Input : " + JsonSerializer.Serialize(request));
                lock (_requestSyncObj)
                {
                    ProcessFullSysInfo(request);
                }
            });
        }

        /// <summary>
        /// Launch AppCrash diagnostic from UI.
        /// </summary>
        public Task GetAppCrashAsync(GetAppCrashRequest appCrashRequest)
        {
            return Task.Run(() =>
            {
                this.Logger.Debug("App Crash request Input : " + JsonSerializer.Serialize(appCrashRequest));
                if (appCrashRequest == null)
                    return;

                GetAppCrashArgs commandArgs = new GetAppCrashArgs(appCrashRequest);
                BaseCommand appCrashCommand = new BaseCommand
                {
                    MessageId = HardwareDiagsCommandTable.GetAppCrashDetailsCommand.MessageID,
                    Command = HardwareDiagsCommandTable.GetAppCrashDetailsCommand.Command,
                    Arguments = commandArgs
                };
                lock (_requestSyncObj)
                {
                    ExecuteGetAppCrash(appCrashCommand);
                }
            });
        }

        /// <summary>
        /// Launch BSOD diagnosis from SupportAssist UI
        /// </summary>
        public Task BSODCallAsync(BsodRequest bsodRequest)
        {
            return Task.Run(() =>
            {
                this.Logger.Debug("Bsod request Input : " + JsonSerializer.Serialize(bsodRequest));
                BsodRequestArgs arguments = new BsodRequestArgs(bsodRequest);
                BaseCommand command = new BaseCommand
                {
                    MessageId = HardwareDiagsCommandTable.BSODCallCommand.MessageID,
                    Command = HardwareDiagsCommandTable.BSODCallCommand.Command,
                    Arguments = arguments
                };

                lock (_requestSyncObj)
                {
                    ProcessBsodCallRequest(command);
                }
            });
        }

        /// <summary>
        /// Stops a pending core-service termination before the plugin marks a scan as active.
        /// </summary>
        private static void StopTerminationIfAlreadyTriggered()
            => DependencyContainer.GetService<ITerminateHelper>().StopTerminateTimer();

        /// <summary>
        /// Process and send request to MessageRouter for GetSystemInfo
        /// </summary>
        /// <param name="request">request command</param>
        /// <returns></returns>
        private void RunGetSystemInfo(BaseCommand request)
        {
            var enumerationRequest = request.Arguments as SystemInfoRequest;
            try
            {
                // Stop the termination process (if any)
                // We are using flag to catch running task state, because
                // ready to execute - and service type not set
                // So stop core service termination if any has
                // Otherwise once scan started, core service will interpret having a active service type
                // then core service will start the timer again.
                StopTerminationIfAlreadyTriggered();
                //Proceed if not qualified (no need for termination or cancellation) quit the method
                if (!ProceedGetSystem(request))
                {
                    return;
                }

                //Cancel any running scheduled Hardware scan
                if (!CancelScheduleScanIfRunning())
                {
                    return;
                }
                ScanHelper.ScanningData.ScanRequest = request;
                var enumerationListnerResponse = new List<RequestDetails> {
                        new RequestDetails {
                                RequestId = enumerationRequest!.RequestDetails.RequestId,
                                ScanSource = enumerationRequest.RequestDetails.ScanSource,
                                LaunchContext = enumerationRequest.RequestDetails.LaunchContext
                            }
                 };
                ScanHelper.ScanningData.RequestSources = enumerationListnerResponse;
                this.Logger.Info("processing received request for MessageId:" + request.MessageId + " and Command:" + request.Command);
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(request);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, new List<RequestDetails> { enumerationRequest!.RequestDetails });
                this.Logger.Error($"Exception occurred while running GetSystemInfoAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifes if cached result need to be served and dettermine the action if new request to be processed now or queue it
        /// </summary>
        /// <param name="request">Request details</param>
        /// <returns>True if can go head and perform terminate, false if not</returns>
        private bool ProceedGetSystem(BaseCommand request)
        {
            // A null ScanRequest means nothing is running, so the request proceeds.
            if (ScanHelper.ScanningData.ScanRequest != null)
            {
                //for enumeration requests: add request details to the list and return without doing anything
                if (ScanHelper.ScanningData.ScanRequest.MessageId.Equals("HardwareDevice", StringComparison.InvariantCultureIgnoreCase))
                {
                    EnumerationRequestArgs? systemRequest = request.Arguments as EnumerationRequestArgs;
                    if (systemRequest != null)
                    {
                        ScanHelper.ScanningData.RequestSources!.Add(systemRequest.RequestDetails);
                    }
                    Logger.Info("Enumeration scan is running, added the new request in the list");
                    return false;
                }

                var enumerationDataCache = ScanHelper.ScanningData.SystemInformation;
                //Check if system information is available
                if (enumerationDataCache != null && enumerationDataCache.DeviceListMessage != null && enumerationDataCache.DiagsListMessage != null)
                {
                    // Send cache response
                    MessageResponse response = new MessageResponse
                    {
                        ResponseData = enumerationDataCache,
                        Progress = 100,
                        ErrorDetails = null,
                        RequestDetails = new List<RequestDetails> { ((SystemInfoRequest)request.Arguments!).RequestDetails }
                    };
                    ResponseHandler!.SendProgressMessage(response);

                    Logger.Info("Cached enumeration result sent");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Process and send request to MessageRouter for RunTest
        /// </summary>
        /// <param name="request"></param>
        private void ExecuteRunTest(BaseCommand request)
        {
            var runTestRequestWrapper = request.Arguments as RunTestRequest;
            try
            {
                // Stop the termination process (if any)
                // We are using flag to catch running task state, because
                // ready to execute - and service type not set
                // So stop core service termination if any has
                // Otherwise once scan started, core service will interpret having a active service type
                // then core service will start the timer again.
                StopTerminationIfAlreadyTriggered();

                //Proceed if not qualified (no need for termination or cancellation) quit the method
                if (ScanHelper.ScanningData.ScanRequest != null && ScanHelper.ScanningData.ScanRequest.MessageId != "HardwareDevice")
                {
                    RunTestArgs? runArg = request.Arguments as RunTestArgs;

                    //If run test scan is running, check same or different scan and cancel only if different scan requested
                    if (CheckIfSameScanRunning(ScanHelper.ScanningData.ScanRequest, runArg!))
                    {
                        ScanHelper.ScanningData.RequestSources!.Add(runArg!.RequestDetails);
                        Logger.Info("Same scan is running - adding request details to the list");

                        return;//terminat, no need to proceed
                    }

                    //If another UI scan running, do not proceed with new scan
                    if (CheckIfAnyUserScanRunning(ScanHelper.ScanningData.RequestSources!, runArg!))
                    {
                        return;//terminat, no need to proceed
                    }

                    //Cancel any running scheduled Hardware scan
                    if (!CancelScheduleScanIfRunning())
                    {
                        return;//terminat, no need to proceed
                    }
                }

                // Waits for any running scan to finish. flushScanData is false so that the other
                // scan's ScanRequest is kept.
                if (!EnumerationRunning())
                {
                    this.Logger.Error("Failed to start RunTest");
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.EnumerationRequestRunning, new List<RequestDetails> { runTestRequestWrapper!.RequestDetails }, flushScanData: false);
                    return;
                }

                ScanHelper.ScanningData.ScanRequest = request;
                var runTestRequest = request.Arguments as RunTestRequest;
                // Enumeration data supplied with the test replaces the cached system information
                // used by ProceedGetSystem.
                if (runTestRequest!.systemInformation != null)
                {
                    ScanHelper.ScanningData.SystemInformation = runTestRequest.systemInformation;
                }

                var runTestRequestDetails = new List<RequestDetails> {
                        new RequestDetails {
                                RequestId = runTestRequest.RequestDetails.RequestId,
                                ScanSource = runTestRequest.RequestDetails.ScanSource,
                                LaunchContext = runTestRequest.RequestDetails.LaunchContext
                            }
                 };
                // Assigning a new list drops any listeners from a previous scan. Only the
                // requester of this test is notified.
                ScanHelper.ScanningData.RequestSources = runTestRequestDetails;
                this.Logger.Info("processing received request for MessageId:" + request.MessageId + " and Command:" + request.Command);
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(ScanHelper.ScanningData.ScanRequest);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, new List<RequestDetails>() { runTestRequestWrapper!.RequestDetails });
                this.Logger.Error($"Exception occurred while running RunTest: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if any UI scan running
        /// </summary>
        /// <param name="runningScan">currently running commands</param>
        /// <param name="newRunTestArgs">incoming arguments</param>
        /// <returns></returns>
        private bool CheckIfAnyUserScanRunning(List<RequestDetails> runningScan, RunTestArgs newRunTestArgs)
        {
            bool isManualOperation = false;
            // A running scan counts as a user scan if any listener was launched from the UI. The
            // error is reported to the new request only.
            if (runningScan.Any(x => x.LaunchContext == ELaunchContext.UI))
            {
                Logger.Info("Another UI scan is running");
                if (runningScan.Any(x => x.ScanSource == EScanSource.HWScanWebUI))
                {
                    SendAnotherUIScanInProgress(newRunTestArgs, iswebscan: true);
                }
                else
                {
                    SendAnotherUIScanInProgress(newRunTestArgs);
                }

                isManualOperation = true;//terminate, no need to proceed
            }

            return isManualOperation;
        }

        /// <summary>
        /// Process and send request to MessageRouter for CancelJob
        /// </summary>
        /// <param name="request">request csommand</param>
        private void RunCancelJob(BaseCommand request)
        {
            CancelJobArgs? cancelArgs = request.Arguments as CancelJobArgs;
            try
            {
                // Stop the termination process (if any)
                // We are using flag to catch running task state, because
                // ready to execute - and service type not set
                // So stop core service termination if any has
                // Otherwise once scan started, core service will interpret having a active service type
                // then core service will start the timer again.
                StopTerminationIfAlreadyTriggered();
                // Validation happens before the running-scan checks, so a malformed cancel is
                // reported as invalid even when nothing is running. A refused cancel leaves a
                // running scan tracked.
                if (!HardwareDiagsPluginUtility.IsValidCancelJobRequest(request))
                {
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.InvalidCancelJobCommand, new List<RequestDetails> { cancelArgs!.Request }, false);
                    return;
                }
                if (ScanHelper.ScanningData.ScanRequest == null)
                {
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.NoScanToCancel, new List<RequestDetails> { cancelArgs!.Request }, true);
                    return;
                }
                // Only a request that is currently a listener of the running scan may cancel it.
                if (!HardwareDiagsPluginUtility.IsCancelRequestSourceIsPartofListner(ScanHelper.ScanningData.RequestSources, cancelArgs!.Request))
                {
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.InvalidCancelScanRequest, new List<RequestDetails> { cancelArgs!.Request }, false);
                    return;
                }
                this.Logger.Info("processing received request for MessageId:" + request.MessageId + " and Command:" + request.Command);
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(request);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, new List<RequestDetails> { cancelArgs!.Request }, true);
                this.Logger.Error($"Exception occurred while running CancelJob: {ex.Message}");
            }
        }

        /// <summary>
        /// Process and send request to MessageRouter for GetJobStatus
        /// </summary>
        /// <param name="request">request command</param>
        private void RunGetJobStatus(BaseCommand request)
        {
            try
            {
                this.Logger.Info("Scan request received : Get job status");
                // Stop the termination process (if any)
                // We are using flag to catch running task state, because
                // ready to execute - and service type not set
                // So stop core service termination if any has
                // Otherwise once scan started, core service will interpret having a active service type
                // then core service will start the timer again.
                StopTerminationIfAlreadyTriggered();

                this.Logger.Info("processing received request for MessageId:" + request.MessageId + " and Command:" + request.Command);
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(request);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, null, false);
                this.Logger.Error($"Exception occurred while running GetJobStatus: {ex.Message}");
            }
        }

        /// <summary>
        /// Process and send request to MessageRouter for Terminate request
        /// </summary>
        /// <param name="request">Terminate request command</param>
        private void RunTerminateRequest(BaseCommand request)
        {
            TerminateSessionRequest? terminateApiMessage = request.Arguments as TerminateSessionRequest;
            try
            {
                // A terminate is refused unless its request passes the check against the current
                // listeners. The error then goes only to that request.
                if (!HardwareDiagsPluginUtility.CheckTerminateSessionRequestCanContinue(terminateApiMessage!.Request, ScanHelper.ScanningData.RequestSources))
                {
                    Logger.Info("Terminate Call Failed");
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.TerminateCallFailed, new List<RequestDetails> { terminateApiMessage.Request }, true);
                    return;
                }

                // Setting the flag before routing means any request waiting in EnumerationRunning
                // reports failure instead of starting.
                Utility.Utility.SetIsTerminatedFlag(true);

                Logger.Info("Processing terminate message");
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(request);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, new List<RequestDetails> { terminateApiMessage!.Request }, true);
                this.Logger.Error($"Error while processing Terminate request: {ex.Message}");
            }
        }

        /// <summary>
        /// Read Progress Messages from response Handler and raise the event and store the enumeration result.
        /// </summary>
        /// <param name="sender">object sender</param>
        /// <param name="progressMessage">Response Handler Progress message</param>
        private void OnProgessChanged(object? sender, MessageResponse progressMessage)
        {
            // The _syncObject lock keeps the cache update and the schedule-scan signal in the same
            // order as the progress messages arrive.
            lock (_syncObject)
            {
                ScanHelper.ScanningData.RecentResponseData = progressMessage;
                //Raise event
                RaiseProgressChangeEvent(progressMessage);
                // Any 100% progress message counts as the end of the cancelled schedule scan while
                // a cancellation is being awaited. This includes an error response raised by
                // RaiseScanErrorEvent, because those also carry Progress = 100.
                if (ScheduleScanCancellerEvent != null && progressMessage.Progress == 100)
                {
                    Logger.Info("Schedule scan cancellation successful");
                    // raise signal and dispose
                    SignalScheduleScanCancellation(progressMessage);
                }
            }
        }

        /// <summary>
        /// Raise Progress change event
        /// </summary>
        /// <param name="progressMessage">Progress message</param>
        private void RaiseProgressChangeEvent(MessageResponse progressMessage)
        {
            // Subscribers are invoked on a pool thread, so a slow handler cannot hold _syncObject
            // or stall the response handler. Because of this, the order of delivery between
            // messages is not guaranteed.
            _ = Task.Run(() =>
            {
                Logger.Debug("Scan Progress event raised with:" + progressMessage?.Progress);
                OnProgressChanged?.Invoke(this, progressMessage!);
            });
        }

        /// <summary>
        /// Raise Error event
        /// </summary>
        /// <param name="errorInfo">Error info</param>
        /// <param name="requestDetails">optinal arg- process request details</param>
        /// <param name="flushScanData">optinal arg- to flush the latest scan data of script, default is true</param>
        private void RaiseScanErrorEvent(ErrorInfo errorInfo, List<RequestDetails>? requestDetails = null, bool flushScanData = true)
        {
            MessageResponse? response = null;
            lock (_syncObject)
            {
                response = new MessageResponse
                {
                    ErrorDetails = errorInfo,
                    ResponseData = null,
                    Progress = 100
                };
                response.RequestDetails = ScanHelper.ScanningData.RequestSources;
            }
            // Explicit request details replace the tracked listeners, so the error reaches only
            // the request that failed. Passing an empty list, as ProceedRequest does, addresses no
            // request at all.
            if (requestDetails != null)
            {
                response.RequestDetails = requestDetails;
            }
            ScanHelper.ScanningData.RecentResponseData = response;
            // Clearing ScanRequest marks the plugin as idle, so the next request skips the
            // EnumerationRunning wait. Callers pass false when a different scan is still running
            // and must stay tracked.
            if (flushScanData)
            {
                ScanHelper.ScanningData.ScanRequest = null;
            }
            // Unlike RaiseProgressChangeEvent, subscribers run synchronously on the calling thread,
            // after the scan state has been updated.
            OnProgressChanged?.Invoke(this, response);
        }

        /// <summary>
        /// Process and send request to MessageRouter for AppCrashDiagnosis
        /// </summary>
        /// <param name="request">request command</param>
        private void ExecuteGetAppCrash(BaseCommand request)
        {
            var getAppCrashRequest = request.Arguments as GetAppCrashRequest;

            try
            {
                // Stop the termination process (if any)
                // We are using flag to catch running task state, because
                // ready to execute - and service type not set
                // So stop core service termination if any has
                // Otherwise once scan started, core service will interpret having a active service type
                // then core service will start the timer again.
                StopTerminationIfAlreadyTriggered();

                if (!EnumerationRunning())
                {
                    this.Logger.Error("Failed to start AppCrash");
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.AppCrashFailed, new List<RequestDetails> { getAppCrashRequest!.RequestDetails }, false);
                    return;
                }

                ScanHelper.ScanningData.ScanRequest = request;
                var appCrashListnerResponse = new List<RequestDetails> {
                        new RequestDetails {
                                RequestId = getAppCrashRequest!.RequestDetails.RequestId,
                                ScanSource = getAppCrashRequest.RequestDetails.ScanSource,
                                LaunchContext = getAppCrashRequest.RequestDetails.LaunchContext
                            }
                 };
                // RequestSources is replaced on the next line anyway, so this null check has no
                // effect on the final value.
                if (ScanHelper.ScanningData.RequestSources == null)
                    ScanHelper.ScanningData.RequestSources = new List<RequestDetails>();
                ScanHelper.ScanningData.RequestSources = appCrashListnerResponse;
                var getAppCrashArgs = request.Arguments as GetAppCrashRequest;
                // With no start time given, the search covers the last 7 days. The value is
                // formatted by DateTime.ToString with the current culture.
                if (string.IsNullOrWhiteSpace(getAppCrashArgs!.SearchFromDateTime))
                    getAppCrashArgs.SearchFromDateTime = DateTime.Now.AddDays(-7).ToString();

                // Validation runs after ScanRequest and RequestSources were already set. On
                // failure, RaiseScanErrorEvent with flush clears ScanRequest again.
                if (!HardwareDiagsPluginUtility.IsValidAppCrashRequest(request))
                {
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.InvalidRequest, new List<RequestDetails> { getAppCrashRequest.RequestDetails }, true);
                    return;
                }
                this.Logger.Info("processing received request for MessageId:" + request.MessageId + " and Command:" + request.Command);
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(request);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, new List<RequestDetails> { getAppCrashRequest!.RequestDetails }, true);
                this.Logger.Error($"Exception occurred while running GetJobStatus: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifies currently running scan status using scanning data
        /// </summary>
        /// <returns></returns>
        private bool EnumerationRunning()
        {
            if (ScanHelper.ScanningData.ScanRequest == null)
            {
                this.Logger.Debug("No scan running.");
                return true;
            }
            Logger.Info($"Scan is running for :{ScanHelper.ScanningData.ScanRequest.MessageId}");

            // Signal when idle time exceeds
            ScanHelper.ScanningData.ScanReadinessCheckEvent = new AutoResetEvent(false);
            // Blocks up to MaximumParallelScanWaitingTimeInSecs (300 s by default) for another
            // component to set ScanReadinessCheckEvent. The result is true when the event was
            // signalled and false on timeout, so a timed-out wait makes the caller reject its
            // request.
            bool signalled = ScanHelper.ScanningData.ScanReadinessCheckEvent.WaitOne(TimeSpan.FromSeconds(MaximumParallelScanWaitingTimeInSecs));
            // Wait a bit
            ScanHelper.ScanningData.ScanReadinessCheckEvent.WaitOne(TimeSpan.FromSeconds(2));
            // Close the event handle
            ScanHelper.ScanningData.ScanReadinessCheckEvent.Dispose();
            ScanHelper.ScanningData.ScanReadinessCheckEvent = null;
            Logger.Info($"Resuming termination, with signal: {signalled}");
            // A terminate that arrived while waiting wins over a successful signal, so the new
            // request is refused once the session is ending.
            if (Utility.Utility.isTerminated)
                return false;

            return signalled;
        }

        /// <summary>
        /// Process and send request to MessageRouter for BSOD Call Request
        /// </summary>
        /// <param name="request">request command</param>
        private void ProcessBsodCallRequest(BaseCommand request)
        {
            var bsodArgs = request.Arguments as BsodRequest;
            try
            {
                this.Logger.Info("Scan request received : Bsod");
                // Stop the termination process (if any)
                // We are using flag to catch running task state, because
                // ready to execute - and service type not set
                // So stop core service termination if any has
                // Otherwise once scan started, core service will interpret having a active service type
                // then core service will start the timer again.
                StopTerminationIfAlreadyTriggered();
                if (!EnumerationRunning())
                {
                    this.Logger.Error("Failed to start Bsod");
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.BSODProcessFailed, new List<RequestDetails> { bsodArgs!.RequestDetails }, false);
                    return;
                }

                // Validation comes before ScanRequest is set. The error goes to the BSOD requester.
                if (!HardwareDiagsPluginUtility.IsValidBSODRequest(request))
                {
                    RaiseScanErrorEvent(HardwareDiagsErrorInfo.InvalidBSODRequest, new List<RequestDetails> { bsodArgs!.RequestDetails });
                    return;
                }

                ScanHelper.ScanningData.ScanRequest = request;
                var bsodListnerResponse = new List<RequestDetails>() {
                        new RequestDetails {
                                RequestId = bsodArgs!.RequestDetails.RequestId,
                                ScanSource = bsodArgs.RequestDetails.ScanSource,
                                LaunchContext = bsodArgs.RequestDetails.LaunchContext
                            }
                 };
                ScanHelper.ScanningData.RequestSources = bsodListnerResponse;
                // Marks the scan as a BSOD scan before routing, so the progress handling elsewhere
                // can tell it apart.
                ScanHelper.ScanningData.BsodScanInfoStatus = new BsodScanInfoStatus()
                {
                    IsBsodScan = true,
                    BsodScanStatus = BsodScanStatus.BsodStarted
                };
                this.Logger.Info("processing received request for MessageId:" + request.MessageId + " and Command:" + request.Command);
                // Clear stored enumeration result data
                ScanHelper.ScanningData.RecentResponseData = null;
                MessageRouter.ProcessInternalRequest(request);
            }
            catch (Exception ex)
            {
                // Raise error event
                HardwareDiagsErrorInfo.RequestProcessingError.Description = string.Format(HardwareDiagsErrorInfo.RequestProcessingError.Description, request.MessageId);
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.RequestProcessingError, new List<RequestDetails> { bsodArgs!.RequestDetails });
                this.Logger.Error($"Exception occurred while running BSOD Call Request: {ex.Message}");
            }
        }

        /// <summary>
        /// A helper method to determine is same scan is running
        /// </summary>
        /// <param name="runningScan">currently running Run Test request details</param>
        /// <param name="newRunTestRequest">received run test request arguments</param>
        /// <returns>True if same scan detected or false</returns>
        private bool CheckIfSameScanRunning(BaseCommand runningScan, RunTestRequest newRunTestRequest)
        {
            // A running scan whose arguments are not RunTestRequest (for example an enumeration)
            // is never treated as the same scan.
            RunTestRequest? runningTest = runningScan.Arguments as RunTestRequest;
            if (runningTest == null || runningTest.SelectedDevices == null || newRunTestRequest == null || newRunTestRequest.SelectedDevices == null)
            {
                return false;//no need to proceed
            }
            else if (runningTest.SelectedDevices.Count != newRunTestRequest.SelectedDevices.Count)
            {
                return false;
            }
            else if (runningTest.SelectedDevices.Select(a => a.ScriptFileName + a.DeviceId)
                .Intersect(newRunTestRequest.SelectedDevices
                .Select(b => b.ScriptFileName + b.DeviceId)).ToList().Count != runningTest.SelectedDevices.Count)
            {
                return false;
            }

            Logger.Info("Same scan running status: true");
            return true;
        }

        /// <summary>
        /// Helper method to cancel any schedule scan if running
        /// </summary>
        /// <returns>True if cancellation is successful</returns>
        private bool CancelScheduleScanIfRunning()
        {
            bool isCancellationSuccess = true;
            RequestDetails? runningScheduleScanReq;
            try
            {
                Logger.Info("Checking any schedule scan to cancel if running");
                //Check if Scheduled Hardware scan running,If running cancel and proceed to new run request
                if (!ScanHelper.ScanningData.RequestSources!.Any(x => x.LaunchContext == ELaunchContext.Schedule))
                {
                    Logger.Info("Schedule scan is not running");
                    return isCancellationSuccess;// no need to proceed further
                }

                //Get schedule scan request details
                runningScheduleScanReq = ScanHelper.ScanningData.RequestSources!.FirstOrDefault(x => x.LaunchContext == ELaunchContext.Schedule);
                // Init cancellation call
                Logger.Info("Trying to cancel the running schedule scan");
                // The event exists before the cancel is sent, so a quick 100% reply is not missed.
                ScheduleScanCancellerEvent = new AutoResetEvent(false);
                // The cancel is sent through the public CancelJobAsync, which does not take
                // _requestSyncObj. This lets it run while the calling request still holds that
                // lock and blocks on ScheduleScanCancellerEvent below.
                _ = Task.Run(() => { return CancelJobAsync(runningScheduleScanReq!); });
                //wait ScheduleScanCancellerEventTimeout SECONDS for schedule scan cancellation signal
                // Wait here until it has been set
                isCancellationSuccess = ScheduleScanCancellerEvent.WaitOne(TimeSpan.FromSeconds(ScheduleScanCancellerEventTimeout));

                // RequestSources is emptied whether or not the wait succeeded. Afterwards the
                // schedule scan no longer counts as a listener, and a later
                // CancelScheduleScanIfRunning finds nothing to cancel.
                ScanHelper.ScanningData.RequestSources = new List<RequestDetails>();

                this.Logger.Info($"Schedule scan cancellation status: {isCancellationSuccess}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception occurred while canceling schedule scan :{ex.Message}");
                Logger.Debug(ex.StackTrace ?? "");
            }
            finally
            {
                // Set is not critical, so dereference whatever it is
                ScheduleScanCancellerEvent?.Dispose();
                ScheduleScanCancellerEvent = null;
            }
            // This is false only when the wait timed out. An exception leaves it true, so the
            // caller still goes ahead.
            return isCancellationSuccess;
        }

        /// <summary>
        /// A helper method to send "another UI scan in progress" to already running scan listener so that UI can respond the user accordingly
        /// </summary>
        /// <param name="runTestRequest">Incoming run test request details</param>
        private void SendAnotherUIScanInProgress(RunTestRequest runTestRequest, bool iswebscan = false)
        {
            try
            {
                List<RequestDetails> failedRequestDetails = new List<RequestDetails>();
                failedRequestDetails.Add(runTestRequest.RequestDetails);
                // now send the error
                MessageResponse response = new MessageResponse()
                {
                    ErrorDetails = iswebscan ? HardwareDiagsErrorInfo.WebScanInProgress : HardwareDiagsErrorInfo.UserScanInProgress,
                    Progress = 100,
                    RequestDetails = failedRequestDetails, //this field is used to identify to as which request ID to be responded
                    ResponseData = null
                };
                RaiseProgressChangeEvent(response);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while sending cancellation error. Details: {ex.Message}");
            }
        }

        /// <summary>
        /// A helper method to send cancellation instruction to listener if valid cancellation response recevied
        /// </summary>
        /// <param name="currentProgress">Progress message</param>
        private void SignalScheduleScanCancellation(MessageResponse currentProgress)
        {
            //cancellation is not waiting
            if (ScheduleScanCancellerEvent == null)
            {
                return;
            }

            //valid scan status
            if (currentProgress?.Progress == 100)
            {
                //release
                ScheduleScanCancellerEvent.Set();
            }
        }

        /// <summary>
        /// Verifes if request is in a valid state.
        /// </summary>
        /// <param name="request">Request details.</param>
        /// <returns></returns>
        public bool ProceedRequest(BaseCommand? request)
        {
            if (request == null)
            {
                this.Logger.Info("Invalid request received");
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.InvalidRequest, new List<RequestDetails>());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Process FullSysInfo
        /// </summary>
        /// <param name="request"></param>
        private void ProcessFullSysInfo(FullSysInfoRequest request)
        {
            // Stop the termination process (if any)
            // We are using flag to catch running task state, because
            // ready to execute - and service type not set
            // So stop core service termination if any has
            // Otherwise once scan started, core service will interpret having a active service type
            // then core service will start the timer again.
            StopTerminationIfAlreadyTriggered();

            if (!EnumerationRunning())
            {
                Logger.Error("failed to start FullSys Info file generation");
                RaiseScanErrorEvent(HardwareDiagsErrorInfo.FullSysInfoCallFailed, new List<RequestDetails> { request.RequestDetails }, false);
                return;
            }
            this.Logger.Info("Starting generation of FullSys Info file");
            BaseCommand command = new BaseCommand
            {
                MessageId = HardwareDiagsCommandTable.ProcessFullSysInfoCommand.MessageID,
                Command = HardwareDiagsCommandTable.ProcessFullSysInfoCommand.Command
            };
            // This command carries no Arguments. The requester is known only through
            // RequestSources.
            ScanHelper.ScanningData.ScanRequest = command;
            // As at the other entry points, RequestSources is replaced, so only this requester is
            // notified.
            ScanHelper.ScanningData.RequestSources = new List<RequestDetails>();
            ScanHelper.ScanningData.RequestSources.Add(new RequestDetails()
            {
                RequestId = request.RequestDetails.RequestId,
                ScanSource = request.RequestDetails.ScanSource,
                LaunchContext = request.RequestDetails.LaunchContext
            });
            MessageRouter.ProcessInternalRequest(command);
        }

        /// <summary>
        /// Runs a schedule-launched default scan and blocks until ResetState signals
        /// waitForScanComplete. It returns null on failure, timeout or a missing result.
        /// </summary>
        private DiagsRunningInformation? RunHardwareScan()
        {
            try
            {
                Logger.Info("Hardware Scan has been started.");
                //Populate scan state object
                diagsRunningInformation = null;
                // Drops a signal that no wait took, such as the one a failure below leaves.
                waitForScanComplete.Reset();

                var language = ScanHelper.DataStore.GetAppSettingsValueAsync(EAppSetting.ImportLanguage).ConfigureAwait(false).GetAwaiter().GetResult();
                var defaultHardwareScanScript = ScanHelper.PolicyManager.GetHwDiagnosticScriptsAsync("DefaultScan").ConfigureAwait(false).GetAwaiter().GetResult();
                List<SelectedDeviceInfo> selectedDevices = new List<SelectedDeviceInfo> { new SelectedDeviceInfo() { ScriptFileName = defaultHardwareScanScript, DeviceId = string.Empty } };
                RunTestRequest runTestRequestObj = new RunTestRequest()
                {
                    RequestDetails = new RequestDetails() { RequestId = System.Guid.NewGuid().ToString(), ScanSource = EScanSource.SupportAssist, LaunchContext = ELaunchContext.Schedule },
                    Language = language,
                    SelectedDevices = selectedDevices
                };
                HandlerUtilities.AddJobDetails(runTestRequestObj.RequestDetails.RequestId, EApiMessageId.ExecuteJob);
                // The state save is not awaited. GetAwaiter() without GetResult() neither waits
                // for it nor surfaces its exceptions.
                ScanHelper.DataStore.SaveCurrentAppStateAsync(new StateInfo() { Context = ELaunchContext.Schedule, CurrentOwner = EScanSource.SupportAssist, IsServiceBusy = true, IsUIBusy = false, OperationType = EOperationType.Scanning }).GetAwaiter();
                //Init Timeout blocker
                MessageTracker.Register(EMessageTrackerkey.ScanStatus, HardwareScanTimeoutResponse, 1320);
                // Removing the handler before adding it keeps a single subscription when scans are
                // repeated.
                OnProgressChanged -= HardwareScan_ProgressEvent;
                OnProgressChanged += HardwareScan_ProgressEvent;
                // This call is not awaited. The request is queued and the thread blocks on
                // waitForScanComplete, which is released only by ResetState or by the catch block
                // here.
                RunTestAsync(runTestRequestObj);
                //wait until scan completion
                waitForScanComplete.WaitOne();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred at RunHardwareScan method with message : " + ex.Message);
                diagsRunningInformation = null;
                waitForScanComplete.Set();
            }
            return diagsRunningInformation;
        }

        #region Window event handler

        private void HardwareScan_ProgressEvent(object? sender, MessageResponse e)
        {
            try
            {
                // A message with no request details cannot be matched to this scan. It ends the
                // wait with no result.
                if (e == null || e.RequestDetails == null || e.RequestDetails.Count == 0)
                {
                    Logger.Error("Diagnostic response is null or RequestId is null or empty, hence dropping the command");
                    diagsRunningInformation = null;
                    ResetState();
                }
                else
                {
                    Logger.Debug($"Remediation hardware scan progress received: {e.Progress}");
                    MessageTracker.ResetProgress(EMessageTrackerkey.ScanStatus);

                    //Populate enumeration data in cache
                    PopulateEnumerationDataInCache(e);

                    // Wait until scan complete
                    if (e.Progress == 100)
                    {
                        // Only a DiagsRunningInformation result, or a null one, finishes the scan.
                        // Any other payload at 100% is ignored, and the wait continues until the
                        // watchdog timeout.
                        if (e.ResponseData == null || e.ResponseData is DiagsRunningInformation)
                        {
                            Logger.Info($"Remediation hardware scan completed with progress: {e.Progress}");
                            diagsRunningInformation = e.ResponseData as DiagsRunningInformation;
                            // When ResponseData is null, a null result is passed on to the failure
                            // check and history save.
                            ProcessHardwareScanResult(diagsRunningInformation!);
                            ResetState();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred at HardwareScan_ProgressEvent method with message : " + ex.Message);
                diagsRunningInformation = null;
                ResetState();
            }
        }

        private void HardwareScanTimeoutResponse()
        {
            Logger.Error("Remediation Hardware scan progress timeout occurred");
            // On timeout the wait is released while diagsRunningInformation keeps its current
            // value, which is normally null.
            ResetState();
        }

        #endregion

        /// <summary>
        /// Updates global state variables.
        /// </summary>
        private void ResetState()
        {
            OnProgressChanged -= HardwareScan_ProgressEvent;
            MessageTracker.UnRegister(EMessageTrackerkey.ScanStatus);
            // Removes the "scanning" app state saved at the start of RunHardwareScan, so the
            // service is no longer reported as busy.
            ScanHelper.DataStore.RemoveCurrentAppStateAsync(EOperationType.Scanning, EScanSource.SupportAssist).ConfigureAwait(false).GetAwaiter().GetResult();
            // This must come last so that RunHardwareScan returns only after cleanup has finished.
            waitForScanComplete.Set();
        }

        private static void ProcessHardwareScanResult(DiagsRunningInformation runningInformation)
        {
            //Populate launch context
            DiagnosticScanInformation scanInfo = new DiagnosticScanInformation() { ScanSource = EScanSource.SupportAssist, LaunchContext = ELaunchContext.Schedule };
            scanInfo.DiagnosticFlowType = EDiagnosticFlowType.NoWait;
            IAlertManagement? alertManger = PluginResolver.GetExternalPlugin(PluginAgent, typeof(IAlertManagement), EServiceType.AlertManagement) as IAlertManagement;
            // Both plugins are resolved under EServiceType.AlertManagement, and either may be null
            // if that plugin is absent.
            INotificationManager? notificationPlugin = PluginResolver.GetExternalPlugin(PluginAgent, typeof(INotificationManager), EServiceType.AlertManagement) as INotificationManager;
            //Check for failed testes and trigger problem report with failed tests
            DiagsHelper.CheckforHardwareFailure(runningInformation, ScanHelper.DataStore, alertManger, notificationPlugin, scanInfo);
            //Save result in scan history
            DiagsHelper.SaveHardwareTestResult(runningInformation, ScanHelper.DataStore, scanInfo);
        }

        private void PopulateEnumerationDataInCache(MessageResponse message)
        {
            try
            {
                if (message.ResponseData is SystemInformation)
                {
                    this.Logger.Info("Store the enumeration result in Hardware Cached Enumeration Data.");
                    // Only a complete enumeration is cached. A partial result clears the cache so
                    // that stale data is not served.
                    if (message.Progress == 100)
                    {
                        SystemInformation? sysInfoData = message.ResponseData as SystemInformation;
                        HardwareDiagsUtility.CachedEnumerationData = new EnumerationData() { systemInformation = sysInfoData, DiagCategories = DiagsHelper.GetFinalEnumerationResult(sysInfoData!) };
                    }
                    else
                    {
                        HardwareDiagsUtility.CachedEnumerationData = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred at PopulateEnumerationDataInCache method with message : " + ex.Message);
                HardwareDiagsUtility.CachedEnumerationData = null;
            }
        }
    }
}
