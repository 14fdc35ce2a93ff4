/*
 * Turns enumerated device data into the client's device list message and also writes a filtered
 * system-information XML file, returning its path. GetSystemInfo stores the locale and the helper
 * in static properties, resets the helper's device mapping, and then builds the device tree. That
 * pass numbers each device with a non-empty id through the helper's counter and dictionary. The
 * filtered-file pass then reads those numbers as each device's index, so it must run after the
 * device tree is built. File-creation errors are logged and produce an empty path instead of
 * failing the message.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.IDiagXmlSchemaDefinition.Generated;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Utility;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Serialization;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Adapter
{
    [SupportedOSPlatform("windows")]
    public static class SystemInfoAdaptor
    {
        private readonly static ILogger Logger = LogManager.GetLogger(typeof(SystemInfoAdaptor));

        /// <summary>
        /// Static state shared by all helpers and replaced on each GetSystemInfo call.
        /// </summary>
        private static string _locale { get; set; }
        private static IHardwareScanDiagHelper _helper { get; set; }

        public static DeviceListMessage GetSystemInfo(List<ShimLayer.EnumerationData> deviceEnumerationData, string locale, IHardwareScanDiagHelper helper)
        {
            _helper = helper;
            _locale = locale;

            // The mapping is cleared first so indexes come only from this enumeration.
            _helper.ResetDeviceMapping();

            // Object-initializer assignments run in written order, so Devices is built, filling
            // DeviceIndexMapping, before CreateFilteredSysInfoFile reads that mapping.
            DeviceListMessage deviceListmessage = new DeviceListMessage
            {
                JobID = "",
                Devices = GetDeviceListFromEnumeratedDeviceData(deviceEnumerationData),
                FilteredResultsLocation = CreateFilteredSysInfoFile(deviceEnumerationData),
                FullResultsLocation = ""
            };

            return deviceListmessage;
        }

        /// <summary>
        /// Walks the tree depth first, numbering each parent before its children; a null list
        /// returns null, so leaf devices end up with null Devices.
        /// </summary>
        private static List<Device> GetDeviceListFromEnumeratedDeviceData(List<ShimLayer.EnumerationData> deviceEnumerationData)
        {
            if (null == deviceEnumerationData)
            {
                return null;
            }
            List<Device> devices = new List<Device>();
            foreach (var deviceInformation in deviceEnumerationData)
            {
                Device device = new()
                {
                    Name = Utility.Utility.GetLocalizedString(deviceInformation.Name, _locale),
                    DeviceID = deviceInformation.DeviceItemId
                };

                // Devices without an id get no index and do not advance the counter.
                if (!string.IsNullOrEmpty(device.DeviceID))
                {
                    // The counter is post-incremented even when TryAdd fails, so with the counter
                    // at 5, a duplicate id keeps its first index and the next new id gets 6; for a
                    // parent taking 5, its first child with an id gets 6.
                    _helper.DeviceIndexMapping.TryAdd(device.DeviceID, _helper.DeviceCounter++);
                }
                // A non-blank DescriptionKey takes precedence as the lookup key; otherwise the raw
                // Description text is used as the key.
                device.Description = string.IsNullOrWhiteSpace(deviceInformation.DescriptionKey) ?
                                Utility.Utility.GetLocalizedString(deviceInformation.Description, _locale) :
                                Utility.Utility.GetLocalizedString(deviceInformation.DescriptionKey, _locale);
                device.Capabilities = deviceInformation.Capability;
                device.Manufacturer = deviceInformation.Manufacturer;
                device.Model = deviceInformation.Model;
                device.PPID = deviceInformation.PPID;
                device.Type = deviceInformation.DeviceType.ToString();
                device.Devices = GetDeviceListFromEnumeratedDeviceData(deviceInformation.Devices);
                device.Properties = ConvertShimLayerPropertyListToSAPropertyList(deviceInformation.Properties);
                devices.Add(device);
            }
            return devices;
        }
        /// <summary>
        /// Returns null for null input, unlike ConvertPropertyListToArray, which returns an empty
        /// array.
        /// </summary>
        private static List<Property> ConvertShimLayerPropertyListToSAPropertyList(List<ShimLayer.Property> shimLayerProperties)
        {
            if (shimLayerProperties == null)
            {
                return null;
            }

            List<Property> properties = new List<Property>();
            foreach (var shimLayerProperty in shimLayerProperties)
            {
                Property property = new Property
                {
                    key = shimLayerProperty.Key,
                    name = shimLayerProperty.Name,
                    value = shimLayerProperty.Value
                };
                properties.Add(property);
            }
            return properties;
        }
        /// <summary>
        /// Returns the written file's path, or an empty string if anything fails, including a
        /// failed write after the path has been resolved.
        /// </summary>
        private static string CreateFilteredSysInfoFile(List<ShimLayer.EnumerationData> deviceInfo)
        {
            string filePath = "";
            try
            {
                List<DeviceType> devices = CreateDeviceTypeFromDevice(deviceInfo);
                // When the enumeration is null or empty, CreateDeviceTypeFromDevice returns an
                // empty list, so a file with an empty SysInfo is still written.
                if (null != devices)
                {
                    var diaglog = new DiagLog
                    {
                        SysInfo = devices.ToArray()
                    };
                    filePath = DiagnosticUtility.GetHwDiagResultsFilePath(_helper.ProgramDataDir, EHwDiagFileType.FilterSysInfo);
                    WriteFilteredSysInfoFile(filePath, diaglog);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while creating filtered sysInfo file " + ex.Message + " " + ex.StackTrace);
                filePath = "";
            }
            return filePath;
        }

        /// <summary>
        /// Overwrites any existing file; write errors are logged and passed on, so the caller
        /// returns an empty string.
        /// </summary>
        private static void WriteFilteredSysInfoFile(string filePath, DiagLog diaglog)
        {
            System.IO.StreamWriter file = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DiagLog));
                file = new System.IO.StreamWriter(filePath, false);
                serializer.Serialize(file, diaglog);
                file.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while writing filtered system info file: " + ex.Message);
                throw;
            }
            finally
            {
                if (null != file)
                {
                    file.Close();
                }
            }
        }

        /// <summary>
        /// Returns null when the device has no capability list, which leaves the serialized
        /// Capability array null; each capability is copied with an empty icon.
        /// </summary>
        private static List<CapabilityType> GetCapabilityTypes(ShimLayer.EnumerationData deviceInformation)
        {
            List<CapabilityType> deviceCapabilities = null;
            if (null != deviceInformation.Capability)
            {
                deviceCapabilities = new List<CapabilityType>();
                foreach (string deviceCapability in deviceInformation.Capability)
                {
                    CapabilityType capabilityType = new CapabilityType
                    {
                        icon = "",
                        Value = deviceCapability
                    };
                    deviceCapabilities.Add(capabilityType);
                }
            }
            return deviceCapabilities;
        }

        /// <summary>
        /// Null or empty input gives an empty list rather than null, so the top level always
        /// serializes; nested levels use null instead when there are no children.
        /// </summary>
        private static List<DeviceType> CreateDeviceTypeFromDevice(List<ShimLayer.EnumerationData> deviceInfo)
        {
            if (null == deviceInfo || deviceInfo.Count == 0)
            {
                return new List<DeviceType>();
            }
            List<DeviceType> deviceList = new List<DeviceType>();
            foreach (ShimLayer.EnumerationData deviceInformation in deviceInfo)
            {
                // The device type is serialized as a capability-shaped element holding the enum's
                // string form.
                CapabilityType deviceType = new CapabilityType
                {
                    icon = "",
                    Value = deviceInformation?.DeviceType.ToString()
                };
                List<CapabilityType> deviceCapabilities = GetCapabilityTypes(deviceInformation);

                var description = new DeviceTypeDescription
                {
                    required = false,
                    Value = deviceInformation?.Description
                };

                DeviceType device = new DeviceType();
                device.Name = deviceInformation.Name;
                device.Description = description;
                device.DeviceType1 = deviceType;
                device.Capability = deviceCapabilities?.ToArray();
                device.Property = ConvertPropertyListToArray(deviceInformation.Properties);
                // Devices without an id, or whose id is not in the mapping, get index 0.
                device.index = string.IsNullOrEmpty(deviceInformation.DeviceItemId) ? 0 : _helper.DeviceIndexMapping.GetValueOrDefault(deviceInformation.DeviceItemId);
                // Children of the device named OperatingSystemInfo are left out of the filtered
                // file, while the message built earlier still includes them.
                if (deviceInformation.Name != null && deviceInformation.Name.Equals("OperatingSystemInfo"))
                {
                    device.Device = null;
                }
                else
                {
                    // Recursion happens only for non-empty child lists, so a leaf has a null
                    // Device array instead of an empty one.
                    device.Device = deviceInformation.Devices != null && deviceInformation.Devices.Count > 0 ? CreateDeviceTypeFromDevice(deviceInformation.Devices).ToArray() : null;
                }

                deviceList.Add(device);
            }

            return deviceList;
        }

        /// <summary>
        /// The property key element carries both the display name and the key, and nested
        /// properties are converted recursively through ConvertPropertyListToArray.
        /// </summary>
        private static PropertyType GetPropertyType(ShimLayer.Property propertyDtls)
        {
            PropertyTypeKey propertyTypeKey = new PropertyTypeKey();
            propertyTypeKey.displayName = propertyDtls.Name;
            propertyTypeKey.Value = propertyDtls.Key;

            PropertyType propertyType = new PropertyType
            {
                Key = propertyTypeKey,
                name = propertyDtls.Name,
                Value = propertyDtls.Value?.ToArray(),
                DataType = propertyDtls.DataType.ToString(),
                Property = ConvertPropertyListToArray(propertyDtls.Properties)
            };

            return propertyType;
        }

        private static PropertyType[] ConvertPropertyListToArray(List<ShimLayer.Property> properties)
        {
            List<PropertyType> propertyList = new List<PropertyType>();
            // if no properties, returning empty array according to the algorithm

            if (null == properties || properties.Count == 0)
            {
                return propertyList.ToArray();
            }

            foreach (var prop in properties)
            {
                propertyList.Add(GetPropertyType(prop));
            }
            return propertyList.ToArray();
        }

    }
}
