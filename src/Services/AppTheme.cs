namespace JALVOTRO.AstroPM.Services;

/// <summary>The palettes <see cref="ThemeManager"/> can apply.</summary>
public enum AppTheme
{
    Dark,
    Light
}
