/*
 * Handles shutdown requests. "CloseAgent" starts a one-step flow that carries the terminate
 * session command with a 600-second timeout. "TerminateSession" first cancels a diagnostics run if
 * one still holds a cancellation token, waiting up to 90 seconds for its final progress. It then
 * starts the terminate helper's timer on a background task and reports the step successful.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{
    [SupportedOSPlatform("windows")]
    public class TerminateApi : DiagsBaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(TerminateApi));
        private readonly ITerminateHelper TerminateHelper;

        /// <summary>
        /// Read only by CloseUI, as the timeout of its single step.
        /// </summary>
        private int TerminateTimeOutInSecs { get; set; } = 600;
        public TerminateApi(IMessageRouterManager messageRouterManager,
            IHardwareScanDiagHelper hardwareScanDiagHelper,
            IFlowManager flowManager, ResponseHandler responseHandler, ITerminateHelper terminateHelper)
            : base(messageRouterManager, hardwareScanDiagHelper, flowManager, responseHandler)
        {
            TerminateHelper = terminateHelper;
        }
        #region IEventListener Implementation
        public override void Invoke(BaseCommand message)
        {
            Logger.Info("Termination request received working on termination of the running test.");
            base.Invoke(message);
            switch (message.Command)
            {
                
                case "CloseAgent":
                    CloseUI(message);
                    break;
              
                    case "TerminateSession":
                    TerminateSession(message);
                    break;
            }
        }
        private void CloseUI(BaseCommand message)
        {

            var flowSteps = new List<IFlowStep>();

        

            IFlowStep stepTerminate = new FlowStep(EHwFlowName.CloseUI.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.TerminateSessionCommand.MessageID,
                Command = HardwareDiagsCommandTable.TerminateSessionCommand.Command,
                Arguments = message.Arguments
            },
             TerminateTimeOutInSecs);
            flowSteps.Add(stepTerminate);

            FlowManager.Start(flowSteps, MessageRouter,false);

        }
        private void TerminateSession(BaseCommand message)
        {
            SendCancelJobIfAnyJobIsRunning();
            Logger.Debug("Cancelation done, proceeding with termination.");
            // The task is not awaited, so success is signalled before the timer setup has
            // necessarily finished.
            Task.Run(() => TerminateHelper.InitializeTimer(Helper, message.Arguments));
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
        }
        private void SendCancelJobIfAnyJobIsRunning()
        {
            // A non-null token means a run started by HardwareDiagsApi.RunDiagnostics that
            // HandleException has not cleared.
            if (Helper.ScanningData.CancellationToken != null)
            {
                Logger.Debug("Sending the cancel message to Idiag as part of terminate");
                // Clears a signal left by an earlier run's final progress, so the wait below is for this run's.
                Helper.ScanningData.FinalProgressReceived.Reset();
                Helper.ScanningData.CancellationToken.Cancel();
                // The wait is 90000 ms, or 90 seconds. Its result is ignored, so termination goes
                // ahead after the timeout whether or not the final progress arrived.
                Helper.ScanningData.FinalProgressReceived.WaitOne(90000);
            }
        }
        #endregion
    }
}
