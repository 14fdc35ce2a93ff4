using System.Collections.Concurrent;
using System.Text.Json;
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Torritix.SupportAssist.Client.ShimLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HardwareDiags.Tests
{
    /// <summary>
    /// A host for one test: the agent with its services, the plugin built through its own constructor
    /// and started, a system-description file in a folder of its own, and every response it answers.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("hwdiags-").FullName;

        /// <summary>One program data folder for the test run: the plugin keeps the first it is told.</summary>
        public static readonly string ProgramDataDir = Directory.CreateTempSubdirectory("hwdiags-programdata-").FullName;
        public readonly CentralDataStore DataStore = new();
        public readonly PolicyManager Policy = new();
        public readonly AlertManagement Alerts = new();
        public readonly NotificationManager Notifications = new();
        public readonly Agent Agent;
        public readonly Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags Plugin;
        public readonly ConcurrentQueue<MessageResponse> Responses = new();
        public readonly ConcurrentQueue<EventManagerArgs> Events = new();
        private int responsesAtLastFlowEnd;

        public PluginHost(object? system = null, IPolicyManager? policy = null)
        {
            ShimLayerInitialization.SystemFilePath = Path.Combine(Folder, "system.json");
            if (system != null)
            {
                File.WriteAllText(ShimLayerInitialization.SystemFilePath, system as string ?? JsonSerializer.Serialize(system));
            }
            DataStore.InstallDetails.ProgramDataDir = ProgramDataDir;
            DataStore.AppSettings[EAppSetting.ImportLanguage] = "en-US";
            Agent = new Agent(DataStore, policy ?? Policy, new FileUpload(), Alerts, Notifications);
            Agent.EventRaised += (_, e) => Events.Enqueue(e);
            Plugin = new Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags(Agent);
            Plugin.OnStartPlugin();
            // Each host stands for a new engine session.
            ScanHelper.ScanningData.IsIdiagInitialized = false;
            Plugin.OnProgressChanged += OnResponse;
            FlowManager.OnScanStatusChanged += OnFlowEnd;
        }

        private static IFlowManager FlowManager
            => (IFlowManager)Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags.DependencyContainer.GetService(typeof(IFlowManager))!;

        private void OnFlowEnd(object? sender, FlowManagerReturnData end) => responsesAtLastFlowEnd = Responses.Count;

        public static IHardwareScanDiagHelper ScanHelper
            => (IHardwareScanDiagHelper)Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags.DependencyContainer.GetService(typeof(IHardwareScanDiagHelper))!;

        private void OnResponse(object? sender, MessageResponse response) => Responses.Enqueue(response);

        public static RequestDetails Request(ELaunchContext context = ELaunchContext.UI, EScanSource source = EScanSource.SupportAssistUI)
            => new() { RequestId = Guid.NewGuid().ToString(), LaunchContext = context, ScanSource = source };

        /// <summary>The first response received that matches, waiting for it up to the timeout.</summary>
        public MessageResponse WaitFor(Func<MessageResponse, bool> match, int seconds = 30)
        {
            MessageResponse? found = null;
            Assert.True(SpinWait.SpinUntil(() => (found = Responses.FirstOrDefault(match)) != null, TimeSpan.FromSeconds(seconds)), "No matching response");
            return found!;
        }

        /// <summary>The final response to the request: 100% with its result or an error.</summary>
        public MessageResponse Final(RequestDetails request, int seconds = 30)
            => WaitFor(r => r.Progress == 100 && (r.ErrorDetails != null || r.ResponseData is not SystemInformation)
                            && r.RequestDetails?.Any(d => d?.RequestId == request.RequestId) == true, seconds);

        /// <summary>The error response that carries exactly this error.</summary>
        public MessageResponse Error(ErrorDetails error, int seconds = 30) => WaitFor(r => r.ErrorDetails == error, seconds);

        public void Dispose()
        {
            // The next test's plugin hears this engine too, so a test ends only when the flow of its
            // last run result has ended.
            var lastResult = Responses.ToList().FindLastIndex(r => r.Progress == 100 && r.ResponseData is DiagsRunningInformation);
            SpinWait.SpinUntil(() => responsesAtLastFlowEnd > lastResult, TimeSpan.FromSeconds(10));
            FlowManager.OnScanStatusChanged -= OnFlowEnd;
            Plugin.OnProgressChanged -= OnResponse;
            Directory.Delete(Folder, true);
        }
    }
}

namespace HardwareDiags.Tests
{
    /// <summary>A policy manager whose server cannot be reached until Online is set.</summary>
    public sealed class UnreachablePolicyManager : IPolicyManager
    {
        public PolicyManager? Online;

        public Task<string> GetHwDiagnosticScriptsAsync(string scanType)
            => Online?.GetHwDiagnosticScriptsAsync(scanType) ?? throw new HttpRequestException("policy server unreachable");

        public Task UpdateConfigurationFilesAsync() => Online?.UpdateConfigurationFilesAsync() ?? throw new HttpRequestException("policy server unreachable");
    }

    /// <summary>System-description files for the engine stand-in.</summary>
    public static class TestSystem
    {
        /// <summary>A board holding a memory module, and a drive whose test gives diskResult.</summary>
        public static Dictionary<string, object> Small(string diskResult = "failed") => new()
        {
            ["Tests"] = new[]
            {
                new { Key = "MemTest", Name = "Memory test", Guid = "6e0f8a52-0000-4000-8000-000000000001" },
                new { Key = "DiskTest", Name = "Disk test", Guid = "6e0f8a52-0000-4000-8000-000000000002" }
            },
            ["Scripts"] = new[]
            {
                new { Key = "Quick", Tests = new[] { "MemTest", "DiskTest" } },
                new { Key = "MemOnly", Tests = new[] { "MemTest" } }
            },
            ["Devices"] = new object[]
            {
                new
                {
                    Id = "BOARD", Name = "SystemBoard", Type = "Motherboard",
                    Devices = new[] { new { Id = "MEM", Name = "MemoryModule", Type = "Memory", Tests = new { MemTest = new { Result = "passed" } } } }
                },
                new { Id = "DISK", Name = "HardDrive", Type = "Storage", Tests = new { DiskTest = new { Result = diskResult, ErrorCode = "2000-0142" } } }
            }
        };

        public static List<SelectedDeviceInfo> Select(string script, params string[] deviceIds)
            => deviceIds.Select(id => new SelectedDeviceInfo { ScriptFileName = script, DeviceId = id }).ToList();

        public static RunTestRequest Run(RequestDetails request, string script, params string[] deviceIds)
            => new() { RequestDetails = request, Language = "en-US", SelectedDevices = Select(script, deviceIds) };
    }
}
