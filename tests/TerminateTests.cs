/*
 * Covers session termination. A terminate request with a one-second timeout starts an idle timer.
 * When the timer elapses, it raises a DisposeHardwareAgent event and reports TERMINATETIMEOUT
 * through the ITerminateHelper held in the plugin's static container. A later command stops that
 * timer. A terminate from a request that does not own the running scan fails with
 * TerminateCallFailed, while the owner's terminate aborts its scan and refuses a request that was
 * waiting on it.
 */
using System.Diagnostics;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Xunit;

namespace HardwareDiags.Tests
{
    public class TerminateTests
    {
        /// <summary>
        /// A one-second timeout keeps the idle wait short; later checks rely on it, such as the 0.9
        /// to 4 second window and the 2000 ms sleep.
        /// </summary>
        private static TerminateSessionRequest Terminate(RequestDetails request) => new() { Request = request, TimeOutInSecs = 1 };

        [Fact]
        public async Task AgentIsToldToDisposeAfterTheIdleTime()
        {
            using var host = new PluginHost(TestSystem.Small());
            var terminateHelper = (ITerminateHelper)Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags.DependencyContainer.GetService(typeof(ITerminateHelper))!;
            var reasons = new List<TerminateReason>();
            // The handler is kept in a variable so it can be detached from the helper, which lives
            // in a static container shared across tests.
            EventHandler<TerminateReason> onTerminated = (_, reason) => reasons.Add(reason);
            terminateHelper.OnSessionTerminated += onTerminated;
            var clock = Stopwatch.StartNew();

            await host.Plugin.TerminateAsync(Terminate(PluginHost.Request()));

            // SpinUntil returns false after 5000 ms without both the event and the reason, failing
            // the assert.
            Assert.True(SpinWait.SpinUntil(() => !host.Events.IsEmpty && reasons.Count > 0, 5000));
            terminateHelper.OnSessionTerminated -= onTerminated;
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.9, 4);
            Assert.Equal(("DisposeHardwareAgent", "DisposeHardwareDiags"), (host.Events.Single().EventName, host.Events.Single().Tag));
            Assert.Equal(new[] { TerminateReason.TERMINATETIMEOUT }, reasons);
        }

        [Fact]
        public async Task LaterRequestStopsTheIdleTimer()
        {
            using var host = new PluginHost(TestSystem.Small());
            await host.Plugin.TerminateAsync(Terminate(PluginHost.Request()));
            // After 300 ms the timer has started but not yet reached its one-second timeout.
            Thread.Sleep(300);

            await host.Plugin.GetJobStatusAsync(new BaseCommand { MessageId = "CancelJob", Command = "CancelJob" });

            // Two seconds is well past the timeout, so an idle timer still running would have
            // raised its event by now.
            Thread.Sleep(2000);
            Assert.Empty(host.Events);
        }

        [Fact]
        public async Task TerminateFromAnotherRequestIsRefusedAndFromTheListenerCancelsItsRun()
        {
            using var host = new PluginHost(TestSystem.Small());
            var request = PluginHost.Request();
            await host.Plugin.RunTestAsync(TestSystem.Run(request, "Quick", "MEM", "DISK"));
            host.WaitFor(r => r.ResponseData is DiagsRunningInformation);
            var stranger = PluginHost.Request();
            var waiting = PluginHost.Request();

            // Left pending, and the next line waits until it blocks on the scan readiness event.
            var appCrash = host.Plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = waiting });
            Assert.True(SpinWait.SpinUntil(() => PluginHost.ScanHelper.ScanningData.ScanReadinessCheckEvent != null, 5000));

            // The stranger's terminate goes first, so its refusal is recorded before the owner's
            // terminate aborts the run.
            await host.Plugin.TerminateAsync(Terminate(stranger));
            await host.Plugin.TerminateAsync(Terminate(request));

            Assert.Equal(stranger.RequestId, host.Error(HardwareDiagsErrorInfo.TerminateCallFailed).RequestDetails.Single().RequestId);
            Assert.Equal("USER ABORTED", ((DiagsRunningInformation)host.Final(request).ResponseData).Scripts.ResultKey);
            await appCrash;
            // A request that waited for the running scan is refused once the session is terminating.
            Assert.Same(HardwareDiagsErrorInfo.AppCrashFailed, host.Final(waiting).ErrorDetails);
            Assert.True(SpinWait.SpinUntil(() => !host.Events.IsEmpty, 5000));
        }
    }
}
