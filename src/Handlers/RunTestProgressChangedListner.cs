/*
 * Takes diagnostic progress reports, copies each one, builds running and completed test
 * information for the UI from the copy, and sends it through the response handler while progress
 * stays below 100 and does not go backwards. A report at 100 or more also builds a DiagLog XML
 * document from every completed test and the script result. It writes that document to the
 * DiagInfo results path under the helper's program data directory and stores the path in the
 * running information. After the final response is sent, it clears the shared scanning request
 * state and sets the event that marks final progress as received. Device names and descriptions
 * come from a search of the enumerated device tree held in the helper's scanning data: top-level
 * devices first, then each device's children, depth first. Result names are turned into display
 * text and upper-case keys by two switch-based mapping methods, and ReadDiagInfo loads a saved
 * DiagLog file back from disk.
 */
namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers
{
    #region Using Directives

    using System;

    using System.Runtime.Versioning;
    using Torritix.SupportAssist.Client.Diagnostics;
    using Torritix.SupportAssist.Client.DiagsHelper;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
    using Torritix.SupportAssist.Client.ShimLayer;
    using Torritix.SupportAssist.Client.Utilities;
    using System.Collections.Generic;
    using System.Linq;
    using Torritix.SupportAssist.Client.IDiagXmlSchemaDefinition.Generated;
    using System.Linq.Expressions;
    using System.ComponentModel;
    using System.Threading;
    using System.Xml.Serialization;
    using System.IO;
    using System.Text.Json;

    #endregion

    /// <summary>
    /// Class that receives progress about RunTest from SSA service
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class RunTestProgressChangedListner : IProgress<DiagnosticProgress>
    {
        #region Private Variables

        /// <summary>
        /// Shared logger
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RunTestProgressChangedListner));
        /// <summary>
        /// Holds the shared scanning data that Report reads and writes: running info, request,
        /// request sources, cancellation token and the final-progress event. It also holds the
        /// device index mapping and the program data directory used when the XML file is built.
        /// </summary>
        private readonly IHardwareScanDiagHelper Helper;
        private readonly IFlowManager FlowManager;
        /// <summary>
        /// Every report that passes the progress filter, and the error raised for a failed final
        /// report, goes out through this handler.
        /// </summary>
        private readonly ResponseHandler ResponseHandler;
        /// <summary>
        /// Static, so one lock object is shared by every listener instance.
        /// </summary>
        private static object syncObject = new object();
        /// <summary>
        /// Static, so each new listener replaces the locale that every instance uses to localize
        /// test names and results.
        /// </summary>
        private static string _locale { get; set; }
        /// <summary>
        /// Highest progress value already forwarded in the current run. It starts at -1 so the
        /// first report, even at 0, passes the check in Report. It is reset to -1 after a final
        /// report and after a final report fails.
        /// </summary>
        private int lastProgress = -1;

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the collaborators and overwrites the shared static locale with the one given
        /// here.
        /// </summary>
        public RunTestProgressChangedListner(IHardwareScanDiagHelper helper, IFlowManager flowManager,
            ResponseHandler responseHandler, string locale)
        {
            this.Helper = helper;
            this.FlowManager = flowManager;
            this.ResponseHandler = responseHandler;
            _locale = locale;
        }

        #endregion

        #region HelperMethod

        /// <summary>
        /// Builds a new DeviceUnderTest for each running entry from its id, progress, test key and
        /// name. A null list gives an empty list, not null, so the later Count checks in
        /// GetDiagsRunningInfo simply see zero.
        /// </summary>
        private static List<DeviceUnderTest> CloneDeviceRunning(List<DeviceUnderTest> deviceUnderTest)
        {
            var devicesUnderTest = new List<DeviceUnderTest>();
            if (deviceUnderTest != null)
            {
                foreach (var deviceRunningItem in deviceUnderTest)
                {
                    devicesUnderTest.Add(new DeviceUnderTest()
                    {
                        DeviceItemId = deviceRunningItem.DeviceItemId,
                        Progress = deviceRunningItem.Progress,
                        TestKey = deviceRunningItem.TestKey,
                        TestName = deviceRunningItem.TestName
                    });
                }
            }

            return devicesUnderTest;
        }

        /// <summary>
        /// Builds a new TestResult for each entry from the fields set in the initializer, and
        /// rebuilds each tip as a new Tip. The copy therefore does not share tip lists with the
        /// caller's objects. A null source list gives an empty list.
        /// </summary>
        private static List<TestResult> CloneTestResults(List<TestResult> testResultList)
        {
            var testResults = new List<TestResult>();
            if (testResultList != null)
            {
                foreach (var testResult in testResultList)
                {
                    TestResult result = new TestResult()
                    {
                        CustomerErrorCode = testResult.CustomerErrorCode,
                        Duration = testResult.Duration,
                        Result = testResult.Result,
                        StartTime = testResult.StartTime,
                        TestKey = testResult.TestKey,
                        TestName = testResult.TestName,
                        Tips = new List<Tip>(),
                        REKey = testResult.REKey
                    };


                    // The initializer already set Tips to an empty list, so a source with no tips
                    // leaves an empty list rather than null.
                    if (testResult.Tips != null)
                    {
                        foreach (var tip in testResult.Tips)
                        {
                            result.Tips.Add(new Tip()
                            {
                                Content = tip.Content,
                                ContentEx = tip.ContentEx,
                                Key = tip.Key,
                                Title = tip.Title,
                                Type = tip.Type
                            });
                        }
                    }
                    testResults.Add(result);
                }
            }

            return testResults;
        }


        /// <summary>
        /// Copies each device result. Tips are assigned as they are, while Tests are rebuilt
        /// through CloneTestResults. A null source gives an empty list.
        /// </summary>
        private static List<DeviceResults> CloneDeviceResult(List<DeviceResults> deviceResult)
        {
            var devicesResult = new List<DeviceResults>();
            if (deviceResult != null)
            {
                foreach (var deviceResultItem in deviceResult)
                {
                    DeviceResults deviceResults = new DeviceResults()
                    {
                        DeviceItemID = deviceResultItem.DeviceItemID,
                        Result = deviceResultItem.Result,
                        Tests = new List<TestResult>(),
                        Tips = deviceResultItem.Tips
                    };

                    // Replaces the empty list set in the initializer with the cloned tests. A null
                    // Tests source still ends up as an empty list.
                    deviceResults.Tests = CloneTestResults(deviceResultItem.Tests);
                    devicesResult.Add(deviceResults);
                }
            }

            return devicesResult;
        }

        /// <summary>
        /// Builds a separate copy of the report so that the rest of Report works on its own
        /// objects. A null report gives a fresh DiagnosticProgress with no lists filled. Script is
        /// copied only when it is present, and only its Result, Duration and StartTime are carried
        /// over.
        /// </summary>
        private static DiagnosticProgress CloneProgress(DiagnosticProgress value)
        {
            var diagProgress = new DiagnosticProgress();

            if (value == null)
            {
                return diagProgress;
            }

            diagProgress.DevicesRunning = CloneDeviceRunning(value.DevicesRunning);
            diagProgress.DevicesCompleted = CloneDeviceResult(value.DevicesCompleted);
            diagProgress.Progress = value.Progress;
            if (value.Script != null)
            {
                diagProgress.Script = new ScriptResults()
                {
                    Result = value.Script.Result,
                    Duration = value.Script.Duration,
                    StartTime = value.Script.StartTime
                };
            }
            return diagProgress;
        }

        #endregion



        #region IProgress Handlers

        /// <summary>
        /// Reports the progress of Diagnostics run 
        /// </summary>
        /// <param name="value"></param>
        public void Report(DiagnosticProgress value)
        {
            // The lock object is static, so reports from every listener instance are processed one
            // at a time, not just reports to this instance. The lastProgress check and the reset
            // of shared scanning data depend on this ordering.
            lock (syncObject)
            {
                // Created before the try block so the catch block can read its Progress even when
                // cloning or logging throws before the copy is assigned.
                DiagnosticProgress currentProgress = new DiagnosticProgress();
                try
                {
                    //Clone the progress result
                    currentProgress = CloneProgress(value);
                    Logger.Debug("Progress value got as " + currentProgress.Progress.ToString());

                    //This is for Debug the Run test Response
                    var outputString = JsonSerializer.Serialize(currentProgress);
                    Logger.Debug(DateTime.Now.ToString() + outputString);

                    //Signal that hardware flow is started
                    FlowManager?.SignalStepStatusChaged(FlowStateSignalStatus.RunningStep.ToString());
                    Logger.Debug($"RunTest progress: {currentProgress.Progress}");

                    //Get Running diags information - This is used to notify UI of upcoming Run Test progress values.
                    DiagsRunningInformation diagsRunningInfo = GetDiagsRunningInfo(currentProgress);

                    Helper.ScanningData.DiagRunningInformation = diagsRunningInfo;
                    //Get RunTest progress result
                    MessageResponse response = this.Helper.GetProgressResponse(Helper.ScanningData.DiagRunningInformation, currentProgress, null);

                    // The response progress is overwritten with the reported value, whatever the
                    // helper put there.
                    response.Progress = currentProgress.Progress;

                    Logger.Info($"Got running diags result info - progress: {currentProgress.Progress}");

                    // Forwarding rule for reports below 100: send only if the value is not lower
                    // than the last one sent. For example, with lastProgress at 40, a report of 35
                    // is dropped, a report of 40 is sent again because equal values pass, and a
                    // report of 55 is sent and stored. A report at 100 or more skips this check
                    // and goes to the final handling below.
                    if (currentProgress.Progress < 100 && currentProgress.Progress >= lastProgress)
                    {
                        ResponseHandler.SendProgressMessage(response);
                        lastProgress = currentProgress.Progress;
                        return;
                    }
                    else if (currentProgress.Progress < 100)
                    {
                        // A report below 100 that arrives out of order is dropped without sending
                        // anything, and lastProgress stays unchanged.
                        return;
                    }

                    // Final path. diagsRunningInfo is the same object stored in
                    // ScanningData.DiagRunningInformation, so the file path becomes visible there
                    // as well. GenerateDiaginfoXML returns an empty string when the file could not
                    // be written.
                    diagsRunningInfo.Scripts.FullResultsLocation = GenerateDiaginfoXML(currentProgress);

                    // The run is over once the final report arrives, so the cancellation token is
                    // cleared.
                    Helper.ScanningData.CancellationToken = null;

                    //Send RunTest progress result
                    ResponseHandler.SendProgressMessage(response);
                    Logger.Debug("Run Test Response sent to client");

                    // Resets the per-run state so the next scan starts its progress filter and
                    // request bookkeeping fresh.
                    lastProgress = -1;
                    Helper.ScanningData.RequestSources = null;
                    Helper.ScanningData.ScanRequest = null;

                    // setting the event that Final Progress is received.
                    Helper.ScanningData.FinalProgressReceived.Set();
                }
                catch (Exception exception)
                {
                    // Every failure is logged. A failure on a report below 100 stops here, so the
                    // run continues and later reports can still be forwarded.
                    Logger.Error("Error on processing diagnostics progress: " + exception.Message);
                    // Only a failure on the final report ends the run with an error. The client
                    // gets an error message, the flow step is set to error, the per-run state is
                    // reset, and the debug logs are uploaded.
                    if (currentProgress.Progress >= 100)
                    {
                        Logger.Error("Error while performing IDiags Run Test: " + exception.Message);
                        // Reads ScanRequest and RequestSources before the next lines clear them,
                        // so the error still reaches the request's sources.
                        ResponseHandler.SendErrorMessageToInternalClient(Helper.ScanningData.ScanRequest, HardwareDiagsErrorInfo.DiagProgressProcessingFailed, Helper.ScanningData.RequestSources);
                        Logger.Debug("setting flow step to error in run test response.");
                        FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.StepError.ToString());
                        lastProgress = -1;
                        Helper.ScanningData.RequestSources = null;
                        Helper.ScanningData.ScanRequest = null;
                        Helper.UploadDebugLogsOnFailure();
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Builds the UI information from the copied report. The completed and running lists are
        /// created only when the report has entries, so otherwise they stay null. An entry whose
        /// device cannot be resolved is left out instead of failing the whole report.
        /// </summary>
        private DiagsRunningInformation GetDiagsRunningInfo(DiagnosticProgress currentProgress)
        {
            Logger.Debug("Getting running diags result info");
            DiagsRunningInformation diagsRunningInformation = new DiagsRunningInformation();

            if (currentProgress.DevicesCompleted != null && currentProgress.DevicesCompleted.Count > 0)
            {
                diagsRunningInformation.TestsCompleted = new List<Torritix.SupportAssist.Client.DomainModel.TestsCompleted>();
                foreach (DeviceResults completedTest in currentProgress.DevicesCompleted)
                {
                    Torritix.SupportAssist.Client.DomainModel.TestsCompleted completedTestInfo = GetTestCompletedInfo(completedTest);
                    if (completedTestInfo != null)
                        diagsRunningInformation.TestsCompleted.Add(completedTestInfo);
                }
            }

            if (currentProgress.DevicesRunning != null && currentProgress.DevicesRunning.Count > 0)
            {
                diagsRunningInformation.TestsRunning = new List<Torritix.SupportAssist.Client.DomainModel.TestsRunning>();
                // return the current running test
                foreach (DeviceUnderTest runningTest in currentProgress.DevicesRunning)
                {
                    Torritix.SupportAssist.Client.DomainModel.TestsRunning runningTestItem = GetTestRunningItem(runningTest);
                    if (runningTestItem != null)
                        diagsRunningInformation.TestsRunning.Add(runningTestItem);
                }
            }

            // Null when the report carries no script result.
            diagsRunningInformation.Scripts = GetScriptDetails(currentProgress);
            return diagsRunningInformation;
        }
        /// <summary>
        /// Turns one test result into a completed-test entry. The duration is cut down to whole
        /// seconds, for example 90.7 s gives 90. The name is localized from the test key, and the
        /// result is first mapped to display text and then localized.
        /// </summary>
        private static Torritix.SupportAssist.Client.DomainModel.TestCompletes GetCompletedTestList(TestResult test)
        {
            Torritix.SupportAssist.Client.DomainModel.TestCompletes testItem = new Torritix.SupportAssist.Client.DomainModel.TestCompletes();
            testItem.CustomerErrorCode = test.CustomerErrorCode;
            testItem.Duration = (int)(test.Duration.TotalSeconds);
            // This empty list is replaced by GetTipsList below, which returns null when the test
            // has no tips.
            testItem.Tips = new List<Tips>();
            testItem.Key = test.TestKey;
            testItem.Name = Utility.Utility.GetLocalizedString(test.TestKey, _locale);
            testItem.Result = Utility.Utility.GetLocalizedString(GetMappingResult(test.Result.ToString()), _locale);
            testItem.ResultKey = GetMappingResultKey(test.ResultKey);
            testItem.Tips = GetTipsList(test);
            return testItem;
        }
        /// <summary>
        /// Returns null rather than an empty list when the test has no tips. The source's ContentEx
        /// is written to the target's ContextEx.
        /// </summary>
        private static List<Tips> GetTipsList(TestResult test)
        {
            List<Tips> result = null;
            if (test.Tips != null)
            {
                result = new List<Tips>();
                foreach (var tip in test.Tips)
                {
                    result.Add(new Tips()
                    {
                        Key = tip.Key,
                        Content = tip.Content,
                        ContextEx = tip.ContentEx,
                        Title = tip.Title,
                        Type = tip.Type
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the path of the written XML file, or an empty string when building or writing it
        /// fails. Errors are logged here and not thrown, so Report still sends the final response
        /// with an empty results location.
        /// </summary>
        public string GenerateDiaginfoXML(DiagnosticProgress currentProgress)
        {
            Logger.Debug("Inside GenerateDiaginfoXML");
            string path = "";

            try
            {
                var diagInfo = GetDiagInfoType(currentProgress);
                path = CreateFilteredDiagInfoFile(diagInfo, this.Helper);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while generating the diagInfo file." + ex.Message + ex.StackTrace);
            }
            return path;
        }

        /// <summary>
        /// Builds a DiagLog holding one DiagInfoType. Each completed test becomes a TestRunType
        /// whose index counts from 1 across all devices: two tests on the first device get 1 and 2,
        /// and one test on the next device gets 3. Items and ItemsElementName are parallel arrays,
        /// so each item is added together with its matching choice value, in the order test,
        /// result, errorCode, startExec, finishExec, device.
        /// </summary>
        private DiagLog GetDiagInfoType(DiagnosticProgress currentProgress)
        {
            //generate DiagInfoType
            List<DateTimeOffset> dates = new List<DateTimeOffset>();
            // Works on a copy of the completed-device list from the cloned report.
            List<DeviceResults> DevicesCompleted = new List<DeviceResults>(currentProgress.DevicesCompleted);
            List<object> diagInfoTestItemsList = new List<object>();
            List<ItemsChoiceType> diagInfoTestChoicesList = new List<ItemsChoiceType>();
            List<DiagInfoType> diagItems = new List<DiagInfoType>();
            List<TestRunType> testRunTypeTestItemsList = new List<TestRunType>();
            DiagLog response = new DiagLog();
            TestsType tests = new TestsType();
            DiagInfoType diagInfo = new DiagInfoType();
            int trIndex = 1;
            foreach (var dc in DevicesCompleted)
            {
                string deviceId = dc.DeviceItemID;
                foreach (TestResult t in dc.Tests)
                {
                    // The detail items and their choice tags are always added in pairs so that
                    // positions match in the serialized XML.
                    List<object> testRunTypeDetailItemsList = new List<object>();
                    List<ItemsChoiceType1> testRunTypeDetailChoicesList = new List<ItemsChoiceType1>();
                    TestRunType testRunType = new TestRunType();
                    testRunType.currentPass = 1;
                    testRunType.index = trIndex;
                    trIndex++;
                    TestType testType = new TestType();
                    testType.name = t.TestName;
                    testType.enabled = true;
                    testType.GUID = t.REKey;
                    testRunTypeDetailItemsList.Add(testType);
                    testRunTypeDetailChoicesList.Add(ItemsChoiceType1.test);
                    TestResultType testResultType = new TestResultType();
                    // Any casing of "cancelled" is written as "Canceled"; every other result is
                    // written as the text of its enum value.
                    testResultType.Value = (t.Result.ToString().Equals("cancelled", StringComparison.InvariantCultureIgnoreCase)) ? "Canceled" : t.Result.ToString();
                    // Upper-case key from the mapping methods. For example, "failed" maps to
                    // "Fail" and becomes "FAIL", and "aborted" gives "USER ABORTED".
                    testResultType.EnglishResult = GetMappingResultKey(t.ResultKey).ToUpper();
                    testRunTypeDetailItemsList.Add(testResultType);
                    testRunTypeDetailChoicesList.Add(ItemsChoiceType1.result);
                    testRunTypeDetailItemsList.Add(t.CustomerErrorCode);
                    testRunTypeDetailChoicesList.Add(ItemsChoiceType1.errorCode);
                    TimeType startTimeType = GetTimeType(t.StartTime);
                    ActionType startAction = new ActionType();
                    startAction.Time = startTimeType;
                    // Every start time and computed end time is collected so the overall start and
                    // finish times can be taken further down.
                    dates.Add(t.StartTime);
                    testRunTypeDetailItemsList.Add(startAction);
                    testRunTypeDetailChoicesList.Add(ItemsChoiceType1.startExec);
                    // The end time is the start time plus the duration, for example a 10:00:00
                    // start with 90 s gives 10:01:30.
                    DateTimeOffset endTime = t.StartTime.Add(t.Duration);
                    TimeType endTimeType = GetTimeType(endTime);
                    ActionType endAction = new ActionType();
                    endAction.Time = endTimeType;
                    dates.Add(endTime);
                    testRunTypeDetailItemsList.Add(endAction);
                    testRunTypeDetailChoicesList.Add(ItemsChoiceType1.finishExec);
                    // A result with no device id gets a placeholder device built from its test
                    // name. Otherwise the enumerated device tree is searched by id, which can
                    // return null, so the fields below use null-conditional access.
                    var devInfo = String.IsNullOrEmpty(deviceId) ? GetDeviceInfo(t.TestName) : GetDevice(deviceId);
                    DeviceType device = new DeviceType();
                    device.Name = devInfo?.Name;
                    // A result without a device id gets index 0, and GetValueOrDefault gives 0 for
                    // an id that is not mapped.
                    device.index = string.IsNullOrEmpty(deviceId) ? 0 : this.Helper.DeviceIndexMapping.GetValueOrDefault(deviceId);
                    DeviceTypeDescription deviceTypeDes = new DeviceTypeDescription();
                    deviceTypeDes.Value = devInfo?.Description;
                    device.Description = deviceTypeDes;
                    CapabilityType capabilityType = new CapabilityType();
                    capabilityType.Value = devInfo?.Type;
                    device.DeviceType1 = capabilityType;
                    List<CapabilityType> capabilitiesList = new List<CapabilityType>();
                    // When there is no device, or it has no capabilities, an empty sequence is
                    // used, so Capability becomes an empty array instead of null.
                    foreach (var item in devInfo?.Capabilities ?? Enumerable.Empty<string>())
                    {
                        CapabilityType capability = new CapabilityType();
                        capability.Value = item;
                        capabilitiesList.Add(capability);
                    }
                    device.Capability = capabilitiesList.ToArray();
                    testRunTypeDetailItemsList.Add(device);
                    testRunTypeDetailChoicesList.Add(ItemsChoiceType1.device);
                    testRunType.Items = testRunTypeDetailItemsList.ToArray();
                    testRunType.ItemsElementName = testRunTypeDetailChoicesList.ToArray();
                    testRunTypeTestItemsList.Add(testRunType);
                }
            }

            diagInfo.TestRun = testRunTypeTestItemsList.ToArray();
            diagItems.Add(diagInfo);

            // The script result is the first overall item, with the same "Canceled" spelling rule
            // as the per-test results.
            TestsTypeResult script = new TestsTypeResult();
            script.Value = (currentProgress.Script.Result.ToString().Equals("cancelled", StringComparison.InvariantCultureIgnoreCase)) ? "Canceled" : currentProgress.Script.Result.ToString();
            script.EnglishResult = GetMappingResultKey(currentProgress.Script.ResultKey).ToUpper();
            diagInfoTestItemsList.Add(script);
            diagInfoTestChoicesList.Add(ItemsChoiceType.result);

            // The overall start is the earliest test start and the overall finish is the latest
            // test end. When there are no tests, no overall times are written and only the script
            // result remains.
            if (dates != null && dates.Count > 0)
            {
                TimeType minTimeType = GetTimeType(dates.AsQueryable().Min());
                ActionType minTimeAction = new ActionType();
                minTimeAction.Time = minTimeType;
                diagInfoTestItemsList.Add(minTimeAction);
                diagInfoTestChoicesList.Add(ItemsChoiceType.startExec);

                TimeType maxTimeType = GetTimeType(dates.AsQueryable().Max());
                ActionType maxTimeAction = new ActionType();
                maxTimeAction.Time = maxTimeType;
                diagInfoTestItemsList.Add(maxTimeAction);
                diagInfoTestChoicesList.Add(ItemsChoiceType.finishExec);
            }

            // The empty TestsType is attached first, and its parallel arrays are then filled from
            // the lists built above.
            diagInfo.Tests = tests;
            diagInfo.Tests.Items = diagInfoTestItemsList.ToArray();
            diagInfo.Tests.ItemsElementName = diagInfoTestChoicesList.ToArray();
            response.DiagInfo = diagItems.ToArray();
            return response;
        }


        /// <summary>
        /// Placeholder for a result without a device id. The name is the text before the first
        /// hyphen, for example "Memory-Quick" gives "Memory", and a name with no hyphen is used
        /// whole. The description is fixed to "No Device", and no type or capabilities are set.
        /// </summary>
        private static Device GetDeviceInfo(string testName)
        {
            return new Device
            {
                Name = testName.Split("-")[0],
                Description = "No Device"
            };
        }

        /// <summary>
        /// Gets the DiagInfo file path under the program data directory from DiagnosticUtility,
        /// writes the document there and returns that path. Write errors pass through to
        /// GenerateDiaginfoXML.
        /// </summary>
        private static string CreateFilteredDiagInfoFile(DiagLog diaglog, IHardwareScanDiagHelper helper)
        {
            Logger.Info("CreateFilteredDiagInfoFile");

            string diagInfoFilePath = DiagnosticUtility.GetHwDiagResultsFilePath(helper.ProgramDataDir, EHwDiagFileType.DiagInfo);

            WriteDiagInfoFile(diagInfoFilePath, diaglog);
            return diagInfoFilePath;
        }

        private static void WriteDiagInfoFile(string filePath, DiagLog diaglog)
        {
            StreamWriter sw = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DiagLog));
                // The false argument overwrites any earlier results file instead of appending to
                // it. Errors are logged and passed on, so the caller reports an empty path.
                sw = new StreamWriter(filePath, false);
                serializer.Serialize(sw, diaglog);
                // Closing here writes out the document. The finally block also closes the writer
                // when serialization throws, and a second Close after success has no further
                // effect.
                sw.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while writing filtered system info file: " + ex.Message);
                throw;
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Splits the timestamp into the XML time fields. utcOffset is in minutes, for example
        /// +05:30 gives 330 and -08:00 gives -480. Value holds the same instant converted to the
        /// machine's local time.
        /// </summary>
        private static TimeType GetTimeType(DateTimeOffset dateTimeOffset) 
        {
            return new TimeType 
                { 
                    hour = dateTimeOffset.Hour, 
                    minute = dateTimeOffset.Minute, 
                    second = dateTimeOffset.Second, 
                    millisecond = dateTimeOffset.Millisecond, 
                    month = dateTimeOffset.Month, 
                    day = dateTimeOffset.Day, 
                    year = dateTimeOffset.Year, 
                    utcOffset = (int)dateTimeOffset.Offset.TotalMinutes, 
                    Value = dateTimeOffset.LocalDateTime 
        }; }
        /// <summary>
        /// Wraps the id in a Devices object and searches the enumerated device list from the
        /// scanning data. Returns null when no device matches.
        /// </summary>
        private Device GetDevice(string DeviceID)
        {
            Logger.Debug("Inside GetDevice");
            var devices = new Devices();
            devices.DeviceID = DeviceID;
            var deviceObject = GetMatchedDevice(this.Helper.ScanningData.SystemInformation.DeviceListMessage.Devices, devices);
            return deviceObject;
        }

        /// <summary>
        /// First looks for a top-level device whose id matches, ignoring case and skipping devices
        /// without ids. Only if none matches does it search each device's children depth first
        /// through GetDeviceDetails, stopping at the first hit. Returns null when the lookup object
        /// is null.
        /// </summary>
        private static Device GetMatchedDevice(List<Device> enumerationDeviceList, Devices devices)
        {
            Logger.Debug("Inside GetDevice");
            if (devices == null)
            {
                return null;
            }
            var deviceObject = enumerationDeviceList.FirstOrDefault(x => !String.IsNullOrEmpty(x.DeviceID) && x.DeviceID.Equals(devices.DeviceID, StringComparison.InvariantCultureIgnoreCase));

            // if the device is not found, do deep search on each devices
            if (deviceObject == null)
            {
                foreach (var device in enumerationDeviceList)
                {
                    Logger.Debug("Inside GetDevice - enumerationDeviceList: " + device.DeviceID);
                    deviceObject = GetDeviceDetails(devices, device);

                    // if the device is found, break the foreach iteration
                    if (deviceObject != null)
                        break;
                }
            }
            return deviceObject;
        }

        /// <summary>
        /// Maps a result name, compared in lower case, to display text. Null or unrecognized input
        /// maps to "Pass". "cancelled" and "aborted" both give "Canceled", and "internalerror" and
        /// "invalidresult" both give "Invalid Result".
        /// </summary>
        public static string GetMappingResult(string input)
        {
            switch (input?.ToLower())
            {
                case "passed":
                    return "Pass";
                case "failed":
                    return "Fail";
                case "cancelled":
                case "aborted":
                    return "Canceled";
                case "pending":
                    return "Pending";
                case "running":
                    return "Running";
                case "warning":
                    return "Warning";
                case "nodevice":
                    return "No Device";
                case "licenseauthenticationfailed":
                    return "License Authentication Failed";
                case "unknownerror":
                    return "Unknown Error";
                case "testnotstarted":
                    return "Test Not Started";
                case "devicebusy":
                    return "Device Busy";
                case "insufficientprivilege":
                    return "Insufficient Privilege";
                case "notsupported":
                    return "Not Supported";
                case "cannotrun":
                    return "Cannot Run";
                case "badparams":
                    return "Bad Params";
                case "nomedia":
                    return "No Media";
                case "execfailed":
                    return "Exec Failed";
                case "modulefailedtostart":
                    return "Module Failed To Start";
                case "maxtimeexceeded":
                    return "Max Time Exceeded";
                case "exitedabnormally":
                    return "Exited Abnormally";
                case "incorrectmedia":
                    return "Incorrect Media";
                case "nocable":
                    return "No Cable";
                case "noconnection":
                    return "No Connection";
                case "devicenottestable":
                    return "Device Not Testable";
                case "devicedisabled":
                    return "Device Disabled";
                case "misconfigured":
                    return "Mis-Configured";
                case "devicetestingblocked":
                    return "Device Testing Blocked";
                case "nodialtone":
                    return "No Dial Tone";
                case "nosignal":
                    return "No Signal";
                case "lowsignalstrength":
                    return "Low Signal Strength";
                case "indeterminate":
                    return "Indeterminate";
                case "testinghalted":
                    return "Testing Halted";
                case "deviceaborted":
                    return "Device Aborted";
                case "internalerror":
                case "invalidresult":
                    return "Invalid Result";
                case "timedout":
                    return "Timed Out";
                default:
                    return "Pass";
            }
        }

        /// <summary>
        /// Builds the upper-case result key. "cancelled" and "aborted" give "USER ABORTED" rather
        /// than "CANCELED". Every other value is the upper-cased display text, for example
        /// "nodevice" gives "NO DEVICE" and null gives "PASS".
        /// </summary>
        public static string GetMappingResultKey(string input)
        {
            string resultKey;

            switch (input?.ToLower())
            {
                case "cancelled":
                case "aborted":
                    resultKey = "USER ABORTED";
                    break;
                default:
                    resultKey = GetMappingResult(input)?.ToUpper();
                    break;
            }

            return resultKey;
        }

        /// <summary>
        /// Get the completed test info item for UI.
        /// </summary>
        /// <param name="completedTest"></param>
        /// <returns></returns>
        private Torritix.SupportAssist.Client.DomainModel.TestsCompleted GetTestCompletedInfo(DeviceResults completedTest)
        {
            if (completedTest is null)
            {
                return null;
            }

            // Starts as an empty device so that an invalidResult entry skips the lookup and still
            // produces an entry with no device name or description.
            var device = new Device();
            // Not need to get the device information for failed/invalid/Unknown result json.
            if (completedTest.Result != ShimLayer.Result.invalidResult)
            {
                device = GetDeviceDetails(this.Helper.ScanningData.SystemInformation.DeviceListMessage.Devices, completedTest.DeviceItemID);
            }

            // When the lookup runs and finds nothing, the whole device entry is dropped from the
            // completed list.
            if (device is null)
            {
                return null;
            }

            Torritix.SupportAssist.Client.DomainModel.TestsCompleted testItem = new Torritix.SupportAssist.Client.DomainModel.TestsCompleted
            {
                DeviceDescription = device.Description,
                DeviceID = completedTest.DeviceItemID,
                DeviceName = device.Name,
                Result = Utility.Utility.GetLocalizedString(GetMappingResult(completedTest.Result.ToString()), _locale),
                ResultKey = GetMappingResultKey(completedTest.ResultKey),
                Tests = new List<Torritix.SupportAssist.Client.DomainModel.TestCompletes>()
            };

            // Each test is converted through GetCompletedTestList. When Tests is null, the entry
            // keeps an empty test list.
            if (completedTest.Tests != null)
            {
                foreach (var test in completedTest.Tests)
                {
                    testItem.Tests.Add(GetCompletedTestList(test));
                }
            }
            return testItem;
        }

        /// <summary>
        /// Get complete details of the device.
        /// </summary>
        /// <param name="deviceItemId"></param>
        /// <returns></returns>
        private static Device GetDeviceDetails(List<Device> enumerationDeviceList, string deviceItemId)
        {
            if (enumerationDeviceList == null || String.IsNullOrEmpty(deviceItemId))
            {
                return null;
            }

            var devices = new Devices();
            devices.DeviceID = deviceItemId;

            var deviceObject = enumerationDeviceList.FirstOrDefault(x => !String.IsNullOrEmpty(x.DeviceID) && x.DeviceID.Equals(devices.DeviceID, StringComparison.InvariantCultureIgnoreCase));

            // if the device is not found, do deep search on each devices
            if (deviceObject == null)
            {
                foreach (var device in enumerationDeviceList)
                {
                    deviceObject = GetDeviceDetails(devices, device);

                    // if the device is found, break the foreach iteration
                    if (deviceObject != null)
                        break;
                }
            }
            return deviceObject;
        }

        /// <summary>
        /// Recursive search: the node itself is checked first, then its children in order, and the
        /// first match wins. For example, with a root whose children are A (which has child A1) and
        /// B, a search for A1 visits root, A and A1 and never reaches B.
        /// </summary>
        private static Device GetDeviceDetails(Devices deviceIdObj, Device enumeratedDevices)
        {
            if (deviceIdObj == null || enumeratedDevices == null || deviceIdObj.DeviceID == null)
            {
                return null;
            }

            if (!String.IsNullOrEmpty(enumeratedDevices.DeviceID) && enumeratedDevices.DeviceID.Equals(deviceIdObj.DeviceID, StringComparison.InvariantCultureIgnoreCase))
            {
                return enumeratedDevices;
            }

            if (enumeratedDevices.Devices == null)
            {
                return null;
            }

            foreach (var device in enumeratedDevices.Devices)
            {
                var deviceDetails = GetDeviceDetails(deviceIdObj, device);

                if (deviceDetails != null)
                {
                    return deviceDetails;
                }
            }
            return null;
        }

        /// <summary>
        /// Get the running test info item to show in UI.
        /// </summary>
        /// <param name="runningTest"></param>
        /// <returns></returns>
        private Torritix.SupportAssist.Client.DomainModel.TestsRunning GetTestRunningItem(DeviceUnderTest runningTest)
        {
            // A running test whose device cannot be found in the enumerated tree is dropped from
            // the running list.
            Device device = GetDeviceDetails(this.Helper.ScanningData.SystemInformation.DeviceListMessage.Devices, runningTest.DeviceItemId);
            if (device == null)
            {
                return null;
            }

            var testItem = new Torritix.SupportAssist.Client.DomainModel.TestsRunning
            {
                DeviceDescription = device.Description,
                DeviceID = runningTest.DeviceItemId,
                DeviceName = device.Name,
                Tests = new List<Torritix.SupportAssist.Client.DomainModel.Test>
                {
                    new Torritix.SupportAssist.Client.DomainModel.Test
                    {
                        Key = runningTest.TestKey,
                        Name = Utility.Utility.GetLocalizedString(runningTest.TestKey, _locale),
                        Progress = new Torritix.SupportAssist.Client.DomainModel.PassProgress
                        {
                            Current = runningTest.Progress,
                            Max = 100
                        }
                    }
                }
            };
            return testItem;
        }

        /// <summary>
        /// Get the  script details information from respective progress item to show in UI.
        /// </summary>
        /// <param name="currentProgress"></param>
        /// <returns></returns>
        private static Torritix.SupportAssist.Client.DomainModel.DiagResultScript GetScriptDetails(DiagnosticProgress currentProgress)
        {
            if (currentProgress.Script != null)
            {
                return new Torritix.SupportAssist.Client.DomainModel.DiagResultScript
                {
                    Result = Utility.Utility.GetLocalizedString(GetMappingResult(currentProgress.Script.Result.ToString()), _locale),
                    ResultKey = GetMappingResultKey(currentProgress.Script.ResultKey),
                    Duration = (int)currentProgress.Script.Duration.TotalSeconds,
                    Start = currentProgress.Script.StartTime.ToString()
                };
            }
            return null;
        }

        /// <summary>
        /// Loads a DiagLog from an XML file. A missing file, or any read or deserialize error,
        /// gives a new empty DiagLog instead of an exception, so callers cannot tell a missing file
        /// from an empty one.
        /// </summary>
        public static DiagLog ReadDiagInfo(string filePath)
        {

            DiagLog diagInfo = new DiagLog();
            try
            {
                if (!File.Exists(filePath))
                {
                    return diagInfo;
                }
                using (StreamReader reader = new StreamReader(File.OpenRead(filePath)))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DiagLog));
                    diagInfo = (DiagLog)serializer.Deserialize(reader);
                    Logger.Info(string.Format("Successfully Read File {0}", filePath));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while reading DiagInfo from: " + filePath + ", Details:" + ex.Message);
                diagInfo = new DiagLog();
            }
            return diagInfo;
        }

    }
}
