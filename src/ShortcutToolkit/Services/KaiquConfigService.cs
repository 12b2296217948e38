/*
 * Loads and saves the zone tool's top-panel settings as kaiqu.json through the shared JSON
 * settings helpers.
 */
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>DataDir/kaiqu.json。</summary>
    public static class KaiquConfigService
    {
        public static KaiquConfig Load() { return SettingsService.LoadJson<KaiquConfig>("kaiqu.json"); }

        public static void Save(KaiquConfig cfg) { SettingsService.SaveJson("kaiqu.json", cfg); }
    }
}
