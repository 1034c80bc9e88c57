using System.Windows;
using System.Windows.Media;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Runtime theme switcher. Every surface brush in the app is a DynamicResource referencing a theme key
/// (ThemeWindowBg, ThemeSidebarBg, …) defined in App.xaml; switching themes re-populates those keys with
/// the palette below. Windows that paint directly in code (activity bar, canvas previews) subscribe to
/// ThemeChanged and re-read the keys.
/// </summary>
public static class ThemeManager
{
    /// <summary>
    /// Any stored value other than "Light", or none at all, loads as Dark.
    /// </summary>
    public const string SettingKey = "UI_Theme"; // "Dark" | "Light" (default Dark)

    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    public static event Action<AppTheme>? ThemeChanged;

    // Every themed key → hex. Names keep their Dark provenance (ThemeDivider = the old #333333 border, etc.).
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["ThemeWindowBg"] = "#1E1E1E",
        ["ThemeSidebarBg"] = "#252526",
        ["ThemeHeaderBg"] = "#2D2D2D",
        ["ThemeHoverBg"] = "#3C3C3C",
        ["ThemeSelectedBg"] = "#3F3F3F",
        ["ThemePanelBg"] = "#1A1A1A",
        ["ThemeSubtleBg"] = "#222222",
        ["ThemeInputBg"] = "#111111",
        ["ThemeAccentPanelBg"] = "#172433",
        ["ThemeInfoBg"] = "#16212B",
        ["ThemePanelBorder"] = "#3F3F46",
        ["ThemeDivider"] = "#333333",
        ["ThemeInputBorder"] = "#444444",
        ["ThemeInfoBorder"] = "#234152",
        ["ThemeTextPrimary"] = "#DCDCDC",
        ["ThemeTextSecondary"] = "#CCCCCC",
        ["ThemeTextMuted"] = "#888888",
        ["ThemeTextDim"] = "#666666",
        ["ThemeListSelectedBg"] = "#2A3A5A",
        ["ThemeListHoverBg"] = "#1A2A3A",
        ["ThemeButtonBg"] = "#3C3C3C",
        ["ThemeButtonHoverBg"] = "#505050",
        ["ThemeControlBg"] = "#2A2A2A",
        ["ThemeControlBorder"] = "#5A5A5A",
        ["ThemeScrollThumb"] = "#555555",
        ["ThemeScrollTrack"] = "#1E1E1E",
        ["ThemeLink"] = "#7ABFFF",
        ["ThemeTrackBg"] = "#252526",
    };

    /// <summary>
    /// Must hold the same keys as Dark; a key present in only one palette keeps the other theme's
    /// brush after switching.
    /// </summary>
    private static readonly Dictionary<string, string> Light = new()
    {
        ["ThemeWindowBg"] = "#EEF0F3",
        ["ThemeSidebarBg"] = "#F7F8FA",
        ["ThemeHeaderBg"] = "#E8EBEF",
        ["ThemeHoverBg"] = "#DDE2E8",
        ["ThemeSelectedBg"] = "#CFDAE8",
        ["ThemePanelBg"] = "#FFFFFF",
        ["ThemeSubtleBg"] = "#ECEEF1",
        ["ThemeInputBg"] = "#FFFFFF",
        ["ThemeAccentPanelBg"] = "#E8F1FC",
        ["ThemeInfoBg"] = "#E8F1FC",
        ["ThemePanelBorder"] = "#D2D6DC",
        ["ThemeDivider"] = "#E2E4E8",
        ["ThemeInputBorder"] = "#C4C8CE",
        ["ThemeInfoBorder"] = "#B9D4F2",
        ["ThemeTextPrimary"] = "#1B1D20",
        ["ThemeTextSecondary"] = "#3A3E44",
        ["ThemeTextMuted"] = "#6A7077",
        ["ThemeTextDim"] = "#949AA2",
        ["ThemeListSelectedBg"] = "#CBE0F7",
        ["ThemeListHoverBg"] = "#E7EFFA",
        ["ThemeButtonBg"] = "#E4E7EB",
        ["ThemeButtonHoverBg"] = "#D5DAE0",
        ["ThemeControlBg"] = "#FFFFFF",
        ["ThemeControlBorder"] = "#C4C8CE",
        ["ThemeScrollThumb"] = "#B6BCC4",
        ["ThemeScrollTrack"] = "#E4E7EB",
        ["ThemeLink"] = "#1565C0",
        ["ThemeTrackBg"] = "#D5D9DF",
    };

    /// <summary>Apply the persisted theme (or Dark if none). Call once after first window construction.</summary>
    public static void Initialize() => Apply(LoadSetting(), persist: false);

    /// <summary>Flip Dark↔Light and persist.</summary>
    public static void Toggle() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

    /// <summary>Re-populate the theme keys, optionally persist the choice, and notify listeners.</summary>
    public static void Apply(AppTheme theme, bool persist = true)
    {
        Current = theme;
        // Any value other than Light uses the Dark palette.
        var palette = theme == AppTheme.Light ? Light : Dark;
        // Without an Application, no resources change, yet Current is set and listeners are still
        // notified.
        var res = Application.Current?.Resources;
        if (res != null)
        {
            foreach (var (key, hex) in palette)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // Frozen brushes cannot be changed and can be used from threads other than the one
                // that made them.
                brush.Freeze();
                // Replacing the resource entry, not editing the brush, is what makes
                // DynamicResource bindings update.
                res[key] = brush;
            }
        }

        if (persist) SaveSetting(theme);
        ThemeChanged?.Invoke(theme);
    }

    private static AppTheme LoadSetting()
    {
        try
        {
            using LogbookDbContext db = new();
            var val = db.AppSettings.FirstOrDefault(x => x.Key == SettingKey)?.Value;
            // A read failure or an unknown value falls back to Dark.
            return val == "Light" ? AppTheme.Light : AppTheme.Dark;
        }
        catch { return AppTheme.Dark; }
    }

    private static void SaveSetting(AppTheme theme)
    {
        try
        {
            using LogbookDbContext db = new();
            // Updates the single key row in place, or adds it on first save; a failed save is
            // ignored and the theme stays applied for this session.
            var existing = db.AppSettings.FirstOrDefault(x => x.Key == SettingKey);
            var val = theme == AppTheme.Light ? "Light" : "Dark";
            if (existing != null) existing.Value = val;
            else db.AppSettings.Add(new AppSetting { Key = SettingKey, Value = val });
            db.SaveChanges();
        }
        catch { }
    }
}
