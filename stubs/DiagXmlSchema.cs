// Stand-in for the classes generated from the diagnostics engine's DiagLog XML schema: plain
// XmlSerializer classes for the filtered system information and the test results files.
using System.Xml.Serialization;

namespace Torritix.SupportAssist.Client.IDiagXmlSchemaDefinition.Generated
{
    [XmlRoot("DiagLog")]
    public class DiagLog
    {
        [XmlArrayItem("Device")]
        public DeviceType[] SysInfo { get; set; }

        [XmlElement("DiagInfo")]
        public DiagInfoType[] DiagInfo { get; set; }
    }

    public class DeviceType
    {
        [XmlAttribute] public int index { get; set; }
        public string Name { get; set; }
        public DeviceTypeDescription Description { get; set; }
        [XmlElement("DeviceType")] public CapabilityType DeviceType1 { get; set; }
        [XmlElement("Capability")] public CapabilityType[] Capability { get; set; }
        [XmlElement("Property")] public PropertyType[] Property { get; set; }
        [XmlElement("Device")] public DeviceType[] Device { get; set; }
    }

    public class DeviceTypeDescription
    {
        [XmlAttribute] public bool required { get; set; }
        [XmlText] public string Value { get; set; }
    }

    public class CapabilityType
    {
        [XmlAttribute] public string icon { get; set; }
        [XmlText] public string Value { get; set; }
    }

    public class PropertyType
    {
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public string DataType { get; set; }
        public PropertyTypeKey Key { get; set; }
        [XmlElement("Value")] public string[] Value { get; set; }
        [XmlElement("Property")] public PropertyType[] Property { get; set; }
    }

    public class PropertyTypeKey
    {
        [XmlAttribute] public string displayName { get; set; }
        [XmlText] public string Value { get; set; }
    }

    public class DiagInfoType
    {
        [XmlElement("TestRun")] public TestRunType[] TestRun { get; set; }
        public TestsType Tests { get; set; }
    }

    public class TestRunType
    {
        [XmlAttribute] public int index { get; set; }
        [XmlAttribute] public int currentPass { get; set; }

        [XmlElement("test", typeof(TestType))]
        [XmlElement("result", typeof(TestResultType))]
        [XmlElement("errorCode", typeof(string))]
        [XmlElement("startExec", typeof(ActionType))]
        [XmlElement("finishExec", typeof(ActionType))]
        [XmlElement("device", typeof(DeviceType))]
        [XmlChoiceIdentifier(nameof(ItemsElementName))]
        public object[] Items { get; set; }

        [XmlIgnore] public ItemsChoiceType1[] ItemsElementName { get; set; }
    }

    [XmlType(IncludeInSchema = false)]
    public enum ItemsChoiceType1 { test, result, errorCode, startExec, finishExec, device }

    public class TestType
    {
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public bool enabled { get; set; }
        [XmlAttribute] public string GUID { get; set; }
    }

    public class TestResultType
    {
        [XmlAttribute] public string EnglishResult { get; set; }
        [XmlText] public string Value { get; set; }
    }

    public class ActionType
    {
        public TimeType Time { get; set; }
    }

    public class TimeType
    {
        [XmlAttribute] public int year { get; set; }
        [XmlAttribute] public int month { get; set; }
        [XmlAttribute] public int day { get; set; }
        [XmlAttribute] public int hour { get; set; }
        [XmlAttribute] public int minute { get; set; }
        [XmlAttribute] public int second { get; set; }
        [XmlAttribute] public int millisecond { get; set; }
        [XmlAttribute] public int utcOffset { get; set; }
        [XmlText] public DateTime Value { get; set; }
    }

    public class TestsType
    {
        [XmlElement("result", typeof(TestsTypeResult))]
        [XmlElement("startExec", typeof(ActionType))]
        [XmlElement("finishExec", typeof(ActionType))]
        [XmlChoiceIdentifier(nameof(ItemsElementName))]
        public object[] Items { get; set; }

        [XmlIgnore] public ItemsChoiceType[] ItemsElementName { get; set; }
    }

    [XmlType(IncludeInSchema = false)]
    public enum ItemsChoiceType { result, startExec, finishExec }

    public class TestsTypeResult
    {
        [XmlAttribute] public string EnglishResult { get; set; }
        [XmlText] public string Value { get; set; }
    }
}
