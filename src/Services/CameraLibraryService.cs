/*
 * Reads a bundled JSON list of camera specifications once, sorts it by brand and then model, and
 * keeps it in a static cache. ToCamera then turns one entry into a Camera, copying optional specs,
 * gain modes and readout modes only when the entry has them.
 */
using System.IO;
using System.Text.Json;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

public static class CameraLibraryService
{
    /// <summary>
    /// Null until the first GetAll call. After that, every call returns this same list instance, so
    /// the file is not read again, even when the cached list is empty.
    /// </summary>
    private static List<CameraLibraryEntry>? _cached;

    /// <summary>
    /// Loads the camera library from Assets/equipment/cameras.json.
    /// Results are cached after the first load.
    /// </summary>
    public static List<CameraLibraryEntry> GetAll()
    {
        if (_cached != null)
            return _cached;

        string path = Path.Combine(
            AppContext.BaseDirectory,
            "Assets", "equipment", "cameras.json");

        // A missing file is cached as an empty list, so a file added later is not seen until the
        // process restarts.
        if (!File.Exists(path))
        {
            _cached = new List<CameraLibraryEntry>();
            return _cached;
        }

        // Any read or parse failure also leaves an empty cached list instead of throwing to the
        // caller.
        try
        {
            string json = File.ReadAllText(path);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var root = JsonSerializer.Deserialize<CameraLibraryRoot>(json, opts);
            // Entries with the same brand are ordered by model, and JSON without a cameras array
            // yields an empty list.
            _cached = root?.Cameras?.OrderBy(c => c.Brand).ThenBy(c => c.Model).ToList()
                      ?? new List<CameraLibraryEntry>();
        }
        catch
        {
            _cached = new List<CameraLibraryEntry>();
        }

        return _cached;
    }

    /// <summary>
    /// Converts a library entry to a Camera instance with all gain modes and
    /// readout modes pre-populated.
    /// </summary>
    public static Camera ToCamera(CameraLibraryEntry entry)
    {
        var cam = new Camera
        {
            Name = entry.DisplayName,
            Brand = entry.Brand,
            Model = entry.Model,
            SensorName = entry.SensorName,
            SensorWidthPx = entry.SensorWidthPx,
            SensorHeightPx = entry.SensorHeightPx,
            PixelSizeUm = entry.PixelSizeUm,
            IsCooled = entry.IsCooled,
            IsColor = entry.IsColor,
            BitDepth = entry.BitDepth,
            GainEPerADU = 0,
            Binning1x1 = true,
            Binning2x2 = true,
            Binning3x3 = true
        };

        if (entry.QuantumEfficiency.HasValue)
            cam.QuantumEfficiency = entry.QuantumEfficiency.Value;

        if (entry.DarkCurrentEPerSecAt20C.HasValue)
            cam.DarkCurrentEPerSecAt20C = entry.DarkCurrentEPerSecAt20C.Value;

        // GainEPerADU was set to 0 above and changes only when the default gain mode supplies a
        // value.
        if (entry.DefaultGainMode != null)
        {
            var dm = entry.DefaultGainMode;
            if (dm.GainEPerADU.HasValue) cam.GainEPerADU = dm.GainEPerADU.Value;
            if (dm.ReadNoiseE.HasValue) cam.ReadNoiseE = dm.ReadNoiseE.Value;
            if (dm.FullWellE.HasValue) cam.FullWellCapacityE = dm.FullWellE.Value;
            cam.DefaultGain = dm.GainValue;
        }

        if (entry.GainModes is { Count: > 0 })
        {
            // Any per-mode value that is absent becomes 0.
            var gainModes = entry.GainModes.Select(m => new CameraGainMode
            {
                Name = m.Name,
                GainValue = m.GainValue,
                EPerADU = m.GainEPerADU ?? 0,
                ReadNoiseE = m.ReadNoiseE ?? 0,
                FullWellCapacityE = m.FullWellE ?? 0
            }).ToList();
            cam.SetGainModes(gainModes);
        }

        if (entry.ReadoutModes is { Count: > 0 })
        {
            cam.SetReadoutModes(entry.ReadoutModes);
            // A blank default falls back to the first listed mode; for example, modes ["High",
            // "Low"] give "High".
            cam.DefaultReadoutMode = !string.IsNullOrWhiteSpace(entry.DefaultReadoutMode)
                ? entry.DefaultReadoutMode
                : entry.ReadoutModes[0];
        }

        return cam;
    }
}
