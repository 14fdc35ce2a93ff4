/*
 * Builds the diagnostics list message from enumerated diagnostic definitions: system-level scripts
 * go into one list, and per-category test data goes into categories that hold devices, which hold
 * scripts. GetDiagInfo stores the locale in a static property before calling the helpers, because
 * every display name is looked up by key through that shared value. Categories and scripts keep
 * their input order.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Handlers;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Utility;
using Torritix.SupportAssist.Client.ShimLayer;
using Torritix.SupportAssist.Client.Utilities;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter
{
    public static class DiagInfoAdaptor
    {
        /// <summary>
        /// Shared static state read by every helper; it holds whatever locale the most recent
        /// GetDiagInfo call supplied.
        /// </summary>
        private static string _locale
        {
            get;set;
        }
        /// <summary>
        /// Appends rather than replaces, so the caller must create Scripts beforehand; a null
        /// script list adds nothing.
        /// </summary>
        private static void GetDiagListMessage(List<ScriptDefinition> scripts, ref DiagsListMessage diagsListMessage)
        {
            if(null != scripts)
            {
                foreach(var script in scripts)
                {
                    // The localized name is looked up by the script key, while duration and
                    // interactivity are carried as their string forms.
                    SystemScript systemScript = new SystemScript
                    {
                        Key = script.Key,
                        Name = Utility.Utility.GetLocalizedString(script.Key,_locale),
                        DurationEstimate = script.DurationEstimate.ToString(),
                        Interactive = script.Interactive.ToString()
                    };
                    diagsListMessage.Scripts.Add(systemScript);
                }
            }
        }

        /// <summary>
        /// Device scripts carry no duration estimate, unlike system scripts; a device with no
        /// scripts still gets an empty, non-null Scripts list.
        /// </summary>
        private static Devices GetDevices(DiagDeviceDefinition testDataDevice)
        {
            Devices devices = new Devices
            {
                DeviceID = testDataDevice.DeviceItemId,
                Scripts = new List<Script>()
            };

            if (null != testDataDevice.Scripts && testDataDevice.Scripts.Count > 0)
            {
                foreach (var script in testDataDevice.Scripts)
                {
                    Script scriptObj = new Script
                    {
                        Key = script.Key,
                        Name = Utility.Utility.GetLocalizedString(script.Key,_locale),
                        Interactive = script.Interactive.ToString()
                    };
                    devices.Scripts.Add(scriptObj);
                }
            }
            return devices;
        }

        /// <summary>
        /// A category is added even when its Devices is null, in which case it ends up with an
        /// empty device list.
        /// </summary>
        private static void GetTestData(List<CommodityTestData> commodityTestData, ref DiagsListMessage diagsListMessage)
        {
            if (null != commodityTestData)
            {
                foreach (var commodity in commodityTestData)
                {
                    DiagCategory diagCategory = new DiagCategory
                    {
                        Category = Utility.Utility.GetLocalizedString(commodity.CategoryId,_locale),
                        CategoryID = commodity.CategoryId,
                        Devices = new List<Devices>()
                    };

                    if (null != commodity.Devices)
                    {
                        foreach (var device in commodity.Devices)
                        {
                            diagCategory.Devices.Add(GetDevices(device));
                        }
                    }
                    diagsListMessage.DiagCategories.Add(diagCategory);
                }
            }
        }

        /// <summary>
        /// The locale must be set before the helpers run, since they read it rather than receiving
        /// it as a parameter.
        /// </summary>
        public static DiagsListMessage GetDiagInfo(DiagTopLevel diagEnumerationData,string locale)
        {
            _locale = locale;
            // JobID starts empty and both collections start empty so the helpers can append to
            // them.
            DiagsListMessage diagsListMessage = new DiagsListMessage
            {
                JobID = "",
                Scripts = new List<SystemScript>(),
                DiagCategories = new List<DiagCategory>()
            };

            // System scripts are filled first, then categories; the two parts write to separate
            // lists, so either order gives the same content.
            GetDiagListMessage(diagEnumerationData.Scripts, ref diagsListMessage);

            GetTestData(diagEnumerationData.TestData, ref diagsListMessage);
            return diagsListMessage;
        }
    }
}
