/*
 * Checks the full system information request. The tests read the JSON file it writes and check how
 * that file orders devices, alerts, tests, parameter values and software, and how it formats alert
 * times. They also cover its answers when canceled mid-run and when the engine fails.
 */
using System.Text.Json;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Xunit;

namespace HardwareDiags.Tests
{
    public class FullSysInfoTests
    {
        /// <summary>
        /// The small system, plus tests with parameter values, a software tree two levels deep and
        /// two alerts with offset times.
        /// </summary>
        private static Dictionary<string, object> System()
        {
            var system = TestSystem.Small();
            system["Tests"] = new[]
            {
                new { Key = "MemTest", Name = "Memory test", Parameters = new[] { new { Key = "Passes", Name = "Passes", Value = new[] { "4", "2" } } } },
                new { Key = "DiskTest", Name = "Disk test", Parameters = new[] { new { Key = "Mode", Name = "Mode", Value = new[] { "short" } } } }
            };
            system["Software"] = new[] { new { SoftwareName = "OS", Description = "Operating system", Softwares = new[] { new { SoftwareName = "Driver", Description = "A driver" } } } };
            system["Alerts"] = new[]
            {
                new { Type = "Thermal", Time = "2026-12-02T09:07:02.400+05:30", Values = new { Sensor = "CPU" } },
                new { Type = "Storage", Time = "2026-12-01T18:30:00+00:00", Values = new { Sensor = "Disk" } }
            };
            return system;
        }

        [Fact]
        public async Task FullSysInfoWritesTheSortedFile()
        {
            using var host = new PluginHost(System());
            var request = PluginHost.Request();

            await host.Plugin.GenerateFullSysInfoAsync(new FullSysInfoRequest { RequestDetails = request });

            var response = Assert.IsType<FullSysInfoResponse>(host.Final(request).ResponseData);
            Assert.True(response.Status);
            Assert.StartsWith(host.DataStore.InstallDetails.ProgramDataDir, response.FullSysInfoPath);
            var sysInfo = JsonDocument.Parse(File.ReadAllText(response.FullSysInfoPath)).RootElement.GetProperty("SysInfo");
            var devices = sysInfo.GetProperty("Devices").EnumerateArray().Select(d => (d.GetProperty("Name").GetString(), d.GetProperty("Index").GetInt32(), d.GetProperty("ParentIndex").GetInt32()));
            // Devices come back sorted by name but keep the index and parent index of the tree
            // walk: the drive is 3 with parent 0, and the memory module is 2 under the board at 1.
            Assert.Equal(new[] { ("HardDrive", 3, 0), ("MemoryModule", 2, 1), ("SystemBoard", 1, 0) }, devices);
            var alerts = sysInfo.GetProperty("AlertDetails").EnumerateArray().Select(a => (a.GetProperty("AlertType").GetString(), a.GetProperty("Time").GetString()));
            // Alerts come back Storage before Thermal. Times are rewritten without zero padding,
            // and the offset's hours and minutes are run together: +05:30 becomes +330, and +00:00
            // becomes -0.
            Assert.Equal(new[] { ("Storage", "2026-12-1T18:30:0.0-0"), ("Thermal", "2026-12-2T9:7:2.400+330") }, alerts);
            // Tests are ordered by key, so index 1 is MemTest, and its values 4 and 2 come back
            // sorted as 2 and 4.
            Assert.Equal(new[] { "2", "4" }, sysInfo.GetProperty("Tests")[1].GetProperty("Parameters")[0].GetProperty("Value").EnumerateArray().Select(v => v.GetString()));
            // Software is flattened into OperatingSystem and sorted by name; the child Driver is
            // indexed 2 under OS at 1.
            Assert.Equal(new[] { ("Driver", 2, 1), ("OS", 1, 0) },
                sysInfo.GetProperty("OperatingSystem").EnumerateArray().Select(s => (s.GetProperty("SoftwareName").GetString(), s.GetProperty("SoftwareIndex").GetInt32(), s.GetProperty("ParentSoftwareIndex").GetInt32())));
        }

        [Fact]
        public async Task CancelWhileRunningAnswersAborted()
        {
            var system = System();
            // Twenty devices give the scan enough work that the cancel can land while it still
            // runs.
            system["Devices"] = Enumerable.Range(0, 20).Select(i => new { Id = $"D{i}", Name = $"Device{i}", Type = "Fan" }).ToArray();
            using var host = new PluginHost(system);
            var request = PluginHost.Request();
            await host.Plugin.GenerateFullSysInfoAsync(new FullSysInfoRequest { RequestDetails = request });
            // The cancellation token appearing marks the scan as started, so the cancel is not
            // sent before there is a scan to stop.
            Assert.True(SpinWait.SpinUntil(() => PluginHost.ScanHelper.ScanningData.CancellationToken != null, 10000));

            await host.Plugin.CancelJobAsync(request);

            var final = host.Final(request);
            Assert.Equal("aborted", final.ErrorDetails.ErrorNumber);
            Assert.False(((FullSysInfoResponse)final.ResponseData).Status);
        }

        [Fact]
        public async Task EngineFailureAnswersFullSysInfoCallFailed()
        {
            using var host = new PluginHost("{ not json");
            PluginHost.ScanHelper.ScanningData.IsIdiagInitialized = true;
            var request = PluginHost.Request();

            await host.Plugin.GenerateFullSysInfoAsync(new FullSysInfoRequest { RequestDetails = request });

            Assert.Same(HardwareDiagsErrorInfo.FullSysInfoCallFailed, host.Final(request).ErrorDetails);
        }
    }
}
