using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.ViewModels;

namespace JALVOTRO.AstroPM.Views;

/// <summary>
/// Represents one exposure type row in the Exposures section of the project detail view.
/// </summary>
public class ExposureRowViewModel
{
    internal int _rejectedCount;
    public int RejectedCount => _rejectedCount;
    public bool HasRejected => _rejectedCount > 0;

    public string FilterName { get; set; } = "";
    public System.Windows.Media.SolidColorBrush FilterColorBrush
        => new(FilterDetailViewModel.GetFilterColor(FilterName));
    public object? FilterTag { get; set; }
    public double ExposureSec { get; set; }
    public int Planned { get; set; }
    public int Acquired { get; set; }
    public int Accepted { get; set; }
    public int RemoteAcquired { get; set; }

    /// <summary>
    /// The percentage is truncated toward zero and based on Acquired, not Planned. For example, 7
    /// of 9 gives "7 (77%)".
    /// </summary>
    public string AcceptedDisplay => Acquired > 0
        ? $"{Accepted} ({(int)(100.0 * Accepted / Acquired)}%)"
        : Accepted.ToString();
    public string RejectedDisplay => Acquired > 0
        ? $"{_rejectedCount} ({(int)(100.0 * _rejectedCount / Acquired)}%)"
        : _rejectedCount.ToString();
    public string InspectedDisplay => Acquired > 0
        ? $"{Inspected} ({(int)(100.0 * Inspected / Acquired)}%)"
        : Inspected.ToString();

    // Short display values for Totals footer (no percentage or acquired suffix)
    public string AcceptedShort => Accepted.ToString();
    public string RejectedShort => _rejectedCount.ToString();
    public string InspectedShort => Inspected.ToString();
    public int    Gain { get; set; }
    public int    Offset { get; set; }
    public string ReadoutMode { get; set; } = "";
    public List<string> ReadoutModeChoices { get; set; } = [];
    public string Binning { get; set; } = "";
    public bool   AvoidLunar { get; set; }
    public bool   Enabled { get; set; }
    public int?   MoonAvoidanceProfileId { get; set; }
    public List<MoonProfileChoice> MoonProfileChoices { get; set; } = [];
    public MoonProfileChoice? SelectedMoonProfile { get; set; }

    public int Inspected { get; set; }

    public bool IsTotalsRow { get; set; }

    public Visibility RowControlsVisibility =>
        IsTotalsRow ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Text for the inspection badge: how many subframes still need inspecting, or empty when none were collected.</summary>
    public string InspectedBadgeText
    {
        get
        {
            // An empty string on a row with nothing acquired hides the badge text.
            if (Acquired <= 0) return "";
            var remaining = Acquired - Inspected;
            return remaining <= 0 ? "All Inspected" : $"{remaining} to inspect";
        }
    }

    /// <summary>The inspection badge is shown only on the totals row once subframes have been collected.</summary>
    public Visibility InspectedBadgeVisibility =>
        IsTotalsRow && Acquired > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>True when subframes were collected and every one of them has been inspected.</summary>
    public bool InspectedBadgeAllDone =>
        Acquired > 0 && Inspected >= Acquired;

    public int PanelIndex { get; set; }
    public string? SubsFolderPath { get; set; }

    /// <summary>True when this row has an associated subs folder path (regardless of whether the folder currently exists).</summary>
    public bool HasSubsFolder => !string.IsNullOrEmpty(SubsFolderPath);

    public string? RemoteFolderPath { get; set; }

    /// <summary>True when this row has an associated remote folder path (regardless of whether the folder currently exists).</summary>
    public bool HasRemoteFolder => !string.IsNullOrEmpty(RemoteFolderPath);
    // Count of remote subs for this row that are not present in the local subs folder.
    public int UnsyncedCount { get; set; }

    // Row needs syncing when remote subs are missing from the local copy.
    public bool NeedsSync     => HasRemoteFolder && HasSubsFolder && UnsyncedCount > 0;
    /// <summary>
    /// Requires RemoteAcquired &gt; 0, so an empty remote folder is neither synced nor in need of
    /// syncing.
    /// </summary>
    public bool IsSynced      => HasRemoteFolder && HasSubsFolder && RemoteAcquired > 0 && UnsyncedCount == 0;
    /// <summary>
    /// Touches the file system each time it is read, so a binding on it can block on a slow network
    /// path.
    /// </summary>
    public bool RemoteFolderOffline => HasRemoteFolder &&
        !System.IO.Directory.Exists(RemoteFolderPath);

    private static bool IsSubFile(string f)
    {
        var ext = Path.GetExtension(f).ToLowerInvariant();
        return ext is ".fit" or ".fits" or ".fts" or ".xisf";
    }

    /// <summary>Public wrapper for <see cref="IsSubFile"/> — used by SyncLogWindow's folder scan.</summary>
    public static bool IsSubFilePublic(string f) => IsSubFile(f);

    /// <summary>Public wrapper for <see cref="ReadFilterFromFile"/> — used by SyncLogWindow's folder scan.</summary>
    public static string ReadFilterFromFilePublic(string f) => ReadFilterFromFile(f);

    /// <summary>Public wrapper for <see cref="ReadFilterAndExposureFromFile"/> — returns (filter, exposureSec).</summary>
    public static (string Filter, double ExposureSec) ReadFilterAndExposureFromFilePublic(string f)
        => ReadFilterAndExposureFromFile(f);

    /// <summary>Public wrapper for the private <see cref="FiltersMatch"/> — exposes filter comparison
    /// so the SyncLogWindow can group files consistently with the exposure row matching logic.</summary>
    public static bool FiltersMatchPublic(string rowFilter, string fileFilter)
        => FiltersMatch(rowFilter, fileFilter);

    public static bool FileMatchesFilter(string filePath, string filterName)
    {
        return FiltersMatch(filterName, ReadFilterFromFile(filePath));
    }

    /// <summary>
    /// Reads the FILTER keyword from a FITS or XISF file by opening the file and scanning
    /// the metadata as text — never requires a library for this, since it's just key/value pairs.
    ///
    /// FITS: metadata lives in 2880-byte header blocks, as 80-byte "KEYWORD = value / comment"
    ///       records. We read blocks until the END card and hunt for the FILTER line.
    /// XISF: metadata is an XML blob in the file header, embedded near the start as e.g.
    ///       FITSKeyword name="FILTER" value="Ha" />. Same approach: read the header and
    ///       pull the value out with a regex.
    ///
    /// Either file type also gets its filter name normalized through NormalizeFilter() afterward.
    /// </summary>
    private static string ReadFilterFromFile(string filePath)
        => ReadFilterAndExposureFromFile(filePath).Filter;

    /// <summary>
    /// Opens a FITS or XISF file and returns both the FILTER keyword (normalized) and the
    /// EXPTIME/EXPOSURE keyword (in seconds), read from the same header/metadata pass.
    /// A missing keyword yields "" or 0 for that value; ("", 0) is returned if the file can't
    /// be read, so a corrupt or non-standard file just fails to count rather than crashing the refresh.
    /// </summary>
    private static (string Filter, double ExposureSec) ReadFilterAndExposureFromFile(string filePath)
    {
        try
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            string? raw = null;
            double exposureSec = 0;
            if (ext is ".fit" or ".fits" or ".fts")
            {
                var r = ReadFitsFilterAndExposure(filePath);
                raw = r.Filter;
                exposureSec = r.ExposureSec;
            }
            else if (ext == ".xisf")
            {
                var r = ReadXisfFilterAndExposure(filePath);
                raw = r.Filter;
                exposureSec = r.ExposureSec;
            }

            // Normalizing here means the header's "H", "Red" or "Luminance" come back as the names
            // used on rows ("Hα", "R", "L").
            var filter = string.IsNullOrWhiteSpace(raw) ? "" : NormalizeFilter(raw.Trim());
            return (filter, exposureSec);
        }
        catch
        {
            return ("", 0);
        }
    }

    private static (string Filter, double ExposureSec) ReadFitsFilterAndExposure(string path)
    {
        const int HeaderBlockSize = 2880;
        const int CardSize = 80;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, HeaderBlockSize);
        var block = new byte[HeaderBlockSize];
        string? filter = null;
        double exposureSec = 0;

        // Reads one 2880-byte block at a time and stops at the first short read, so a truncated
        // header returns whatever was found so far instead of throwing.
        while (stream.Read(block, 0, HeaderBlockSize) == HeaderBlockSize)
        {
            for (int offset = 0; offset < HeaderBlockSize; offset += CardSize)
            {
                var card = System.Text.Encoding.ASCII.GetString(block, offset, CardSize);
                var keyword = card[..8].TrimEnd();

                // END closes the header, so the cards after it and the data that follows are never
                // read as keywords.
                if (keyword == "END")
                    return (filter, exposureSec);

                // FITS cards in the header portion always have "= " at byte 8-9; COMMENT/HISTORY
                // cards don't, which keeps us from misreading commentary text as a keyword/value pair.
                if (card.Length <= 10 || card[8] != '=' || card[9] != ' ')
                    continue;

                // Only the first FILTER card counts; a repeated FILTER keyword later in the header
                // is ignored.
                if (keyword == "FILTER" && filter is null)
                {
                    // A quoted value runs to its closing quote, as FitsReader reads it; otherwise
                    // to the first '/'. For example "FILTER  = 'UV/IR Cut' / name" gives "UV/IR Cut".
                    var value = Services.FitsReader.ParseValue(card[10..]);
                    filter = value;
                }
                else if ((keyword == "EXPTIME" || keyword == "EXPOSURE") && exposureSec == 0)
                {
                    var raw = card[10..].Split('/')[0].Trim().Trim('\'').Trim();
                    if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                        exposureSec = parsed;
                }
            }
        }

        return (filter, exposureSec);
    }

    private static (string Filter, double ExposureSec) ReadXisfFilterAndExposure(string path)
    {
        // XISF layout: 8-byte magic ("XISF0100"), then a uint32 XML header length, then a
        // 4-byte reserved field, then the XML itself. FILTER/EXPTIME appear as
        // FITSKeyword elements inside that header for files that carry FITS-style keywords.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        using var reader = new BinaryReader(stream);

        // Skips the 8-byte magic without checking it; a file that is not XISF just produces text
        // with no keyword matches.
        reader.ReadBytes(8);
        uint xmlLength = reader.ReadUInt32();
        reader.ReadUInt32();
        // The length comes from the file. A length too large for int, or a short read, ends in the
        // catch in ReadFilterAndExposureFromFile and the file yields ("", 0).
        var xmlBytes = reader.ReadBytes((int)xmlLength);
        var xml = System.Text.Encoding.UTF8.GetString(xmlBytes).TrimEnd('\0');

        // The pattern needs name before value and exactly one element match, and the lazy group
        // stops at the first closing quote.
        var filterMatch = System.Text.RegularExpressions.Regex.Match(xml,
            @"FITSKeyword\s+name=""FILTER""\s+value=""([^""]*?)""",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string? filter = filterMatch.Success ? filterMatch.Groups[1].Value.Trim().Trim('\'').Trim() : null;

        var expMatch = System.Text.RegularExpressions.Regex.Match(xml,
            @"FITSKeyword\s+name=""(?:EXPTIME|EXPOSURE)""\s+value=""([^""]*?)""",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        double exposureSec = 0;
        if (expMatch.Success)
        {
            var raw = expMatch.Groups[1].Value.Trim().Trim('\'').Trim();
            // A value that fails to parse leaves exposureSec at 0, which MatchRow reads as
            // "exposure unknown".
            double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out exposureSec);
        }

        return (filter, exposureSec);
    }

    /// <summary>
    /// Normalizes filter names read out of FITS/XISF headers so they compare cleanly against exposure rows.
    /// </summary>
    private static string NormalizeFilter(string filterName)
    {
        var normalized = filterName.Trim();
        var upper = normalized.ToUpperInvariant();

        // The exact single-letter and colour names are tried first. The substring rules follow, so
        // any name containing "HA" (for example "HALPHA") becomes "Hα", and that check runs before
        // the OIII, SII and NII checks.
        return upper switch
        {
            "H" => "Hα",
            "O" => "OIII",
            "S" => "SII",
            "N" => "NII",
            "RED" => "R",
            "GREEN" => "G",
            "BLUE" => "B",
            "LUMINANCE" or "LUM" or "CLEAR" => "L",
            _ when upper.Contains("H-ALPHA") || upper.Contains("HA") || upper.Contains("HYDROGEN") => "Hα",
            _ when upper.Contains("OIII") || upper.Contains("O3") || upper.Contains("OXYGEN") => "OIII",
            _ when upper.Contains("SII") || upper.Contains("S2") || upper.Contains("SULFUR") || upper.Contains("SULPHUR") => "SII",
            _ when upper.Contains("NII") || upper.Contains("N2") || upper.Contains("NITROGEN") => "NII",
            _ => normalized,
        };
    }

    /// <summary>
    /// Compares two filter names as equivalent when they name the same filter
    /// (e.g. "H" and "Hα" are both H-alpha, "Red" and "R" both mean red).
    /// Uses FilterMatchKey() on both sides so the comparison is case-insensitive and
    /// alias-aware.
    /// </summary>
    private static bool FiltersMatch(string rowFilter, string fileFilter)
    {
        // A plain case-insensitive match is tried first, so names that the alias table doesn't
        // know still pair up when they are spelled the same way.
        if (string.Equals(rowFilter, fileFilter, StringComparison.OrdinalIgnoreCase))
            return true;

        var rowKey = FilterMatchKey(rowFilter);
        var fileKey = FilterMatchKey(fileFilter);
        return string.Equals(rowKey, fileKey, StringComparison.OrdinalIgnoreCase);
    }

    private static string FilterMatchKey(string name)
    {
        // Row names go through the same normalization as file headers, so "Ha 7nm" on both sides
        // pairs up.
        var trimmed = NormalizeFilter(name).ToUpperInvariant();

        return trimmed switch
        {
            "RED" or "R" => "R",
            "GREEN" or "G" => "G",
            "BLUE" or "B" => "B",
            "LUM" or "CLEAR" or "LUMINANCE" or "L" => "L",
            "HΑ" or "HA" or "H-ALPHA" or "HYDROGEN" or "H" => "HA",
            "Hα" => "HA",
            _ when trimmed.Contains("H-ALPHA") || trimmed.Contains("HALPHA") => "HA",
            _ when trimmed.Contains("OIII") || trimmed == "O3" || trimmed == "O" => "OIII",
            _ when trimmed.Contains("SII") || trimmed == "S2" || trimmed == "S" => "SII",
            _ when trimmed.Contains("NII") || trimmed == "N2" || trimmed == "N" => "NII",
            _ => trimmed,
        };
    }

    /// <summary>
    /// Rescans every Subs folder referenced by the given folder rows and rebuilds Acquired / Accepted /
    /// RejectedCount / Inspected totals from what's actually sitting on disk, rather than trusting a
    /// stale cached DB value. Call this before handing rows to a footer, an import window's stats bar,
    /// or anywhere else that must reflect the folder as it is right now.
    ///
    /// Files are matched to an exposure row by FILTER and EXPTIME from their headers (see MatchRow).
    ///
    /// Inspected is then counted by comparing that filter-grouped file set against the database's
    /// SubFrameInspection records for the matching exposure set of each row.
    /// </summary>
    public static void RefreshAllFromFolder(IList<ExposureRowViewModel> rows)
    {
        // 1. Zero out every folder row's folder-sourced totals before rebuilding.
        foreach (var row in rows)
        {
            // Totals are only cleared when the folder exists right now. A row whose folder is
            // offline keeps its last counts rather than dropping to zero.
            if (row.HasSubsFolder && Directory.Exists(row.SubsFolderPath))
            {
                row.Acquired = 0;
                row.Accepted = 0;
                row._rejectedCount = 0;
                row.Inspected = 0;
            }
            if (row.HasRemoteFolder && Directory.Exists(row.RemoteFolderPath))
            {
                row.RemoteAcquired = 0;
                row.UnsyncedCount = 0;
            }
        }

        // 2. Walk each subs folder once, grouping files by filter, and tally into matching rows.
        foreach (var folderGroup in rows
            .Where(r => r.HasSubsFolder)
            .GroupBy(r => r.SubsFolderPath!, StringComparer.OrdinalIgnoreCase))
        {
            var folderPath  = folderGroup.Key;
            var folderRows  = folderGroup.ToList();
            // An offline folder is skipped, so its rows keep their last counts.
            if (!Directory.Exists(folderPath)) continue;

            foreach (var (fullPath, isRejected) in Services.SubFolderScanner.EnumerateSubs(folderPath))
            {
                var matched = MatchRow(folderRows, fullPath);
                if (matched is null) continue;

                if (isRejected)
                    matched._rejectedCount++;
                else
                    matched.Accepted++;
            }

            // Acquired = Accepted + Rejected for each matched row.
            foreach (var row in folderRows)
                row.Acquired = row.Accepted + row._rejectedCount;
        }

        // 3. Count inspected from the database.
        try
        {
            using var db = new Data.LogbookDbContext();

            foreach (var folderGroup in rows
                .Where(r => r.HasSubsFolder)
                .GroupBy(r => r.SubsFolderPath!, StringComparer.OrdinalIgnoreCase))
            {
                var folderPath = folderGroup.Key;
                var folderRows = folderGroup.ToList();

                // Build the filter-grouped file name sets from local disk.
                var rowFileSets = folderRows.ToDictionary(r => r, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                // The folder is scanned again because only file names per row are needed here.
                // Each header is read a second time through MatchRow.
                foreach (var (ffp, _) in Services.SubFolderScanner.EnumerateSubs(folderPath))
                {
                    var row = MatchRow(folderRows, ffp);
                    if (row is not null) rowFileSets[row].Add(Path.GetFileName(ffp));
                }

                // Query DB for all ExposureSets in this subs folder and their inspection records.
                var exposureSets = db.ExposureSets
                    .Include(es => es.Filter)
                    .Where(es => es.SubsFolderPath == folderPath)
                    .ToList();

                foreach (var (row, fileNames) in rowFileSets)
                {
                    // Rows with no files on disk are skipped, so their Inspected stays at the 0
                    // set in step 1.
                    if (fileNames.Count == 0) continue;

                    // Find the ExposureSet that matches this row's filter + exposure length.
                    int? rowFilterId = row.FilterTag is int fid ? fid : (row.FilterTag as Filter)?.Id;
                    // A numeric FilterTag or a Filter entity is matched by id. Any other tag falls
                    // back to a case-insensitive comparison of the filter name. Exposure lengths
                    // count as equal within 0.01 s.
                    var es = exposureSets.FirstOrDefault(s =>
                        (rowFilterId.HasValue
                            ? s.FilterId == rowFilterId
                            : string.Equals(s.Filter?.Name ?? "", row.FilterName, StringComparison.OrdinalIgnoreCase)) &&
                            Math.Abs(s.ExposureLengthSec - row.ExposureSec) < 0.01);

                    if (es is null) continue;

                    // Attribute inspected records to this row only where the file actually exists on disk,
                    // because multiple filter rows can share the same ExposureSetId in the DB.
                    var dbInspectedFiles = db.SubFrameInspections
                        .Where(si => si.ExposureSetId == es.Id)
                        .Select(si => si.FileName)
                        .ToList();

                    // Only database records whose file is in this row's on-disk set are counted,
                    // so an inspection of a file that has been deleted doesn't raise Inspected.
                    row.Inspected = dbInspectedFiles.Count(f => fileNames.Contains(f));
                }
            }
        }
        catch { /* DB lookup is best-effort */ }

        // 4. Scan each remote subs folder and populate RemoteAcquired.
        //    We also check which remote files already exist locally so we can
        //    compute UnsyncedCount (remote files not yet present in the local folder).
        foreach (var folderGroup in rows
            .Where(r => r.HasRemoteFolder)
            .GroupBy(r => r.RemoteFolderPath!, StringComparer.OrdinalIgnoreCase))
        {
            var folderPath = folderGroup.Key;
            var folderRows = folderGroup.ToList();

            // Build the filename sets of each row's local subs folder.
            var localFileSets = folderRows.ToDictionary(r => r,
                _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Local names are gathered per row from the row's own subs folder. A row with no local
            // folder has an empty set, so every remote file it matches counts as unsynced.
            if (folderRows.Any(r => r.HasSubsFolder && Directory.Exists(r.SubsFolderPath)))
            {
                foreach (var r in folderRows.Where(r => r.HasSubsFolder && Directory.Exists(r.SubsFolderPath)))
                    foreach (var (lfp, _) in Services.SubFolderScanner.EnumerateSubs(r.SubsFolderPath!))
                        localFileSets[r].Add(Path.GetFileName(lfp));
            }

            foreach (var (fullPath, _) in Services.SubFolderScanner.EnumerateSubs(folderPath))
            {
                var matched = MatchRow(folderRows, fullPath);
                if (matched is null) continue;
                matched.RemoteAcquired++;

                var remoteFileName = Path.GetFileName(fullPath);
                // Sync state is judged by file name only. A local file with the same name counts
                // as synced whatever its content or size.
                if (!localFileSets[matched].Contains(remoteFileName))
                    matched.UnsyncedCount++;
            }
        }
    }

    /// <summary>
    /// Matches a single subs file to one of a folder's exposure rows using FILTER + EXPTIME from
    /// the file's own header — filter first, then exposure length to break ties when the same
    /// filter has multiple planned exposure lengths.
    ///
    /// Falls back to the first filter match when EXPTIME can't be read from the file or no row has
    /// an exact (within tolerance) exposure-length match, so files whose exposure keyword is
    /// missing/unreadable still count rather than being silently dropped.
    /// </summary>
    private static ExposureRowViewModel? MatchRow(IList<ExposureRowViewModel> folderRows, string filePath)
    {
        var (fileFilter, fileExposure) = ReadFilterAndExposureFromFile(filePath);

        var filterMatches = folderRows.Where(r => FiltersMatch(r.FilterName, fileFilter)).ToList();

        // A single filter match wins even when the file's exposure length is different.
        if (filterMatches.Count == 1) return filterMatches[0];

        if (filterMatches.Count > 1)
        {
            // Multiple rows share this filter (e.g. Ha 5min and Ha 10min) — use EXPTIME to pick.
            if (fileExposure > 0)
            {
                ExposureRowViewModel? best = null;
                var bestDelta = double.MaxValue;
                foreach (var r in filterMatches)
                {
                    var delta = Math.Abs(r.ExposureSec - fileExposure);
                    // Tolerance is the larger of 1 s and 5% of the row's exposure. For example, a
                    // 300 s row takes files from 285 s to 315 s.
                    var tolerance = Math.Max(1.0, r.ExposureSec * 0.05);
                    // The strict < keeps the earlier row when two rows are equally close.
                    if (delta <= tolerance && delta < bestDelta)
                    {
                        best = r;
                        bestDelta = delta;
                    }
                }
                if (best is not null) return best;
            }

            // Ambiguous and no exposure match — fall back to the first filter match rather than dropping the file.
            return filterMatches[0];
        }

        // No filter match at all — if this folder only has one exposure row overall (no filter ambiguity
        // possible between rows), still attribute the file so single-row folders keep their old behavior
        // for files whose FILTER keyword is missing or reads differently from the row label.
        return folderRows.Count == 1 ? folderRows[0] : null;
    }

    /// <summary>
    /// Rescans this row's own subs folder (and remote folder, if any) through
    /// <see cref="RefreshAllFromFolder"/>. Does nothing when the row has no subs folder.
    /// </summary>
    public void RefreshFromFolder()
    {
        if (!HasSubsFolder) return;
        // Passes only this row, so any other row sharing the folder isn't considered in matching,
        // and files of other filters can fall to this row under the single-row fallback.
        RefreshAllFromFolder(new List<ExposureRowViewModel> { this });
    }

    public string TotalTime
    {
        get
        {
            // Once set, the override replaces the computed value for good; nothing here clears it.
            if (_totalTimeOverride is not null) return _totalTimeOverride;
            // For example, 20 planned × 300 s = 6000 s, shown as "1h 40m". Under an hour it is
            // minutes and seconds, such as "25m 0s".
            var ts = TimeSpan.FromSeconds(Planned * ExposureSec);
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours}h {ts.Minutes}m"
                : $"{ts.Minutes}m {ts.Seconds}s";
        }
        set => _totalTimeOverride = value;
    }

    private string? _totalTimeOverride;

    // PercentComplete = Accepted / Planned.

    public double PercentComplete
    {
        // A set value wins over the computed Accepted / Planned ratio. That ratio is not clamped,
        // so over-collection can exceed 100; Planned ≤ 0 gives 0.
        get => _percentCompleteOverride ?? (Planned > 0 ? (double)Accepted / Planned * 100.0 : 0.0);
        set => _percentCompleteOverride = value;
    }
    private double? _percentCompleteOverride;

    /// <summary>Percentage used by the progress bar — local (accepted/planned only).</summary>
    double LocalPct => Planned > 0
        ? Math.Min(100, Accepted / (double)Planned * 100.0)
        : 0;

    /// <summary>True when a remote folder exists with more acquired subs than local.</summary>
    private bool HasUnsynced => HasRemoteFolder
        && RemoteAcquired > Acquired;

    /// <summary>Remote percentage (acquired on remote / planned) — zero when there is no backlog.</summary>
    private double RemotePctRaw => HasUnsynced && Planned > 0
        ? Math.Min(100, RemoteAcquired / (double)Planned * 100.0)
        : 0;

    /// <summary>Remote percentage that can extend the progress bar beyond the locally cleared area.
    /// Clamped up so it's never less than LocalPct — this way when local reaches 100% before remote,
    /// the green segment never shrinks (it just stops growing) rather than going backward.</summary>
    double RemotePctVisible => Math.Max(LocalPct, RemotePctRaw);

    /// <summary>Lit green segment width — proportional to locally accepted subs only.</summary>
    public System.Windows.GridLength ProgressFill =>
        new(Math.Max(0.01, LocalPct), System.Windows.GridUnitType.Star);

    /// <summary>Remaining dark segment — the part of the plan not yet accepted locally.</summary>
    public System.Windows.GridLength ProgressEmpty =>
        new(Math.Max(0.01, 100 - LocalPct), System.Windows.GridUnitType.Star);

    /// <summary>Remote star fill width — extends beyond local when remote has more subs.</summary>
    public System.Windows.GridLength RemoteFill =>
        new(Math.Max(0.01, RemotePctVisible), System.Windows.GridUnitType.Star);

    /// <summary>Empty portion left after the remote fill.</summary>
    public System.Windows.GridLength RemoteEmpty =>
        new(Math.Max(0.01, 100 - RemotePctVisible), System.Windows.GridUnitType.Star);
}
