/*
 * Checks the plugin's application crash history request. Each test builds a host whose system file
 * lists crash events, sends one request or engine command, and waits for the answer. It then
 * checks the crashes saved in the data store and the JSON log written to the AppLogs folder.
 */
using System.Globalization;
using System.Text.Json;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Xunit;

namespace HardwareDiags.Tests
{
    public class AppCrashTests
    {
        /// <summary>
        /// The folder sits under the program data directory that every host shares, so logs from
        /// earlier tests remain; tests compare against a listing taken before the call.
        /// </summary>
        private static readonly string AppLogs = Path.Combine(PluginHost.ProgramDataDir, "AppLogs");

        private static PluginHost Host(params DateTime[] crashTimes)
        {
            var system = TestSystem.Small();
            // Crash i gets the title "Crash i" and the application "appi.exe", so assertions can
            // name crashes by their position in crashTimes.
            system["AppCrashes"] = crashTimes.Select((t, i) => new { EventTitle = $"Crash {i}", EventTime = t, ApplicationName = $"app{i}.exe" }).ToArray();
            var host = new PluginHost(system);
            host.DataStore.DeviceDetails = new DeviceDetails { ServiceTag = "TAG1" };
            // The first test expects this setting to appear as UserConsent true in the written
            // log.
            host.DataStore.AppSettings[EAppSetting.UserConsent] = "True";
            return host;
        }

        private static string[] Logs() => Directory.Exists(AppLogs) ? Directory.GetFiles(AppLogs, "AppCrash_*.json") : Array.Empty<string>();

        [Fact]
        public async Task OnlyCrashesAfterTheDateAreSavedAndLogged()
        {
            // Of the three crashes, only the two after the requested start pass the filter, which
            // is why Crash 1 and Crash 2 are saved.
            using var host = Host(new DateTime(2026, 11, 20), new DateTime(2026, 12, 5), new DateTime(2026, 12, 8));
            var before = Logs();
            var request = PluginHost.Request();

            await host.Plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = request, SearchFromDateTime = "2026-12-01" });

            Assert.True(Assert.IsType<SystemHistoryResponse>(host.Final(request).ResponseData).Status);
            Assert.Equal(new[] { "Crash 1", "Crash 2" }, Assert.Single(host.DataStore.AppCrashes).Events.Select(e => e.EventTitle));
            // Only the file that appeared during this call is read, found by diffing against the
            // earlier listing; Single fails if the call wrote none or several.
            var log = JsonDocument.Parse(File.ReadAllText(Assert.Single(Logs().Except(before)))).RootElement;
            Assert.Equal(("AppCrashDetails", "TAG1", true, false), (log.GetProperty("LogType").GetString(), log.GetProperty("ServiceTag").GetString(), log.GetProperty("UserConsent").GetBoolean(), log.GetProperty("EULA").GetBoolean()));
            Assert.Equal(2, log.GetProperty("Details").GetProperty("Events").GetArrayLength());
        }

        [Fact]
        public async Task WithoutDateTheLastSevenDaysAreSearched()
        {
            // With no start given, the window is the last seven days: the crash 10 days back falls
            // outside and the one 3 days back inside, leaving only Crash 1.
            using var host = Host(DateTime.Now.AddDays(-10), DateTime.Now.AddDays(-3));
            var request = PluginHost.Request();

            await host.Plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = request });

            host.Final(request);
            Assert.Equal("Crash 1", Assert.Single(Assert.Single(host.DataStore.AppCrashes).Events).EventTitle);
        }

        [Fact]
        public async Task EngineStepWithoutRequestSearchesTheLastSevenDaysInADayFirstCulture()
        {
            using var host = Host(DateTime.Now.AddDays(-10), DateTime.Now.AddDays(-3));
            var culture = CultureInfo.CurrentCulture;
            // The command goes through the job status path with no request details and under a
            // day-first culture, and must still find only the crash 3 days back.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                await host.Plugin.GetJobStatusAsync(new BaseCommand { MessageId = "SystemHistory", Command = "GetAppCrashInfo" });
            }
            finally
            {
                // Restored in finally, so later tests run under the original culture even if the
                // call throws.
                CultureInfo.CurrentCulture = culture;
            }

            // This command carries no request id, so its answer is matched by its data type
            // instead of by Final.
            host.WaitFor(r => r.ResponseData is SystemHistoryResponse);
            Assert.Equal("Crash 1", Assert.Single(Assert.Single(host.DataStore.AppCrashes).Events).EventTitle);
        }

        [Fact]
        public async Task NoCrashAfterTheDateSavesNothing()
        {
            using var host = Host(new DateTime(2026, 11, 20));
            var before = Logs();
            var request = PluginHost.Request();

            await host.Plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = request, SearchFromDateTime = "2026-12-01" });

            Assert.True(((SystemHistoryResponse)host.Final(request).ResponseData).Status);
            Assert.Empty(host.DataStore.AppCrashes);
            // The log listing is unchanged, showing no log is written when no crash passes the
            // filter.
            Assert.Equal(before, Logs());
        }

        [Fact]
        public async Task StartThatIsNotADateAnswersInvalidRequest()
        {
            using var host = Host();
            var request = PluginHost.Request();

            await host.Plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = request, SearchFromDateTime = "yesterday-ish" });

            Assert.Same(HardwareDiagsErrorInfo.InvalidRequest, host.Final(request).ErrorDetails);
        }
    }
}
