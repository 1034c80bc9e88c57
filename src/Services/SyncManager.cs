using System.Collections.Concurrent;
using System.IO;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Views;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// One-way sync: the remote light-frame tree is the source of truth, and local
/// LightFrames is a superset mirror. Only files missing locally are copied.
/// </summary>
public static class SyncManager
{
    /// <summary>
    /// Keyed by project id; an entry exists from StartSync until about 4 s after Finish, so its
    /// presence is what IsSyncing and the duplicate-start check test.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SyncProgress> _activeSync = new();
    /// <summary>
    /// Shared across all projects, so at most one online-only hint is shown per 5 minutes however
    /// many syncs finish.
    /// </summary>
    private static DateTime _lastCloudHintUtc = DateTime.MinValue;

    /// <summary>Fires on every progress change with the project id.</summary>
    public static event Action<int>? ProgressChanged;

    /// <summary>Fires once when a sync run finishes, with the project id (result in GetProgress(projectId).LastResult).</summary>
    public static event Action<int>? SyncCompleted;

    /// <summary>
    /// Returns null once the entry has been removed, including the 4 s after completion, so callers
    /// must read LastResult before then.
    /// </summary>
    public static SyncProgress? GetProgress(int projectId) =>
        _activeSync.TryGetValue(projectId, out var p) ? p : null;

    public static bool IsSyncing(int projectId) => _activeSync.ContainsKey(projectId);

    public static IEnumerable<int> GetActiveSyncIds() => _activeSync.Keys;

    /// <summary>Start a background sync for a project. No-op if one is already running.</summary>
    public static void StartSync(int projectId)
    {
        // Check and insert are separate steps, so two callers racing on the same id can both pass
        // this check.
        if (_activeSync.ContainsKey(projectId))
        {
            AppLog.Log("Sync", $"StartSync: projectId={projectId} already syncing, skipped");
            return;
        }

        AppLog.Log("Sync", $"StartSync: projectId={projectId}");
        var progress = new SyncProgress { ProjectId = projectId };
        // Registered before the background task starts so a second StartSync in the meantime sees
        // it and returns.
        _activeSync[projectId] = progress;

        ProgressChanged?.Invoke(projectId);

        Task.Run(() =>
        {
            try
            {
                // Load sets off the UI thread.
                List<(string RemotePath, string LocalPath)> setPairs;
                using (var db = new LogbookDbContext())
                {
                    var project = db.Projects
                        .Include(p => p.Panels)
                            .ThenInclude(panel => panel.ExposureSets)
                        .FirstOrDefault(p => p.Id == projectId);

                    // A deleted project still goes through Finish so the entry is removed and
                    // SyncCompleted fires.
                    if (project == null) { Finish(projectId, progress); return; }

                    // Sets sharing the same remote and local folder pair collapse into one pair,
                    // so those files are listed only once.
                    setPairs = project.Panels
                        .SelectMany(p => p.ExposureSets)
                        .Where(es => !string.IsNullOrEmpty(es.SubsFolderPath) &&
                                     !string.IsNullOrEmpty(es.RemoteFolderPath))
                        .Select(es => (es.RemoteFolderPath!, es.SubsFolderPath!))
                        .Distinct()
                        .ToList();
                }

                if (setPairs.Count == 0) { Finish(projectId, progress); return; }

                // Build list of files to copy: in remote, whitelisted type, not in local.
                var toCopy = new List<(string Src, string Dst)>();
                foreach (var (remoteDir, localDir) in setPairs)
                {
                    // An unreachable remote folder is skipped and counted as an error.
                    if (!Directory.Exists(remoteDir)) { progress.Errors++; continue; }

                    foreach (var file in CloudFileHelper.EnumerateFilesSafe(remoteDir))
                    {
                        if (!ExposureRowViewModel.IsSubFilePublic(file)) continue;

                        string relative;
                        // A file whose path cannot be made relative to the remote root is skipped
                        // rather than failing the run.
                        try { relative = Path.GetRelativePath(remoteDir, file); }
                        catch { continue; }

                        var dst = Path.Combine(localDir, relative);
                        // Presence by name is enough; an existing local file is never compared or
                        // overwritten.
                        if (File.Exists(dst)) continue;

                        // The file may have since moved to 'rejected' locally (inspection).
                        var dstFile = Path.GetFileName(file);
                        var dstParent = Path.GetDirectoryName(dst);
                        // Both the file's own folder and the set's root are checked for a
                        // 'rejected' subfolder, so an inspected-out frame is not copied back.
                        if (!string.IsNullOrEmpty(dstParent) &&
                            (File.Exists(Path.Combine(dstParent, "rejected", dstFile)) ||
                             File.Exists(Path.Combine(localDir, "rejected", dstFile))))
                            continue;

                        toCopy.Add((file, dst));
                    }
                }

                // Unreachable remotes count among the items, as failed ones, so Done (copied plus
                // errors) ends at Total.
                progress.Total = toCopy.Count + progress.Errors;
                // Nothing to copy refreshes the counts, since frames may have arrived another way,
                // and ends the run; it is up to date only when every remote was reached.
                if (toCopy.Count == 0)
                {
                    progress.IsUpToDate = progress.Errors == 0;
                    RefreshCountsFromDisk(projectId, includeRemote: true);
                    Finish(projectId, progress);
                    return;
                }

                ProgressChanged?.Invoke(projectId);

                // Intake-on-import: if set, the copied original is deleted after a verified-complete copy
                // (length match). Never applied to a partial copy.
                var deleteSrc = false;
                try
                {
                    using var dbS = new LogbookDbContext();
                    // Any value other than the exact string "true", or a failed read, leaves the
                    // source files alone.
                    deleteSrc = dbS.AppSettings.FirstOrDefault(x => x.Key == "Settings_DeleteRemoteAfterSync")?.Value == "true";
                }
                catch { }

                foreach (var (src, dst) in toCopy)
                {
                    var copyOk = false;
                    // Stays -1 when the source length cannot be read; every length check then
                    // passes over it, so the source is never deleted in that case.
                    long srcLen = -1;
                    try
                    {
                        var dstDir = Path.GetDirectoryName(dst);
                        if (dstDir != null) Directory.CreateDirectory(dstDir);

                        // Capture the source length before copying (the per-file size guard needs it).
                        try { srcLen = new FileInfo(src).Length; } catch { srcLen = -1; }

                        // overwrite: false makes a file that appeared locally after the scan
                        // throw, which is counted as an error.
                        File.Copy(src, dst, overwrite: false);

                        // Size-mismatch guard: an incomplete copy (cloud-only source mid-sync) would otherwise
                        // linger as a corrupt local file that is then skipped forever. Verify, and if short,
                        // delete the partial and report the source as an error rather than keep it.
                        long dstLen = -1;
                        try { dstLen = new FileInfo(dst).Length; } catch { }
                        // A zero-length source skips the check, since srcLen must be positive.
                        if (srcLen > 0 && dstLen >= 0 && dstLen != srcLen)
                        {
                            try { File.Delete(dst); } catch { }
                            throw new IOException($"incomplete copy (remote {srcLen} bytes, local {dstLen})");
                        }

                        // The copy inherits the server's online-only attribute; clear OFFLINE on the
                        // destination so the local file is treated as resident.
                        try
                        {
                            var attrs = File.GetAttributes(dst);
                            if ((attrs & FileAttributes.Offline) != 0)
                                File.SetAttributes(dst, attrs & ~FileAttributes.Offline);
                        }
                        catch { }
                        copyOk = true;
                        // Copied counts only when the size check passed or was skipped.
                        progress.Copied++;
                    }
                    catch (Exception ex)
                    {
                        // Every failure counts; only the first three per run are logged to keep
                        // the log short.
                        progress.Errors++;
                        if (CloudFileHelper.IsCloudPlaceholder(src))
                            progress.CloudOnlyErrors++;
                        if (progress.Errors <= 3) AppLog.Log("Sync", "Copy failed: " + src + " -> " + ex.Message);
                        // Keep going - a single bad file or cloud placeholder shouldn't abort the run.
                    }

                    // Delete the source only after a verified-complete copy (length match). Best effort:
                    // a failed delete (e.g. the file is cloud-held) leaves the source in place.
                    if (copyOk && deleteSrc)
                    {
                        try
                        {
                            if (File.Exists(dst))
                            {
                                var dstLen = new FileInfo(dst).Length;
                                // Length is read again here, so a local file changed since the
                                // copy blocks the source delete.
                                if (srcLen > 0 && dstLen == srcLen)
                                    File.Delete(src);
                            }
                        }
                        catch { }
                    }

                    // Done counts errors too, so it reaches Total even when copies fail. Example:
                    // 10 files, 8 copied, 2 failed gives Done = 10.
                    progress.Done = progress.Copied + progress.Errors;
                    // Throttle UI notifications to every 3 files (and always the last one)
                    if (progress.Done % 3 == 0 || progress.Done == progress.Total)
                        ProgressChanged?.Invoke(projectId);
                }

                // Refresh acquired/accepted counts from local disk for all sets.
                // Since LightFrames is a superset mirror, local = current truth.
                RefreshCountsFromDisk(projectId, includeRemote: true);
                // Counts are refreshed after every run that found folder pairs; only the early exit
                // with none skips it.
                Finish(projectId, progress);
            }
            catch
            {
                // Any unexpected failure still calls Finish, so the entry is always released and
                // listeners always hear the end.
                Finish(projectId, progress);
            }
        });
    }

    /// <summary>
    /// Recount AcquiredCount / AcceptedCount for all exposure sets of the project by
    /// enumerating local disk via SubFolderScanner. Called after sync so the progress
    /// table reflects the new state immediately without a full inspection pass.
    /// </summary>
    /// <param name="includeRemote">When true (a remote Sync just ran) also recomputes each
    /// set's remote-side count. When false (folder-browse scan) the remote columns are
    /// left alone, since the remote drive may not be reachable.</param>
    public static void RefreshCountsFromDisk(int projectId, bool includeRemote = true)
    {
        // Every failure here is swallowed; the refresh never affects the sync result.
        try
        {
            using var db = new LogbookDbContext();
            var project = db.Projects
                .Include(p => p.Panels)
                    .ThenInclude(pa => pa.ExposureSets)
                        .ThenInclude(es => es.Filter)
                .FirstOrDefault(p => p.Id == projectId);
            if (project == null) return;

            var allSets = project.Panels
                .SelectMany(p => p.ExposureSets)
                .ToList();

            // Build ExposureRowViewModel list so RefreshAllFromFolder can update it.
            var rows = new List<JALVOTRO.AstroPM.Views.ExposureRowViewModel>();
            // Rows are built in panel order, one per exposure set, with the DB counts as the
            // starting values.
            foreach (var panel in project.Panels.OrderBy(p => p.PanelIndex))
                foreach (var es in panel.ExposureSets)
                    rows.Add(new JALVOTRO.AstroPM.Views.ExposureRowViewModel
                    {
                        PanelIndex = panel.PanelIndex,
                        FilterName = es.Filter?.Name ?? "?",
                        FilterTag = es.FilterId.HasValue ? (object?)es.FilterId.Value : es.Filter?.Name,
                        ExposureSec = es.ExposureLengthSec,
                        Planned = es.PlannedCount,
                        Acquired = es.AcquiredCount,
                        Accepted = es.AcceptedCount,
                        SubsFolderPath = es.SubsFolderPath,
                        RemoteFolderPath = includeRemote ? es.RemoteFolderPath : null
                    });

            JALVOTRO.AstroPM.Views.ExposureRowViewModel.RefreshAllFromFolder(rows);

            // Write refreshed counts back to DB entities (matched by panel, filter and exposure).
            // If the local dir is missing (cloud not downloaded), preserve the prior DB value —
            // overwriting with 0 would wrongly suggest the logic ran on 0 frames.
            foreach (var es in allSets)
            {
                // The match uses panel index, filter name and exposure within 0.01 s; two sets
                // sharing all three map to the same row.
                var row = rows.FirstOrDefault(r =>
                    r.PanelIndex == (es.MosaicPanel?.PanelIndex ?? 0) &&
                    string.Equals(r.FilterName, es.Filter?.Name ?? "?", StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(r.ExposureSec - es.ExposureLengthSec) < 0.01);

                if (row != null)
                {
                    // A missing local folder keeps the stored counts rather than writing zero; an
                    // existing empty one is counted as 0.
                    if (!string.IsNullOrEmpty(es.SubsFolderPath) && Directory.Exists(es.SubsFolderPath))
                    {
                        es.AcquiredCount = row.Acquired;
                        es.AcceptedCount = row.Accepted;
                    }
                    es.InspectedCount = SubFrameInspectionService.ComputeInspectedCount(db, es);
                }
            }

            // Also update RemoteScannedAt so the staleness indicator updates, and recompute the
            // remote count and the number of remote frames not yet present locally.
            if (includeRemote)
            {
                foreach (var es in allSets)
                {
                    // Zeroed first so sets with no remote path, or not first in their group, end
                    // up with 0; a set whose remote can't be reached keeps its last counts.
                    if (!string.IsNullOrEmpty(es.RemoteFolderPath) && !Directory.Exists(es.RemoteFolderPath)) continue;
                    es.RemoteAcquiredCount = 0;
                    es.UnsyncedCount = 0;
                }

                // Sets sharing one remote folder, compared case-insensitively, are counted
                // together once.
                var setsByRemote = allSets
                    .Where(es => !string.IsNullOrEmpty(es.RemoteFolderPath))
                    .GroupBy(es => es.RemoteFolderPath!, StringComparer.OrdinalIgnoreCase);

                var scannedAt = DateTime.UtcNow;
                foreach (var grp in setsByRemote)
                {
                    var remoteSetsInGroup = grp.ToList();
                    // An unreachable remote keeps its last counts and scan time.
                    if (!Directory.Exists(grp.Key)) continue;
                    // Build combined local basename set for this remote folder group.
                    var localBase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var es in remoteSetsInGroup)
                    {
                        if (!string.IsNullOrEmpty(es.SubsFolderPath) && Directory.Exists(es.SubsFolderPath))
                            foreach (var (fp, _) in SubFolderScanner.EnumerateSubs(es.SubsFolderPath))
                                localBase.Add(Path.GetFileName(fp));
                    }
                    int remoteCount = 0, unsynced = 0;
                    foreach (var (fp, _) in SubFolderScanner.EnumerateSubs(grp.Key))
                    {
                        remoteCount++;
                        if (!localBase.Contains(Path.GetFileName(fp))) unsynced++;
                    }
                    // The group's totals go only on its first set, so summing over sets does not
                    // count shared remote frames twice.
                    remoteSetsInGroup[0].RemoteAcquiredCount = remoteCount;
                    remoteSetsInGroup[0].UnsyncedCount = unsynced;
                    foreach (var es in remoteSetsInGroup)
                        es.RemoteScannedAt = scannedAt;
                }
            }

            db.SaveChanges();
            // Runs only when the save succeeded, since any exception skips it.
            PushCountsToCloudAsync(projectId);
        }
        catch
        {
            // Count refresh is best-effort; sync itself succeeded.
        }
    }

    /// <summary>Fire-and-forget cloud push. No-op when no sync token is configured.</summary>
    public static void PushCountsToCloudAsync(int projectId)
    {
        // Without a sync token nothing is queued at all.
        if (string.IsNullOrEmpty(LicenseService.GetSyncToken())) return;
        Task.Run(async () =>
        {
            try { await ProjectSyncService.PushProjectAsync(projectId); }
            catch { /* never affects the local sync result */ }
        });
    }

    /// <summary>
    /// Every exit of a sync run ends here, exactly once per run.
    /// </summary>
    private static void Finish(int projectId, SyncProgress progress)
    {
        AppLog.Log("Sync", $"Finish: projectId={projectId}, copied={progress.Copied}, errors={progress.Errors}, cloudOnly={progress.CloudOnlyErrors}, upToDate={progress.IsUpToDate}");
        progress.IsComplete = true;
        // Forces Done to Total so the bar shows full even on early exits.
        progress.Done = progress.Total;
        ProgressChanged?.Invoke(projectId);
        SyncCompleted?.Invoke(projectId);

        // The hint is throttled across all projects to once per 5 minutes.
        if (progress.CloudOnlyErrors > 0 &&
            DateTime.UtcNow - _lastCloudHintUtc > TimeSpan.FromMinutes(5))
        {
            _lastCloudHintUtc = DateTime.UtcNow;
            var n = progress.CloudOnlyErrors;
            try
            {
                // Marshalled to the UI thread because Finish runs on a pool thread; when no
                // Application exists, no hint is shown.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    DarkMessageBox.Show(
                        $"{n} remote file{(n == 1 ? "" : "s")} could not be copied because " +
                        "they are “online only” cloud placeholders — your sync client hasn't downloaded " +
                        "their contents to this computer, and the download failed during sync.\n\n" +
                        "Make the remote folder available offline, then run Sync Images again:\n\n" +
                        "• Google Drive: right-click the folder → Offline access → Available offline " +
                        "(or set Drive to “Mirror files”)\n" +
                        "• OneDrive: right-click the folder → Always keep on this device\n" +
                        "• Dropbox: right-click the folder → Make available offline",
                        "Remote Files Are Online-Only",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning)));
            }
            catch { }
        }

        // Clean up after 4 s so the text stays briefly visible
        Task.Run(async () =>
        {
            // Keeps the finished entry readable for 4 s before the entry is removed.
            await Task.Delay(4000);
            _activeSync.TryRemove(projectId, out _);
            ProgressChanged?.Invoke(projectId);
        });
    }
}
