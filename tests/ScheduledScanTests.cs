/*
 * Exercises the hardware diagnostics plugin's scan run through a test PluginHost. A failing disk
 * result yields a FAIL run with an alert, a notification and a scan-history entry, while a passing
 * one yields only the history entry. A run made while policy is unreachable returns null, and a
 * later run returns a result once policy is online. A user request that arrives mid-run aborts the
 * scheduled run before running its own script.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Xunit;

namespace HardwareDiags.Tests
{
    public class ScheduledScanTests
    {
        /// <summary>
        /// Builds a small system with the given disk result and the "Quick" default scan;
        /// spareModules of 10 appends memory devices SPARE1 to SPARE10, and 0 appends none because
        /// Enumerable.Range(1, 0) is empty.
        /// </summary>
        private static PluginHost Host(string diskResult, int spareModules = 0)
        {
            var system = TestSystem.Small(diskResult);
            // Spare modules lengthen the scheduled run, so a request that comes late still finds it running.
            system["Devices"] = ((object[])system["Devices"]).Concat(Enumerable.Range(1, spareModules)
                .Select(i => new { Id = $"SPARE{i}", Name = "MemoryModule", Type = "Memory", Tests = new { MemTest = new { Result = "passed" } } })).ToArray();
            var host = new PluginHost(system);
            host.Policy.HwDiagnosticScripts["DefaultScan"] = "Quick";
            return host;
        }

        [Fact]
        public async Task FailingDeviceRaisesAnAlertAndTheRunIsSavedInHistory()
        {
            using var host = Host("failed");

            var result = await host.Plugin.RunTestAsync();

            // Result key and completed-test count are compared as one tuple, so the failure
            // message shows both values together.
            Assert.Equal(("FAIL", 2), (result.Scripts.ResultKey, result.TestsCompleted.Count));
            Assert.Contains("DISK", Assert.Single(host.Alerts.Alerts));
            Assert.Contains("Hard drive", Assert.Single(host.Notifications.Notifications));
            Assert.Same(result, Assert.Single(host.DataStore.ScanHistory).Result);
            Assert.Empty(host.DataStore.AppStates);
            // The enumeration cache is static, so it is read straight from the utility class
            // rather than from the host.
            Assert.NotNull(HardwareDiagsUtility.CachedEnumerationData!.systemInformation.DeviceListMessage);
        }

        [Fact]
        public async Task AllPassRunRaisesNoAlert()
        {
            using var host = Host("passed");

            var result = await host.Plugin.RunTestAsync();

            Assert.Equal("PASS", result.Scripts.ResultKey);
            Assert.Empty(host.Alerts.Alerts);
            Assert.Empty(host.Notifications.Notifications);
            Assert.Single(host.DataStore.ScanHistory);
        }

        [Fact]
        public async Task ScanAfterOneWhosePolicyWasUnreachableWaitsForItsResult()
        {
            var policy = new UnreachablePolicyManager();
            using var host = new PluginHost(TestSystem.Small(), policy);
            // While policy cannot be reached, the run yields null instead of a result.
            Assert.Null(await host.Plugin.RunTestAsync());

            // The same host and plugin are reused, so the second run only sees the newly online
            // policy through this swap.
            policy.Online = new PolicyManager();
            policy.Online.HwDiagnosticScripts["DefaultScan"] = "Quick";

            Assert.Equal("FAIL", (await host.Plugin.RunTestAsync())?.Scripts.ResultKey);
        }

        [Fact]
        public async Task UserRequestCancelsTheScheduledScanFirstThenRuns()
        {
            using var host = Host("passed", spareModules: 10);
            // Deliberately not awaited, so the scheduled run keeps going in the background.
            var scheduled = host.Plugin.RunTestAsync();
            // Waiting for progress below 100 guarantees the user request lands while the scheduled
            // run is still in flight.
            host.WaitFor(r => r.ResponseData is DiagsRunningInformation && r.Progress < 100);
            var request = PluginHost.Request();

            await host.Plugin.RunTestAsync(TestSystem.Run(request, "MemOnly", "MEM"));

            Assert.Equal("USER ABORTED", (await scheduled).Scripts.ResultKey);
            var info = Assert.IsType<DiagsRunningInformation>(host.Final(request).ResponseData);
            // The user's run only tested the MEM device named in its request.
            Assert.Equal("MEM", info.TestsCompleted.Single().DeviceID);
        }
    }
}
