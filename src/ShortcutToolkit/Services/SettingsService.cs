/*
 * Loads and saves JSON settings files in DataDir with Newtonsoft.Json; AppSettings holds the
 * notification switches read from settings.json.
 */
using System.IO;
using Newtonsoft.Json;

namespace ShortcutToolkit.Services
{
    public class AppSettings
    {
        /// <summary>
        /// These stay true when a key is absent from the file, since deserialization only sets
        /// fields present in it.
        /// </summary>
        public bool NotifyOfflineOnAutoCheck = true;
        public bool NotifyDiskCheck = true;
        public bool NotifyNetCheck = true;
    }

    /// <summary>DataDir/settings.json。</summary>
    public static class SettingsService
    {
        public static AppSettings Load() { return LoadJson<AppSettings>("settings.json"); }

        /// <summary>读 DataDir 下的 JSON 文件，缺失或损坏时返回默认对象。</summary>
        internal static T LoadJson<T>(string file) where T : new()
        {
            try
            {
                var path = Path.Combine(AppPaths.DataDir, file);
                // A file holding JSON null also yields a fresh default object, and any read or
                // parse error is swallowed.
                if (File.Exists(path)) return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
            }
            catch { }
            return new T();
        }

        internal static void SaveJson(string file, object value)
        {
            File.WriteAllText(Path.Combine(AppPaths.DataDir, file), JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
