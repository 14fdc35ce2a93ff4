/*
 * Checks the system information request. The tests cover its 50% and 100% answers, the device tree
 * and diagnostics list it returns, and the filtered XML file it writes. They also cover its
 * answers while a test runs, when the request or engine fails, and the fallback for localized
 * strings.
 */
using System.Xml.Linq;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Xunit;
using Utility = Torritix.SupportAssist.Client.Plugin.HardwareDiags.Utility.Utility;

namespace HardwareDiags.Tests
{
    public class EnumerationTests
    {
        [Fact]
        public async Task EnumerationAnswersTheDeviceTreeAndTheDiagnosticsList()
        {
            using var host = new PluginHost(TestSystem.Small());
            var request = PluginHost.Request();

            await host.Plugin.GetSystemInfoAsync(new SystemInfoRequest { RequestDetails = request, Language = "en-US" });

            // Both 50% and 100% answers are reported; the checks below read the 100% one.
            var final = host.WaitFor(r => r.Progress == 100);
            Assert.NotNull(host.WaitFor(r => r.Progress == 50));
            Assert.Null(final.ErrorDetails);
            Assert.Equal(request.RequestId, final.RequestDetails.Single().RequestId);
            var info = Assert.IsType<SystemInformation>(final.ResponseData);
            // The memory module sits under the board, the first top-level device, and its name
            // comes back localized from the key MemoryModule.
            var memory = info.DeviceListMessage.Devices[0].Devices.Single();
            Assert.Equal(("MEM", "Memory module"), (memory.DeviceID, memory.Name));
            Assert.Equal(new[] { "Quick", "MemOnly" }, info.DiagsListMessage.Scripts.Select(s => s.Key));
            var memoryCategory = info.DiagsListMessage.DiagCategories.Single(c => c.CategoryID == "Memory");
            Assert.Equal(new[] { "Quick", "MemOnly" }, memoryCategory.Devices.Single().Scripts.Select(s => s.Key));

            var filtered = info.DeviceListMessage.FilteredResultsLocation;
            Assert.StartsWith(host.DataStore.InstallDetails.ProgramDataDir, filtered);
            // Devices are numbered depth-first from 1: the board is 1, its memory module 2, then
            // the drive 3.
            var indexes = XDocument.Load(filtered).Descendants("Device").Select(d => ((string)d.Element("Name")!, (int)d.Attribute("index")!));
            Assert.Equal(new[] { ("SystemBoard", 1), ("MemoryModule", 2), ("HardDrive", 3) }, indexes);
        }

        [Fact]
        public async Task RequestWhileATestRunsGetsTheCachedAnswer()
        {
            using var host = new PluginHost(TestSystem.Small());
            var running = PluginHost.Request();
            await host.Plugin.RunTestAsync(TestSystem.Run(running, "Quick", "MEM", "DISK"));
            // Waiting for the run's first answer makes sure the test is running before the
            // enumeration request arrives.
            host.WaitFor(r => r.ResponseData is DiagsRunningInformation);
            var request = PluginHost.Request();

            await host.Plugin.GetSystemInfoAsync(new SystemInfoRequest { RequestDetails = request, Language = "en-US" });

            // Final skips SystemInformation answers without an error, so the cached answer is
            // found with WaitFor and this request's id.
            var cached = host.WaitFor(r => r.ResponseData is SystemInformation && r.RequestDetails.Any(d => d?.RequestId == request.RequestId));
            Assert.Equal(100, cached.Progress);
            Assert.Null(host.Final(running).ErrorDetails);
        }

        [Fact]
        public async Task RequestWithoutRequestIdAnswersInvalidRequest()
        {
            using var host = new PluginHost(TestSystem.Small());

            await host.Plugin.GetSystemInfoAsync(new SystemInfoRequest { RequestDetails = new RequestDetails() });

            // An empty request id is answered with the error and with no request details at all.
            Assert.Empty(host.Error(HardwareDiagsErrorInfo.InvalidRequest).RequestDetails);
        }

        [Fact]
        public async Task MissingSystemFileAnswersTheEngineInitializeError()
        {
            // No system argument means no system file is written, so the engine cannot be
            // initialized.
            using var host = new PluginHost();
            var request = PluginHost.Request();

            await host.Plugin.GetSystemInfoAsync(new SystemInfoRequest { RequestDetails = request, Language = "en-US" });

            Assert.Same(HardwareDiagsErrorInfo.IntializeShimException, host.Final(request).ErrorDetails);
        }

        [Fact]
        public async Task EngineFailureCodeReachesTheClientAsItsMappedError()
        {
            using var host = new PluginHost("{ not json");
            // The engine is marked initialized, so the expected error is the data collection one
            // and not the initialize error of the previous test.
            PluginHost.ScanHelper.ScanningData.IsIdiagInitialized = true;
            var request = PluginHost.Request();

            await host.Plugin.GetSystemInfoAsync(new SystemInfoRequest { RequestDetails = request, Language = "en-US" });

            // The engine's GetSystemInformationFailed reaches the client as the data collection error.
            Assert.Same(HardwareDiagsErrorInfo.DataCollectionException, host.Final(request).ErrorDetails);
        }

        [Fact]
        public void LocalizedStringFallsBackToTheLanguageThenEnglishThenTheKey()
        {
            // For fr-CA the English text comes back here, and a key with no text at all comes back
            // as the key itself.
            Assert.Equal("Memory module", Utility.GetLocalizedString("MemoryModule", "fr-CA"));
            Assert.Equal("NoSuchKey", Utility.GetLocalizedString("NoSuchKey", "en-US"));
        }
    }
}
