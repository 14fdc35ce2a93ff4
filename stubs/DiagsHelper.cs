// Stand-in for the client framework's diagnostics helper: what happens to a finished scheduled scan
// (alerts for failed tests, the scan history) and the category list of an enumeration.
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.DiagsHelper
{
    public interface IDiagsHelper
    {
        void CheckforHardwareFailure(DiagsRunningInformation runningInformation, ICentralDataStore dataStore, IAlertManagement alertManagement, INotificationManager notificationManager, DiagnosticScanInformation scanInformation);
        void SaveHardwareTestResult(DiagsRunningInformation runningInformation, ICentralDataStore dataStore, DiagnosticScanInformation scanInformation);
        List<DiagCategory> GetFinalEnumerationResult(SystemInformation systemInformation);
    }

    public class DiagsHelper : IDiagsHelper
    {
        private const string FailKey = "FAIL";
        private readonly ILogger Logger = LogManager.GetLogger(typeof(DiagsHelper));

        /// <summary>Raises one alert and one notification per device whose test failed.</summary>
        public void CheckforHardwareFailure(DiagsRunningInformation runningInformation, ICentralDataStore dataStore, IAlertManagement alertManagement, INotificationManager notificationManager, DiagnosticScanInformation scanInformation)
        {
            var failedDevices = runningInformation?.TestsCompleted?
                .Where(d => d.ResultKey == FailKey || d.Tests?.Any(t => t.ResultKey == FailKey) == true)
                .ToList() ?? new List<TestsCompleted>();
            Logger.Info($"Failed devices found: {failedDevices.Count}");
            foreach (var device in failedDevices)
            {
                var failedTests = string.Join(", ", device.Tests?.Where(t => t.ResultKey == FailKey).Select(t => t.Name) ?? Enumerable.Empty<string>());
                alertManagement?.RaiseAlertAsync("HardwareFailure", $"{device.DeviceName} ({device.DeviceID}): {failedTests}").GetAwaiter().GetResult();
                notificationManager?.ShowNotificationAsync($"A hardware problem was found on {device.DeviceName}").GetAwaiter().GetResult();
            }
        }

        public void SaveHardwareTestResult(DiagsRunningInformation runningInformation, ICentralDataStore dataStore, DiagnosticScanInformation scanInformation)
        {
            if (runningInformation == null)
            {
                Logger.Info("No scan result to save");
                return;
            }
            dataStore.SaveHardwareScanHistoryAsync(new HardwareScanHistory
            {
                ScanTime = DateTime.Now,
                ScanInformation = scanInformation,
                Result = runningInformation
            }).GetAwaiter().GetResult();
        }

        /// <summary>The categories of the enumeration that hold at least one device.</summary>
        public List<DiagCategory> GetFinalEnumerationResult(SystemInformation systemInformation)
            => systemInformation.DiagsListMessage?.DiagCategories?.Where(c => c.Devices?.Count > 0).ToList() ?? new List<DiagCategory>();
    }
}

namespace Torritix.SupportAssist.Client.DiagsHelper.HwDiags
{
    /// <summary>Shared state of the current hardware scan.</summary>
    public interface IHardwareScanningInfo { }

    public enum BsodScanStatus { BsodStarted }

    public class BsodScanInfoStatus
    {
        public bool IsBsodScan { get; set; }
        public BsodScanStatus BsodScanStatus { get; set; }
    }
}
