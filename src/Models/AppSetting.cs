namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// A single key/value application setting.
/// </summary>
public class AppSetting
{
    /// <summary>
    /// Key and Value start as empty strings rather than null.
    /// </summary>
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
