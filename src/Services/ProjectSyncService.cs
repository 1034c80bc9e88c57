using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Keeps the account's cloud targets: one entry per project (name, target, site, equipment,
/// status and counts), listed and cleaned up from the Cloud Targets panel and pushed after a
/// sync. Every call needs the licence's sync token; without it nothing is sent.
/// </summary>
public static class ProjectSyncService
{
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private const string ApiUrl = "https://cloud.example/api/projects_sync.php";
    private const string NoToken = "No sync token available.";

    /// <summary>One project as the cloud holds it.</summary>
    public class CloudTarget : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string? ProjectName { get; set; }
        public string? TargetName { get; set; }
        public string? LocationName { get; set; }
        public string? TelescopeName { get; set; }
        public string? CameraName { get; set; }
        public string? Status { get; set; }

        /// <summary>Whether the entry is ticked in the panel's list.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // ── Calls ──

    /// <summary>The account's cloud targets.</summary>
    public static async Task<(bool ok, List<CloudTarget> targets, string? error)> ListProjectsAsync()
    {
        var (ok, root, error) = await PostAsync("list", null);
        if (!ok) return (false, new List<CloudTarget>(), error);
        var targets = new List<CloudTarget>();
        if (root.TryGetProperty("projects", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                targets.Add(new CloudTarget
                {
                    ProjectName = Str(el, "project_name"),
                    TargetName = Str(el, "target_name"),
                    LocationName = Str(el, "site"),
                    TelescopeName = Str(el, "telescope"),
                    CameraName = Str(el, "camera"),
                    Status = Str(el, "status") ?? "",
                });
            }
        }
        return (true, targets, null);
    }

    /// <summary>Removes one project (by name and site) from the cloud.</summary>
    public static async Task<(bool ok, string? error)> DeleteProjectAsync(string projectName, string? site)
    {
        var (ok, _, error) = await PostAsync("delete", new { project_name = projectName, site = site ?? "" });
        return (ok, error);
    }

    /// <summary>Removes several projects in one call and returns how many the cloud deleted.</summary>
    public static async Task<(bool ok, int deleted, string? error)> DeleteProjectsBulkAsync(List<(string projectName, string site)> projects)
    {
        var items = projects.Select(p => new { project_name = p.projectName ?? "", site = p.site ?? "" }).ToList();
        var (ok, root, error) = await PostAsync("delete_bulk", new { projects = items });
        if (!ok) return (false, 0, error);
        int deleted = root.TryGetProperty("deleted", out var d) && d.TryGetInt32(out var n) ? n : items.Count;
        return (true, deleted, null);
    }

    /// <summary>Sends a project's current state (coordinates, site, equipment, status, counts) to the cloud.</summary>
    public static async Task PushProjectAsync(int projectId)
    {
        if (string.IsNullOrEmpty(LicenseService.GetSyncToken())) return;
        object project;
        using (var db = new LogbookDbContext())
        {
            var p = db.Projects.AsNoTracking()
                .Include(x => x.ObservingSite).Include(x => x.Telescope).Include(x => x.Camera)
                .Include(x => x.Panels).ThenInclude(m => m.ExposureSets).ThenInclude(es => es.Filter)
                .FirstOrDefault(x => x.Id == projectId);
            if (p == null) return;
            // With "sync only active projects" the cloud keeps active projects alone (the Cloud
            // Targets panel deletes the others), so no other project is pushed.
            if (Views.SettingsPanel.IsSyncActiveOnlyEnabled && p.Status != Models.ProjectStatus.Active) return;
            var sets = p.Panels.SelectMany(m => m.ExposureSets).ToList();
            project = new
            {
                project_name = p.Name,
                target_name = p.TargetName,
                ra_hours = p.RaHours,
                dec_degrees = p.DecDegrees,
                rotation_deg = p.RotationDeg,
                site = p.ObservingSite?.Name ?? "",
                telescope = p.Telescope?.Name ?? "",
                camera = p.Camera?.Name ?? "",
                status = p.Status.ToString(),
                exposure_sets = sets.Select(es => new
                {
                    filter = es.Filter?.Name ?? "",
                    exposure_sec = es.ExposureLengthSec,
                    planned = es.PlannedCount,
                    acquired = es.AcquiredCount,
                    accepted = es.AcceptedCount,
                }).ToList(),
            };
        }
        var (ok, _, error) = await PostAsync("push", new { project });
        AppLog.Log("ProjectSync", ok ? $"PushProjectAsync: pushed project {projectId}" : $"PushProjectAsync: {error}");
    }

    // ── HTTP ──

    /// <summary>Posts one action with the sync token; the reply's root when it reports success.</summary>
    private static async Task<(bool ok, JsonElement root, string? error)> PostAsync(string action, object? data)
    {
        var token = LicenseService.GetSyncToken();
        if (string.IsNullOrEmpty(token)) return (false, default, NoToken);

        var payload = new Dictionary<string, object?> { ["token"] = token, ["action"] = action };
        if (data != null)
            foreach (var prop in data.GetType().GetProperties()) payload[prop.Name] = prop.GetValue(data);
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, default, $"Cloud request failed ({(int)resp.StatusCode}).");
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement.Clone();
            if (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True) return (true, root, null);
            return (false, root, Str(root, "message") ?? "Cloud request failed.");
        }
        catch (Exception ex)
        {
            AppLog.Log("ProjectSync", $"{action}: {ex.Message}");
            return (false, default, "Offline.");
        }
    }

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
