// Stand-in for the diagnostics engine (the "shim layer") and its client library. The engine is not
// on this machine: this one computes every answer from a system-description JSON file that the host
// names in ShimLayerInitialization.SystemFilePath, read anew on every call (format: SystemFile below).
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.ShimLayer
{
    #region Engine contracts

    public interface IShimLayerInitialization
    {
        Task<bool> InitializeAsync();
        Task UnRegisterAsync();
    }

    public interface IShimLayerEnumeration
    {
        Task<IEnumerable<EnumerationData>> EnumerateDevicesAsync(bool force, IProgress<int> progress, CancellationToken token);
        Task<DiagTopLevel> GetTestDataAsync(IProgress<int> progress, CancellationToken token);
    }

    public interface IShimLayerRunDiagnostics
    {
        Task RunScriptAsync(List<ScriptConfigArgument> scripts, IProgress<DiagnosticProgress> progress, DiagnosisArgs args, bool isTestMode, CancellationToken token);
    }

    public interface IShimLayerFullSysInfo
    {
        Task<IEnumerable<FullSysInfo>> GetFullSysInfoAsync(bool includeTests, IProgress<int> progress, CancellationToken token);
    }

    public interface IShimLayerBsodInfo
    {
        Task<IEnumerable<BsodData>> GetBsodInfoAsync(DateTime since, IProgress<int> progress, CancellationToken token);
    }

    public interface IShimLayerAppCrash
    {
        Task<IEnumerable<AppCrashDetail>> GetAppCrashInfoAsync(DateTime from);
    }

    public enum ShimErrorCode
    {
        [Description("The engine's process is already running")] ProcessAlreadyExists,
        [Description("Data collection failed")] DataCollectionFailed,
        [Description("System information could not be read")] GetSystemInformationFailed,
        [Description("The engine could not be initialized")] IntializeShimFailed,
        [Description("Categorization failed")] CategorizationConversionFailed,
        [Description("Deregistration failed")] DeregistrationFailed,
        [Description("The diagnostic client plugin failed to load")] DiagnosticClientPluginLoadFailure,
        [Description("The instrumentation client plugin failed to load")] InstrumentationClientPluginLoadFailure,
        [Description("The script configuration is invalid")] InvalidScriptConfiguration,
        [Description("The user aborted")] USER_ABORTED,
        [Description("The system information is stale")] StaleSystemInformationData
    }

    public class ShimException : Exception
    {
        public ShimException(ShimErrorCode errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public ShimErrorCode ErrorCode { get; }
    }

    #endregion

    #region Engine data

    public class Property
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public List<string> Value { get; set; }
        public List<Property> Properties { get; set; }
    }

    public class EnumerationData
    {
        public string DeviceItemId { get; set; }
        public string Name { get; set; }
        public string DeviceType { get; set; }
        public string Description { get; set; }
        public string DescriptionKey { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PPID { get; set; }
        public List<string> Capability { get; set; }
        public List<Property> Properties { get; set; }
        public List<EnumerationData> Devices { get; set; }
    }

    public class ScriptDefinition
    {
        public string Key { get; set; }
        public int DurationEstimate { get; set; }
        public bool Interactive { get; set; }
    }

    public class DiagDeviceDefinition
    {
        public string DeviceItemId { get; set; }
        public List<ScriptDefinition> Scripts { get; set; }
    }

    public class CommodityTestData
    {
        public string CategoryId { get; set; }
        public List<DiagDeviceDefinition> Devices { get; set; }
    }

    public class DiagTopLevel
    {
        public List<ScriptDefinition> Scripts { get; set; }
        public List<CommodityTestData> TestData { get; set; }
    }

    public class ScriptConfigArgument
    {
        public string FileName { get; set; }
        public List<string> ItemIDs { get; set; }
    }

    public class DiagnosisArgs
    {
        public string AppLangToken { get; set; }
        public int AppProcessId { get; set; }
        public IntPtr AppParentHWND { get; set; }
    }

    public enum Result { passed, failed, cancelled, invalidResult }

    public class Tip
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string ContentEx { get; set; }
        public string Type { get; set; }
    }

    public class TestResult
    {
        public string TestKey { get; set; }
        public string TestName { get; set; }
        public string REKey { get; set; }
        public Result Result { get; set; }
        public string ResultKey => Result.ToString();
        public string CustomerErrorCode { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public List<Tip> Tips { get; set; }
    }

    public class DeviceResults
    {
        public string DeviceItemID { get; set; }
        public Result Result { get; set; }
        public string ResultKey => Result.ToString();
        public List<TestResult> Tests { get; set; }
        public List<Tip> Tips { get; set; }
    }

    public class DeviceUnderTest
    {
        public string DeviceItemId { get; set; }
        public string TestKey { get; set; }
        public string TestName { get; set; }
        public int Progress { get; set; }
    }

    public class ScriptResults
    {
        public Result Result { get; set; }
        public string ResultKey => Result.ToString();
        public DateTimeOffset StartTime { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class DiagnosticProgress
    {
        public int Progress { get; set; }
        public List<DeviceUnderTest> DevicesRunning { get; set; }
        public List<DeviceResults> DevicesCompleted { get; set; }
        public ScriptResults Script { get; set; }
    }

    public enum UserInteractionLevel { NonInteractive, Interactive }

    public class Parameters
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<string> Value { get; set; }
        public string ValueSource { get; set; }
    }

    public class TestInfo
    {
        public int Index { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public UserInteractionLevel IsInteractive { get; set; }
        public List<string> SupportedCapabilities { get; set; }
        public List<Parameters> Parameters { get; set; }
    }

    public class FullSysInfoData
    {
        public int Index { get; set; }
        public int ParentIndex { get; set; }
        public string DeviceItemId { get; set; }
        public string Name { get; set; }
        public string DeviceType { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PPID { get; set; }
        public List<string> Capability { get; set; }
        public List<string> ApplicableTest { get; set; }
        public List<Property> Properties { get; set; }
        public List<FullSysInfoData> Devices { get; set; }
    }

    public class Software
    {
        public int SoftwareIndex { get; set; }
        public int ParentSoftwareIndex { get; set; }
        public string SoftwareName { get; set; }
        public string SoftwareType { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public List<string> Capability { get; set; }
        public List<string> SoftwareAttributes { get; set; }
        public List<Property> Properties { get; set; }
        public List<Software> Softwares { get; set; }
    }

    public class OperatingSystemDetails
    {
        public List<Software> Softwares { get; set; }
    }

    public class Time
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Millisecond { get; set; }
        public int UtcOffset { get; set; }
    }

    public class KeyValue
    {
        public string Key { get; set; }
        public List<string> Value { get; set; }
    }

    public class AlertDetails
    {
        public string Type { get; set; }
        public Time Time { get; set; }
        public List<KeyValue> KeyValues { get; set; }
    }

    public class FullSysInfo
    {
        public List<FullSysInfoData> Devices { get; set; }
        public List<TestInfo> TestsDetails { get; set; }
        public OperatingSystemDetails OperatingSystemDetails { get; set; }
        public List<AlertDetails> AlertDetails { get; set; }
    }

    public enum BsodAction { RunScript, ShowTip }

    public class BsodTroubleshootingStep
    {
        public BsodAction Action { get; set; }
        public List<string> ScriptToRun { get; set; }
        public string TipMessage { get; set; }
    }

    public class BsodData
    {
        public string OriginalRecordId { get; set; }
        public string BugCheckReportID { get; set; }
        public long BugCheckCode { get; set; }
        public long BugCheckParam1 { get; set; }
        public long BugCheckParam2 { get; set; }
        public long BugCheckParam3 { get; set; }
        public long BugCheckParam4 { get; set; }
        public string BugCheckDescription { get; set; }
        public string BugCheckTopDriverServiceName { get; set; }
        public string BugCheckTopDriverVersion { get; set; }
        public string DumpFilePath { get; set; }
        public List<BsodTroubleshootingStep> TroubleshootingSteps { get; set; }
    }

    public class AppCrashEvent
    {
        public string EventTitle { get; set; }
        public DateTime EventTime { get; set; }
        public string ApplicationName { get; set; }
        public string Description { get; set; }
    }

    public class AppCrashDetail
    {
        public string Status { get; set; }
        public List<AppCrashEvent> Events { get; set; }
    }

    #endregion

    #region System-description file

    /// <summary>The system-description file: what the engine stand-in answers from.</summary>
    public class SystemFile
    {
        public List<TestFile> Tests { get; set; } = new();
        public List<ScriptFile> Scripts { get; set; } = new();
        public List<DeviceFile> Devices { get; set; } = new();
        public List<Software> Software { get; set; } = new();
        public List<AlertFile> Alerts { get; set; } = new();
        public List<BsodFile> BlueScreens { get; set; } = new();
        public List<AppCrashEvent> AppCrashes { get; set; } = new();

        /// <summary>Every device of the tree, parents before their children.</summary>
        public IEnumerable<DeviceFile> AllDevices() => Flatten(Devices);

        private static IEnumerable<DeviceFile> Flatten(List<DeviceFile> devices)
            => devices?.SelectMany(d => Flatten(d.Devices).Prepend(d)) ?? Enumerable.Empty<DeviceFile>();

        /// <summary>Reads the file; a missing or malformed one throws ShimException with the given code.</summary>
        public static SystemFile Load(ShimErrorCode errorCode)
        {
            var path = ShimLayerInitialization.SystemFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new ShimException(errorCode, $"System description file not found: {path}");
            }
            try
            {
                return JsonSerializer.Deserialize<SystemFile>(File.ReadAllText(path), Options) ?? throw new JsonException("empty file");
            }
            catch (JsonException ex)
            {
                throw new ShimException(errorCode, $"System description file {path} is malformed: {ex.Message}");
            }
        }

        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    public class TestFile : TestInfo
    {
        public string Key { get; set; }
    }

    public class ScriptFile : ScriptDefinition
    {
        /// <summary>Keys of the tests the script runs on every device that has them.</summary>
        public List<string> Tests { get; set; } = new();
    }

    public class DeviceTestFile
    {
        public Result Result { get; set; }
        public string ErrorCode { get; set; }
    }

    public class DeviceFile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string DescriptionKey { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PPID { get; set; }
        public List<string> Capabilities { get; set; }
        public List<Property> Properties { get; set; }
        /// <summary>The device's tests by key, with the result each gives.</summary>
        public Dictionary<string, DeviceTestFile> Tests { get; set; } = new();
        public List<DeviceFile> Devices { get; set; }
    }

    public class AlertFile
    {
        public string Type { get; set; }
        public DateTimeOffset Time { get; set; }
        public Dictionary<string, string> Values { get; set; } = new();
    }

    public class BsodFile : BsodData
    {
        public DateTime Time { get; set; }
    }

    #endregion

    #region Engine stand-in

    public class ShimLayerInitialization : IShimLayerInitialization
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(ShimLayerInitialization));

        public static IAgent PluginAgent { get; set; }

        /// <summary>The system-description file, named by the host.</summary>
        public static string SystemFilePath { get; set; }

        public Task<bool> InitializeAsync()
        {
            SystemFile.Load(ShimErrorCode.IntializeShimFailed);
            Logger.Info("Diagnostics engine initialized from " + SystemFilePath);
            return Task.FromResult(true);
        }

        public Task UnRegisterAsync()
        {
            Logger.Info("Plugin unregistered from the diagnostics engine");
            return Task.CompletedTask;
        }
    }

    public class ShimLayerEnumeration : IShimLayerEnumeration
    {
        public Task<IEnumerable<EnumerationData>> EnumerateDevicesAsync(bool force, IProgress<int> progress, CancellationToken token)
        {
            var file = SystemFile.Load(ShimErrorCode.GetSystemInformationFailed);
            var devices = new List<EnumerationData>();
            foreach (var device in file.Devices)
            {
                if (token.IsCancellationRequested) break;
                devices.Add(ToEnumerationData(device));
                progress?.Report(devices.Count * 100 / file.Devices.Count);
            }
            return Task.FromResult<IEnumerable<EnumerationData>>(devices);
        }

        private static EnumerationData ToEnumerationData(DeviceFile device) => new()
        {
            DeviceItemId = device.Id,
            Name = device.Name,
            DeviceType = device.Type,
            Description = device.Description,
            DescriptionKey = device.DescriptionKey,
            Manufacturer = device.Manufacturer,
            Model = device.Model,
            PPID = device.PPID,
            Capability = device.Capabilities,
            Properties = device.Properties,
            Devices = device.Devices?.Select(ToEnumerationData).ToList()
        };

        /// <summary>The scripts, and per device type the devices with the scripts that test them.</summary>
        public Task<DiagTopLevel> GetTestDataAsync(IProgress<int> progress, CancellationToken token)
        {
            var file = SystemFile.Load(ShimErrorCode.DataCollectionFailed);
            var categories = file.AllDevices()
                .Select(d => new { Device = d, Scripts = file.Scripts.Where(s => s.Tests.Any(d.Tests.ContainsKey)).ToList() })
                .Where(d => d.Scripts.Count > 0)
                .GroupBy(d => d.Device.Type)
                .Select(g => new CommodityTestData
                {
                    CategoryId = g.Key,
                    Devices = g.Select(d => new DiagDeviceDefinition { DeviceItemId = d.Device.Id, Scripts = d.Scripts.ToList<ScriptDefinition>() }).ToList()
                }).ToList();
            progress?.Report(100);
            return Task.FromResult(new DiagTopLevel { Scripts = file.Scripts.ToList<ScriptDefinition>(), TestData = categories });
        }
    }

    /// <summary>
    /// Runs the scripts' tests on the chosen devices (all devices for an empty id); each test takes
    /// TestDuration and gives the result the file names. A cancel stops the run, which then reports
    /// its final progress with the running test and the script cancelled. After its final progress
    /// the engine takes CloseDuration to close the run before the call returns.
    /// </summary>
    public class ShimLayerRunDiagnostics : IShimLayerRunDiagnostics
    {
        private static readonly TimeSpan TestDuration = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan CloseDuration = TimeSpan.FromMilliseconds(100);

        public async Task RunScriptAsync(List<ScriptConfigArgument> scripts, IProgress<DiagnosticProgress> progress, DiagnosisArgs args, bool isTestMode, CancellationToken token)
        {
            var file = SystemFile.Load(ShimErrorCode.DataCollectionFailed);
            var work = new List<(DeviceFile Device, TestFile Test)>();
            foreach (var script in scripts)
            {
                var definition = file.Scripts.FirstOrDefault(s => s.Key == script.FileName)
                    ?? throw new ShimException(ShimErrorCode.InvalidScriptConfiguration, $"Unknown script: {script.FileName}");
                var everyDevice = script.ItemIDs == null || script.ItemIDs.Any(string.IsNullOrEmpty);
                work.AddRange(from device in file.AllDevices()
                              where everyDevice || script.ItemIDs.Contains(device.Id)
                              from test in file.Tests
                              where definition.Tests.Contains(test.Key) && device.Tests.ContainsKey(test.Key)
                              select (device, test));
            }

            var started = DateTimeOffset.Now;
            var completed = new List<DeviceResults>();
            var cancelled = false;
            for (var i = 0; i < work.Count && !cancelled; i++)
            {
                var (device, test) = work[i];
                progress.Report(new DiagnosticProgress
                {
                    Progress = i * 100 / work.Count,
                    DevicesRunning = new List<DeviceUnderTest> { new() { DeviceItemId = device.Id, TestKey = test.Key, TestName = test.Name } },
                    DevicesCompleted = completed
                });
                var testStart = DateTimeOffset.Now;
                try
                {
                    await Task.Delay(TestDuration, token);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                }
                var deviceResults = completed.FirstOrDefault(d => d.DeviceItemID == device.Id);
                if (deviceResults == null)
                {
                    completed.Add(deviceResults = new DeviceResults { DeviceItemID = device.Id, Tests = new List<TestResult>() });
                }
                deviceResults.Tests.Add(new TestResult
                {
                    TestKey = test.Key,
                    TestName = test.Name,
                    REKey = test.Guid.ToString(),
                    Result = cancelled ? Result.cancelled : device.Tests[test.Key].Result,
                    CustomerErrorCode = device.Tests[test.Key].ErrorCode,
                    StartTime = testStart,
                    Duration = DateTimeOffset.Now - testStart
                });
                deviceResults.Result = Overall(deviceResults.Tests.Select(t => t.Result));
            }

            progress.Report(new DiagnosticProgress
            {
                Progress = 100,
                DevicesCompleted = completed,
                Script = new ScriptResults
                {
                    Result = cancelled ? Result.cancelled : Overall(completed.Select(d => d.Result)),
                    StartTime = started,
                    Duration = DateTimeOffset.Now - started
                }
            });
            await Task.Delay(CloseDuration);
        }

        private static Result Overall(IEnumerable<Result> results)
            => results.Contains(Result.failed) ? Result.failed : results.Contains(Result.cancelled) ? Result.cancelled : Result.passed;
    }

    /// <summary>
    /// Full system information: the device tree numbered parents first with the tests each has, the
    /// tests, the software tree and the alerts. Each device takes DeviceDuration, so a cancel can land;
    /// a cancelled call returns what it has.
    /// </summary>
    public class ShimLayerFullSysInfo : IShimLayerFullSysInfo
    {
        private static readonly TimeSpan DeviceDuration = TimeSpan.FromMilliseconds(100);

        public async Task<IEnumerable<FullSysInfo>> GetFullSysInfoAsync(bool includeTests, IProgress<int> progress, CancellationToken token)
        {
            var file = SystemFile.Load(ShimErrorCode.DataCollectionFailed);
            var index = 0;
            var devices = new List<FullSysInfoData>();
            foreach (var device in file.Devices)
            {
                try
                {
                    await Task.Delay(DeviceDuration, token);
                }
                catch (OperationCanceledException)
                {
                    return new[] { new FullSysInfo { Devices = devices } };
                }
                devices.Add(ToFullSysInfoData(device, 0, ref index));
                progress?.Report(devices.Count * 100 / file.Devices.Count);
            }

            var testIndex = 0;
            var softwareIndex = 0;
            return new[]
            {
                new FullSysInfo
                {
                    Devices = devices,
                    TestsDetails = includeTests ? file.Tests.Select(t => { t.Index = ++testIndex; return (TestInfo)t; }).ToList() : null,
                    OperatingSystemDetails = new OperatingSystemDetails { Softwares = NumberSoftware(file.Software, 0, ref softwareIndex) },
                    AlertDetails = file.Alerts.Select(a => new AlertDetails
                    {
                        Type = a.Type,
                        Time = new Time
                        {
                            Year = a.Time.Year, Month = a.Time.Month, Day = a.Time.Day, Hour = a.Time.Hour, Minute = a.Time.Minute,
                            Second = a.Time.Second, Millisecond = a.Time.Millisecond, UtcOffset = (int)a.Time.Offset.TotalMinutes
                        },
                        KeyValues = a.Values.Select(v => new KeyValue { Key = v.Key, Value = new List<string> { v.Value } }).ToList()
                    }).ToList()
                }
            };
        }

        private static FullSysInfoData ToFullSysInfoData(DeviceFile device, int parentIndex, ref int index)
        {
            var data = new FullSysInfoData
            {
                Index = ++index,
                ParentIndex = parentIndex,
                DeviceItemId = device.Id,
                Name = device.Name,
                DeviceType = device.Type,
                Description = device.Description,
                Manufacturer = device.Manufacturer,
                Model = device.Model,
                PPID = device.PPID,
                Capability = device.Capabilities,
                ApplicableTest = device.Tests.Keys.ToList(),
                Properties = device.Properties,
                Devices = new List<FullSysInfoData>()
            };
            foreach (var child in device.Devices ?? new List<DeviceFile>())
            {
                data.Devices.Add(ToFullSysInfoData(child, data.Index, ref index));
            }
            return data;
        }

        private static List<Software> NumberSoftware(List<Software> softwares, int parentIndex, ref int index)
        {
            foreach (var software in softwares ?? new List<Software>())
            {
                software.SoftwareIndex = ++index;
                software.ParentSoftwareIndex = parentIndex;
                NumberSoftware(software.Softwares, software.SoftwareIndex, ref index);
            }
            return softwares;
        }
    }

    /// <summary>The blue-screen records after the given time, newest first.</summary>
    public class ShimLayerBsodInfo : IShimLayerBsodInfo
    {
        public Task<IEnumerable<BsodData>> GetBsodInfoAsync(DateTime since, IProgress<int> progress, CancellationToken token)
        {
            var records = SystemFile.Load(ShimErrorCode.DataCollectionFailed).BlueScreens
                .Where(b => b.Time > since).OrderByDescending(b => b.Time).ToList<BsodData>();
            progress?.Report(100);
            return Task.FromResult<IEnumerable<BsodData>>(records);
        }
    }

    /// <summary>The app-crash events after the given date, oldest first; nothing when there is none.</summary>
    public class ShimLayerAppCrash : IShimLayerAppCrash
    {
        public Task<IEnumerable<AppCrashDetail>> GetAppCrashInfoAsync(DateTime from)
        {
            var events = SystemFile.Load(ShimErrorCode.DataCollectionFailed).AppCrashes
                .Where(e => e.EventTime > from).OrderBy(e => e.EventTime).ToList();
            IEnumerable<AppCrashDetail> details = events.Count == 0
                ? Array.Empty<AppCrashDetail>()
                : new[] { new AppCrashDetail { Status = "Success", Events = events } };
            return Task.FromResult(details);
        }
    }

    #endregion
}
