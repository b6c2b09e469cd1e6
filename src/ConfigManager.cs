/*
 * Loads the mod settings from a JSON file in the scripts folder into a shared static ModConfig.
 * LoadConfig falls back to a freshly constructed default instance when the file is unreadable or
 * deserializes to null, and writes the defaults to disk when no file exists. SaveConfig serializes
 * the current Config and adds line breaks by plain string replacement.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using GTA.UI;

namespace DealerGTAV
{
    public static class ConfigManager
    {
        public static string FilePath = Path.Combine("scripts", "dealer_config.json");
        public static ModConfig Config { get; private set; }

        public static void LoadConfig()
        {
            // Config is reset to defaults before any reading, so a failure further down leaves a
            // usable default object rather than null or stale values.
            Config = new ModConfig();

            try
            {
                if (File.Exists(FilePath))
                {
                    string jsonString = File.ReadAllText(FilePath);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    ModConfig loaded = serializer.Deserialize<ModConfig>(jsonString);
                    if (loaded != null)
                    {
                        Config = loaded;
                    }
                }
                else
                {
                    // This runs while Config still holds the defaults assigned above, so the new
                    // file contains the default values.
                    SaveConfig(); // Write defaults if missing
                }
            }
            catch (Exception)
            {
                Notification.Show("~r~Failed to load Dealer config. Using defaults.");
            }
        }

        public static void SaveConfig()
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(FilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string jsonString = serializer.Serialize(Config);
                // Pretty printing manually
                jsonString = jsonString.Replace("\",\"", "\",\r\n  \"").Replace("{\"", "{\r\n  \"").Replace("}", "\r\n}");
                File.WriteAllText(FilePath, jsonString);
            }
            catch { }
        }
    }
}
