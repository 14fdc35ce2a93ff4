/*
 * Checks the blue screen request. Each blue screen in the system file names a script, and the
 * policy names Quick as the BSOD script. Which script the plugin chose shows in which devices the
 * answer reports as tested.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Xunit;

namespace HardwareDiags.Tests
{
    public class BsodTests
    {
        private static PluginHost Host(params object[] blueScreens)
        {
            var system = TestSystem.Small();
            system["BlueScreens"] = blueScreens;
            var host = new PluginHost(system);
            // MemOnly tests only MEM, while Quick tests MEM then DISK, so the device list in the
            // answer tells the two scripts apart.
            host.Policy.HwDiagnosticScripts["BSOD"] = "Quick";
            return host;
        }

        private static object BlueScreen(int daysAgo, string script)
            => new { Time = DateTime.Now.AddDays(-daysAgo), BugCheckCode = 26, TroubleshootingSteps = new[] { new { Action = "RunScript", ScriptToRun = new[] { script } } } };

        [Fact]
        public async Task NewestBlueScreenScriptRunsForTheRequester()
        {
            // The blue screen from 1 day ago is newer than the 5-day one, so its MemOnly script
            // runs and only MEM is tested.
            using var host = Host(BlueScreen(5, "Quick"), BlueScreen(1, "MemOnly"));
            var request = PluginHost.Request();

            await host.Plugin.BSODCallAsync(new BsodRequest { RequestDetails = request, Language = "en-US" });

            var info = Assert.IsType<DiagsRunningInformation>(host.Final(request).ResponseData);
            Assert.Equal("MEM", info.TestsCompleted.Single().DeviceID);
        }

        [Fact]
        public async Task WithoutBlueScreensSinceTheLastScanThePolicyScriptRuns()
        {
            using var host = Host(BlueScreen(1, "MemOnly"));
            // With the last scan time set to now, the 1-day-old blue screen lies before it and
            // does not count, so the policy's Quick script runs instead.
            host.DataStore.AppSettings[EAppSetting.LastBsodScanTime] = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            var request = PluginHost.Request();

            await host.Plugin.BSODCallAsync(new BsodRequest { RequestDetails = request, Language = "en-US" });

            var info = Assert.IsType<DiagsRunningInformation>(host.Final(request).ResponseData);
            Assert.Equal(new[] { "MEM", "DISK" }, info.TestsCompleted.Select(t => t.DeviceID));
        }

        [Fact]
        public async Task RequestsWaitingOnARunningScanAreEachAnswered()
        {
            using var host = Host(BlueScreen(1, "MemOnly"));
            // A run started first keeps the scan busy, so both later requests must wait on it and
            // still each get their own final answer.
            await host.Plugin.RunTestAsync(TestSystem.Run(PluginHost.Request(), "Quick", "MEM", "DISK"));
            host.WaitFor(r => r.ResponseData is DiagsRunningInformation);
            var bsod = PluginHost.Request();
            var appCrash = PluginHost.Request();

            var calls = Task.WhenAll(host.Plugin.BSODCallAsync(new BsodRequest { RequestDetails = bsod, Language = "en-US" }),
                host.Plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = appCrash }));

            Assert.IsType<SystemHistoryResponse>(host.Final(appCrash).ResponseData);
            Assert.IsType<DiagsRunningInformation>(host.Final(bsod).ResponseData);
            await calls;
        }

        [Fact]
        public async Task RequestWithoutRequestDetailsAnswersInvalidBsodRequest()
        {
            using var host = Host();

            await host.Plugin.BSODCallAsync(new BsodRequest());

            Assert.NotNull(host.Error(HardwareDiagsErrorInfo.InvalidBSODRequest));
        }
    }
}
