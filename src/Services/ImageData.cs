namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Raw image data extracted from FITS or XISF file (before stretch).
/// </summary>
public class ImageData
{
    /// <summary>Normalized pixel values [0,1], row-major (downsampled).</summary>
    public float[] Pixels { get; set; } = Array.Empty<float>();
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Original image width before downsampling (for physical size calc).</summary>
    public int OriginalWidth { get; set; }
    /// <summary>
    /// Width and Height hold the downsampled size; these keep the source size so physical
    /// dimensions stay correct after downsampling.
    /// </summary>
    public int OriginalHeight { get; set; }
    /// <summary>Number of channels: 1 = grayscale, 3 = RGB.</summary>
    public int Channels { get; set; } = 1;

    /// <summary>Header key-value pairs preserved from the source file.</summary>
    public System.Collections.Generic.Dictionary<string, string> Headers { get; set; } = new();
}
