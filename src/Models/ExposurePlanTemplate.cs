using System;
using System.Collections.Generic;

namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// A shareable collection of ExposurePlanItems representing different amounts 
/// of time to spend with different filters.
/// </summary>
public class ExposurePlanTemplate
{
    public int Id { get; set; }
    
    /// <summary>
    /// Optional telescope link. When null, the template is generic and
    /// applies to any system.
    /// </summary>
    public int? TelescopeId { get; set; }
    /// <summary>
    /// With both TelescopeId and CameraId null, the template is usable on any rig.
    /// </summary>
    public Telescope? Telescope { get; set; }
    
    /// <summary>
    /// Optional camera link. When null, the template is generic and
    /// applies to any system.
    /// </summary>
    public int? CameraId { get; set; }
    public Camera? Camera { get; set; }

    /// <summary>Human-readable name for this template, e.g. "[triad] Ha/OIII/SII recipe".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional description of purpose/context.</summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>When this template was created.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public override string ToString() => Name;

    // Navigation properties
    public ICollection<ExposurePlanItem> Items { get; set; } = new List<ExposurePlanItem>();
}
