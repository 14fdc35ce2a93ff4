// Stand-in for the client framework's diagnostics flow manager: runs a flow's steps one after the
// other through the message router and reports how the flow ended.
using System.Collections.Concurrent;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;

namespace Torritix.SupportAssist.Client.Diagnostics
{
    public enum FlowStateSignalStatus
    {
        RunningStep, Success, Complete, COMPLETED, Close,
        Failure, Failed, NOTCOMPLETED, StepError, DUMMYRESPONSESENT
    }

    public enum ECompletedReason { COMPLETED, FAILED, CANCEL, TIMEOUT }

    public class FlowManagerReturnData
    {
        public ECompletedReason completedReason { get; set; }
        public string flowStepName { get; set; }

        public override string ToString() => $"{completedReason} at {flowStepName}";
    }

    public interface IFlowStep
    {
        string Name { get; }
        BaseCommand Command { get; }
        int TimeoutInSecs { get; }
    }

    public class FlowStep : IFlowStep
    {
        public FlowStep(string name, BaseCommand command, int timeoutInSecs)
        {
            Name = name;
            Command = command;
            TimeoutInSecs = timeoutInSecs;
        }

        public string Name { get; }
        public BaseCommand Command { get; }
        public int TimeoutInSecs { get; }
    }

    public interface IFlowManager
    {
        event EventHandler<FlowManagerReturnData> OnScanStatusChanged;
        void Start(List<IFlowStep> steps, IMessageRouterManager router, bool isScanFlow = true);
        void SignalStepStatusChaged(string status);
    }

    /// <summary>
    /// Runs one flow at a time on a worker. A step ends at its first signalled status other than
    /// RunningStep (which restarts the step's timer), when its handler returns without one, or when
    /// its timeout passes. Every flow ends by raising OnScanStatusChanged once; starting a flow
    /// drops one still running, without an event.
    /// </summary>
    public class FlowManager : IFlowManager
    {
        private const string HandlerReturned = "";
        private static readonly string[] GoOn = new[] { FlowStateSignalStatus.Success, FlowStateSignalStatus.Complete, FlowStateSignalStatus.COMPLETED, FlowStateSignalStatus.Close }
            .Select(status => status.ToString()).ToArray();
        private readonly ILogger Logger = LogManager.GetLogger(typeof(FlowManager));
        private readonly object _gate = new();
        private CancellationTokenSource _running;
        private BlockingCollection<string> _stepSignals;

        public event EventHandler<FlowManagerReturnData> OnScanStatusChanged;

        public void Start(List<IFlowStep> steps, IMessageRouterManager router, bool isScanFlow = true)
        {
            var flow = new CancellationTokenSource();
            lock (_gate)
            {
                _running?.Cancel();
                _running = flow;
            }
            Task.Factory.StartNew(() => Run(steps, router, flow.Token), TaskCreationOptions.LongRunning);
        }

        public void SignalStepStatusChaged(string status)
        {
            lock (_gate)
            {
                _stepSignals?.Add(status);
            }
        }

        private void Run(List<IFlowStep> steps, IMessageRouterManager router, CancellationToken flow)
        {
            var result = new FlowManagerReturnData { completedReason = ECompletedReason.COMPLETED };
            try
            {
                foreach (var step in steps)
                {
                    result.flowStepName = step.Name;
                    var signals = new BlockingCollection<string>();
                    lock (_gate)
                    {
                        flow.ThrowIfCancellationRequested();
                        _stepSignals = signals;
                    }
                    Logger.Debug($"Flow step {step.Name} started");
                    // Handlers block on the engine, so each step gets a thread of its own.
                    Task.Factory.StartNew(() => router.ProcessInternalRequest(step.Command), TaskCreationOptions.LongRunning)
                        .ContinueWith(_ => signals.Add(HandlerReturned), TaskContinuationOptions.ExecuteSynchronously);
                    var reason = WaitForStepEnd(signals, step.TimeoutInSecs, flow);
                    if (reason != ECompletedReason.COMPLETED)
                    {
                        result.completedReason = reason;
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("Flow dropped by a newer flow");
                return;
            }
            lock (_gate)
            {
                if (flow.IsCancellationRequested) return;
                _stepSignals = null;
            }
            Logger.Info($"Flow ended: {result}");
            OnScanStatusChanged?.Invoke(this, result);
        }

        private static ECompletedReason WaitForStepEnd(BlockingCollection<string> signals, int timeoutInSecs, CancellationToken flow)
        {
            while (signals.TryTake(out var status, timeoutInSecs * 1000, flow))
            {
                if (status == FlowStateSignalStatus.RunningStep.ToString()) continue;
                if (status == HandlerReturned || GoOn.Contains(status)) return ECompletedReason.COMPLETED;
                return status == FlowStateSignalStatus.DUMMYRESPONSESENT.ToString() ? ECompletedReason.CANCEL : ECompletedReason.FAILED;
            }
            return ECompletedReason.TIMEOUT;
        }
    }

    // Registered by the plugin's container; no job of the plugin calls into it.
    public interface IDiagnosticDataTransformer { }

    public class DiagnosticDataTransformer : IDiagnosticDataTransformer { }
}
