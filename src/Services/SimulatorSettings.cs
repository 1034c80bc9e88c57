namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// The scheduler settings kept as JSON in <c>ImagingSystem.SimSettingsJson</c>; the site position
/// is refreshed from the rig's observing site when the rig is pushed to the cloud.
/// </summary>
public class SimulatorSettings
{
    public double SiteLat { get; set; }
    public double SiteLon { get; set; }
}
