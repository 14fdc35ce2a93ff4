/*
 * Runs a hardware enumeration as a chain of flow steps and carries out each stage when its command
 * reaches Invoke. For "DoEnumeration" it builds the step list: optional shim initialization,
 * system info, diagnostic info, then the final response. The system-info and diag-info stages call
 * the shim layer's enumeration and convert the results through adaptors into
 * Helper.ScanningData.SystemInformation, then signal COMPLETED or NOTCOMPLETED to the flow
 * manager. Shared state lives in Helper.ScanningData: the cancellation token, system information,
 * request sources and scan request. Order matters: the system-info stage creates the
 * SystemInformation object that the diag-info stage fills in, and the last stage reads both lists
 * before clearing the request.
 */
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.ShimLayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{
    /// <summary>
    /// Handler for the enumeration commands, built on DiagsBaseHandler, which supplies Helper,
    /// FlowManager, ResponseHandler and MessageRouter.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class HardwareDeviceApi : DiagsBaseHandler
    {
        /// <summary>
        /// One logger shared by every instance of the class.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(HardwareDeviceApi));
        private readonly IShimLayerInitialization _shimLayerInitialization;
        private readonly IShimLayerEnumeration _shimLayerEnumeration;

        /// <summary>
        /// Guards the two shim enumeration calls so that they never run at the same time on one
        /// instance. Each call replaces the shared CancellationToken, and running both at once
        /// would let one overwrite the other's token.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Passes the shared collaborators to the base handler and keeps the two shim interfaces:
        /// initialization is used by "Initialize", and enumeration by the system-info and diag-info
        /// stages.
        /// </summary>
        public HardwareDeviceApi(IMessageRouterManager messageRouterManager, IHardwareScanDiagHelper hardwareScanDiagHelper, IFlowManager flowManager, ResponseHandler responseHandler, IShimLayerInitialization shimLayerInitialization, IShimLayerEnumeration shimLayerEnumeration) : base(messageRouterManager, hardwareScanDiagHelper, flowManager, responseHandler)
        {
            _shimLayerInitialization = shimLayerInitialization;
            _shimLayerEnumeration = shimLayerEnumeration;
        }

        /// <summary>
        /// Invokes IDiags step execution through command.
        /// </summary>
        /// <param name="message">The message to execute</param>
        public override void Invoke(BaseCommand message)
        {
            Logger.Info("IDiags Enumeration has started.");

            bool isSuccess = true;
            // This default is what gets reported for a non-shim exception. Only a ShimException
            // replaces it, with the mapped error code.
            ErrorDetails errorDetails = HardwareDiagsErrorInfo.EnumerationRequestProcessingFailed;
            try
            {


                // An unrecognised command matches no case, so it does nothing and signals no step
                // status to the flow manager.
                switch (message.Command)
                {
                    case "DoEnumeration":
                        CreateStepsAndRunFlow(message);
                        break;
                    case "Initialize":
                        InitializeShimLayer(_shimLayerInitialization);
                        break;
                    case "GetSysInfo":
                        GetSysInfoFromShimLayer(message);
                        break;
                    case "GetDiagInfo":
                        GetDiagInfoFromShimLayer(message);
                        break;
                    case "SendEnumerationResponseToClient":
                        CreateEnumerationResponseAndSendToClient();
                        // COMPLETED is signalled only after the final response has been sent,
                        // which closes the flow.
                        FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.COMPLETED.ToString());
                        Logger.Info("Enumeration completed successfully");
                        break;
                }
            }
            catch (ShimException shimException)
            {
                isSuccess = false;
                Logger.Error($"Error while performing IDiags Enumeration: {shimException.Message} {shimException.StackTrace}");
                errorDetails = this.Helper.MapShimErrorCode(shimException.ErrorCode);

                // After a user abort the token is left in ScanningData; any other shim error
                // clears it.
                if (shimException.ErrorCode != ShimErrorCode.USER_ABORTED)
                {
                    this.Helper.ScanningData.CancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error($"Error while performing IDiags Enumeration: {ex.Message} {ex.StackTrace}");
            }

            if (!isSuccess)
            {
                // Replacing SystemInformation discards any device or diag lists collected so far.
                // The error is then sent to the internal client, the step is marked NOTCOMPLETED,
                // and debug logs are uploaded.
                this.Helper.ScanningData.SystemInformation = new SystemInformation();
                ResponseHandler.SendErrorMessageToInternalClient(this.Helper.ScanningData.ScanRequest, errorDetails, this.Helper.ScanningData.RequestSources);
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.NOTCOMPLETED.ToString());
                this.Helper.UploadDebugLogsOnFailure();
            }
        }

        /// <summary>
        /// Builds the ordered step list for one enumeration and hands it to the flow manager. The
        /// system-info, diag-info and response steps reuse the incoming message's Arguments.
        /// </summary>
        private void CreateStepsAndRunFlow(BaseCommand message)
        {
            List<IFlowStep>? flowSteps = new List<IFlowStep>();

            // The initialization step is added only when IDiags is not yet initialized. The list
            // therefore has four steps on first use and three afterwards.
            if (!this.Helper.ScanningData.IsIdiagInitialized)
            {
                IFlowStep initializeShimStep = new FlowStep(EHwFlowName.FLOW_INITIALIZE.ToString(), new BaseCommand()
                {
                    MessageId = HardwareDiagsCommandTable.InitializeShimLayerforEnumerationCommand.MessageID,
                    Command = HardwareDiagsCommandTable.InitializeShimLayerforEnumerationCommand.Command,
                    Parameters = new List<KeyValuePair<string, object>>()
                }, HardwareDiagsApi.NamePipeConnectionTimeOutInSecs);
                flowSteps.Add(initializeShimStep);
            }

            BaseCommand commandGetSysInfo = new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.GetSysInfofrEnumerationCommand.MessageID,
                Command = HardwareDiagsCommandTable.GetSysInfofrEnumerationCommand.Command,
                Arguments = message.Arguments
            };

            // This step and the two after it pass a fixed 300 in the argument position where the
            // initialization step passes HardwareDiagsApi.NamePipeConnectionTimeOutInSecs.
            IFlowStep stepGetSysInfo = new FlowStep(EHwFlowName.FLOW_GETSYSINFO.ToString(), commandGetSysInfo, 300);
            flowSteps.Add(stepGetSysInfo);

            IFlowStep stepGetDiagInfo = new FlowStep(EHwFlowName.FLOW_GETDIAGINFO.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.GetDiagInfofrEnumerationCommand.MessageID,
                Command = HardwareDiagsCommandTable.GetDiagInfofrEnumerationCommand.Command,
                Arguments = message.Arguments
            }, 300);
            flowSteps.Add(stepGetDiagInfo);

            IFlowStep sendEnumerationResponseToClientStep = new FlowStep(EHwFlowName.FLOW_SENDENUMERATIONRESPONSETOCLIENT.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.SendEnumerationResponseToClientCommand.MessageID,
                Command = HardwareDiagsCommandTable.SendEnumerationResponseToClientCommand.Command,
                Arguments = message.Arguments
            }, 300);
            flowSteps.Add(sendEnumerationResponseToClientStep);

            // The steps go to FlowManager.Start in the order they were added, together with the
            // base handler's MessageRouter.
            FlowManager.Start(flowSteps, MessageRouter, true);
        }

        private void GetSysInfoFromShimLayer(BaseCommand message)
        {
            try
            {
                lock (_lockObject)
                {
                    // The "as" cast yields null for any other argument type. The next line then
                    // throws, and the general catch below reports EnumerationInvocationFailed.
                    var enumerationReqArg = message.Arguments as EnumerationRequestArgs;

                    Logger.Debug($"Enumeration type received as :{enumerationReqArg.EnumerationType}");

                    var progressListener = new EnumerationProgressChangedListner(Helper, FlowManager, ResponseHandler, IDiagsEnumType.SystemInfo);

                    // Forced enumeration is requested only for EEnumerationType.Force; every other
                    // type passes false.
                    var force = enumerationReqArg.EnumerationType == EEnumerationType.Force;

                    Logger.Info($"IDiags enumeration force mode enable: {force}");

                    // A new token source is stored in ScanningData before the call so it can be
                    // reached through the shared data while enumeration runs. The async call is
                    // blocked on with GetResult because C# does not allow await inside a lock.
                    this.Helper.ScanningData.CancellationToken = new CancellationTokenSource();
                    var response = _shimLayerEnumeration.EnumerateDevicesAsync(force, progressListener, this.Helper.ScanningData.CancellationToken.Token).ConfigureAwait(false).GetAwaiter().GetResult();

                    // If cancellation was requested by the time the call returns, its result is
                    // ignored. A 100% placeholder response is sent instead, and the step ends with
                    // DUMMYRESPONSESENT rather than COMPLETED.
                    if (this.Helper.ScanningData.CancellationToken.IsCancellationRequested)
                    {
                        SendDummy100PctResponse();
                        return;
                    }

                    this.Helper.ScanningData.CancellationToken = null;

                    Logger.Info("Got device enumeration from IDiags with total count: " + response?.Count());
                    // A fresh SystemInformation is always created here, and the diag-info stage
                    // writes into it later. DeviceListMessage is set only when the response is
                    // non-null and non-empty; otherwise it keeps its default.
                    this.Helper.ScanningData.SystemInformation = new SystemInformation();
                    Logger.Debug("Device Enumeration response got from shimlayer");
                    Logger.Debug(JsonSerializer.Serialize(response));
                    if (response != null && response.Any())
                    {
                        this.Helper.ScanningData.SystemInformation.DeviceListMessage = SystemInfoAdaptor.GetSystemInfo(response.ToList(), enumerationReqArg.Language, Helper);
                    }

                    // Reports the halfway mark of 50, which SendEnumerationProgress sends only
                    // when an enumeration was requested.
                    SendEnumerationProgress(50);
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.COMPLETED.ToString());
                }
            }
            catch (ShimException ex)
            {
                Logger.Error("Error occurred while enumerating device with error code." + ex.ErrorCode.ToString());
                var errorDetails = this.Helper.MapShimErrorCode(ex.ErrorCode);
                ResponseHandler.SendErrorMessageToInternalClient(this.Helper.ScanningData.ScanRequest, errorDetails, this.Helper.ScanningData.RequestSources);
                if (ex.ErrorCode != ShimErrorCode.USER_ABORTED)
                {
                    this.Helper.ScanningData.CancellationToken = null;
                }
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.NOTCOMPLETED.ToString());
                this.Helper.UploadDebugLogsOnFailure();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception occurred in GetSysInfoFromShimLayer : " + ex.Message);
                this.Helper.ScanningData.CancellationToken = null;
                ResponseHandler.SendErrorMessageToInternalClient(this.Helper.ScanningData.ScanRequest, HardwareDiagsErrorInfo.EnumerationInvocationFailed, this.Helper.ScanningData.RequestSources);
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.NOTCOMPLETED.ToString());
                this.Helper.UploadDebugLogsOnFailure();
            }

        }

        /// <summary>
        /// Clears the token and sends a response at progress 100. If an enumeration was requested,
        /// the payload is an empty SystemInformation. Otherwise it is a DiagsRunningInformation
        /// whose script is marked "USER ABORTED" / "Canceled".
        /// </summary>
        private void SendDummy100PctResponse()
        {
            Logger.Info("Request is canceled during Enumeration");
            this.Helper.ScanningData.CancellationToken = null;

            var response = new DiagsRunningInformation()
            {
                Scripts = new DiagResultScript()
                {
                    ResultKey = "USER ABORTED",
                    Result = "Canceled"
                }
            };
            var message = new MessageResponse
            {
                Progress = 100,
                ErrorDetails = null,
                RequestDetails = this.Helper.ScanningData.RequestSources
            };
            message.ResponseData = this.Helper.ScanningData.IsEnumerationRequested ? new SystemInformation() : response;
            ResponseHandler.SendProgressMessage(message);
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.DUMMYRESPONSESENT.ToString());
        }

        /// <summary>
        /// Follows the same steps as the system-info stage, but uses GetTestDataAsync with no force
        /// flag and sends no progress message. Only ShimException is caught here, so other
        /// exceptions reach Invoke's general catch and are reported as
        /// EnumerationRequestProcessingFailed.
        /// </summary>
        private void GetDiagInfoFromShimLayer(BaseCommand message)
        {
            try
            {
                lock (_lockObject)
                {
                    var progressListener = new EnumerationProgressChangedListner(Helper, FlowManager, ResponseHandler, IDiagsEnumType.DiagsList);

                    var enumerationReqArg = message.Arguments as EnumerationRequestArgs;

                    this.Helper.ScanningData.CancellationToken = new CancellationTokenSource();
                    var response = _shimLayerEnumeration.GetTestDataAsync(progressListener, this.Helper.ScanningData.CancellationToken.Token).ConfigureAwait(false).GetAwaiter().GetResult();

                    if (this.Helper.ScanningData.CancellationToken.IsCancellationRequested)
                    {
                        SendDummy100PctResponse();
                        return;
                    }

                    this.Helper.ScanningData.CancellationToken = null;

                    Logger.Info("DiagEnum response got from shimlayer");
                    Logger.Debug(JsonSerializer.Serialize(response));
                    // Writes into the SystemInformation created by the system-info stage, so that
                    // stage must have run first in this flow.
                    this.Helper.ScanningData.SystemInformation.DiagsListMessage = DiagInfoAdaptor.GetDiagInfo(response, enumerationReqArg.Language);

                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.COMPLETED.ToString());
                }
            }
            catch (ShimException ex)
            {
                Logger.Error("Error occurred while enumerating Diag with error code." + ex.ErrorCode.ToString());
                var errorDetails = this.Helper.MapShimErrorCode(ex.ErrorCode);
                ResponseHandler.SendErrorMessageToInternalClient(this.Helper.ScanningData.ScanRequest, errorDetails, this.Helper.ScanningData.RequestSources);
                if (ex.ErrorCode != ShimErrorCode.USER_ABORTED)
                {
                    this.Helper.ScanningData.CancellationToken = null;
                }
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.NOTCOMPLETED.ToString());
                this.Helper.UploadDebugLogsOnFailure();
            }

        }

        /// <summary>
        /// Copies the device and diag lists into a new SystemInformation stamped with local time
        /// through DateTime.Now, and sends it at progress 100.
        /// </summary>
        private void CreateEnumerationResponseAndSendToClient()
        {
            SystemInformation systemInformation = new SystemInformation()
            {
                DeviceListMessage = this.Helper.ScanningData.SystemInformation.DeviceListMessage,
                DiagsListMessage = this.Helper.ScanningData.SystemInformation.DiagsListMessage,
                ModifiedDate = DateTime.Now,
            };
            var message = new MessageResponse
            {
                ResponseData = systemInformation,
                Progress = 100,
                ErrorDetails = null,
                RequestDetails = this.Helper.ScanningData.RequestSources
            };
            Logger.Debug("Enumeration requested hence sending the result.");
            ResponseHandler.SendProgressMessage(message);
            // The stored request and its sources are cleared only when the scan request carries
            // EnumerationRequestArgs; other requests keep them.
            if (this.Helper.ScanningData.ScanRequest.Arguments is EnumerationRequestArgs)
            {
                this.Helper.ScanningData.RequestSources = null;
                this.Helper.ScanningData.ScanRequest = null;
            }
        }
        /// <summary>
        /// Builds a progress message with an empty SystemInformation payload. It is sent only when
        /// ScanningData says an enumeration was requested; otherwise the message is dropped.
        /// </summary>
        private void SendEnumerationProgress(int progress)
        {
            var message = new MessageResponse
            {
                Progress = progress,
                ErrorDetails = null,
                RequestDetails = this.Helper.ScanningData.RequestSources,
                ResponseData = new SystemInformation()
            };

            if (this.Helper.ScanningData.IsEnumerationRequested)
            {
                ResponseHandler.SendProgressMessage(message);
            }
        }
    }
}
