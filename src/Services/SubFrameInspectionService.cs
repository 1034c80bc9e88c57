using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Views;
using Microsoft.EntityFrameworkCore;

namespace JALVOTRO.AstroPM.Services
{
    /// <summary>
    /// Single source of truth for "Inspected N%" / "Inspected N".
    /// </summary>
    public static class SubFrameInspectionService
    {
        public static event Action InspectionsChanged;

        /// <summary>
        /// Mark frames as inspected in a background task.
        /// Each path is resolved to its owning ExposureSet; one inspection record is stored
        /// per file name and set, and already recorded names are skipped.
        ///
        /// Scoped mark (<paramref name="scopedProjectId"/> set): only the sets of that project
        /// are considered when resolving paths.
        /// </summary>
        public static Task MarkInspectedAsync(
            IEnumerable<string> filePaths,
            int? scopedProjectId = null)
        {
            // Copied here, on the calling thread, so the background task never enumerates a
            // sequence the caller may go on to change.
            var paths = filePaths.ToList();
            return Task.Run(() =>
            {
                try
                {
                    using var db = new LogbookDbContext();

                    var allSets = db.ExposureSets
                        .Include(es => es.Filter)
                        .AsQueryable();

                    if (scopedProjectId != null)
                    {
                        int pid = scopedProjectId.Value;
                        // The filter is built before the query runs, so the panel check becomes
                        // part of the single database query that loads the sets.
                        allSets = allSets.Where(es =>
                            db.MosaicPanels.Any(mp =>
                                mp.Id == es.MosaicPanelId && mp.ProjectId == pid));
                    }

                    var setsList = allSets.ToList();

                    // Build folder → exposure sets mapping
                    var setsByFolder = setsList
                        .Where(es => !string.IsNullOrEmpty(es.SubsFolderPath))
                        .GroupBy(es => NormalizePath(es.SubsFolderPath!), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                    // When no set has a subs folder, no path can resolve, so the task ends without
                    // writing or raising the event.
                    if (setsByFolder.Count == 0) return;

                    // Resolve each path to its owning ExposureSet
                    var resolved = new Dictionary<int, List<string>>(); // setId → [fileNames]
                    foreach (var filePath in paths)
                    {
                        var es = FindOwningSet(filePath, setsByFolder);
                        if (es == null) continue;

                        string fileName = Path.GetFileName(filePath);
                        if (string.IsNullOrEmpty(fileName)) continue;

                        if (!resolved.TryGetValue(es.Id, out var list))
                            resolved[es.Id] = list = [];
                        list.Add(fileName);
                    }

                    // Nothing could be resolved — don't touch the DB at all.
                    if (resolved.Count == 0) return;

                    // Insert new SubFrameInspection rows (skip duplicates).
                    var now = DateTime.UtcNow;
                    foreach (var (setId, fileNames) in resolved)
                    {
                        // Names already stored for the set are loaded once and then grow as rows
                        // are added. A name given twice in one call, or differing only in case, is
                        // inserted only once.
                        var existing = db.SubFrameInspections
                            .Where(si => si.ExposureSetId == setId)
                            .Select(si => si.FileName)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

                        foreach (var fileName in fileNames)
                        {
                            if (!existing.Contains(fileName))
                            {
                                db.SubFrameInspections.Add(new SubFrameInspection
                                {
                                    ExposureSetId = setId,
                                    FileName = fileName,
                                    InspectedAt = now
                                });
                                existing.Add(fileName);
                            }
                        }
                    }

                    // Saved before counting, so that the counts below include the rows just
                    // inserted.
                    db.SaveChanges();

                    // Update InspectedCount on affected sets.
                    foreach (var setId in resolved.Keys)
                    {
                        // The count is worked out as every refresh does: stored rows whose files
                        // are still on disk.
                        var es = db.ExposureSets.Find(setId);
                        if (es != null)
                            es.InspectedCount = ComputeInspectedCount(db, es);
                    }

                    db.SaveChanges();
                    // Raised only after both saves succeed. Subscribers run on this background
                    // thread, not the UI thread.
                    InspectionsChanged?.Invoke();
                }

                catch
                {
                    // Inspection recording is best-effort; don't crash the caller.
                }
            });
        }

        /// <summary>
        /// Returns the count of inspected file rows for a given ExposureSet whose files
        /// are currently present in its subs folder, so deleted files are not counted.
        /// </summary>
        public static int ComputeInspectedCount(LogbookDbContext db, ExposureSet es)
        {
            if (string.IsNullOrEmpty(es.SubsFolderPath) || !Directory.Exists(es.SubsFolderPath))
                return 0;

            var presentFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Enumerate with SubFolderScanner.EnumerateSubs rather than raw Directory.GetFiles.
            foreach (var (filePath, _) in SubFolderScanner.EnumerateSubs(es.SubsFolderPath))
                presentFiles.Add(Path.GetFileName(filePath));

            // An empty folder returns 0 without querying the database.
            if (presentFiles.Count == 0) return 0;

            var fileNames = db.SubFrameInspections
                .Where(si => si.ExposureSetId == es.Id)
                .Select(si => si.FileName)
                .ToList();

            // Example: 10 names recorded and 7 of those files still present gives 7.
            return fileNames.Count(f => presentFiles.Contains(f));
        }



        /// <summary>
        /// Resolves a file's owning ExposureSet by walking up the directory tree.
        /// Checks every ancestor folder against setsByFolder in a single pass — finds
        /// the deepest matching ancestor. This handles nested file structures where
        /// a subfolder may hold its own ExposureSet rows (different downloads of the
        /// same target) and the files live at multiple tree levels.
        /// </summary>
        private static ExposureSet? FindOwningSet(
            string filePath,
            Dictionary<string, List<ExposureSet>> setsByFolder)
        {
            string? dir = Path.GetDirectoryName(filePath);
            while (!string.IsNullOrEmpty(dir))
            {
                string normalized = NormalizePath(dir);

                if (setsByFolder.TryGetValue(normalized, out var candidates))
                {
                    // With a single set in the folder, its filter and exposure are not checked at
                    // all.
                    if (candidates.Count == 1) return candidates[0];

                    // Multiple sets share this folder — resolve by filter or exposure.
                    string fileFilter = ExposureRowViewModel.ReadFilterFromFilePublic(filePath);
                    var byFilter = candidates
                        .Where(es => ExposureRowViewModel.FiltersMatchPublic(es.Filter?.Name ?? "", fileFilter))
                        .ToList();
                    // When several sets match the filter, the FITS header exposure picks the
                    // nearest one within the larger of 1 s or 5% of the set's length. Example: a
                    // 300 s set accepts 285–315 s.
                    if (byFilter.Count == 1) return byFilter[0];
                    if (byFilter.Count > 1)
                    {
                        double exposure = ReadExposureFromHeader(filePath);
                        if (exposure > 0)
                        {
                            ExposureSet? best = null;
                            double bestDiff = double.MaxValue;
                            foreach (var es in byFilter)
                            {
                                double diff = Math.Abs(es.ExposureLengthSec - exposure);
                                double tolerance = Math.Max(1.0, es.ExposureLengthSec * 0.05);
                                if (diff <= tolerance && diff < bestDiff) { best = es; bestDiff = diff; }
                            }
                            if (best != null) return best;
                        }
                        // With no header exposure or no set within tolerance, the first filter
                        // match is used.
                        return byFilter[0];
                    }
                    // No set matched the filter. The first candidate is taken only when all
                    // candidates share one filter id, otherwise the file stays unresolved.
                    var byFilterId = candidates
                        .Select(s => s.FilterId)
                        .Distinct()
                        .ToList();
                    return byFilterId.Count == 1 ? candidates[0] : null;
                }

                // Walk up one level and keep checking
                string? parent = Path.GetDirectoryName(dir);
                // Stops once the parent equals the current folder, so the walk cannot loop at a
                // root.
                if (parent == dir) break; // hit root
                dir = parent;
            }

            return null;
        }

        private static double ReadExposureFromHeader(string filePath)
        {
            try
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext is not (".fit" or ".fits" or ".fts" or ".xisf")) return 0;

                if (ext is ".fit" or ".fits" or ".fts")
                    return ReadFitsExposure(filePath);

                // XISF — private headers not parsed in this service; skip
                return 0;
            }
            catch { return 0; }
        }

        private static double ReadFitsExposure(string path)
        {
            // A FITS header is made of 2880-byte blocks, each holding 36 cards of 80 ASCII
            // characters.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 2880);
            var headerBlock = new byte[2880];
            while (true)
            {
                int n = fs.Read(headerBlock, 0, 2880);
                // A short or truncated block ends the search with 0, which callers treat as "no
                // exposure".
                if (n < 2880) return 0;
                for (int i = 0; i < 2880; i += 80)
                {
                    string card = Encoding.ASCII.GetString(headerBlock, i, 80);
                    string keyword = card.Substring(0, 8).TrimEnd();
                    if (keyword == "END") return 0;
                    // The value starts at column 11 after "= ". Any comment after '/' and any
                    // quotes are stripped before parsing with the invariant culture.
                    if ((keyword is "EXPTIME" or "EXPOSURE") && card.Length > 10 && card[8] == '=')
                    {
                        string raw = card[10..].Split('/')[0].Trim().Trim('\'').Trim();
                        if (double.TryParse(raw,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double v))
                            return v;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the deepest folder holding every existing subs folder
        /// of a project's exposure sets, taken from the database (SubsFolderPath).
        /// Falls back to the first folder when there is no usable common root.
        /// </summary>
        public static string GetProjectInspectionRoot(int projectId)
        {
            try
            {
                using var db = new LogbookDbContext();

                // The rest of the query runs in memory, because Directory.Exists and NormalizePath
                // cannot be translated to SQL.
                var folders = db.ExposureSets
                    .Include(es => es.MosaicPanel)
                    .Where(es => es.MosaicPanel.ProjectId == projectId)
                    .Select(es => es.SubsFolderPath)
                    .AsEnumerable()
                    .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
                    .Select(p => NormalizePath(p!))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (folders.Count == 0) return "";
                if (folders.Count == 1) return folders[0]; // single path → scan it directly

                // Paths are compared one segment at a time, ignoring case, so a partial name such
                // as "M31" and "M31b" never counts as shared.
                var parts = folders.Select(p => p.Split(Path.DirectorySeparatorChar)).ToList();
                int minLen = parts.Min(s => s.Length);
                var common = new List<string>();
                for (int i = 0; i < minLen; i++)
                {
                    string part = parts[0][i];
                    if (!parts.All(s => string.Equals(s[i], part, StringComparison.OrdinalIgnoreCase)))
                        break;
                    common.Add(part);
                }

                // Paths on different drives share no segment, so the first folder is returned
                // instead.
                if (common.Count == 0) return folders[0]; // nothing in common → just scan first path
                string commonPath = string.Join(Path.DirectorySeparatorChar, common);
                // The joined prefix of a drive-only root such as "C:" is not a full path, so the
                // separator is added to make it the drive root, and it is checked for existence
                // before use.
                if (commonPath.EndsWith(Path.VolumeSeparatorChar)) commonPath += Path.DirectorySeparatorChar;
                return Directory.Exists(commonPath) ? commonPath : folders[0];
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the set of distinct file names that have already been
        /// recorded as inspected for any exposure set of a given project.
        /// </summary>
        public static HashSet<string> GetInspectedFileNames(int projectId)
        {
            // Any failure returns whatever was collected so far, possibly an empty set, rather
            // than throwing.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var db = new LogbookDbContext();
                var sets = db.ExposureSets
                    .Include(es => es.MosaicPanel)
                    .Where(es => es.MosaicPanel.ProjectId == projectId)
                    .Select(es => es.Id)
                    .ToList();

                foreach (int setId in sets)
                {
                    foreach (string name in db.SubFrameInspections
                        .Where(si => si.ExposureSetId == setId)
                        .Select(si => si.FileName)
                        .ToList())
                        result.Add(name);
                }
            }
            catch { }
            return result;
        }

        private static string NormalizePath(string p)
        {
            // Full paths with trailing separators removed, so the same folder written in different
            // ways gives a single dictionary key. An invalid path falls back to trimming only.
            try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }
    }

}
