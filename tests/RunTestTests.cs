/*
 * Checks running diagnostics. The tests cover per-device results and the results file, devices
 * without an id, and unknown scripts. They also cover requests that arrive during a scan,
 * cancellation and its errors, job status dispatch, and the mapping of engine results. Most tests
 * run Quick on MEM and DISK, wait for a progress answer so the scan is surely running, act, then
 * wait for the final answer by request id.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers;
using Xunit;

namespace HardwareDiags.Tests
{
    public class RunTestTests
    {
        /// <summary>
        /// A DiagsRunningInformation answer below 100% shows a run is underway, which tests wait
        /// for before sending a second request or a cancel.
        /// </summary>
        private static bool IsRunProgress(MessageResponse r) => r.ResponseData is DiagsRunningInformation && r.Progress < 100;

        [Fact]
        public async Task RunTestAnswersEachDeviceResultAndWritesTheResultsFile()
        {
            using var host = new PluginHost(TestSystem.Small());
            var request = PluginHost.Request();

            await host.Plugin.RunTestAsync(TestSystem.Run(request, "Quick", "MEM", "DISK"));

            var info = Assert.IsType<DiagsRunningInformation>(host.Final(request).ResponseData);
            // The small system passes MemTest and fails DiskTest, so MEM maps to Pass/PASS and
            // DISK to Fail/FAIL, with names localized from their keys.
            Assert.Equal(new[] { ("MEM", "Memory module", "Pass", "PASS"), ("DISK", "Hard drive", "Fail", "FAIL") },
                info.TestsCompleted.Select(t => (t.DeviceID, t.DeviceName, t.Result, t.ResultKey)));
            Assert.Equal("2000-0142", info.TestsCompleted[1].Tests.Single().CustomerErrorCode);
            Assert.Equal(("Fail", "FAIL"), (info.Scripts.Result, info.Scripts.ResultKey));
            Assert.StartsWith(host.DataStore.InstallDetails.ProgramDataDir, info.Scripts.FullResultsLocation);
            var log = RunTestProgressChangedListner.ReadDiagInfo(info.Scripts.FullResultsLocation);
            // The test runs in the file are numbered from 1 in the order the devices ran.
            Assert.Equal(new[] { 1, 2 }, log.DiagInfo.Single().TestRun.Select(t => t.index));
        }

        [Fact]
        public async Task ResultOfADeviceWithoutIdIsWrittenToTheResultsFile()
        {
            var system = TestSystem.Small();
            // The extra memory module has no Id, and the run below asks for an empty device id to
            // reach it.
            system["Devices"] = ((object[])system["Devices"]).Append(new { Name = "MemoryModule", Type = "Memory", Tests = new { MemTest = new { Result = "passed" } } }).ToArray();
            using var host = new PluginHost(system);
            var request = PluginHost.Request();

            await host.Plugin.RunTestAsync(TestSystem.Run(request, "MemOnly", ""));

            var info = Assert.IsType<DiagsRunningInformation>(host.Final(request).ResponseData);
            var log = RunTestProgressChangedListner.ReadDiagInfo(info.Scripts.FullResultsLocation);
            // Two test runs are expected in the file, the device without an id among them.
            Assert.Equal(2, log.DiagInfo.Single().TestRun.Length);
        }

        [Fact]
        public async Task UnknownScriptAnswersInvalidScriptConfigurationThoughTheRefreshFails()
        {
            // This policy manager throws on every call, so the script refresh fails, yet the
            // unknown script must still get its own error.
            using var host = new PluginHost(TestSystem.Small(), new UnreachablePolicyManager());
            var request = PluginHost.Request();

            await host.Plugin.RunTestAsync(TestSystem.Run(request, "NoSuchScript", "MEM"));

            Assert.Same(HardwareDiagsErrorInfo.InvalidScriptConfiguration, host.Final(request).ErrorDetails);
        }

        [Fact]
        public async Task SameRequestWhileRunningJoinsTheRunningScan()
        {
            using var host = new PluginHost(TestSystem.Small());
            var first = PluginHost.Request();
            var second = PluginHost.Request();

            await host.Plugin.RunTestAsync(TestSystem.Run(first, "Quick", "MEM", "DISK"));
            host.WaitFor(IsRunProgress);
            // The same script with the same devices in another order counts as the same request,
            // so the second request joins the first and both ids are in the final answer.
            await host.Plugin.RunTestAsync(TestSystem.Run(second, "Quick", "DISK", "MEM"));

            var final = host.Final(first);
            Assert.Equal(new[] { first.RequestId, second.RequestId }, final.RequestDetails.Select(r => r.RequestId));
        }

        [Fact]
        public async Task OtherRequestWhileUserScanRunsIsRefused()
        {
            using var host = new PluginHost(TestSystem.Small());
            // A run from the SupportAssist UI and one from the hardware scan web UI each refuse
            // another request with their own in-progress error.
            foreach (var (source, error) in new[] { (EScanSource.SupportAssistUI, HardwareDiagsErrorInfo.UserScanInProgress), (EScanSource.HWScanWebUI, HardwareDiagsErrorInfo.WebScanInProgress) })
            {
                var running = PluginHost.Request(ELaunchContext.UI, source);
                var other = PluginHost.Request();
                await host.Plugin.RunTestAsync(TestSystem.Run(running, "Quick", "MEM", "DISK"));
                // Matching the running request id makes the second loop pass ignore answers from
                // the first pass that are still in the queue.
                host.WaitFor(r => IsRunProgress(r) && r.RequestDetails[0].RequestId == running.RequestId);

                await host.Plugin.RunTestAsync(TestSystem.Run(other, "MemOnly", "MEM"));

                Assert.Equal(other.RequestId, host.Error(error).RequestDetails.Single().RequestId);
                // The refused request leaves the running scan to finish without an error.
                Assert.Null(host.Final(running).ErrorDetails);
            }
        }

        [Fact]
        public async Task CancelStopsTheRunWithUserAborted()
        {
            using var host = new PluginHost(TestSystem.Small());
            var request = PluginHost.Request();
            await host.Plugin.RunTestAsync(TestSystem.Run(request, "Quick", "MEM", "DISK"));
            host.WaitFor(IsRunProgress);

            await host.Plugin.CancelJobAsync(request);

            var info = Assert.IsType<DiagsRunningInformation>(host.Final(request).ResponseData);
            // After a cancel, the script reads Canceled / USER ABORTED and a single device entry
            // remains, also USER ABORTED.
            Assert.Equal(("Canceled", "USER ABORTED"), (info.Scripts.Result, info.Scripts.ResultKey));
            Assert.Equal("USER ABORTED", info.TestsCompleted.Single().ResultKey);
        }

        [Fact]
        public async Task CancelErrors()
        {
            using var host = new PluginHost(TestSystem.Small());
            var nothingRunning = PluginHost.Request();
            await host.Plugin.CancelJobAsync(nothingRunning);
            Assert.Equal(nothingRunning.RequestId, host.Error(HardwareDiagsErrorInfo.NoScanToCancel).RequestDetails.Single().RequestId);

            var request = PluginHost.Request();
            await host.Plugin.RunTestAsync(TestSystem.Run(request, "Quick", "MEM", "DISK"));
            host.WaitFor(IsRunProgress);
            var stranger = PluginHost.Request();
            // A cancel from a request that is not part of the running scan is refused with
            // InvalidCancelScanRequest, checked below.
            await host.Plugin.CancelJobAsync(stranger);
            // The refused cancel leaves the scan running, so the stranger's own run is refused.
            await host.Plugin.RunTestAsync(TestSystem.Run(stranger, "MemOnly", "MEM"));
            Assert.Equal(stranger.RequestId, host.Error(HardwareDiagsErrorInfo.UserScanInProgress).RequestDetails.Single().RequestId);
            // An empty request id and a null request each give one of the errors checked below.
            await host.Plugin.CancelJobAsync(new RequestDetails { RequestId = "" });
            await host.Plugin.CancelJobAsync(null!);

            Assert.Equal(stranger.RequestId, host.Error(HardwareDiagsErrorInfo.InvalidCancelScanRequest).RequestDetails.Single().RequestId);
            Assert.NotNull(host.Error(HardwareDiagsErrorInfo.InvalidCancelJobCommand));
            Assert.NotNull(host.Error(HardwareDiagsErrorInfo.InvalidRequest));
            // None of the refused cancels stopped the run, which ends with the drive's FAIL.
            Assert.Equal("FAIL", ((DiagsRunningInformation)host.Final(request).ResponseData).Scripts.ResultKey);
        }

        [Fact]
        public async Task JobStatusHandsTheCommandToTheHandlerItNames()
        {
            using var host = new PluginHost(TestSystem.Small());

            // CancelJob with nothing running answers NoScanToCancel, while the null command and
            // the unknown one give the other two errors checked below.
            await host.Plugin.GetJobStatusAsync(new BaseCommand { MessageId = "CancelJob", Command = "CancelJob" });
            await host.Plugin.GetJobStatusAsync(null!);
            await host.Plugin.GetJobStatusAsync(new BaseCommand { MessageId = "Nothing", Command = "Here" });

            Assert.NotNull(host.Error(HardwareDiagsErrorInfo.NoScanToCancel));
            Assert.NotNull(host.Error(HardwareDiagsErrorInfo.InvalidRequest));
            Assert.NotNull(host.Error(HardwareDiagsErrorInfo.RequestProcessingError));
        }

        [Fact]
        public void EngineResultsMapToDisplayResultsAndKeys()
        {
            // Both Cancelled and aborted map to the user-aborted pair; internalError and
            // invalidResult both map to the invalid-result pair.
            Assert.Equal(("Canceled", "USER ABORTED"), (RunTestProgressChangedListner.GetMappingResult("Cancelled"), RunTestProgressChangedListner.GetMappingResultKey("aborted")));
            Assert.Equal(("Invalid Result", "INVALID RESULT"), (RunTestProgressChangedListner.GetMappingResult("internalError"), RunTestProgressChangedListner.GetMappingResultKey("invalidResult")));
            // A null result and an unknown key both fall back to Pass and PASS.
            Assert.Equal(("Pass", "PASS"), (RunTestProgressChangedListner.GetMappingResult(null!), RunTestProgressChangedListner.GetMappingResultKey("unheard of")));
        }
    }
}
