using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Unified image loader for direct pixel access.
/// Supports FITS (.fit/.fits/.fts) and XISF (.xisf).
/// </summary>
public static class ImageLoader
{
    /// <summary>
    /// Extension lists are lowercase with the leading dot, matching the lowercased
    /// Path.GetExtension result; a file with no extension matches neither list.
    /// </summary>
    static readonly string[] FitsExtensions = { ".fit", ".fits", ".fts" };
    static readonly string[] XisfExtensions = { ".xisf" };

    /// <summary>
    /// Read image data for processing (no auto-stretch applied).
    /// Downsamples images larger than maxDimension for faster processing.
    /// Returns null on failure.
    /// </summary>
    public static ImageData? LoadImageData(string filePath, int maxDimension = 250)
    {
        // Any reader exception becomes a null result, so callers see unreadable, corrupt and
        // unsupported files the same way.
        try
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (Array.Exists(FitsExtensions, e => e == ext))
                return FitsReader.ReadThumbnail(filePath, maxDimension);

            if (Array.Exists(XisfExtensions, e => e == ext))
                return XisfReader.ReadThumbnail(filePath, maxDimension);

            // Unknown extensions return null without opening the file.
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Load a thumbnail with auto-stretch.
    /// Returns null if the file cannot be read.
    /// </summary>
    public static BitmapSource? LoadThumbnail(string filePath, int maxDimension = 250, double stretchFactor = 1.0)
    {
        var data = LoadImageData(filePath, maxDimension);
        // A decoded image with zero pixels is treated like a failed load, so the stretcher never
        // receives empty data.
        if (data == null || data.Pixels.Length == 0) return null;

        return AutoStretch.CreateStretchedBitmap(data, stretchFactor);
    }

    /// <summary>
    /// Whether the file is a supported image format (FITS or XISF).
    /// </summary>
    public static bool IsSupportedFile(string filePath)
    {
        // Uses the same case-insensitive extension test as LoadImageData, so both agree on which
        // files are supported.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return Array.Exists(FitsExtensions, e => e == ext)
            || Array.Exists(XisfExtensions, e => e == ext);
    }
}
