/*
 * Three progress reporters that an engine call can be handed, each bound at construction to one
 * flow manager. Every Report, whatever percentage it carries, becomes the same RunningStep signal
 * on that manager, so the manager never learns how far a call has got. Only the enumeration
 * reporter logs the percentage, tagged with the enumeration type it was built for.
 */
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers
{
    /// <summary>
    /// Progress of an engine call: each report tells the flow manager that the step is still running,
    /// which restarts the step's timer.
    /// </summary>
    public class EnumerationProgressChangedListner : IProgress<int>
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(EnumerationProgressChangedListner));
        private readonly IFlowManager FlowManager;
        private readonly IDiagsEnumType EnumType;

        public EnumerationProgressChangedListner(IHardwareScanDiagHelper helper, IFlowManager flowManager, ResponseHandler responseHandler, IDiagsEnumType enumType)
        {
            FlowManager = flowManager;
            EnumType = enumType;
        }

        public void Report(int value)
        {
            Logger.Debug($"{EnumType} enumeration progress: {value}");
            // SignalStepStatusChaged takes a string, so the enum member goes as its name,
            // "RunningStep"; a report of 40 and one of 100 send the same text.
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.RunningStep.ToString());
        }
    }

    public class BsodProgressChangedListner : IProgress<int>
    {
        private readonly IFlowManager FlowManager;
        public BsodProgressChangedListner(IFlowManager flowManager) { FlowManager = flowManager; }
        /// <summary>
        /// Unlike the enumeration reporter it writes no log line, and the reported value is dropped
        /// entirely.
        /// </summary>
        public void Report(int value) => FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.RunningStep.ToString());
    }

    public class FullSysInfoProgressChangedListner : IProgress<int>
    {
        private readonly IFlowManager FlowManager;
        public FullSysInfoProgressChangedListner(IFlowManager flowManager) { FlowManager = flowManager; }
        public void Report(int value) => FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.RunningStep.ToString());
    }
}
