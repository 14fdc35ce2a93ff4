// Stand-ins for the host program: the agent that loads the plugin and the services it offers to
// plugins. All of them keep their data in memory, are seeded by the host and log what they receive.
using System.Collections.Concurrent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.Host
{
    /// <summary>The host agent: holds the host's plugins and hands raised events to the host.</summary>
    public class Agent : IAgent
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(Agent));

        public Agent(params object[] plugins) { Plugins = plugins; }

        public IEnumerable<object> Plugins { get; }

        /// <summary>The host's handler of events that plugins raise.</summary>
        public event EventHandler<EventManagerArgs> EventRaised;

        public void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool waitForHandlers)
        {
            Logger.Info($"Event raised: {eventName} ({args?.Tag})");
            EventRaised?.Invoke(sender, args);
        }
    }

    public class CentralDataStore : ICentralDataStore
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(CentralDataStore));

        public InstallDetails InstallDetails { get; set; } = new InstallDetails();
        public ConcurrentDictionary<EAppSetting, string> AppSettings { get; } = new();
        public DeviceDetails DeviceDetails { get; set; }
        public WarrantyDetails Warranty { get; set; }
        public RegistrationDetails Registration { get; set; }
        public ConcurrentQueue<StateInfo> AppStates { get; } = new();
        public ConcurrentQueue<AppCrash> AppCrashes { get; } = new();
        public ConcurrentQueue<HardwareScanHistory> ScanHistory { get; } = new();

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(InstallDetails);

        public Task<string> GetAppSettingsValueAsync(EAppSetting setting)
            => Task.FromResult(AppSettings.TryGetValue(setting, out var value) ? value : null);

        public Task SaveCurrentAppStateAsync(StateInfo state)
        {
            Logger.Info($"App state saved: {state.OperationType} by {state.CurrentOwner}");
            AppStates.Enqueue(state);
            return Task.CompletedTask;
        }

        public Task RemoveCurrentAppStateAsync(EOperationType operation, EScanSource owner)
        {
            Logger.Info($"App state removed: {operation} by {owner}");
            var kept = AppStates.Where(s => s.OperationType != operation || s.CurrentOwner != owner).ToList();
            AppStates.Clear();
            kept.ForEach(AppStates.Enqueue);
            return Task.CompletedTask;
        }

        public Task SaveAppCrashDetailsAsync(AppCrash appCrash)
        {
            Logger.Info($"App crash details saved: {appCrash.Events?.Count} events");
            AppCrashes.Enqueue(appCrash);
            return Task.CompletedTask;
        }

        public Task SaveHardwareScanHistoryAsync(HardwareScanHistory history)
        {
            Logger.Info($"Hardware scan history saved: script result {history.Result?.Scripts?.ResultKey}");
            ScanHistory.Enqueue(history);
            return Task.CompletedTask;
        }

        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(DeviceDetails);

        public Task<WarrantyDetails> GetWarrantyAsync() => Task.FromResult(Warranty);

        public Task<RegistrationDetails> GetRegistrationDetailsAsync() => Task.FromResult(Registration);
    }

    public class PolicyManager : IPolicyManager
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(PolicyManager));

        /// <summary>The script that the policy names for each scan type.</summary>
        public ConcurrentDictionary<string, string> HwDiagnosticScripts { get; } = new();

        public Task<string> GetHwDiagnosticScriptsAsync(string scanType)
        {
            HwDiagnosticScripts.TryGetValue(scanType, out var script);
            Logger.Info($"Script for {scanType}: {script}");
            return Task.FromResult(script);
        }

        public Task UpdateConfigurationFilesAsync()
        {
            Logger.Info("Configuration files update requested");
            return Task.CompletedTask;
        }
    }

    public class FileUpload : IFileUpload
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(FileUpload));

        public Task UploadDebugLogsAsync(List<DebugLogsRequest> debugLogs)
        {
            Logger.Info("Debug logs upload: " + string.Join(", ", debugLogs.Select(l => l.LogType)));
            return Task.CompletedTask;
        }
    }

    public class AlertManagement : IAlertManagement
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(AlertManagement));

        public ConcurrentQueue<string> Alerts { get; } = new();

        public Task RaiseAlertAsync(string alertType, string details)
        {
            Logger.Info($"Alert raised: {alertType}: {details}");
            Alerts.Enqueue(alertType + ": " + details);
            return Task.CompletedTask;
        }
    }

    public class NotificationManager : INotificationManager
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(NotificationManager));

        public ConcurrentQueue<string> Notifications { get; } = new();

        public Task ShowNotificationAsync(string message)
        {
            Logger.Info($"Notification shown: {message}");
            Notifications.Enqueue(message);
            return Task.CompletedTask;
        }
    }
}
