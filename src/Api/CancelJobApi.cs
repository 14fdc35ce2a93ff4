/*
 * Handles a cancellation request. If a running BSOD scan has left a token source in the shared
 * scanning data, it is cancelled. If no source is stored, a NoScanToCancel error is sent to the
 * requester recorded there.
 */
using System.Runtime.Versioning;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{

    /// <summary>
    /// This class handles cancellation request.
    /// </summary>
    [SupportedOSPlatform ("windows") ]
    public class  CancelJobApi :DiagsBaseHandler
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(CancelJobApi));
        public CancelJobApi(IMessageRouterManager messageRouterManager, IHardwareScanDiagHelper hardwareScanDiagHelper,IFlowManager flowManager, ResponseHandler responseHandler) 
            :base(messageRouterManager,hardwareScanDiagHelper,flowManager, responseHandler)
        {
          
        }
         /// <summary>
        /// Initiates cancellation of current running job.
        /// </summary>
        /// <param name="message">BaseCommand containing Command to run</param>
        public override void Invoke(BaseCommand message)
        {
            Logger.Info("Cancellation request received working on canceling the running test.");
            base.Invoke(message);

            // Cancel only signals the token, and this handler sends no response in that case.
            if (null != Helper.ScanningData.CancellationToken)
            {
                Logger.Debug("canceling the scan with available cancellation Token");
                Helper.ScanningData.CancellationToken.Cancel();
            }
            else
            {
                // A null source means nothing cancellable is in progress, because the BSOD handler
                // clears it when its shim call returns or fails.
                CancelCallFailedFlow();
            }
            
        }
         /// Cancel call failed here if we did't got any cancellation token in present cancellation token.   
         private void CancelCallFailedFlow()
        {
             Logger.Info("Didn't got any cancellation token present in cache, so returning error from here");
             ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest, HardwareDiagsErrorInfo.NoScanToCancel, Helper.ScanningData.RequestSources);
        }
    }
}
