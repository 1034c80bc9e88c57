using System.Text.Json.Serialization;

namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// One named gain mode of a catalogue camera (e.g. "Unity Gain", "HCG"),
/// with the EPerADU / Read / Well properties that apply while that mode
/// is active.
/// </summary>
public class CameraLibraryGainMode
{
    public string Name { get; set; } = "";
    public int GainValue { get; set; }
    /// <summary>
    /// Nullable so that a catalogue entry without a value stays null rather than reading as 0.
    /// </summary>
    public double? GainEPerADU { get; set; }
    public double? ReadNoiseE { get; set; }
    public double? FullWellE { get; set; }
}

/// <summary>
/// One entry from the camera catalogue.
/// </summary>
public class CameraLibraryEntry
{
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string? SensorName { get; set; } = "";

    public int SensorWidthPx { get; set; }
    public int SensorHeightPx { get; set; }
    public double PixelSizeUm { get; set; }

    public bool IsCooled { get; set; }
    public bool IsColor { get; set; }
    public int BitDepth { get; set; }

    public double? QuantumEfficiency { get; set; }
    public double? DarkCurrentEPerSecAt20C { get; set; }

    /// <summary>
    /// Held apart from GainModes, so the default may or may not also appear in that list.
    /// </summary>
    public CameraLibraryGainMode? DefaultGainMode { get; set; }
    public List<CameraLibraryGainMode>? GainModes { get; set; }
    public List<string>? ReadoutModes { get; set; }
    public string? DefaultReadoutMode { get; set; }

    public List<string>? Sources { get; set; }

    // Verification metadata. Both nullable so the JSON deserialises cleanly
    // even when these keys are absent.
    [JsonPropertyName("_verified")]   public bool?    Verified     { get; set; }
    [JsonPropertyName("_verifyNotes")] public string? VerifyNotes { get; set; }

    /// <summary>
    /// Display name for ComboBox bindings — flags unverified entries with an
    /// explicit "(unverified)" suffix.
    /// </summary>
    public string DisplayName
    {
        get
        {
            // A blank brand shows the model alone, without a leading space.
            var baseName = string.IsNullOrWhiteSpace(Brand) ? Model : $"{Brand} {Model}";
            // Only an explicit false adds the suffix. A missing _verified key (null) shows the
            // plain name.
            return Verified == false ? $"{baseName}  (unverified)" : baseName;
        }
    }

    public override string ToString() => DisplayName;
}

/// <summary>
/// Root document of the camera catalogue: <c>{ "cameras": [ ... ] }</c>.
/// </summary>
public class CameraLibraryRoot
{
    /// <summary>
    /// If the JSON has no cameras key, the list stays empty rather than null.
    /// </summary>
    public List<CameraLibraryEntry> Cameras { get; set; } = new();
}
