/*
 * Converts bug-check records from the shim layer into the client's Bsod model, one output entry
 * per input record, in input order. Each record's four bug-check parameters become an ordered
 * string list, and its troubleshooting steps are copied over when present. A failure partway
 * through is logged rather than thrown, so callers always receive a list, possibly partial or
 * empty.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter
{
    public static class BsodAdaptor
    {
        private readonly static ILogger Logger = LogManager.GetLogger(typeof(BsodAdaptor));

        /// <summary>
        /// A null input yields an empty list, not null; the caller gets the same list instance
        /// whether conversion succeeded fully, partly or not at all.
        /// </summary>
        public static List<Bsod> GetSupportAssistBsod(IEnumerable<ShimLayer.BsodData> bsodData)
        {
            List<Bsod> supportAssistbsod = new List<Bsod>();
            try
            {
                if (null != bsodData)
                {
                    foreach (ShimLayer.BsodData bsod in bsodData)
                    {
                        // Message and Cause are both filled from the bug-check description, and
                        // Key carries the original record id so the entry can be traced back to
                        // its source record.
                        Bsod supportAssistBsodData = new Bsod
                        {
                            BugCheckCode = bsod.BugCheckCode.ToString(),
                            BugCheckParams = new List<string>() { bsod.BugCheckParam1.ToString(), bsod.BugCheckParam2.ToString(), bsod.BugCheckParam3.ToString(), bsod.BugCheckParam4.ToString() },
                            Device = bsod.BugCheckTopDriverServiceName,
                            Driver = bsod.DumpFilePath,
                            Key = bsod.OriginalRecordId,
                            DriverVersion = bsod.BugCheckTopDriverVersion,
                            Message = bsod.BugCheckDescription,
                            ReportID = bsod.BugCheckReportID,
                            Cause = bsod.BugCheckDescription,
                            TroubleshootingSteps = new List<TroubleshootingSteps>()
                        };

                        // TroubleshootingSteps is created empty above, so a record without steps
                        // still gives consumers a non-null list to iterate.
                        if (bsod.TroubleshootingSteps != null)
                        {
                            foreach (var step in bsod.TroubleshootingSteps)
                            {
                                supportAssistBsodData.TroubleshootingSteps.Add(new TroubleshootingSteps
                                {
                                    TaskType = step.Action.ToString(),
                                    Parameters = step.ScriptToRun,
                                    TipMessage = step.TipMessage
                                });
                            }
                        }
                        // An entry is added only after its steps are copied, so an exception
                        // inside the step loop leaves that record out while earlier records stay
                        // in the result.
                        supportAssistbsod.Add(supportAssistBsodData);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed here; entries converted before the failure are still
                // returned below.
                Logger.Error("Error occurred while converting shimLayer bsod to SA Bsod" + ex.Message + " " + ex.StackTrace);
            }
            return supportAssistbsod;
        }
    }
}
