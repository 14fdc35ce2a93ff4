/*
 * Handles hardware diagnostic commands from the message router. "RunDiags" builds an ordered list
 * of flow steps and hands it to the flow manager: shim initialization, fetching system and
 * diagnostics info when none is cached, sending the enumeration to the client, and finally a
 * run-diagnostics step. "RunDiagnostics" is that last step's handler and runs the selected test
 * scripts through the shim layer, blocking until they finish. Shim failures become an error
 * response, a failed-step signal, a cleared cancellation token and a debug log upload. A stale
 * system information error instead clears the cached data and rebuilds the flow.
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
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{
    [SupportedOSPlatform("windows")]
    public class HardwareDiagsApi : DiagsBaseHandler
    {
        private readonly IShimLayerRunDiagnostics _shimLayerRunDiagnostics;
        /// <summary>
        /// Timeout, in seconds, for the shim initialization step that InitiateDiagnostics adds.
        /// </summary>
        public const int NamePipeConnectionTimeOutInSecs = 120;

        public HardwareDiagsApi(IMessageRouterManager messageRouterManager,
            IHardwareScanDiagHelper hardwareScanDiagHelper,
            IFlowManager flowManager, ResponseHandler responseHandler,IShimLayerRunDiagnostics shimLayerRunDiagnostics)
            : base(messageRouterManager, hardwareScanDiagHelper, flowManager, responseHandler)
        {
            this._shimLayerRunDiagnostics = shimLayerRunDiagnostics;

        }
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(HardwareDiagsApi));
        /// <summary>
        /// Commands other than the two below do nothing beyond base.Invoke. Exceptions from either
        /// path are caught here and reported through the flow rather than rethrown to the router.
        /// </summary>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                base.Invoke(message);
                switch (message.Command)
                {
                   
                    case "RunDiags":
                        InitiateDiagnostics(message);
                        break;
                    case "RunDiagnostics":
                        RunDiagnostics(message);
                        break;
                }
            }
            catch (ShimException ex)
            {
                // The message text comes by reflection from the DescriptionAttribute on the
                // matching ShimErrorCode member. If the member or the attribute is absent, the
                // null-conditional chain yields null and the log line ends after "Message : ".
                Logger.Error("Error Occurred at shimlayer while Running the test, ErrorCode :" + ex.ErrorCode.ToString()
                    + " Message : " + typeof(ShimErrorCode)?.GetMember(ex.ErrorCode.ToString())?.FirstOrDefault()?.GetCustomAttribute<DescriptionAttribute>()?.Description);
                // Clearing SystemInformation makes InitiateDiagnostics see no cached data, so the
                // rebuilt flow fetches system and diagnostics info again. It runs on a thread-pool
                // task so this handler returns at once, and no failure is signalled for the
                // current step in this branch.
                if (ex.ErrorCode == ShimErrorCode.StaleSystemInformationData)
                {
                    Helper.ScanningData.SystemInformation = null;
                    _ = Task.Run(() =>
                    {
                        InitiateDiagnostics(message);
                    });
                }
                else if(ex.ErrorCode == ShimErrorCode.InvalidScriptConfiguration)
                {
                    // The configuration files are refreshed before the failure is reported, so a
                    // later run can pass the hash check. The step fails whether or not the refresh
                    // does.
                    try
                    {
                        Helper.PolicyManager.UpdateConfigurationFilesAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    catch (Exception updateException)
                    {
                        Logger.Error("Error while updating the configuration files: " + updateException.Message);
                    }
                    Logger.Error("Error while validating hash values: " + ex.Message);
                    ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest, HardwareDiagsErrorInfo.InvalidScriptConfiguration, Helper.ScanningData.RequestSources);
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
                    Helper.ScanningData.CancellationToken = null;
                    Helper.UploadDebugLogsOnFailure();
                }
                else
                {
                    // Any other shim error code is translated into the error details that the
                    // client receives.
                    var errorDetails = Helper.MapShimErrorCode(ex.ErrorCode);
                    HandleException(ex, errorDetails);
                }
            }
            catch (Exception ex)
            {
                // A non-shim failure is reported to the client with the generic
                // DiagRequestProcessingFailed error.
                Logger.Error($"Error occurred while running: {message.MessageId}-{message.Command}: {ex.Message}");
                HandleException(ex, HardwareDiagsErrorInfo.DiagRequestProcessingFailed);
            }
        }
        private void InitiateDiagnostics(BaseCommand message)
        {
            Logger.Info("RuntTest with default mode started, with MessageID:"+message.MessageId+ " and Command:"+message.Command);
            // None means no enumeration type has been chosen yet. IdiagSystemInfo is written back
            // to the shared scanning data, so later runs keep it.
            if (Helper.ScanningData.EnumerationType == EEnumerationType.None)
            {
                Helper.ScanningData.EnumerationType = EEnumerationType.IdiagSystemInfo;
            }
            // If Arguments is not a RunTestArgs, `as` yields null and the property reads below
            // throw NullReferenceException. Invoke catches it and reports
            // DiagRequestProcessingFailed.
            var messageArg = message.Arguments as RunTestArgs;
            var arg = new EnumerationRequestArgs()
            {
                RequestDetails = messageArg.RequestDetails,
                EnumerationType = Helper.ScanningData.EnumerationType,
                Language = messageArg.Language
            };

            var flowSteps = new List<IFlowStep>();
            // Initialization is added only when the shim layer is not yet initialized. Steps run
            // in the order they are added.
            if (!Helper.ScanningData.IsIdiagInitialized)
            {
                var enumInitCommand = new BaseCommand()
                {
                    MessageId = HardwareDiagsCommandTable.InitializeShimLayerforEnumerationCommand.MessageID,
                    Command = HardwareDiagsCommandTable.InitializeShimLayerforEnumerationCommand.Command,
                    Arguments = arg,
                };
                IFlowStep stepInitClient = new FlowStep(EHwFlowName.Initialize.ToString(), enumInitCommand, NamePipeConnectionTimeOutInSecs);
                flowSteps.Add(stepInitClient);
            }

            var systemInfo = Helper.ScanningData.SystemInformation;
            // Both fetch steps are added if any one of the three pieces is missing. For example, a
            // cached DeviceListMessage with a null DiagsListMessage still refetches both.
            if (systemInfo == null || systemInfo.DeviceListMessage == null|| systemInfo.DiagsListMessage==null)
            {
                // Timeout for both fetch steps, passed in the same position as
                // NamePipeConnectionTimeOutInSecs.
                int systemDataFetchTime = 300;
                
                var enumSystemCommand = new BaseCommand()
                {
                    MessageId = HardwareDiagsCommandTable.GetSysInfofrEnumerationCommand.MessageID,
                    Command = HardwareDiagsCommandTable.GetSysInfofrEnumerationCommand.Command,
                    Arguments= arg,
                };
                IFlowStep stepFetchSystem = new FlowStep(EHwFlowName.FetchSystemInfo.ToString(), enumSystemCommand, systemDataFetchTime);
                flowSteps.Add(stepFetchSystem);

                var diagCommand = new BaseCommand()
                {
                    MessageId = HardwareDiagsCommandTable.GetDiagInfofrEnumerationCommand.MessageID,
                    Command = HardwareDiagsCommandTable.GetDiagInfofrEnumerationCommand.Command,
                    Arguments = arg,
                };

                IFlowStep stepFetchDiagInfo = new FlowStep(EHwFlowName.FetchDiagsInfo.ToString(), diagCommand, systemDataFetchTime);
                flowSteps.Add(stepFetchDiagInfo);
            }

            // The send and run steps carry the caller's original RunTestArgs. The earlier steps
            // carry the EnumerationRequestArgs built above.
            IFlowStep sendToClient = new FlowStep(EHwFlowName.SendEnumrationToClient.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.SendEnumerationResponseToClientCommand.MessageID,
                Command = HardwareDiagsCommandTable.SendEnumerationResponseToClientCommand.Command,
                Arguments = message.Arguments,
            }, 300);
            flowSteps.Add(sendToClient);




            var command = new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.RunDiagnosticsCommand.MessageID,
                Command = HardwareDiagsCommandTable.RunDiagnosticsCommand.Command,
                Arguments = message.Arguments,
            };
            // The run step has the longest timeout because it covers the whole test run.
            IFlowStep stepRunDiag = new FlowStep(EHwFlowName.RunDiags.ToString(), command, 1200);
            flowSteps.Add(stepRunDiag);

            // For a session that is already initialized and has cached info, the flow holds only
            // two steps: send enumeration, then run diagnostics.
            FlowManager.Start(flowSteps, MessageRouter, true);

        }
        /// <summary>
        /// Devices are grouped by script file so that each script runs once with all of its device
        /// IDs. For example, devices A and B on script X and device C on script Y give two
        /// arguments: X with [A, B] and Y with [C].
        /// </summary>
        private void RunDiagnostics(BaseCommand message)
        {
            var arg = message.Arguments as RunTestArgs;
            var parentHandle = new IntPtr(arg.ParentHandle);
            var progressListener = new RunTestProgressChangedListner(Helper, FlowManager, ResponseHandler, arg.Language);
            var args = new DiagnosisArgs()
            {
                AppLangToken = arg.Language,
                AppProcessId = arg.ProcessId,
                AppParentHWND = parentHandle
            };

            var testScripts = arg.SelectedDevices.GroupBy(x => x.ScriptFileName).ToList();
            var scriptList = new List<ScriptConfigArgument>();
            foreach (var script in testScripts)
            {
                scriptList.Add(new ScriptConfigArgument()
                {
                    FileName = script.Key,
                    ItemIDs = script.Select(x => x.DeviceId).ToList()
                });
            }
            var isTestMode = TestModeHelper.IsTestModeEnabled();
            Logger.Debug("Passing test mode as " + isTestMode.ToString());
            // A fresh token source goes into the shared ScanningData so that TerminateApi can
            // cancel this run. HandleException sets it back to null.
            Helper.ScanningData.CancellationToken = new CancellationTokenSource();
            // Blocks until the scripts finish. A ShimException thrown here reaches the
            // ShimException handler in Invoke.
            _shimLayerRunDiagnostics.RunScriptAsync(scriptList, progressListener, args, isTestMode, Helper.ScanningData.CancellationToken.Token).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reports the error to the internal client using the current scan's request and sources,
        /// then marks the step failed. Nulling the token means a later terminate skips the
        /// cancel-and-wait in SendCancelJobIfAnyJobIsRunning.
        /// </summary>
        private void HandleException(Exception ex, ErrorDetails errorDetails)
        {
            Logger.Error($"Error while performing IDiags Run Test: " + ex.Message);
            ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest, errorDetails,
                Helper.ScanningData.RequestSources);
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
            Helper.ScanningData.CancellationToken = null;
            Helper.UploadDebugLogsOnFailure();
        }
    }
}
