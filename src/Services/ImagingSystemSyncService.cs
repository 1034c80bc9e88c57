/*
 * Builds a JSON snapshot of the enabled imaging systems in the local database and posts it to a
 * cloud endpoint with the sync token. The same endpoint is also asked for the system names it
 * holds. Neither public method throws. A missing token, a database read error, an HTTP failure, or
 * a network or response-parsing exception each becomes a false result with a short message.
 * ParseSettings attaches each system's simulator settings, taking site coordinates from the linked
 * observing site. Both calls share one static HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Syncs saved imaging systems (scope + camera + site + simulator settings) to the cloud,
/// independent of the global autosync.
/// </summary>
public static class ImagingSystemSyncService
{
    /// <summary>
    /// One client is reused for every request. A request that exceeds 30 seconds throws, and the
    /// catch blocks below turn that into the offline result.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private const string ApiUrl = "https://cloud.example/api/imaging_systems_sync.php";

    /// <summary>
    /// Replace the cloud saved-systems list with the enabled systems from the local database.
    /// </summary>
    public static async Task<(bool Ok, string Message)> PushAllAsync()
    {
        var token = LicenseService.GetSyncToken();
        if (string.IsNullOrEmpty(token))
            return (false, "No sync token available.");

        List<object> systems;
        try
        {
            using var db = new LogbookDbContext();
            // The sites, telescopes and cameras are loaded into dictionaries first, so each
            // system's references are resolved in memory rather than by a query per system.
            var list = db.ImagingSystems.Where(s => s.Enabled).OrderBy(s => s.Name).ToList();
            var sites = db.ObservingSites.ToDictionary(s => s.Id, s => s);
            var scopes = db.Telescopes.ToDictionary(t => t.Id, t => t.Name);
            var cams = db.Cameras.ToDictionary(c => c.Id, c => c.Name);
            systems = list.Select(s =>
            {
                // A null site id, or one with no matching row, gives a null site. The system then
                // sends an empty site name and keeps its stored coordinates.
                var site = s.ObservingSiteId is int sid && sites.TryGetValue(sid, out var so) ? so : null;
                return (object)new
                {
                    // The anonymous type's property names become the JSON keys exactly as written.
                    name = s.Name,
                    enabled = s.Enabled,
                    site = site?.Name ?? "",
                    telescope = s.TelescopeId is int tid && scopes.TryGetValue(tid, out var sn) ? sn : "",
                    camera = s.CameraId is int cid && cams.TryGetValue(cid, out var cn) ? cn : "",
                    settings = ParseSettings(s.SimSettingsJson, site),
                };
            }).ToList();
        }
        catch (Exception ex)
        {
            AppLog.Log("ImagingSystemSync", $"PushAllAsync: db error {ex.Message}");
            return (false, "Could not read imaging systems.");
        }

        // Serialization sits outside both try blocks, after the database context has been
        // disposed.
        var payloadJson = JsonSerializer.Serialize(new { token, action = "push", imaging_systems = systems });

        try
        {
            var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(ApiUrl, content);
            // The body is read before the status check, but a non-success status returns without
            // parsing it.
            var body = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                AppLog.Log("ImagingSystemSync", $"PushAllAsync: HTTP {(int)resp.StatusCode}");
                return (false, $"Cloud sync failed ({(int)resp.StatusCode}).");
            }

            using var doc = JsonDocument.Parse(body);
            // "success" must exist and be a JSON boolean. GetBoolean throws on any other kind,
            // which lands in the catch and reports offline.
            if (doc.RootElement.TryGetProperty("success", out var s) && s.GetBoolean())
            {
                // If the server omits "count", the number of systems sent is shown instead. For
                // example, pushing 3 systems with no count gives "Cloud updated (3).".
                var count = doc.RootElement.TryGetProperty("count", out var c) ? c.GetInt32() : systems.Count;
                AppLog.Log("ImagingSystemSync", $"PushAllAsync: synced {count} system(s)");
                return (true, $"Cloud updated ({count}).");
            }
            // A JSON null message yields a null string, which the next line replaces with the
            // default text.
            var msg = doc.RootElement.TryGetProperty("message", out var mEl) ? mEl.GetString() : "Sync failed.";
            return (false, msg ?? "Sync failed.");
        }
        catch (Exception ex)
        {
            AppLog.Log("ImagingSystemSync", $"PushAllAsync: {ex.Message}");
            return (false, "Offline — cloud not updated.");
        }
    }

    /// <summary>
    /// Fetch the cloud list of imaging system names for this account (success indicator helper).
    /// </summary>
    public static async Task<(bool Ok, HashSet<string> Names, string Message)> ListAsync()
    {
        // Names compare case-insensitively, so "M31 Rig" and "m31 rig" count as one entry in the
        // returned set.
        var empty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var token = LicenseService.GetSyncToken();
        if (string.IsNullOrEmpty(token))
            return (false, empty, "No sync token available.");

        var payloadJson = JsonSerializer.Serialize(new { token, action = "list" });
        try
        {
            var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            var resp = await _httpClient.PostAsync(ApiUrl, content);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                return (false, empty, $"HTTP {(int)resp.StatusCode}");

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("success", out var s) || !s.GetBoolean())
                return (false, empty, "List failed.");

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A response with no "imaging_systems" array still succeeds with an empty set. Entries
            // lacking a name, or with an empty name, are skipped.
            if (doc.RootElement.TryGetProperty("imaging_systems", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                    if (el.TryGetProperty("name", out var nEl))
                    {
                        var n = nEl.GetString();
                        if (!string.IsNullOrEmpty(n)) names.Add(n);
                    }
            }
            return (true, names, "OK");
        }
        catch (Exception ex)
        {
            AppLog.Log("ImagingSystemSync", $"ListAsync: {ex.Message}");
            return (false, empty, "Offline.");
        }
    }

    private static object? ParseSettings(string? json, ObservingSite? site)
    {
        SimulatorSettings? result = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON is swallowed, so that system's settings serialize as null instead of
            // failing the whole push.
            try { result = JsonSerializer.Deserialize<SimulatorSettings>(json); }
            catch { result = null; }
        }

        if (result == null) return null;

        // A site within 0.001 degrees of 0,0 on both axes counts as unset. Latitude 0.0005 with
        // longitude -0.0002 keeps the stored coordinates. Latitude 0.0005 with longitude 12.5
        // copies both values. Only the deserialized copy is changed, not the database.
        if (site != null
            && (Math.Abs(site.LatitudeDeg) > 0.001 || Math.Abs(site.LongitudeDeg) > 0.001))
        {
            result.SiteLat = site.LatitudeDeg;
            result.SiteLon = site.LongitudeDeg;
        }

        return result;
    }
}
