// Stand-in for the client framework's utilities: paths of the results files, JSON writing, enum
// parsing, debug log requests and time conversion.
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Utilities
{
    public static class DiagnosticUtility
    {
        /// <summary>The results file of the given type, in a folder under the program data folder.</summary>
        public static string GetHwDiagResultsFilePath(string programDataDir, EHwDiagFileType fileType)
        {
            var folder = Directory.CreateDirectory(Path.Combine(programDataDir, "HardwareDiagnostics")).FullName;
            var fileName = fileType switch
            {
                EHwDiagFileType.FilterSysInfo => "FilteredSysInfo.xml",
                EHwDiagFileType.DiagInfo => "DiagInfo.xml",
                EHwDiagFileType.FullSysInfoJson => "FullSysInfo.json",
                _ => "SupportAssistSysInfo.json"
            };
            return Path.Combine(folder, fileName);
        }
    }

    public static class FolderPath
    {
        public static string GetFolderPath(EFeaurePath feature, string programDataDir) => Path.Combine(programDataDir, feature.ToString());
    }

    public static class JsonFileWriter
    {
        public static void WriteJsonFileData(string path, object data)
            => File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static class JsonSerializerOptionsUtility
    {
        /// <summary>Options that leave out properties whose value is null.</summary>
        public static JsonSerializerOptions JsonPropertyNull()
            => new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true };
    }

    public static class EnumUtility<T> where T : struct, Enum
    {
        /// <summary>The member of that name, or the enum's default when there is none.</summary>
        public static T TryParse(string value) => Enum.TryParse(value, out T result) ? result : default;
    }

    public static class CommonUtility
    {
        public static DebugLogsRequest GetDebugLogInfo(EDebugLogType logType) => new DebugLogsRequest { LogType = logType };
    }

    public static class TestModeHelper
    {
        /// <summary>Test mode is a switch of the agent's developer builds; this host has none.</summary>
        public static bool IsTestModeEnabled() => false;
    }

    public static class DateTimeExtensions
    {
        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(this long unixSeconds)
            => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
    }
}
