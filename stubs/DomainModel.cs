// Stand-in for the client framework's domain model (Torritix.SupportAssist.Client.DomainModel):
// the requests, responses and records that the plugin exchanges with its host and services.
using Torritix.SupportAssist.Client.DomainModel.FullSysInfo;

namespace Torritix.SupportAssist.Client.DomainModel
{
    /// <summary>Marker for the arguments a <see cref="BaseCommand"/> carries.</summary>
    public interface IArguments { }

    public class BaseCommand
    {
        public string MessageId { get; set; }
        public string Command { get; set; }
        public IArguments Arguments { get; set; }
        public List<KeyValuePair<string, object>> Parameters { get; set; }
    }

    public class MessageHeader
    {
        public object Message { get; set; }
    }

    public class BaseModel
    {
        public MessageHeader MessageHeader { get; set; }
    }

    public enum EScanSource { SupportAssist, SupportAssistUI, HWScanWebUI }

    public enum ELaunchContext { UI, Schedule }

    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
    }

    public class ErrorDetails
    {
        public string ErrorNumber { get; set; }
        public string Description { get; set; }
    }

    public class MessageResponse
    {
        public int Progress { get; set; }
        public ErrorDetails ErrorDetails { get; set; }
        public List<RequestDetails> RequestDetails { get; set; }
        public object ResponseData { get; set; }
    }

    public enum EEnumerationType { None, IdiagSystemInfo, Force }

    public class SystemInfoRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public EEnumerationType EnumerationType { get; set; }
        public string Language { get; set; }
    }

    public class EnumerationRequestArgs : SystemInfoRequest, IArguments { }

    public class SelectedDeviceInfo
    {
        public string ScriptFileName { get; set; }
        public string DeviceId { get; set; }
    }

    public class RunTestRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public string Language { get; set; }
        public List<SelectedDeviceInfo> SelectedDevices { get; set; }
        public SystemInformation systemInformation { get; set; }
        public long ParentHandle { get; set; }
        public int ProcessId { get; set; }
    }

    public class RunTestArgs : RunTestRequest, IArguments { }

    public class BsodRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public string Language { get; set; }
        public long ParentHandle { get; set; }
        public int ProcessId { get; set; }
    }

    public class BsodRequestArgs : BsodRequest, IArguments
    {
        public BsodRequestArgs(BsodRequest request)
        {
            RequestDetails = request.RequestDetails;
            Language = request.Language;
            ParentHandle = request.ParentHandle;
            ProcessId = request.ProcessId;
        }
    }

    public class GetAppCrashRequest
    {
        public RequestDetails RequestDetails { get; set; }
        public string SearchFromDateTime { get; set; }
    }

    public class GetAppCrashArgs : GetAppCrashRequest, IArguments
    {
        public GetAppCrashArgs(GetAppCrashRequest request)
        {
            RequestDetails = request.RequestDetails;
            SearchFromDateTime = request.SearchFromDateTime;
        }
    }

    public class TerminateSessionRequest
    {
        public RequestDetails Request { get; set; }
        public int TimeOutInSecs { get; set; }
    }

    public class TerminateSessionArgs : TerminateSessionRequest, IArguments
    {
        public TerminateSessionArgs(TerminateSessionRequest request)
        {
            Request = request.Request;
            TimeOutInSecs = request.TimeOutInSecs;
        }
    }

    public class CancelJobArgs : IArguments
    {
        public RequestDetails Request { get; set; }
    }

    public class FullSysInfoRequest
    {
        public RequestDetails RequestDetails { get; set; }
    }

    public class FullSysInfoResponse
    {
        public bool Status { get; set; }
        public string FullSysInfoPath { get; set; }
    }

    public class SystemHistoryResponse
    {
        public bool Status { get; set; }
    }

    public enum TerminateReason { TERMINATETIMEOUT }

    #region Enumeration results

    public class SystemInformation
    {
        public DeviceListMessage DeviceListMessage { get; set; }
        public DiagsListMessage DiagsListMessage { get; set; }
        public DateTime ModifiedDate { get; set; }
    }

    public class DeviceListMessage
    {
        public string JobID { get; set; }
        public List<Device> Devices { get; set; }
        public string FilteredResultsLocation { get; set; }
        public string FullResultsLocation { get; set; }
    }

    public class Property
    {
        public string key { get; set; }
        public string name { get; set; }
        public List<string> value { get; set; }
    }

    public class Device
    {
        public string DeviceID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PPID { get; set; }
        public List<string> Capabilities { get; set; }
        public List<Property> Properties { get; set; }
        public List<Device> Devices { get; set; }
    }

    public class DiagsListMessage
    {
        public string JobID { get; set; }
        public List<SystemScript> Scripts { get; set; }
        public List<DiagCategory> DiagCategories { get; set; }
    }

    public class SystemScript
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string DurationEstimate { get; set; }
        public string Interactive { get; set; }
    }

    public class DiagCategory
    {
        public string Category { get; set; }
        public string CategoryID { get; set; }
        public List<Devices> Devices { get; set; }
    }

    public class Devices
    {
        public string DeviceID { get; set; }
        public List<Script> Scripts { get; set; }
    }

    public class Script
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Interactive { get; set; }
    }

    #endregion

    #region Run test results

    public class DiagsRunningInformation
    {
        public List<TestsCompleted> TestsCompleted { get; set; }
        public List<TestsRunning> TestsRunning { get; set; }
        public DiagResultScript Scripts { get; set; }
    }

    public class DiagResultScript
    {
        public string Result { get; set; }
        public string ResultKey { get; set; }
        public int Duration { get; set; }
        public string Start { get; set; }
        public string FullResultsLocation { get; set; }
    }

    public class TestsCompleted
    {
        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        public string DeviceDescription { get; set; }
        public string Result { get; set; }
        public string ResultKey { get; set; }
        public List<TestCompletes> Tests { get; set; }
    }

    public class TestCompletes
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Result { get; set; }
        public string ResultKey { get; set; }
        public string CustomerErrorCode { get; set; }
        public int Duration { get; set; }
        public List<Tips> Tips { get; set; }
    }

    public class Tips
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string ContextEx { get; set; }
        public string Type { get; set; }
    }

    public class TestsRunning
    {
        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        public string DeviceDescription { get; set; }
        public List<Test> Tests { get; set; }
    }

    public class Test
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public PassProgress Progress { get; set; }
    }

    public class PassProgress
    {
        public int Current { get; set; }
        public int Max { get; set; }
    }

    #endregion

    #region Blue screens and app crashes

    public class BsodDetails
    {
        public List<Bsod> BSODs { get; set; }
    }

    public class Bsod
    {
        public string Key { get; set; }
        public string BugCheckCode { get; set; }
        public List<string> BugCheckParams { get; set; }
        public string Device { get; set; }
        public string Driver { get; set; }
        public string DriverVersion { get; set; }
        public string Message { get; set; }
        public string ReportID { get; set; }
        public string Cause { get; set; }
        public List<TroubleshootingSteps> TroubleshootingSteps { get; set; }
    }

    public class TroubleshootingSteps
    {
        public string TaskType { get; set; }
        public List<string> Parameters { get; set; }
        public string TipMessage { get; set; }
    }

    public class AppCrash
    {
        public string DateTime { get; set; }
        public string Status { get; set; }
        public List<Event> Events { get; set; }
    }

    public class Event
    {
        public string EventTitle { get; set; }
        public DateTime DateTime { get; set; }
        public string EventDetail { get; set; }
    }

    public enum ESystemScan { AppCrashError }

    public class ToolKitMetaData
    {
        public string LogType { get; set; }
        public string Version { get; set; }
        public string Mode { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public string ServiceTag { get; set; }
        public bool UserConsent { get; set; }
        public bool EULA { get; set; }
        public string Entitlement { get; set; }
        public bool Registered { get; set; }
        public object Details { get; set; }
    }

    #endregion

    #region Host data

    public enum EServiceType { HardwareDiags, AlertManagement }

    public enum EAppSetting { ImportLanguage, LastBsodScanTime, UserConsent, EULAAccepted }

    public class InstallDetails
    {
        public string ProgramDataDir { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
    }

    public enum EWarrantyStatus { Active, Expired }

    public class WarrantyDetails
    {
        public EWarrantyStatus Status { get; set; }
    }

    public class RegistrationDetails
    {
        public bool IsAnonymousRegistration { get; set; }
        public string RegistrationId { get; set; }
    }

    public enum EOperationType { Scanning }

    public class StateInfo
    {
        public ELaunchContext Context { get; set; }
        public EScanSource CurrentOwner { get; set; }
        public bool IsServiceBusy { get; set; }
        public bool IsUIBusy { get; set; }
        public EOperationType OperationType { get; set; }
    }

    public enum EDiagnosticFlowType { NoWait }

    public class DiagnosticScanInformation
    {
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
        public EDiagnosticFlowType DiagnosticFlowType { get; set; }
    }

    /// <summary>One finished hardware scan as the data store keeps it in its history.</summary>
    public class HardwareScanHistory
    {
        public DateTime ScanTime { get; set; }
        public DiagnosticScanInformation ScanInformation { get; set; }
        public DiagsRunningInformation Result { get; set; }
    }

    public enum EApiMessageId { ExecuteJob }

    public enum EDebugLogType { AgentCollect, ModulesCollect, TSRResults }

    public class DebugLogsRequest
    {
        public EDebugLogType LogType { get; set; }
    }

    public enum EClientSource { HWDiag_MessageRouter }

    public enum EHwDiagFileType { FilterSysInfo, DiagInfo, FullSysInfoJson, SupportAssistJson }

    public enum EFeaurePath { AppLogs }

    #endregion
}

namespace Torritix.SupportAssist.Client.DomainModel.FullSysInfo
{
    public class FullSysInfo
    {
        public string SchemaVersion { get; set; }
        public List<FullEnumerationData> Devices { get; set; }
        public List<Tests> Tests { get; set; }
        public List<Software> OperatingSystem { get; set; }
        public List<AlertDetails> AlertDetails { get; set; }
        public bool FinalElement { get; set; }
    }

    public class FullEnumerationData
    {
        public int Index { get; set; }
        public int ParentIndex { get; set; }
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public string CommodityName { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PPID { get; set; }
        public List<string> Capability { get; set; }
        public List<string> ApplicableTest { get; set; }
        public List<Property> Properties { get; set; }
    }

    public class Tests
    {
        public int Index { get; set; }
        public string GUID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Interactive { get; set; }
        public string Provider { get; set; }
        public List<string> SupportedCapabilities { get; set; }
        public List<Parameters> Parameters { get; set; }
    }

    public class Parameters
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> Value { get; set; }
        public string ValueSource { get; set; }
    }

    public class Software
    {
        public int SoftwareIndex { get; set; }
        public int ParentSoftwareIndex { get; set; }
        public string SoftwareName { get; set; }
        public string SoftwareTypeKey { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public List<string> Capability { get; set; }
        public List<string> SoftwareAttributes { get; set; }
        public List<Property> Properties { get; set; }
    }

    public class Property
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public List<string> Value { get; set; }
        public List<Property> Properties { get; set; }
    }

    public class AlertDetails
    {
        public string AlertType { get; set; }
        public string Time { get; set; }
        public SortedDictionary<string, string> AlertData { get; set; }
    }
}

namespace Torritix.SupportAssist.Client.DomainModel.HardwareDiags
{
    /// <summary>The calls the host makes on the hardware diagnostics plugin.</summary>
    public interface IHardwareDiagnostics
    {
        event EventHandler<MessageResponse> OnProgressChanged;
        Task GetSystemInfoAsync(SystemInfoRequest systemInfoRequest);
        Task RunTestAsync(RunTestRequest runTestRequest);
        Task<DiagsRunningInformation> RunTestAsync();
        Task CancelJobAsync(RequestDetails request);
        Task GetJobStatusAsync(BaseCommand request);
        Task TerminateAsync(TerminateSessionRequest terminateRequest);
        Task GenerateFullSysInfoAsync(FullSysInfoRequest request);
        Task GetAppCrashAsync(GetAppCrashRequest appCrashRequest);
        Task BSODCallAsync(BsodRequest bsodRequest);
    }
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>Root of the sorted full system information file.</summary>
    public class SysInfoModel
    {
        public Torritix.SupportAssist.Client.DomainModel.FullSysInfo.FullSysInfo SysInfo { get; set; }
    }
}
