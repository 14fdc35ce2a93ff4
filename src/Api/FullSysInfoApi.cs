/*
 * Collects full system information from the shim layer and turns it into two JSON files for the
 * hardware diagnostics flow. The Initiate command builds a two-step flow of shim layer
 * initialization followed by collection, and hands it to the flow manager, which sends back the
 * Initialize and GetFullSysInfo commands that Invoke also handles. Collection blocks on the shim
 * layer under a cancellation token kept in the shared scanning data. It writes the raw result as
 * it is, then flattens the first entry's nested devices, tests, software and alerts into instance
 * lists, sorts them, writes a second file and sends its path in a progress response. Any exception
 * thrown while handling a command is caught in Invoke, which clears the token, reports an error to
 * the client and signals the flow step as failed.
 */
namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{
    using Torritix.SupportAssist.Client.DiagsHelper;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.DomainModel.FullSysInfo;
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.MessageRouter;
    using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers;
    using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
    using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
    using Torritix.SupportAssist.Client.ShimLayer;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using Torritix.SupportAssist.Client.Utilities;
    using Torritix.SupportAssist.Client.Diagnostics;
    using Torritix.TechHub.Metadata;
    using SoftwareType = Torritix.SupportAssist.Client.ShimLayer.Software;
    using Software = Torritix.SupportAssist.Client.DomainModel.FullSysInfo.Software;
    using FullSysInfo = Torritix.SupportAssist.Client.DomainModel.FullSysInfo.FullSysInfo;
    using Property = Torritix.SupportAssist.Client.DomainModel.FullSysInfo.Property;
    using Parameters = Torritix.SupportAssist.Client.DomainModel.FullSysInfo.Parameters;
    using System.Runtime.Versioning;
    /// <summary>
    /// Class which provides FullSysInfo implementation
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class FullSysInfoApi : DiagsBaseHandler
    {
        #region Private variables
        /// <summary>
        /// Used only when the Initialize command arrives, where it is passed to the base handler's
        /// InitializeShimLayer.
        /// </summary>
        private readonly IShimLayerInitialization _shimLayerInitialization;
        /// <summary>
        /// Source of the raw full system information; queried once per GetFullSysInfo command.
        /// </summary>
        private readonly IShimLayerFullSysInfo _shimLayerFullSysInfo;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(FullSysInfoApi));
        /// <summary>
        /// These collections are filled by the recursive flatteners and cleared at the start of
        /// each run, so a second GetFullSysInfo on the same instance starts empty.
        /// </summary>
        private readonly List<FullEnumerationData> DeviceData = new List<FullEnumerationData>();
        /// <summary>
        /// Shares its name with its element type, so inside this class Tests in an expression means
        /// this field, while new Tests and List&lt;Tests&gt; still mean the type.
        /// </summary>
        private readonly List<Tests> Tests = new List<Tests>();
        private readonly List<Software> Softwares = new List<Software>();
        /// <summary>
        /// Alerts converted from the shim layer's alert details by GetAlertDetails.
        /// </summary>
        private readonly List<Torritix.SupportAssist.Client.DomainModel.FullSysInfo.AlertDetails> Alerts = new List<Torritix.SupportAssist.Client.DomainModel.FullSysInfo.AlertDetails>();
        #endregion

        /// <summary>
        /// Passes the router, helper, flow manager and response handler to the base handler and
        /// keeps the two shim layer interfaces for the commands that need them.
        /// </summary>
        public FullSysInfoApi(IMessageRouterManager messageRouterManager, IHardwareScanDiagHelper hardwareScanDiagHelper,
            IFlowManager flowManager, ResponseHandler responseHandler,
            IShimLayerInitialization shimLayerInitialization,
            IShimLayerFullSysInfo shimLayerFullSysInfo) :
            base(messageRouterManager, hardwareScanDiagHelper, flowManager, responseHandler)
        {
            _shimLayerInitialization = shimLayerInitialization;
            _shimLayerFullSysInfo = shimLayerFullSysInfo;
        }

        /// <summary>
        /// A command that matches no case does nothing beyond the log line and the base call.
        /// </summary>
        public override void Invoke(BaseCommand message)
        {
            Logger.Info($"FullSysInfo request received working on generating info.");
            base.Invoke(message);
            try
            {
                // Each case label is a nameof expression, so the match is on the member's name as
                // text, for example "Initiate" for the first case.
                switch (message.Command)
                {
                    case (nameof(HardwareDiagsCommandTable.InitiateFullSysInfoCommand.Initiate)):
                        CreateStepsAndRunFlow(message);
                        break;
                    case (nameof(HardwareDiagsCommandTable.InitializeShimLayerforFullSysInfoCommand.Initialize)):
                        InitializeShimLayer(_shimLayerInitialization);
                        break;
                    case (nameof(HardwareDiagsCommandTable.GetFullSysInfoCommand.GetFullSysInfo)):
                        GetFullSysInfo();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Drops the shared token source so a failed run leaves no cancellation source in
                // the scanning data.
                Helper.ScanningData.CancellationToken = null;
                Logger.Error($"Error occurred while running: {message.MessageId}->{message.Command}: {ex.Message}" +
                       " for fullSysInfo file generation.");
                // The error goes out with the scan request and request sources stored in the
                // shared scanning data.
                ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest,
                         HardwareDiagsErrorInfo.FullSysInfoCallFailed, Helper.ScanningData.RequestSources);
                // Marks the current flow step as failed, whichever of the three commands threw.
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
            }
        }

        /// <summary>
        /// Builds the flow for an Initiate command; the flow manager is what later delivers each
        /// step's command back to this handler.
        /// </summary>
        private void CreateStepsAndRunFlow(BaseCommand message)
        {
            List<IFlowStep> flowSteps = new List<IFlowStep>();
            // The initialization step carries an empty parameter list and no arguments.
            IFlowStep initializeStep = new FlowStep(EHwFlowName.Initialization.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.InitializeShimLayerforFullSysInfoCommand.MessageID,
                Command = HardwareDiagsCommandTable.InitializeShimLayerforFullSysInfoCommand.Command,
                Parameters = new List<KeyValuePair<string, object>>()
            }, 300);

            // The order of this list is initialization first, then collection, so the shim layer
            // is set up before it is queried.
            flowSteps.Add(initializeStep);
            // The collection step forwards the original request's Arguments unchanged.
            BaseCommand baseCommand = new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.GetFullSysInfoCommand.MessageID,
                Command = HardwareDiagsCommandTable.GetFullSysInfoCommand.Command,
                Arguments = message.Arguments
            };

            IFlowStep getFullSysInfoStep = new FlowStep(EHwFlowName.RunSyncForFullSysInfo.ToString(), baseCommand, 300);
            flowSteps.Add(getFullSysInfoStep);
            // Both steps are handed over together along with the message router.
            FlowManager.Start(flowSteps, MessageRouter);
        }

        /// <summary>
        /// Runs the collection step: shim call, cancellation check, raw file, converted file, then
        /// a Close signal.
        /// </summary>
        private void GetFullSysInfo()
        {
            FullSysInfoProgressChangedListner idiagsProgressListner = new FullSysInfoProgressChangedListner(FlowManager);
            // The token source is stored in the shared scanning data rather than locally; both the
            // check below and the error path in Invoke read and clear it there.
            Helper.ScanningData.CancellationToken = new CancellationTokenSource();
            // get the full sys info
            IEnumerable<ShimLayer.FullSysInfo> fullSysInfo = _shimLayerFullSysInfo.GetFullSysInfoAsync(true,
                idiagsProgressListner, Helper.ScanningData.CancellationToken.Token)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            // Cancellation is checked only after the shim call returns. An aborted run sends a
            // failed response with no path, writes no file and returns without signalling Close.
            if(Helper.ScanningData.CancellationToken.IsCancellationRequested)
            {
                SendFullSysInfoResponse(false, new ErrorDetails() { ErrorNumber = "aborted" }, null);
                Helper.ScanningData.CancellationToken = null;
                return;
            }
            else
                Helper.ScanningData.CancellationToken = null;

            // From here on the token has been cleared, so the rest of the run can no longer be
            // aborted through it.
            Logger.Info($"FullSysInfo response got from shimlayer");
            // create file in the datastore location
            InstallDetails installDetails = Helper.DataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // Path of the raw file, which is distinct from the SupportAssistJson path used for the
            // converted file.
            string fullSysInfoPath = DiagnosticUtility.GetHwDiagResultsFilePath(installDetails.ProgramDataDir, EHwDiagFileType.FullSysInfoJson);
            // The raw result is serialized with default options and written before conversion, so
            // it is on disk even if the later steps throw.
            WriteAllTextToFile(fullSysInfoPath, JsonSerializer.Serialize(fullSysInfo));
            // Produces the converted file and sends the success response, but only when the shim
            // returned at least one entry.
            ProcessfullSysInfoResponse(fullSysInfo);
            // The Close signal below is sent even when the result was empty and no response was
            // sent.
            Logger.Info($"Full Sys info file generated successfully");
            // signal the step status changed as clsoe
            FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Close.ToString());
        }

        /// <summary>
        /// Method to send FullSysInfoResponse 
        /// </summary>
        /// <param name="status"></param>
        /// <param name="errorDetails"></param>
        /// <param name="fullSysInfoPath"></param>
        private void SendFullSysInfoResponse(bool status, ErrorDetails errorDetails, string fullSysInfoPath)
        {
            // Progress is always 100. The request details come from the shared scanning data, and
            // a null path stands for "no file".
            var messageResponse = new MessageResponse()
            {
                Progress = 100,
                ErrorDetails = errorDetails,
                RequestDetails = Helper.ScanningData.RequestSources,
                ResponseData = new FullSysInfoResponse()
                {
                    Status = status,
                    FullSysInfoPath = fullSysInfoPath
                }
            };

            // Sent as a progress message, both for success and for the aborted case.
            ResponseHandler.SendProgressMessage(messageResponse);
        }

        /// <summary>
        /// Converts the shim result into the domain model. With a null or empty sequence it writes
        /// nothing and sends no response.
        /// </summary>
        private void ProcessfullSysInfoResponse(IEnumerable<ShimLayer.FullSysInfo> fullSysInfo)
        {
            if (!(fullSysInfo == null || !fullSysInfo.Any()))
            {
                FullSysInfo saSysInfo = new FullSysInfo();
                // Clearing here, before the flatteners append, keeps data from an earlier run on
                // this instance out of this one.
                DeviceData.Clear();
                Tests.Clear();
                Softwares.Clear();
                Alerts.Clear();
                // Only the first entry of the sequence is used for all four sections; any further
                // entries are ignored.
                GetTestData(fullSysInfo.FirstOrDefault()?.TestsDetails);
                GetDeviceFlatDetails(fullSysInfo.FirstOrDefault()?.Devices);
                // A first entry without OperatingSystemDetails gives no software.
                GetOperatingSystem(fullSysInfo.FirstOrDefault()?.OperatingSystemDetails?.Softwares);
                GetAlertDetails(fullSysInfo.FirstOrDefault()?.AlertDetails);
                // The schema version is fixed text and FinalElement is always true.
                saSysInfo.SchemaVersion = "1.0";
                // The instance lists are assigned by reference; sorting later replaces these
                // properties with new lists but reorders nested lists in place on the shared
                // objects.
                saSysInfo.Devices = DeviceData;
                saSysInfo.Tests = Tests;
                saSysInfo.OperatingSystem = Softwares;
                saSysInfo.AlertDetails = Alerts;
                saSysInfo.FinalElement = true;
                InstallDetails installDetails = Helper.DataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // Same path CreateFullSysInfoFile writes to, so the response points at the sorted
                // file.
                string path = DiagnosticUtility.GetHwDiagResultsFilePath(installDetails.ProgramDataDir, EHwDiagFileType.SupportAssistJson);
                // Throws on a write failure before the response is sent, which leads to the error
                // path in Invoke.
                CreateFullSysInfoFile(saSysInfo, installDetails);
                // Success response with no error details.
                SendFullSysInfoResponse(true, null, path);
            }
        }

        /// <summary>
        /// Create full sys info file
        /// </summary>
        /// <param name="saSysInfo"> SA sys info </param>
        /// <param name="installDetails">install details</param>
        private static void CreateFullSysInfoFile(FullSysInfo saSysInfo, InstallDetails installDetails)
        {
            // Sorts the model, wraps it under SysInfo and writes it with the utility's serializer
            // options; a null model writes nothing.
            if (saSysInfo != null)
            {
                string path = DiagnosticUtility.GetHwDiagResultsFilePath(installDetails.ProgramDataDir, EHwDiagFileType.SupportAssistJson);
                JsonSerializerOptions options = JsonSerializerOptionsUtility.JsonPropertyNull();
                // Sorting happens before wrapping so that the file content is ordered
                // independently of the shim's enumeration order.
                var iDiagFullSysInfo = SortIDiagFullSysInfo(saSysInfo);
                // The file's root object holds the model under the SysInfo property.
                SysInfoModel sysInfoModel = new SysInfoModel();
                sysInfoModel.SysInfo = iDiagFullSysInfo;
                WriteAllTextToFile(path, JsonSerializer.Serialize(sysInfoModel, options));
            }
        }

        /// <summary>
        /// Sort iDiags Properties
        /// </summary>
        /// <param name="iDiagProperties">properties of a parent</param>
        /// <returns>Sorted properties</returns>
        private static List<Property> SortiDiagProperties(List<Property> iDiagProperties)
        {
            // Sorts child lists recursively but leaves the order of the list passed in unchanged,
            // so callers sort the top level by Name first. It returns the same list instance, or
            // null for null.
            if (iDiagProperties == null)
            {
                return null;
            }
            foreach (Property property in iDiagProperties)
            {
                if (property.Properties != null)
                {
                    // Depth first: grandchildren are sorted before their parent list is reordered.
                    // Because the Property objects are the same ones, the nested order survives
                    // the reordering.
                    SortiDiagProperties(property.Properties);
                    // OrderBy is stable, so children with equal names keep their relative order;
                    // for example, names b, a, b become a, b, b with the two b entries in their
                    // original order.
                    property.Properties = property.Properties.OrderBy(x => x.Name).ToList();
                }
            }
            return iDiagProperties;
        }

        /// <summary>
        /// Sort Software Data
        /// </summary>
        /// <param name="iDiagSoftwares">Softwares in list</param>
        /// <returns>Sorted softwares</returns>
        private static List<Software> GetSortediDiagSoftwares(List<Software> iDiagSoftwares)
        {
            // The sorted copy is taken before the loop, but it holds the same objects, so the
            // in-place changes made below also appear in the returned list. For example,
            // Descriptions B, A come back as A, B.
            var sortedSoftwares = iDiagSoftwares.OrderBy(x => x.Description).ToList();
            foreach (Software software in iDiagSoftwares)
            {
                if (software.Capability != null && software.Capability.Count > 0)
                {
                    // Sorts the list in place with its element type's default comparer.
                    software.Capability.Sort();
                }

                if (software.SoftwareAttributes != null && software.SoftwareAttributes.Count > 0)
                {
                    software.SoftwareAttributes.Sort();
                }

                if (software.Properties != null && software.Properties.Count > 0)
                {
                    // The top level is ordered by Name here and deeper levels by
                    // SortiDiagProperties; GetProperties has already ordered each level by Name,
                    // so this keeps that result.
                    software.Properties = SortiDiagProperties(software.Properties.OrderBy(x => x.Name).ToList());
                }
            }
            return sortedSoftwares;
        }

        /// <summary>
        /// Sort iDiags Device
        /// </summary>
        /// <param name="iDiagDevices">Devices list</param>
        /// <returns>Sorted Devices</returns>
        private static List<FullEnumerationData> GetSortedIDiagDevice(List<FullEnumerationData> iDiagDevices)
        {
            // Same pattern as the software sort: a new list ordered by Name holding the same
            // device objects, whose nested lists are sorted in place.
            var sortedDevices = iDiagDevices.OrderBy(x => x.Name).ToList();
            foreach (FullEnumerationData device in iDiagDevices)
            {
                if (device.Capability != null && device.Capability.Count > 0)
                {
                    device.Capability.Sort();
                }

                if (device.Properties != null && device.Properties.Count > 0)
                {
                    device.Properties = SortiDiagProperties(device.Properties.OrderBy(x => x.Name).ToList());
                }

                if (device.ApplicableTest != null && device.ApplicableTest.Count > 0)
                {
                    device.ApplicableTest.Sort();
                }
            }
            return sortedDevices;
        }

        /// <summary>
        /// Sort itags Tests
        /// </summary>
        /// <param name="iDiagTests">test list</param>
        /// <returns>sorted tests</returns>
        private static List<Tests> GetSortedIDiagTests(List<Tests> iDiagTests)
        {
            // Tests are ordered by Name; each test's capabilities and parameter value lists are
            // sorted in place.
            var sortedTests = iDiagTests.OrderBy(x => x.Name).ToList();
            foreach (Tests tests in iDiagTests)
            {
                if (tests.SupportedCapabilities != null && tests.SupportedCapabilities.Count > 0)
                {
                    tests.SupportedCapabilities.Sort();
                }

                if (tests.Parameters != null && tests.Parameters.Count > 0)
                {
                    // Parameters with a null or empty value list are skipped. The parameter order
                    // itself is left unchanged.
                    foreach (Parameters parameter in tests.Parameters.Where(parameter => parameter.Value != null && parameter.Value.Count > 0))
                    {
                        parameter.Value.Sort();
                    }
                }
            }
            return sortedTests;
        }

        /// <summary>
        /// Sort iDiag FullsysInfo
        /// </summary>
        /// <param name="iDiagFullSysInfo">Full sys info</param>
        /// <returns> returns sorted the full sys info </returns>
        private static FullSysInfo SortIDiagFullSysInfo(FullSysInfo iDiagFullSysInfo)
        {
            // Sections that are null stay null. The same object is returned with its lists
            // replaced by sorted ones.
            if (iDiagFullSysInfo != null)
            {
                if (iDiagFullSysInfo.Devices != null)
                {
                    iDiagFullSysInfo.Devices = GetSortedIDiagDevice(iDiagFullSysInfo.Devices);
                }

                if (iDiagFullSysInfo.OperatingSystem != null)
                {
                    iDiagFullSysInfo.OperatingSystem = GetSortediDiagSoftwares(iDiagFullSysInfo.OperatingSystem);
                }

                if (iDiagFullSysInfo.Tests != null)
                {
                    iDiagFullSysInfo.Tests = GetSortedIDiagTests(iDiagFullSysInfo.Tests);
                }

                if (iDiagFullSysInfo.AlertDetails != null)
                {
                    // Orders by alert type, then by Time, which is the text built by GetSaTime, so
                    // the secondary order follows that string.
                    var iDiagAlertDetails = iDiagFullSysInfo.AlertDetails.OrderBy(x => x.AlertType).ThenBy(x => x.Time).ToList();
                    iDiagFullSysInfo.AlertDetails = iDiagAlertDetails;
                }
            }
            return iDiagFullSysInfo;
        }

        /// <summary>
        /// Get alert details
        /// </summary>
        /// <param name="alertDetails">alert details</param>
        private void GetAlertDetails(List<ShimLayer.AlertDetails> alertDetails)
        {
            // Appends one domain alert for each shim alert; a null or empty list adds nothing.
            if (alertDetails != null && alertDetails.Count > 0)
            {
                foreach (ShimLayer.AlertDetails alertDetail in alertDetails)
                {
                    Alerts.Add(new Torritix.SupportAssist.Client.DomainModel.FullSysInfo.AlertDetails()
                    {
                        Time = GetSaTime(alertDetail.Time),
                        AlertType = alertDetail.Type,
                        AlertData = GetAlertData(alertDetail.KeyValues)
                    });
                }
            }
        }

        /// <summary>
        /// Get Alert Data
        /// </summary>
        /// <param name="keyValues">iData keyValue</param>
        /// <returns>alert data</returns>
        private static SortedDictionary<string, string> GetAlertData(List<KeyValue> keyValues)
        {
            // A SortedDictionary keeps the keys ordered, so the serialized alert data lists them
            // in key order whatever order the shim gave.
            SortedDictionary<string, string> alertData = new SortedDictionary<string, string>();
            // A null keyValues list gives empty alert data.
            foreach (KeyValue keyValue in keyValues ?? new List<KeyValue>())
            {
                if (keyValue.Value != null && keyValue.Value.Count > 0)
                {
                    // Only the first value of each key is kept, and of a key given twice, its
                    // first entry.
                    alertData.TryAdd(keyValue.Key, keyValue.Value[0]);
                }
            }
            return alertData;
        }

        /// <summary>
        /// Get SA time from iDiags
        /// </summary>
        /// <param name="time">iDiags time</param>
        /// <returns> time</returns>
        private static string GetSaTime(Time time)
        {
            // Joins the fields without zero padding. For example, Year 1, Month 2, Day 3, Hour 4,
            // Minute 5, Second 6, Millisecond 7 with UtcOffset -60 gives "1-2-3T4:5:6.7-60". An
            // offset of 0 takes the minus branch and gives "-0". A null time gives null.
            if (time != null)
            {
                return time.Year + "-" + time.Month + "-" + time.Day + "T" + time.Hour + ":" + time.Minute + ":" + time.Second + "." + time.Millisecond + ((time.UtcOffset > 0) ? "+" : "-") + Math.Abs(time.UtcOffset);
            }
            return null;
        }

        /// <summary>
        /// Get Operating system details
        /// </summary>
        /// <param name="operatingSystems">ios operating systems</param>
        private void GetOperatingSystem(List<SoftwareType> operatingSystems)
        {
            // Flattens the software tree in pre-order, each parent before its children. For
            // example, A with children B and C, where C has child D, yields A, B, C, D. The
            // hierarchy survives only through the copied SoftwareIndex and ParentSoftwareIndex.
            if (!(operatingSystems == null || operatingSystems.Count == 0))
            {
                foreach (SoftwareType current in operatingSystems)
                {
                    Software software = new Software()
                    {
                        Capability = current.Capability,
                        Description = current.Description,
                        SoftwareIndex = current.SoftwareIndex,
                        ParentSoftwareIndex = current.ParentSoftwareIndex,
                        Properties = GetProperties(current.Properties),
                        Location = current.Location,
                        SoftwareAttributes = current.SoftwareAttributes ?? new List<string>(),
                        SoftwareName = current.SoftwareName,
                        SoftwareTypeKey = current.SoftwareType
                    };
                    Softwares.Add(software);
                    if (current.Softwares != null && current.Softwares.Count > 0)
                    {
                        GetOperatingSystem(current.Softwares);
                    }
                }
            }
        }

        /// <summary>
        /// Get test data from ShimLayer
        /// </summary>
        /// <param name="testsInfo">Tests Info</param>
        private void GetTestData(List<TestInfo> testsInfo)
        {
            // Appends one domain test for each shim test; this list is not nested, so there is no
            // recursion.
            if (testsInfo != null && testsInfo.Count != 0)
            {
                foreach (TestInfo current in testsInfo)
                {
                    Tests.Add(new Tests
                    {
                        Description = current.Description,
                        GUID = current.Guid.ToString(),
                        Index = current.Index,
                        Interactive = (current.IsInteractive == UserInteractionLevel.Interactive).ToString(),
                        Name = current.Name,
                        Parameters = GetParameter(current.Parameters),
                        Provider = "IDiags",
                        SupportedCapabilities = current.SupportedCapabilities
                    });
                }
            }
        }

        /// <summary>
        /// Get Paraameter from Shimlayer
        /// </summary>
        /// <param name="parameters">Shimlayer parameter</param>
        /// <returns>Paramneter of SA</returns>
        private static List<Parameters> GetParameter(List<ShimLayer.Parameters> parameters)
        {
            // Null maps to null and an empty list to an empty list. The order is kept as given,
            // and value lists are sorted later by GetSortedIDiagTests.
            if (parameters == null)
            {
                return null;
            }
            List<Parameters> saParameters = new List<Parameters>();
            foreach (ShimLayer.Parameters current in parameters)
            {
                saParameters.Add(new Parameters()
                {
                    Description = current.Description,
                    Key = current.Key,
                    Name = current.Name,
                    Value = current.Value,
                    ValueSource = current.ValueSource
                });
            }
            return saParameters;
        }

        /// <summary>
        /// Get hardware data from shim layer
        /// </summary>
        /// <param name="devices">Devices list</param>
        private void GetDeviceFlatDetails(List<FullSysInfoData> devices)
        {
            // Flattens the device tree in the same pre-order as GetOperatingSystem. DeviceType is
            // renamed to CommodityName and DeviceItemId to DeviceId, with the parent link kept in
            // ParentIndex.
            if (devices != null && devices.Count != 0)
            {
                foreach (FullSysInfoData current in devices)
                {
                    FullEnumerationData device = new FullEnumerationData()
                    {
                        Capability = current.Capability,
                        CommodityName = current.DeviceType,
                        Description = current.Description,
                        DeviceId = current.DeviceItemId,
                        Index = current.Index,
                        ParentIndex = current.ParentIndex,
                        ApplicableTest = current.ApplicableTest,
                        Manufacturer = current.Manufacturer,
                        Model = current.Model,
                        Name = current.Name,
                        PPID = current.PPID,
                        Properties = GetProperties(current.Properties)
                    };
                    // The parent is appended before the recursion, so every device precedes its
                    // descendants in DeviceData.
                    DeviceData.Add(device);
                    if (current.Devices != null && current.Devices.Count > 0)
                    {
                        GetDeviceFlatDetails(current.Devices);
                    }
                }
            }
        }

        /// <summary>
        /// Get properties from shimlayer 
        /// </summary>
        /// <param name="properties">Properties</param>
        /// <returns>returns the properties</returns>
        private static List<Property> GetProperties(List<ShimLayer.Property> properties)
        {
            // Copies a property tree recursively, converting DataType to text. Each level is
            // returned ordered by Name; null maps to null.
            if (properties == null)
            {
                return null;
            }
            List<Property> list = new List<Property>();
            foreach (ShimLayer.Property current in properties)
            {
                list.Add(new Property()
                {
                    DataType = current.DataType.ToString(),
                    Key = current.Key,
                    Name = current.Name,
                    Value = current.Value,
                    Properties = GetProperties(current.Properties)
                });
            }
            return list.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// writing the content to file
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <param name="contents">file contents</param>
        private static void WriteAllTextToFile(string filePath, string contents)
        {
            // File.Create creates the file or truncates an existing one; a missing directory or a
            // denied write throws up to Invoke.
            using (var fs = File.Create(filePath))
            {
                // Encoding.UTF8 makes the writer emit a byte order mark at the start of the file.
                using var streamWriter = new StreamWriter(fs, System.Text.Encoding.UTF8);
                streamWriter.Write(contents);
                // Closing the writer flushes it and also closes the file stream. The using
                // statements that follow only dispose objects that are already closed.
                streamWriter.Close();
            }
        }
    }
}
