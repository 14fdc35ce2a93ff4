// The host's part: builds the agent with the host's services, loads the plugin, runs the job named
// on the command line, prints every response (and event) it receives as one JSON line on stdout,
// and stops the plugin. Logs go to stderr.
//
//   info | enumerate <system.json> | runtest <system.json> <deviceId>... | cancel <system.json> <deviceId>
//   status <system.json> <MessageId> <Command> | schedule <system.json> | fullsysinfo <system.json>
//   appcrash <system.json> [from] | bsod <system.json> | terminate <system.json> <seconds>
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Torritix.SupportAssist.Client.ShimLayer;

var job = args.FirstOrDefault() ?? "info";
var systemFile = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
// The plugin reads its Resource folder from the working directory, as from the agent's install folder.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
ShimLayerInitialization.SystemFilePath = systemFile;

var jsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value, jsonOptions));

var dataStore = new CentralDataStore
{
    InstallDetails = new InstallDetails { ProgramDataDir = Path.Combine(AppContext.BaseDirectory, "ProgramData") },
    DeviceDetails = new DeviceDetails { ServiceTag = "EXAMPLE1" },
    Warranty = new WarrantyDetails { Status = EWarrantyStatus.Active },
    Registration = new RegistrationDetails { RegistrationId = "REG-1" }
};
dataStore.AppSettings[EAppSetting.ImportLanguage] = "en-US";
dataStore.AppSettings[EAppSetting.UserConsent] = "true";
dataStore.AppSettings[EAppSetting.EULAAccepted] = "true";
var policyManager = new PolicyManager();
policyManager.HwDiagnosticScripts["DefaultScan"] = "QuickScan";
policyManager.HwDiagnosticScripts["BSOD"] = "QuickScan";
var agent = new Agent(dataStore, policyManager, new FileUpload(), new AlertManagement(), new NotificationManager());

var finished = new TaskCompletionSource();
agent.EventRaised += (_, e) => { Print(new { Event = e.EventName, e.Tag }); finished.TrySetResult(); };

var plugin = new HardwareDiags(agent);
plugin.OnStartPlugin();

var request = new RequestDetails { RequestId = Guid.NewGuid().ToString(), ScanSource = EScanSource.SupportAssistUI, LaunchContext = ELaunchContext.UI };
// A run answers first with the enumeration it runs on; its last answer is the run's result.
var waitsForRun = job is "runtest" or "cancel" or "bsod";
var cancelSent = false;
plugin.OnProgressChanged += (_, response) =>
{
    Print(response);
    if (job == "cancel" && !cancelSent && response.ResponseData is DiagsRunningInformation && response.Progress < 100)
    {
        cancelSent = true;
        plugin.CancelJobAsync(request);
    }
    if (response.Progress == 100 && !(waitsForRun && response.ResponseData is SystemInformation && response.ErrorDetails == null))
    {
        finished.TrySetResult();
    }
};

List<SelectedDeviceInfo> Selected(IEnumerable<string> deviceIds)
{
    var script = JsonDocument.Parse(File.ReadAllText(systemFile!)).RootElement.GetProperty("Scripts")[0].GetProperty("Key").GetString();
    return deviceIds.Select(id => new SelectedDeviceInfo { ScriptFileName = script, DeviceId = id }).ToList();
}

var wait = TimeSpan.FromSeconds(60);
switch (job)
{
    case "info":
        Print(plugin.GetAgentPluginInfo());
        Print(new { ServiceType = await plugin.GetServiceTypeAsync() });
        finished.TrySetResult();
        break;
    case "enumerate":
        await plugin.GetSystemInfoAsync(new SystemInfoRequest { RequestDetails = request, Language = "en-US" });
        break;
    case "runtest":
    case "cancel":
        await plugin.RunTestAsync(new RunTestRequest { RequestDetails = request, Language = "en-US", SelectedDevices = Selected(args.Skip(2)) });
        break;
    case "status":
        await plugin.GetJobStatusAsync(new BaseCommand { MessageId = args[2], Command = args[3] });
        break;
    case "schedule":
        Print(await plugin.RunTestAsync());
        finished.TrySetResult();
        break;
    case "fullsysinfo":
        await plugin.GenerateFullSysInfoAsync(new FullSysInfoRequest { RequestDetails = request });
        break;
    case "appcrash":
        await plugin.GetAppCrashAsync(new GetAppCrashRequest { RequestDetails = request, SearchFromDateTime = args.ElementAtOrDefault(2) });
        break;
    case "bsod":
        await plugin.BSODCallAsync(new BsodRequest { RequestDetails = request, Language = "en-US" });
        break;
    case "terminate":
        var seconds = int.Parse(args[2]);
        wait = TimeSpan.FromSeconds(seconds + 60);
        await plugin.TerminateAsync(new TerminateSessionRequest { Request = request, TimeOutInSecs = seconds });
        break;
    default:
        Console.Error.WriteLine($"Unknown job: {job}");
        return 2;
}

var done = await Task.WhenAny(finished.Task, Task.Delay(wait)) == finished.Task;
if (!done)
{
    Console.Error.WriteLine($"No final response within {wait.TotalSeconds} s");
}
plugin.OnStopPlugin();
// The plugin unregisters in the background; the host stays up a moment for it, as an agent would.
await Task.Delay(500);
return done ? 0 : 1;
