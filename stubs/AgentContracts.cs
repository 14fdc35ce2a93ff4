// Stand-in for the agent contracts: the plugin's own contract with the host, and the host's
// services (data store, policy manager, file upload, alerts, notifications) that the plugin
// resolves through the agent.
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
    }

    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        Task<EServiceType> GetServiceTypeAsync();
    }

    /// <summary>Marks a plugin that a SupportAssist host may load.</summary>
    public interface ISupportAssistPluginType { }

    public interface ICentralDataStore
    {
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);
        Task SaveCurrentAppStateAsync(StateInfo state);
        Task RemoveCurrentAppStateAsync(EOperationType operation, EScanSource owner);
        Task SaveAppCrashDetailsAsync(AppCrash appCrash);
        Task SaveHardwareScanHistoryAsync(HardwareScanHistory history);
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<WarrantyDetails> GetWarrantyAsync();
        Task<RegistrationDetails> GetRegistrationDetailsAsync();
    }

    public interface IPolicyManager
    {
        Task<string> GetHwDiagnosticScriptsAsync(string scanType);
        Task UpdateConfigurationFilesAsync();
    }

    public interface IFileUpload
    {
        Task UploadDebugLogsAsync(List<DebugLogsRequest> debugLogs);
    }

    public interface IAlertManagement
    {
        Task RaiseAlertAsync(string alertType, string details);
    }

    public interface INotificationManager
    {
        Task ShowNotificationAsync(string message);
    }
}
