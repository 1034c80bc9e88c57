using System.Text.Json;

namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// One selectable gain / ISO setting on a camera. Cameras expose multiple
/// gain modes that differ in FWC and read noise (e.g. ASI533MC has
/// Unity Gain at gain 26 and HCG at gain 80).
/// </summary>
public class CameraGainMode
{
    public string Name { get; set; } = "";
    public int GainValue { get; set; }       // driver-facing setting (ZWO gain int, ToupTek EXPOSURE_AG, etc.)
    public double EPerADU { get; set; } = 1; // electrons per ADU at bit-depth full-scale
    public double ReadNoiseE { get; set; }
    public double FullWellCapacityE { get; set; }

    public override string ToString() => Name;
}

public class Camera
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;

    public int SensorWidthPx { get; set; }
    public int SensorHeightPx { get; set; }
    public double PixelSizeUm { get; set; }
    /// <summary>
    /// Width in mm is pixels times pitch in µm divided by 1000, e.g. 4000 px × 3.76 µm = 15.04 mm.
    /// Zero pitch or pixel count gives 0.
    /// </summary>
    public double SensorWidthMm => SensorWidthPx * PixelSizeUm / 1000.0;
    public double SensorHeightMm => SensorHeightPx * PixelSizeUm / 1000.0;

    /// <summary>Common sensor marketing name, e.g. "IMX571", "IMX290", "KAI-8300".</summary>
    public string? SensorName { get; set; } = string.Empty;

    /// <summary>
    /// Quantum efficiency at the sensor's peak wavelength, 0..1.
    /// Default 0.80 covers most modern back-illuminated CMOS.
    /// </summary>
    public double QuantumEfficiency { get; set; } = 0.80;

    /// <summary>Dark current at 20 °C in electrons / pixel / second.</summary>
    public double DarkCurrentEPerSecAt20C { get; set; } = 0.005;

    /// <summary>Active electrons-per-ADU gain factor (depends on master gain + bit depth).</summary>
    public double GainEPerADU { get; set; } = 1.0;

    public bool IsCooled { get; set; }
    public bool IsColor { get; set; }

    /// <summary>Available bit depth in 12 / 14 / 16.</summary>
    public int BitDepth { get; set; }

    /// <summary>Read noise per pixel at unity gain (1x binning), in electrons.</summary>
    public double ReadNoiseE { get; set; }

    /// <summary>Full-well capacity per pixel at unity gain, in electrons.</summary>
    public double FullWellCapacityE { get; set; }

    public int DefaultGain { get; set; }
    public int DefaultOffset { get; set; }
    public string DefaultBinning { get; set; } = "1x1";

    /// <summary>Camera-specific readout-mode name used by default.</summary>
    public string? DefaultReadoutMode { get; set; } = "Default";

    public bool Binning1x1 { get; set; } = true;
    public bool Binning2x2 { get; set; }
    public bool Binning3x3 { get; set; }

    /// <summary>JSON list of available gain modes for this camera. Empty list means single-gain only.</summary>
    public string GainModesJson { get; set; } = "[]";

    /// <summary>
    /// Parses the stored JSON on every call and returns a fresh list. Malformed JSON, or the
    /// literal null, gives an empty list instead of throwing. Edits to the returned list are not
    /// kept until passed to SetGainModes.
    /// </summary>
    public List<CameraGainMode> GetGainModes()
    {
        try
        {
            return JsonSerializer.Deserialize<List<CameraGainMode>>(GainModesJson) ?? new List<CameraGainMode>();
        }
        catch { return new List<CameraGainMode>(); }
    }

    /// <summary>
    /// Overwrites GainModesJson completely, so pass the full list, not only the changed entries.
    /// </summary>
    public void SetGainModes(List<CameraGainMode> modes)
    {
        GainModesJson = JsonSerializer.Serialize(modes);
    }

    /// <summary>
    /// JSON list of readout-mode names (e.g. ["Default","RAW8"]).
    /// </summary>
    public string ReadoutModesJson { get; set; } = "[\"Default\"]";

    /// <summary>
    /// Same contract as GetGainModes: a new list each call, and an empty list on bad or null JSON.
    /// </summary>
    public List<string> GetReadoutModes()
    {
        try
        {
            return JsonSerializer.Deserialize<List<string>>(ReadoutModesJson) ?? new List<string>();
        }
        catch { return new List<string>(); }
    }

    public void SetReadoutModes(List<string> modes)
    {
        ReadoutModesJson = JsonSerializer.Serialize(modes);
    }

    /// <summary>
    /// Index of the readout mode whose name matches <paramref name="modeName"/>
    /// (case-insensitive), or, if the modeName isn't found, the index of
    /// <see cref="DefaultReadoutMode"/>. Returns 0 if still not found or if
    /// no modes exist.
    /// </summary>
    public int ReadoutModeIndex(string? modeName)
    {
        var modes = GetReadoutModes();
        // With no modes this returns 0 even though no entry exists at that index, so callers must
        // check the count before indexing.
        if (modes.Count == 0) return 0;

        if (!string.IsNullOrEmpty(modeName))
        {
            // If two names differ only by case, the first one wins.
            int idx = modes.FindIndex(m => string.Equals(m, modeName, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) return idx;
        }

        // A null DefaultReadoutMode matches no non-null name, so the fallback goes to index 0.
        int defIdx = modes.FindIndex(m => string.Equals(m, DefaultReadoutMode, StringComparison.OrdinalIgnoreCase));
        return defIdx >= 0 ? defIdx : 0;
    }

    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Set once in UTC when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<Project> Projects { get; set; } = new List<Project>();

    public override string ToString() => Name;
}
