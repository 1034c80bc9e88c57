/*
 * Refreshes file counts on a background thread for each project whose panels hold an exposure set
 * with a non-empty remote folder path, reporting (done, total) through Progress and finishing with
 * ScanCompleted. The _running flag allows one scan at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALVOTRO.AstroPM.Services;

public static class RemoteScanService
{
    static int _running;
    public static event Action<int, int>? Progress;   // (done, total)
    public static event Action? ScanCompleted;
    public static bool IsScanning => _running > 0;

    public static Task ScanAllProjectsAsync(CancellationToken ct = default)
    {
        // A call made during a scan returns an already completed task, so awaiting it does not
        // wait for the running scan.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            try
            {
                List<int> ids;
                using (var db = new Data.LogbookDbContext())
                    ids = db.Projects
                        .Where(p => p.Panels.Any(panel =>
                            panel.ExposureSets.Any(es => es.RemoteFolderPath != "")))
                        .Select(p => p.Id).ToList();
                Progress?.Invoke(0, ids.Count);
                int done = 0;
                foreach (var id in ids)
                {
                    if (ct.IsCancellationRequested) break;
                    SyncManager.RefreshCountsFromDisk(id, includeRemote: true);
                    done++;
                    Progress?.Invoke(done, ids.Count);
                }
            }
            finally
            {
                // Cleared before ScanCompleted fires, and also on cancellation or an exception, so
                // a handler can start a new scan.
                Interlocked.Exchange(ref _running, 0);
                ScanCompleted?.Invoke();
            }
        });
    }
}
