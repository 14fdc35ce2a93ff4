/*
 * Turns the shim layer's crash records into one AppCrash for storage, reading only the first
 * record: its status, plus one Event per crash event, with each event serialized whole to JSON as
 * the detail text. The result is null when the input is null or empty, when the first record has
 * no events, or when the conversion throws (the error is logged).
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ShimLayer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter
{
    public static class AppCrashInfoAdaptor
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(AppCrashInfoAdaptor));
        public static AppCrash GetAppCrash(IEnumerable<AppCrashDetail> appCrashDetails)
        {
            try 
            {
                AppCrash? appcrash = null;
                if (appCrashDetails != null) 
                {
                    var appCrashList = appCrashDetails.ToList();
                    // Later records are ignored. An empty Events list still gives an AppCrash,
                    // with an empty Events list, while a null one gives null.
                    if (appCrashList.Count > 0 && appCrashList[0].Events != null)
                    {
                        appcrash = new AppCrash();
                        // The timestamp is the time of conversion, not the time of any crash.
                        appcrash.DateTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
                        appcrash.Status = appCrashList[0].Status.ToString();
                        appcrash.Events = new List<Event>();
                        foreach (AppCrashEvent ev in appCrashList[0].Events)
                        {
                            appcrash.Events.Add(new Event() { EventDetail = JsonSerializer.Serialize(ev), 
                                EventTitle = ev.EventTitle,DateTime=ev.EventTime});
                        }
                    }
                }
                return appcrash;
            }
            catch (Exception ex) 
            {
                Logger.Error("Error occurred while converting shimlayer appCrash to SA appCrash" + ex.Message);
            }
            return null;
        }
    }
}
