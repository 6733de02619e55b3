/*
 * Keeps the user's settings in a settings.json file in the app's root directory. load reads the
 * file, or returns defaults when it is missing or unreadable, and save writes the current instance
 * back as indented JSON. Errors in both are logged instead of thrown.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using TelneRen.Utils;
using wLibrary;

namespace TelneRen
{
    public class Settings
    {
        public string language { get; set; } = "vi-vn";
        public string unlockKey { get; set; } = "";
        public string counterUrl { get; set; } = "http://127.0.0.1:5080";

        static string path => Path.Combine(AppFolders.rootDirectory, "settings.json");

        public static Settings load()
        {
            try
            {
                // A JSON null deserializes to null, so ?? still returns an instance. Properties
                // missing from the file keep their initializer defaults.
                if (File.Exists(path)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Settings] Failed to read settings.json. Using the defaults.");
            }
            return new Settings();
        }

        public void save()
        {
            try
            {
                // Overwrites the whole file, so the lowercase property names here are the keys
                // that load reads back.
                File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Settings] Failed to write settings.json.");
            }
        }
    }
}
