using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Recursively enumerates .FIT/.FITS/.FTS/.XISF files under a project's SubFolder,
/// marking each file's rejected status:
///   IsRejected = false → not under a "rejected" directory
///   IsRejected = true  → under a "rejected" ancestor directory
/// Files inside calibration folders (darks, flats, bias) are skipped.
/// </summary>
public static class SubFolderScanner
{
    /// <summary>
    /// Extensions are matched case-insensitively, so ".FITS" and ".fits" both count.
    /// </summary>
    private static readonly HashSet<string> SubExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".fit", ".fits", ".fts", ".xisf"
    };

    /// <summary>
    /// Checks whether a file is under a "rejected" ancestor directory, stopping
    /// at the root path to avoid false positives on paths like C:\rejected\.
    /// </summary>
    public static bool IsInRejectedTree(string filePath, string rootPath)
    {
        // The walk goes up from the file's directory and stops at the root. This means a
        // "rejected" folder at or above the root never marks a file.
        string dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(dir)) return false;
        string normalRoot = NormalizePath(rootPath);
        while (!string.IsNullOrEmpty(dir))
        {
            // The root is compared after full-path normalization with trailing separators trimmed.
            // A rootPath given in a different form, such as relative, would not match here, and
            // the walk would go on to the drive root.
            if (string.Equals(dir, normalRoot, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(Path.GetFileName(dir), "rejected", StringComparison.OrdinalIgnoreCase))
                return true;
            string parent = Path.GetDirectoryName(dir);
            // GetDirectoryName returns null at a drive root, which ends the loop. The self-parent
            // check is an extra stop for that case.
            if (parent == dir) break;
            dir = parent;
        }
        return false;
    }

    private static string NormalizePath(string p)
    {
        // If GetFullPath throws on an invalid path, the raw string is used with only trailing
        // separators trimmed.
        try { return Path.GetFullPath(p)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    }

    /// <summary>
    /// Well-known calibration folder names (darks, flats, bias), used to skip
    /// calibration frames that happen to have a .fit extension.
    /// </summary>
    private static readonly HashSet<string> CalibrationFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "darks", "dark", "flats", "flat", "bias", "biases", "dark flats", "darkflats"
    };

    /// <summary>
    /// Calibration folders are detected by exact folder name only, in any case, between the file
    /// and the root.
    /// </summary>
    private static bool IsCalibrationDir(string filePath, string rootPath)
    {
        string dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(dir)) return false;
        string normalRoot = NormalizePath(rootPath);
        while (!string.IsNullOrEmpty(dir))
        {
            if (string.Equals(dir, normalRoot, StringComparison.OrdinalIgnoreCase))
                return false;
            string name = Path.GetFileName(dir);
            if (CalibrationFolderNames.Contains(name))
                return true;
            string parent = Path.GetDirectoryName(dir);
            if (parent == dir) break;
            dir = parent;
        }
        return false;
    }

    /// <summary>
    /// Enumerate all sub files under rootPath with their rejected status.
    /// </summary>
    public static IEnumerable<(string FilePath, bool IsRejected)> EnumerateSubs(string rootPath)
    {
        // A missing or empty root yields nothing instead of throwing.
        if (string.IsNullOrEmpty(rootPath) || !Directory.Exists(rootPath)) yield break;

        foreach (var file in CloudFileHelper.EnumerateFilesSafe(rootPath))
        {
            string ext = Path.GetExtension(file);
            if (!SubExtensions.Contains(ext)) continue;
            // The calibration check comes first, so a frame in "rejected/darks" is skipped
            // entirely rather than reported as rejected.
            if (IsCalibrationDir(file, rootPath)) continue;
            yield return (file, IsInRejectedTree(file, rootPath));
        }
    }

    /// <summary>
    /// Enumerate sub files that are not under a "rejected" directory.
    /// </summary>
    public static IEnumerable<string> EnumerateAccepted(string rootPath)
    {
        // Each call re-enumerates the file system lazily. Enumerating accepted and rejected files
        // separately walks the tree twice.
        return EnumerateSubs(rootPath)
            .Where(x => !x.IsRejected)
            .Select(x => x.FilePath);
    }

    public static IEnumerable<string> EnumerateRejected(string rootPath)
    {
        return EnumerateSubs(rootPath)
            .Where(x => x.IsRejected)
            .Select(x => x.FilePath);
    }
}
