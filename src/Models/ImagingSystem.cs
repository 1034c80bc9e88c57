using System;
using System.Collections.Generic;
namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// Represents a pre-configured imaging rig (telescope + camera combination).
/// Links equipment for quick project setup.
/// </summary>
public class ImagingSystem
{
    public int Id { get; set; }
    
    /// <summary>
    /// Optional observing site link. When null, the system is generic and
    /// not tied to a specific location.
    /// </summary>
    public int? ObservingSiteId { get; set; }
    public ObservingSite? ObservingSite { get; set; }
    
    /// <summary>
    /// Optional telescope link. When null, the telescope is independent.
    /// </summary>
    public int? TelescopeId { get; set; }
    public Telescope? Telescope { get; set; }
    
    /// <summary>
    /// Optional camera link. When null, the camera is independent.
    /// </summary>
    public int? CameraId { get; set; }
    public Camera? Camera { get; set; }
    
    /// <summary>
    /// Optional default exposure plan template for this system.
    /// </summary>
    public int? DefaultExposurePlanId { get; set; }
    /// <summary>
    /// A system can point to a template that is itself bound to other equipment; nothing here
    /// checks that they match.
    /// </summary>
    public ExposurePlanTemplate? DefaultExposurePlan { get; set; }

    /// <summary>Human-readable name for this imaging rig, e.g. "Refractor + mono camera @ home site".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional notes about the setup, changes over time, quirks, etc.</summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>Whether this rig is currently active/available for use.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Serialized simulation settings for this system.
    /// </summary>
    public string SimSettingsJson { get; set; } = string.Empty;

    /// <summary>When this imaging system was created.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public override string ToString() => Name;

    // Navigation properties
    public ICollection<Project> Projects { get; set; } = new List<Project>();
}
