using System.Collections.Concurrent;
using System.Text.Json;
using Torritix.Client.Framework.Common;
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
        public readonly CentralDataStore DataStore = new();
        public readonly PolicyManager Policy = new();
        public readonly AlertManagement Alerts = new();
        public readonly NotificationManager Notifications = new();
        public readonly Agent Agent;
        public readonly Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags Plugin;
        public readonly BlockingCollection<MessageResponse> Responses = new();
        public readonly BlockingCollection<EventManagerArgs> Events = new();

        public PluginHost(object? system = null)
        {
            ShimLayerInitialization.SystemFilePath = Path.Combine(Folder, "system.json");
            if (system != null)
            {
                File.WriteAllText(ShimLayerInitialization.SystemFilePath, system as string ?? JsonSerializer.Serialize(system));
            }
            DataStore.InstallDetails.ProgramDataDir = Path.Combine(Folder, "ProgramData");
            DataStore.AppSettings[EAppSetting.ImportLanguage] = "en-US";
            Agent = new Agent(DataStore, Policy, new FileUpload(), Alerts, Notifications);
            Agent.EventRaised += (_, e) => Events.Add(e);
            Plugin = new Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags(Agent);
            Plugin.OnStartPlugin();
            // Each host stands for a new engine session.
            ScanHelper.ScanningData.IsIdiagInitialized = false;
            Plugin.OnProgressChanged += OnResponse;
        }

        public static IHardwareScanDiagHelper ScanHelper
            => (IHardwareScanDiagHelper)Torritix.SupportAssist.Client.Plugin.HardwareDiags.HardwareDiags.DependencyContainer.GetService(typeof(IHardwareScanDiagHelper))!;

        private void OnResponse(object? sender, MessageResponse response) => Responses.Add(response);

        public static RequestDetails Request(ELaunchContext context = ELaunchContext.UI, EScanSource source = EScanSource.SupportAssistUI)
            => new() { RequestId = Guid.NewGuid().ToString(), LaunchContext = context, ScanSource = source };

        /// <summary>The next response that matches, skipping the others; fails after the timeout.</summary>
        public MessageResponse Next(Func<MessageResponse, bool> match, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (Responses.TryTake(out var response, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match(response)) return response;
            }
            throw new TimeoutException("No matching response");
        }

        /// <summary>The final response of a run: 100% with its result or an error.</summary>
        public MessageResponse NextFinal(int seconds = 30)
            => Next(r => r.Progress == 100 && (r.ErrorDetails != null || r.ResponseData is not SystemInformation), seconds);

        public void Dispose()
        {
            Plugin.OnProgressChanged -= OnResponse;
            Directory.Delete(Folder, true);
        }
    }
}
