/*
 * Looks up localized text by key in an IDiag.json file under the Resource folder of the current
 * working directory, and holds a process-wide terminated flag. For a locale such as fr-CA the
 * lookup tries Resource/fr-CA, then Resource/fr, then Resource/en-US. When the key is empty,
 * absent, or any step throws, the key itself is returned, so callers always get a displayable
 * string.
 */
using Torritix.SupportAssist.Client.Logger;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags.Utility
{
    /// <summary>
    /// Class to handle all utility functions
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Shared by the whole process; both the public setter and SetIsTerminatedFlag write it.
        /// </summary>
        public static bool isTerminated { get; set; } = false;
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(Utility));

        /// <summary>
        /// Function to get localized value for given key from IDiag json file
        /// </summary>        
        /// <param name="key">key</param>
        /// <param name="locale">locale</param>
        /// <returns>localized string value</returns>
        public static string GetLocalizedString(string key, string locale)
        {
            try
            {
                if (!string.IsNullOrEmpty(key))
                {
                    var idiagJsonFile = Path.Combine(Directory.GetCurrentDirectory(), "Resource", locale, "IDiag.json");
                    if (!File.Exists(idiagJsonFile))
                    {
                        string[] localeParts = locale.Split('-');
                        if (localeParts.Length != 0)
                        {
                            idiagJsonFile = Path.Combine(Directory.GetCurrentDirectory(), "Resource", localeParts[0], "IDiag.json");
                            if (!File.Exists(idiagJsonFile))
                            {
                                idiagJsonFile = Path.Combine(Directory.GetCurrentDirectory(), "Resource", "en-US", "IDiag.json");
                            }
                        }
                    }
                    using var idiag = JsonSerializer.Deserialize<JsonDocument>(File.ReadAllText(idiagJsonFile));
                    if (idiag != null)
                    {
                        // JsonElement.ToString returns a string property's plain value, and
                        // returns the raw JSON text for a property of any other kind.
                        if (idiag.RootElement.TryGetProperty(key, out JsonElement value))
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions such as a missing en-US file or invalid JSON are logged and fall
                // through to returning the key.
                Logger.Error("Exception occurred while getting resource value for IDiag:" + ex.Message);
            }
            return key;
        }

        public static void SetIsTerminatedFlag(bool value)
        {
            isTerminated = value;
        }
    }
}
