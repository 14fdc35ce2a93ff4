/*
 * Prepares the hardware-diagnostics shim layer and reports the outcome to a flow manager.
 * Initialization runs only while the shared scanning data says it has not yet succeeded, and the
 * stored result decides whether the flow step is signalled as success or failure. On an exception,
 * the flag is reset, an error message is sent to the internal client for the current scan request,
 * and failure is signalled.
 */
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.ShimLayer;
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    /// <summary>
    /// Holds the helper, flow manager and response handler that all share the scan state kept in
    /// Helper.ScanningData.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DiagsBaseHandler : BaseHandler
    {
        /// <summary>
        /// Gets or sets Helper
        /// </summary>
        public IHardwareScanDiagHelper Helper { get; set; }

        /// <summary>
        /// Gets or sets FlowManager
        /// </summary>
        public IFlowManager FlowManager { get; set; }

        /// <summary>
        /// Gets or sets ResponseHandler
        /// </summary>
        public ResponseHandler ResponseHandler { get; set; }

        /// <summary>
        /// hardwarescan logger instance
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DiagsBaseHandler));

        /// <summary>
        /// constructor for hardwarescan handler
        /// </summary>
        /// <param name="messageRouterManager"></param>
        /// <param name="hardwareScanDiagHelper"></param>
        /// <param name="flowManager"></param>
        /// <param name="responseHandler"></param>
        public DiagsBaseHandler(IMessageRouterManager messageRouterManager, IHardwareScanDiagHelper hardwareScanDiagHelper, IFlowManager flowManager, ResponseHandler responseHandler) : base(messageRouterManager)
        {
            Helper = hardwareScanDiagHelper;
            FlowManager = flowManager;
            MessageRouter = messageRouterManager;
            ResponseHandler = responseHandler;
        }

        /// <summary>
        /// Method to initialize the shimlayer Initialization
        /// </summary>
        /// <param name="shimLayerInitialization"></param>
        public void InitializeShimLayer(IShimLayerInitialization shimLayerInitialization)
        {
            try
            {
                Logger.Info("shimlayer is getting initilize");
                // Shimlayer initialization
                if (!Helper.ScanningData.IsIdiagInitialized)
                {
                    // Blocks the calling thread until the asynchronous initialization finishes,
                    // and stores its boolean result so later calls skip re-initializing.
                    Helper.ScanningData.IsIdiagInitialized = shimLayerInitialization.InitializeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                // Checked outside the previous branch so that an earlier successful initialization
                // still signals success without calling the shim layer again.
                if (Helper.ScanningData.IsIdiagInitialized)
                {
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
                }
                else
                {
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failure.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error occurred while initializing the shimlayer" + e.Message);
                // Clearing the flag means a later call will attempt initialization again instead
                // of reusing a state left by the failed attempt.
                Helper.ScanningData.IsIdiagInitialized = false;
                // The error is sent before failure is signalled, using the request and sources
                // already stored in the shared scanning data.
                ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest, HardwareDiagsErrorInfo.IntializeShimException, Helper.ScanningData.RequestSources);
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failure.ToString());
            }
        }
    }
}
