/*
 * Handles BSOD diagnostic commands. "Initiate" builds a two-step flow: the first step initializes
 * the shim layer and the second requests BSOD information. "GetBSODInfo" reads crash data from the
 * shim layer, converts it and fills the shared script list. While the shim call runs, its
 * cancellation token source is kept in Helper.ScanningData, which is where CancelJobApi looks for
 * something to cancel. An exception in any command is reported as a failed flow step and a
 * BSODCallFailed error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.ShimLayer;
using System.Threading;
using Torritix.SupportAssist.Client.Utilities;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{
    [SupportedOSPlatform ("windows") ]
    public class BsodApi : DiagsBaseHandler
    {
        private readonly IShimLayerInitialization _shimLayerInitialization;
        private readonly IShimLayerBsodInfo _shimLayerBsodInfo;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(BsodApi));

        public BsodApi(IMessageRouterManager messageRouterManager,
                       IHardwareScanDiagHelper hardwareScanDiagHelper,
                       IFlowManager flowManager, ResponseHandler responseHandler,
                       IShimLayerInitialization shimLayerInitialization,
                       IShimLayerBsodInfo shimLayerBsodInfo) 
            : base(messageRouterManager, hardwareScanDiagHelper, flowManager,responseHandler)
        {
            _shimLayerInitialization = shimLayerInitialization;
            _shimLayerBsodInfo = shimLayerBsodInfo;
        }

        public override void Invoke(BaseCommand message)
        {
            base.Invoke(message);
            try
            {
                // A command other than these three falls through with no action and no response.
                switch (message.Command)
                {
                    case "Initiate":
                        CreateStepsAndRunFlow(message);
                        break;
                    case "Initialize":
                        InitializeShimLayer(_shimLayerInitialization);
                        break;
                    case "GetBSODInfo":
                        GetBsodInfo();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The token is cleared here so that a cancel request arriving after a failure gets
                // the no-scan-to-cancel error instead of cancelling a finished source.
                Helper.ScanningData.CancellationToken = null;
                Logger.Error($"Error occurred while running: {message.MessageId}->{message.Command}: {ex.Message}");
                // The current flow step is marked failed before the error goes to the request and
                // sources stored in ScanningData.
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
                ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest, HardwareDiagsErrorInfo.BSODCallFailed, Helper.ScanningData.RequestSources);
            }
        }

        /// <summary>
        /// Create IFlowStep instances of all steps needed for whole flow
        /// </summary>
        private void CreateStepsAndRunFlow(BaseCommand message)
        {
            List<IFlowStep> steps = new List<IFlowStep>();
            IFlowStep initializeBSODStep = new FlowStep(EHwFlowName.InitializeBSOD.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.InitializeShimLayerforBSODCommand.MessageID,
                Command = HardwareDiagsCommandTable.InitializeShimLayerforBSODCommand.Command,
                Parameters = new List<KeyValuePair<string, object>>()
            }, 300);
            steps.Add(initializeBSODStep);


            // Only this second step carries the caller's Arguments; the initialization step gets
            // an empty Parameters list.
            BaseCommand getBSODInfoCommand = new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.GetBSODInfoCommand.MessageID,
                Command = HardwareDiagsCommandTable.GetBSODInfoCommand.Command,
                Arguments = message.Arguments
            };
            IFlowStep getBSODInfoStep = new FlowStep(EHwFlowName.GetBSODInfo.ToString(),
                getBSODInfoCommand, 300);
            steps.Add(getBSODInfoStep);
            FlowManager.Start(steps, MessageRouter, false);

        }
        private void GetBsodInfo()
        {
            //Get Last bsod Scan time from Database.
            var lastScanTime = GetLastBsodScanTime();

            //create the instance of progress listener to track progress.
            BsodProgressChangedListner bsodProgressChangedListner = new BsodProgressChangedListner(FlowManager);
            // The source is stored in shared scanning data before the shim call, so a cancel
            // request handled on another thread can call Cancel on it while this thread is
            // blocked.
            Helper.ScanningData.CancellationToken = new CancellationTokenSource();
            // The shim call below is waited on synchronously, so this thread blocks until it
            // returns. An exception from it escapes to Invoke's catch, which also clears the
            // token.
            Logger.Debug("Passing last bsod runtime as " + lastScanTime);

            //Call GetBSODInfo from BSOD shim layer and get the BSOD Info from the device.
            IEnumerable<BsodData> supportAssistBsod = _shimLayerBsodInfo.GetBsodInfoAsync(lastScanTime, bsodProgressChangedListner, Helper.ScanningData.CancellationToken.Token).
                                                                        ConfigureAwait(false).GetAwaiter().GetResult();           
            // The token is cleared as soon as the shim call returns, so later cancel requests
            // report that no scan is running.
            Helper.ScanningData.CancellationToken = null;

            //create a response from BSOD Info.
            BsodDetails response = new BsodDetails();
            response.BSODs = BsodAdaptor.GetSupportAssistBsod(supportAssistBsod);


            ProcessBSODResponse(response);
            // Complete is signalled only after the script list has been set, including the policy
            // lookup fallback.
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Complete.ToString());
        }

        /// <summary>
        /// Only the first BSOD entry is used, and its troubleshooting steps become the script list.
        /// If that entry has no steps, ScriptList keeps whatever it held before. An empty or
        /// missing BSOD list instead loads the policy's "BSOD" diagnostic script as the only entry.
        /// </summary>
        private void ProcessBSODResponse(BsodDetails bsodDetails)
        {
            if (bsodDetails != null && bsodDetails.BSODs != null && bsodDetails.BSODs.Count > 0)
            {
                Bsod bsod = bsodDetails.BSODs.FirstOrDefault();
                if (bsod != null && bsod.TroubleshootingSteps != null)
                {
                    SetScriptList(bsod.TroubleshootingSteps);
                }
            }
            else
            {
                Logger.Info("No BSOD TroubleshootingSteps - hence running bsod script");
                string scriptName = Helper.PolicyManager.GetHwDiagnosticScriptsAsync("BSOD").ConfigureAwait(false).GetAwaiter().GetResult();
                Helper.ScanningData.ScriptList = new List<string> { scriptName };
            }

        }
        /// <summary>
        /// Copies the Parameters of every step, in order, into one new list; for example, steps
        /// with [a, b] and [c] give [a, b, c]. A null or empty list leaves ScriptList untouched.
        /// </summary>
        private void SetScriptList(List<TroubleshootingSteps> scripts)
        {
            if (scripts != null && scripts.Count > 0)
            {
                Helper.ScanningData.ScriptList = new List<string>();
                foreach (var script in scripts)
                {
                    foreach (var parms in script.Parameters) 
                    {
                        Helper.ScanningData.ScriptList.Add(parms);
                    }
                   
                }
            }
        }

        /// <summary>
        /// Get the last bsod scance time from the database.
        /// </summary>
        private DateTime GetLastBsodScanTime()
        {
            // The setting is a string that is converted as a Unix timestamp. A value that is not a
            // valid Int64 makes Convert.ToInt64 throw, which surfaces as a BSODCallFailed error
            // through Invoke.
            string lastScanTime = Helper.DataStore.GetAppSettingsValueAsync(DomainModel.EAppSetting.LastBsodScanTime).ConfigureAwait(false).GetAwaiter().GetResult();


            if (!string.IsNullOrEmpty(lastScanTime))
            {
                return Convert.ToInt64(lastScanTime).ConvertToSystemDateTimeFromUnixTimeStamp();
            }
            else //returns the date time of last 7 days..
            {
                // With no stored time, the scan window starts seven days (7 × 24 = 168 hours)
                // before the current local time.
                return DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0));
            }  
        }
    }
}
