using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// The settings the page keeps, as <see cref="AppSetting"/> rows, and the static getters the
    /// other panels read. This piece uses no WPF type.
    /// </summary>
    public partial class SettingsPanel
    {
        // Keys the Quick Setup Wizard writes too.
        public const string AstapPathKey = "Settings_AstapExePath";
        public const string AstrometryApiKeyKey = "Settings_AstrometryApiKey";
        public const string StellariumPathKey = "Settings_StellariumExePath";
        public const string StellariumPortKey = "Settings_StellariumPort";
        public const string ImageRootKey = "Settings_ImageRootFolder";
        // Keys only this page writes.
        public const string CcdInspectorPathKey = "Settings_CcdInspectorExePath";
        public const string StellariumPasswordKey = "Settings_StellariumPassword";
        public const string SyncActiveOnlyKey = "Settings_SyncActiveOnly";
        public const string DeleteRemoteAfterSyncKey = "Settings_DeleteRemoteAfterSync";

        // ── What the other panels read ──

        /// <summary>The ASTAP executable, or null when none is set.</summary>
        public static string? GetAstapPath() => GetSettingOrNull(AstapPathKey);

        /// <summary>The CCD Inspector executable, or null when none is set.</summary>
        public static string? GetCcdInspectorPath() => GetSettingOrNull(CcdInspectorPathKey);

        /// <summary>Whether Stellarium's remote-control port is set.</summary>
        public static bool IsStellariumConfigured() => GetStellariumPort() != null;

        /// <summary>Stellarium's remote-control port, or null when none is set.</summary>
        public static string? GetStellariumPort() => GetSettingOrNull(StellariumPortKey);

        /// <summary>Stellarium's remote-control password; empty when none is set.</summary>
        public static string GetStellariumPassword() => GetSettingOrNull(StellariumPasswordKey) ?? "";

        /// <summary>Whether only active projects are kept in the cloud.</summary>
        public static bool IsSyncActiveOnlyEnabled => GetSettingOrNull(SyncActiveOnlyKey) == "true";

        private static string? GetSettingOrNull(string key)
        {
            try
            {
                using var db = new LogbookDbContext();
                var v = db.AppSettings.FirstOrDefault(s => s.Key == key)?.Value;
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
            catch { return null; }
        }

        internal static void SaveSettings(IEnumerable<(string Key, string Value)> values)
        {
            using var db = new LogbookDbContext();
            foreach (var (key, value) in values)
            {
                var row = db.AppSettings.FirstOrDefault(s => s.Key == key);
                if (row != null) row.Value = value;
                else db.AppSettings.Add(new AppSetting { Key = key, Value = value });
            }
            db.SaveChanges();
        }
    }
}
