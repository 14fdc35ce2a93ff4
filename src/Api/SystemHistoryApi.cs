/*
 * Collects application crash history. "GetAppCrash" queues two flow steps: shim initialization,
 * then "GetAppCrashInfo". That second step asks the shim layer for crashes since a start time,
 * converts them with AppCrashInfoAdaptor, saves them to the data store, and writes a JSON activity
 * log under the app logs folder. The client receives a completed response with status true whether
 * or not any crashes were found; only an exception marks the step failed. "Initialize" passes the
 * shim initialization service to the base handler.
 */
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.ShimLayer;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Runtime.Versioning;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Helper;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api
{
    [SupportedOSPlatform("windows")]
    public class SystemHistoryApi : DiagsBaseHandler
    {
        private readonly IShimLayerInitialization _shimLayerInitialization;
        private readonly IShimLayerAppCrash _shimLayerAppCrash;
        public SystemHistoryApi(IMessageRouterManager messageRouterManager,
            IHardwareScanDiagHelper hardwareScanDiagHelper,
            IFlowManager flowManager, ResponseHandler responseHandler, IShimLayerInitialization shimLayerInitialization, IShimLayerAppCrash shimLayerAppCrash)
            : base(messageRouterManager, hardwareScanDiagHelper, flowManager, responseHandler)
        {
            _shimLayerInitialization = shimLayerInitialization;
            _shimLayerAppCrash=shimLayerAppCrash;
        }
        private readonly ILogger Logger = LogManager.GetLogger(typeof(SystemHistoryApi));

        /// <summary>
        /// Exceptions at this level are only logged. No step failure is signalled here, unlike in
        /// GetAppCrashInfo's own handler.
        /// </summary>
        public override void Invoke(BaseCommand message)
        {
            try
            {
                base.Invoke(message);
                switch (message.Command)
                {
                    case "GetAppCrash":
                        CreateStepsAndRunFlow(message);
                        break;
                    case "Initialize":
                        InitializeShimLayer(_shimLayerInitialization);
                        break;
                    case "GetAppCrashInfo":
                        GetAppCrashInfo(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while getting the appCrash details." + ex.Message);
            }

        }

        private void CreateStepsAndRunFlow(BaseCommand message)
        {

            List<IFlowStep> flowSteps = new List<IFlowStep>();
            
            // The initialization step carries an empty parameter list and no Arguments. Only the
            // second step receives the request's arguments, and both steps use a timeout of 300.
            IFlowStep stepInitClient = new FlowStep(EHwFlowName.Initialize.ToString(), new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.InitializeShimLayerforAppCrashCommand.MessageID,
                Command = HardwareDiagsCommandTable.InitializeShimLayerforAppCrashCommand.Command,
                Parameters = new List<KeyValuePair<string, object>>()
            }, 300);
            flowSteps.Add(stepInitClient);
            var command = new BaseCommand()
            {
                MessageId = HardwareDiagsCommandTable.GetAppCrashInfoCommand.MessageID,
                Command = HardwareDiagsCommandTable.GetAppCrashInfoCommand.Command,
                Arguments = message.Arguments
            };
            IFlowStep stepRunDiag = new FlowStep(EHwFlowName.GetAppCrashInfo.ToString(), command, 300);
            flowSteps.Add(stepRunDiag);

            // Steps run in list order, so initialization comes before the crash query.
            FlowManager.Start(flowSteps, MessageRouter,false);

        }
        private void GetAppCrashInfo(BaseCommand message)
        {
            try
            {
                // A null request, or an argument of another type, falls back to the default start
                // time below.
                GetAppCrashRequest getAppCrashRequest = message.Arguments as GetAppCrashRequest;
                // When no start time is given, the search covers the last 7 days. The default is
                // written and parsed by Convert.ToDateTime in the current culture.
                var result = _shimLayerAppCrash.GetAppCrashInfoAsync(Convert.ToDateTime((getAppCrashRequest != null && !string.IsNullOrEmpty(getAppCrashRequest.SearchFromDateTime)) ? getAppCrashRequest.SearchFromDateTime : DateTime.Now.AddDays(-7).ToString(CultureInfo.CurrentCulture))).ConfigureAwait(false).GetAwaiter().GetResult();
                if (result != null)
                {
                    Logger.Debug("AppCrash response got from shimlayer");
                    Logger.Debug(JsonSerializer.Serialize(result));
                }
                // When result is null, this empty AppCrash keeps its null Events and takes the
                // no-crash branch below.
                AppCrash appcrashDetails = new AppCrash();
                if (result != null)
                {
                    appcrashDetails = AppCrashInfoAdaptor.GetAppCrash(result);
                }
                // The adaptor returns null for empty input or a failed conversion. Both cases
                // count as nothing found, and the step still succeeds.
                if (appcrashDetails == null || appcrashDetails.Events == null)
                {
                    Logger.Debug("No AppCrash info found on system");

                    ResponseHandler.SendProgressMessage(GetAppCrashResponse(true, null));
                    FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
                    return;
                }

                // Saving comes before the log file. If the save throws, no file is written and the
                // catch marks the step failed.
                Helper.DataStore.SaveAppCrashDetailsAsync(appcrashDetails).ConfigureAwait(false).GetAwaiter().GetResult();
                Logger.Info("Data saved for SaveAppCrashDetails");
                CreateSystemHistoryActivityLogs(null, appcrashDetails, ESystemScan.AppCrashError.ToString(), "AppCrashDetails", "AppCrash_", Helper.DataStore);
                
                ResponseHandler.SendProgressMessage(GetAppCrashResponse(true, null));
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while getting appCrash info from shimlayer" + ex.Message);
                FlowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
            }
            
        }
        /// <summary>
        /// Wraps crash data in toolkit metadata and writes it as a timestamped JSON file. With a
        /// non-null systemHistoryRequest, the details are read from its header message dictionary
        /// under the actionType key. A message that is not such a dictionary, or a missing key,
        /// makes this throw. GetAppCrashInfo passes null, so the appCrash argument is used.
        /// </summary>
        public void CreateSystemHistoryActivityLogs(BaseModel systemHistoryRequest, AppCrash appCrash, string actionType, string logType, string logTypeFileName, ICentralDataStore dataStore)
        {
            Logger.Info(string.Format("Log started for Appcrash .Logtype : {0}", logType));
            var installDetails = dataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // The folder sits under the install's program data directory and is created if it does
            // not exist.
            string dirOutPath = FolderPath.GetFolderPath(EFeaurePath.AppLogs, installDetails.ProgramDataDir);
            var result = systemHistoryRequest != null ? ((Dictionary<string, object>)systemHistoryRequest.MessageHeader.Message)[actionType] : appCrash;
            if (!Directory.Exists(dirOutPath))
                Directory.CreateDirectory(dirOutPath);
            DeviceDetails deviceDetails = dataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            WarrantyDetails warrantyDetails = dataStore.GetWarrantyAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            string userConsent = dataStore.GetAppSettingsValueAsync(EAppSetting.UserConsent).ConfigureAwait(false).GetAwaiter().GetResult();
            // Settings are stored as text. Missing or empty means false, "True" or "true" means
            // true, and any other text makes Convert.ToBoolean throw FormatException.
            bool isUserConsented = !string.IsNullOrEmpty(userConsent) && Convert.ToBoolean(userConsent.ToLower());

            string eulaAccepted = dataStore.GetAppSettingsValueAsync(EAppSetting.EULAAccepted).ConfigureAwait(false).GetAwaiter().GetResult();
            bool isEulaAccepted = !string.IsNullOrEmpty(eulaAccepted) && Convert.ToBoolean(eulaAccepted.ToLower());

            var registration = dataStore.GetRegistrationDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // Registered is true only for a non-anonymous registration that has a non-empty id.
            bool isRegistered = registration != null && !registration.IsAnonymousRegistration && !string.IsNullOrEmpty(registration.RegistrationId);

            var toolkitInfo = new ToolKitMetaData
            {
                LogType = logType,
                Version = "1.0.0",
                Mode = "Automatic",
                StartTime = DateTime.Now.AddDays(-7).ToString("yyyy/MM/dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                EndTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                ServiceTag = deviceDetails != null ? deviceDetails.ServiceTag : string.Empty,
                UserConsent = isUserConsented,
                EULA = isEulaAccepted,
                Entitlement = warrantyDetails != null ? warrantyDetails.Status.ToString() : string.Empty,
                Registered = isRegistered,
                Details = result
            };
            // The name is the prefix, 14 date-time digits and 6 fractional-second digits. Two
            // calls within the same second therefore still get different file names.
            JsonFileWriter.WriteJsonFileData(Path.Combine(dirOutPath, logTypeFileName + DateTime.Now.ToString("yyyyMMddHHmmssffffff") + ".json"), toolkitInfo);
            Logger.Info(string.Format("Log file created for CreateSystemHistoryActivityLogs . Log type : {0}",logType));
        }
        /// <summary>
        /// Progress 100 marks the request as complete. Both callers pass a null errorDetails.
        /// </summary>
        private MessageResponse GetAppCrashResponse(bool status, ErrorDetails errorDetails)
        {
            return new MessageResponse()
            {
                Progress = 100,
                ErrorDetails = errorDetails,
                RequestDetails = Helper.ScanningData.RequestSources,
                ResponseData = new SystemHistoryResponse
                {
                    Status = status
                },
            };
        }

    }
}
