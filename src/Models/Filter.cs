namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// An imaging filter owned by a telescope's filter wheel or drawer. Its optical values are those
/// that the filter share and library formats carry.
/// </summary>
public class Filter
{
    public int Id { get; set; }
    /// <summary>Short label such as "Ha" or "L".</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Brand and name, e.g. "Astronomik Ha 6nm".</summary>
    public string FullName { get; set; } = string.Empty;
    public string? Brand { get; set; } = string.Empty;
    public string? Type { get; set; } = string.Empty;
    public string? Size { get; set; } = string.Empty;
    public string? Shape { get; set; } = string.Empty;
    public string? MountType { get; set; } = string.Empty;
    public double BandwidthNm { get; set; }
    public double CenterWavelengthNm { get; set; }
    public double ThicknessMm { get; set; }
    public string? ColorHex { get; set; } = string.Empty;
    public double DefaultExposureSec { get; set; }
    /// <summary>Whether new projects get an exposure row for this filter.</summary>
    public bool DefaultOnNewProject { get; set; }
    /// <summary>The telescope whose filters these are; null for none.</summary>
    public int? TelescopeId { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public override string ToString() => Name;
}
