/*
 * Manages the application's license. It checks key format locally, confirms keys with a remote
 * license server through JSON POSTs, and keeps the key, status, expiry, last-check time, seat
 * counts and sync token as rows in the AppSettings table. Activation, trial start and the startup
 * check call the server and then write the results through StoreLicense and StoreSeatInfo. The
 * status queries, such as IsLicenseValid, GetStatusText and GetStatusCategory, only read those
 * stored rows back. Each settings read or write opens its own database context and swallows
 * errors, so a failed read looks like a missing row and a failed write is lost. A machine
 * fingerprint, computed once per process, is sent with each server request.
 */
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JALVOTRO.AstroPM.Services;

public static class LicenseService
{
    /// <summary>
    /// These are keys of AppSettings rows. The user name and email keys are not in RemoveLicense's
    /// delete list, so user info survives removing a license.
    /// </summary>
    private const string KeySetting = "License_Key";
    private const string ExpiresSetting = "License_ExpiresUtc";
    private const string StatusSetting = "License_Status";
    private const string LastCheckSetting = "License_LastCheck";
    private const string MachineIdSetting = "License_MachineId";
    private const string MachinesUsedSetting = "License_MachinesUsed";
    private const string MaxMachinesSetting = "License_MaxMachines";
    private const string SyncTokenSetting = "License_SyncToken";
    private const string UserNameSetting = "User_Name";
    private const string UserEmailSetting = "User_Email";

    // Master key, accepted offline without a server check
    private const string MasterKey = "MASTER-KEY-PLACEHOLDER";

    /// <summary>
    /// All server requests go to this one endpoint, and the "action" field in the body selects
    /// validate, deactivate or start_trial.
    /// </summary>
    private const string ApiUrl = "https://license-server.example/api/license_check.php";

    /// <summary>
    /// The prefix is followed by three groups of 4 to 6 letters or digits, e.g.
    /// ASTROPM-AB12-CD345-EF5678. A trial key such as ASTROPM-TRIAL-AB12-CD34 also fits, because
    /// TRIAL is a five-letter group.
    /// </summary>
    private static readonly Regex KeyPattern = new(
        @"^ASTROPM-[A-Z0-9]{4,6}-[A-Z0-9]{4,6}-[A-Z0-9]{4,6}$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// One client is shared by all calls. The 10-second timeout makes an unreachable server throw,
    /// and the callers treat that exception as being offline.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Holds the fingerprint for the life of the process. GenerateMachineId fills it on the first
    /// call and never recomputes it.
    /// </summary>
    private static string? _cachedMachineId;

    // Cloud target limits by license type
    private const int TrialCloudTargetLimit = 5;
    /// <summary>
    /// GetCloudTargetLimit returns this for any key without the trial prefix, including when no key
    /// is stored at all.
    /// </summary>
    private const int FullCloudTargetLimit = 50;

    // ── Public API ───────────────────────────────────────────────

    public static bool IsLicenseValid()
    {
        // Makes no server call. It needs a stored status of exactly "Valid" (case-sensitive) and a
        // stored expiry later than now. Any error gives false.
        try
        {
            var status = GetSetting(StatusSetting);
            if (status != "Valid")
                return false;

            var expiresStr = GetSetting(ExpiresSetting);
            if (string.IsNullOrEmpty(expiresStr))
                return false;

            // RoundtripKind restores the UTC kind from the "O" text that StoreLicense writes, so
            // the comparison with UtcNow is not shifted by the local offset.
            if (DateTime.TryParse(expiresStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var expires))
            {
                return expires > DateTime.UtcNow;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<(bool success, string message, DateTime? expiresAt)> ActivateLicense(
        string key, string? customerName = null, string? customerEmail = null)
    {
        AppLog.Log("License", "ActivateLicense: attempting activation");
        // Basic local validation
        if (string.IsNullOrWhiteSpace(key))
            return (false, "Please enter a license key.", null);

        // Normalising comes before both the format check and the master-key comparison, so "
        // astropm-ab12-cd34-ef56 " is accepted and stored upper-case.
        key = key.Trim().ToUpperInvariant();

        if (key != MasterKey && !KeyPattern.IsMatch(key))
            return (false, "Invalid license key format. Expected: ASTROPM-XXXX-XXXX-XXXX", null);

        // If current key is a trial, save it so we can deactivate the trial seat
        var oldKey = IsTrialLicense() ? GetSetting(KeySetting) : null;

        // Server validation
        try
        {
            // Deactivate old trial seat so the upgraded key gets a free seat
            if (!string.IsNullOrEmpty(oldKey))
            {
                // The old trial seat is released first so the new key can take a seat. Errors are
                // ignored so a failed release cannot block activation. oldKey is null unless the
                // stored key has the trial prefix.
                try { await ValidateWithServer(oldKey, "deactivate"); } catch { }
            }

            // ValidateWithServer either returns a result or throws. A timeout, network failure or
            // non-JSON body throws and drops to the offline fallback below.
            var result = await ValidateWithServer(key, "validate", customerName, customerEmail);
            if (result != null)
            {
                // A true "valid" flag alone is not enough. A missing or unparseable expires_at
                // also counts as a rejection and wipes the stored license.
                if (result.Valid && result.ExpiresAt.HasValue)
                {
                    AppLog.Log("License", $"ActivateLicense: success, expires={result.ExpiresAt.Value:yyyy-MM-dd}");
                    // StoreLicense also resets the last-check time, which starts a new 7-day
                    // offline grace window.
                    StoreLicense(key, "Valid", result.ExpiresAt.Value);
                    StoreSeatInfo(result.MachinesUsed, result.MaxMachines);
                    if (!string.IsNullOrEmpty(result.SyncToken))
                        SaveSetting(SyncTokenSetting, result.SyncToken);

                    // Save user info on successful activation
                    if (!string.IsNullOrEmpty(customerName) && !string.IsNullOrEmpty(customerEmail))
                        SaveUserInfo(customerName, customerEmail);

                    return (true, result.Message ?? "License activated successfully.", result.ExpiresAt.Value);
                }
                else
                {
                    // Server explicitly rejected the key — don't store, don't fall back to offline
                    RemoveLicense();
                    // RemoveLicense has already run here, so a rejected new key also erases
                    // whatever license was stored before.
                    return (false, result.Message ?? "License key is not valid.", null);
                }
            }
        }
        catch
        {
            // Network error — fall through to offline fallback
        }

        // Offline fallback: only for master key
        if (key == MasterKey)
        {
            // Offline master activation stores a far-future expiry but no seat counts and no sync
            // token, so GetSeatsText stays empty.
            var offlineExpires = new DateTime(2099, 12, 31, 23, 59, 59, DateTimeKind.Utc);
            StoreLicense(key, "Valid", offlineExpires);
            return (true, "Master license activated (offline).", offlineExpires);
        }

        // Reached for any non-master key whose server call threw.
        return (false, "Unable to reach license server. Please check your internet connection and try again.", null);
    }

    public static async Task RemoveLicenseAsync()
    {
        // Deactivation uses the currently stored key. Every failure is ignored, so the local rows
        // are removed even when the server is unreachable.
        AppLog.Log("License", "RemoveLicenseAsync: removing license and deactivating seat");
        // Deactivate the seat on the server before removing locally
        try
        {
            var key = GetSetting(KeySetting);
            if (!string.IsNullOrEmpty(key))
            {
                try { await ValidateWithServer(key, "deactivate"); } catch { }
            }
        }
        catch { }

        RemoveLicense();
    }

    public static void RemoveLicense()
    {
        try
        {
            // Deletes every matching row in one SaveChanges call. Rows that are absent are simply
            // not found. On a database error nothing is deleted and the error is swallowed.
            using var ctx = new LogbookDbContext();
            var keys = new[] { KeySetting, ExpiresSetting, StatusSetting, LastCheckSetting,
                               MachinesUsedSetting, MaxMachinesSetting, SyncTokenSetting };
            var settings = ctx.AppSettings.Where(s => keys.Contains(s.Key)).ToList();
            ctx.AppSettings.RemoveRange(settings);
            ctx.SaveChanges();
        }
        catch { }
    }

    public static string? GetLicenseKey()
    {
        var key = GetSetting(KeySetting);
        // An empty stored value is treated the same as a missing row.
        return string.IsNullOrEmpty(key) ? null : key;
    }

    public static string GetMaskedKey()
    {
        var key = GetSetting(KeySetting);
        if (string.IsNullOrEmpty(key))
            return "";

        // ASTROPM-AB12-CD34-EF56 splits into four parts and becomes ASTROPM-****-****-EF56. A key
        // with fewer than four hyphen-separated parts is shown only as ****.
        var parts = key.Split('-');
        if (parts.Length >= 4)
            return parts[0] + "-****-****-" + parts[^1];

        return "****";
    }

    public static DateTime? GetExpirationDate()
    {
        // Returns the stored expiry without looking at the status. It is null when the row is
        // missing or unparseable.
        var expiresStr = GetSetting(ExpiresSetting);
        if (string.IsNullOrEmpty(expiresStr))
            return null;

        if (DateTime.TryParse(expiresStr, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var expires))
        {
            return expires;
        }

        return null;
    }

    public static string GetStatusText()
    {
        // Named statuses are matched case-insensitively first. After that only the exact text
        // "Valid" counts, so a stored "valid" in lower case ends as "Invalid". The expiry is shown
        // in local time using the MMM d, yyyy pattern.
        var status = GetSetting(StatusSetting);
        if (string.IsNullOrEmpty(status) || string.IsNullOrEmpty(GetSetting(KeySetting)))
            return "No license";

        var normalized = status.ToLowerInvariant();
        if (normalized == "expired") return "Expired";
        if (normalized == "revoked") return "Revoked";
        if (normalized == "suspended") return "Suspended — contact support";

        var expires = GetExpirationDate();
        // A stored "Valid" whose expiry has passed is shown as Expired without changing the stored
        // status.
        if (status == "Valid" && expires.HasValue && expires.Value <= DateTime.UtcNow)
            return "Expired";

        if (status == "Valid")
        {
            if (expires.HasValue)
                return $"Valid (expires {expires.Value.ToLocalTime():MMM d, yyyy})";
            return "Valid";
        }

        return "Invalid";
    }

    /// <summary>
    /// Returns a normalized status category: "Valid", "Expired", "Invalid", or "None".
    /// Use this for switch/case logic instead of parsing the formatted display text.
    /// </summary>
    public static string GetStatusCategory()
    {
        // Follows the same order as GetStatusText but folds revoked, suspended and every other
        // non-"Valid" status into "Invalid". A "Valid" status with no stored expiry returns
        // "Valid" here, while IsLicenseValid returns false for it.
        var status = GetSetting(StatusSetting);
        if (string.IsNullOrEmpty(status) || string.IsNullOrEmpty(GetSetting(KeySetting)))
            return "None";

        var normalized = status.ToLowerInvariant();
        if (normalized == "expired") return "Expired";
        if (normalized == "revoked" || normalized == "suspended" || normalized == "invalid")
            return "Invalid";

        if (status != "Valid")
            return "Invalid";

        var expires = GetExpirationDate();
        if (expires.HasValue && expires.Value <= DateTime.UtcNow)
            return "Expired";

        return "Valid";
    }

    public static string GetSeatsText()
    {
        // The counts are shown exactly as stored. They stay empty until a server response has
        // stored them.
        var used = GetSetting(MachinesUsedSetting);
        var max = GetSetting(MaxMachinesSetting);
        if (string.IsNullOrEmpty(used) || string.IsNullOrEmpty(max))
            return "";
        return $"{used} of {max} seats used";
    }

    public static string GetMachineId() => GenerateMachineId();

    public static string? GetSyncToken() => GetSetting(SyncTokenSetting);

    public static bool IsTrialLicense()
    {
        var key = GetSetting(KeySetting);
        // A trial is detected only from the key prefix, not from any status the server reports.
        return !string.IsNullOrEmpty(key) && key.StartsWith("ASTROPM-TRIAL-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the max number of cloud telescope targets allowed.
    /// Trial: TrialCloudTargetLimit. Paid: FullCloudTargetLimit.
    /// </summary>
    public static int GetCloudTargetLimit() => IsTrialLicense() ? TrialCloudTargetLimit : FullCloudTargetLimit;

    public static int GetDaysRemaining()
    {
        var expires = GetExpirationDate();
        if (!expires.HasValue) return 0;
        // TimeSpan.Days truncates toward zero, so 2.9 days left gives 2. A past expiry gives zero
        // or a negative number, and the result is clamped to 0.
        var days = (expires.Value - DateTime.UtcNow).Days;
        return days > 0 ? days : 0;
    }

    /// <summary>
    /// Returns true if no license key has ever been stored (first launch).
    /// </summary>
    public static bool IsFirstRun()
    {
        // RemoveLicense deletes the key row, so this returns true again after a license is
        // removed.
        var key = GetSetting(KeySetting);
        return string.IsNullOrEmpty(key);
    }

    public static void SaveUserInfo(string name, string email)
    {
        // Both arguments must be non-null because Trim is called on them. ActivateLicense only
        // calls this when both values are non-empty.
        SaveSetting(UserNameSetting, name.Trim());
        SaveSetting(UserEmailSetting, email.Trim());
    }

    public static string? GetUserName() => GetSetting(UserNameSetting);

    public static string? GetUserEmail() => GetSetting(UserEmailSetting);

    /// <summary>
    /// Starts a free 14-day trial via the server. Saves user info for license server emails.
    /// </summary>
    public static async Task<(bool success, string message, DateTime? expiresAt)> StartTrial(string name, string email)
    {
        if (string.IsNullOrWhiteSpace(name))
            return (false, "Please enter your name.", null);
        // The email check only requires an '@' character.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return (false, "Please enter a valid email address.", null);

        try
        {
            // No license key is sent with this request. The server issues the trial key in its
            // reply.
            var payload = new
            {
                action = "start_trial",
                customer_name = name.Trim(),
                customer_email = email.Trim(),
                machine_id = GenerateMachineId(),
                machine_name = Environment.MachineName,
            };

            var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            // The HTTP status code is not checked. A non-JSON error body makes Parse throw, and
            // the catch below reports it with the exception text appended.
            var response = await _httpClient.PostAsync(ApiUrl, content);
            var json = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetBoolean throws if "valid" is not a JSON boolean. That exception is also handled
            // by the catch below.
            var valid = root.TryGetProperty("valid", out var vEl) && vEl.GetBoolean();
            var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;

            if (!valid)
                return (false, message ?? "Unable to start trial.", null);

            var key = root.TryGetProperty("license_key", out var kEl) ? kEl.GetString() : null;
            DateTime? expiresAt = null;
            if (root.TryGetProperty("expires_at", out var expEl))
            {
                var expStr = expEl.GetString();
                // AssumeUniversal treats a timestamp with no zone as UTC, AdjustToUniversal
                // converts one with an offset to UTC, and the result has Utc kind.
                if (!string.IsNullOrEmpty(expStr) &&
                    DateTime.TryParse(expStr, null, System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    expiresAt = parsed;
                }
            }

            // Both the key and the expiry are required. Nothing is stored when either is missing.
            if (string.IsNullOrEmpty(key) || !expiresAt.HasValue)
                return (false, "Invalid server response.", null);

            StoreLicense(key, "Valid", expiresAt.Value);

            // Missing seat fields default to 1 here, whereas ValidateWithServer defaults them to
            // 0.
            int machinesUsed = root.TryGetProperty("machines_used", out var muEl) ? muEl.GetInt32() : 1;
            int maxMachines = root.TryGetProperty("max_machines", out var mmEl) ? mmEl.GetInt32() : 1;
            StoreSeatInfo(machinesUsed, maxMachines);

            if (root.TryGetProperty("sync_token", out var tokEl) && tokEl.ValueKind == JsonValueKind.String)
            {
                var token = tokEl.GetString();
                if (!string.IsNullOrEmpty(token))
                    SaveSetting(SyncTokenSetting, token);
            }

            // Save user info
            SaveUserInfo(name, email);

            return (true, message ?? "14-day trial activated!", expiresAt.Value);
        }
        catch (Exception ex)
        {
            return (false, $"Unable to reach the license server. Please check your internet connection.\n({ex.Message})", null);
        }
    }

    public static bool CheckLicenseOnStartup()
    {
        AppLog.Log("License", "CheckLicenseOnStartup: validating");
        try
        {
            var key = GetSetting(KeySetting);
            if (string.IsNullOrEmpty(key))
            {
                AppLog.Log("License", "CheckLicenseOnStartup: no key stored");
                return false;
            }

            // Try server validation (background; on failure use cached state)
            try
            {
                // Task.Run runs the async call on a pool thread, and GetResult blocks this
                // synchronous method until it finishes. The caller can wait up to the HTTP
                // timeout.
                var result = Task.Run(() => ValidateWithServer(key, "validate")).GetAwaiter().GetResult();
                if (result != null)
                {
                    if (result.Valid && result.ExpiresAt.HasValue)
                    {
                        StoreLicense(key, "Valid", result.ExpiresAt.Value);
                        StoreSeatInfo(result.MachinesUsed, result.MaxMachines);
                        if (!string.IsNullOrEmpty(result.SyncToken))
                            SaveSetting(SyncTokenSetting, result.SyncToken);
                        return true;
                    }
                    else
                    {
                        // The server's own status, such as "revoked", is saved so the status texts
                        // can show it. The key and expiry stay stored.
                        SaveSetting(StatusSetting, result.Status ?? "Invalid");
                        return false;
                    }
                }
            }
            catch { }

            // Offline: check grace period (7 days from last successful check)
            var status = GetSetting(StatusSetting);
            var expires = GetExpirationDate();

            // Master key: always valid
            if (key == MasterKey)
            {
                // The master key returns true before the grace-period and expiry checks, whatever
                // status or expiry is stored.
                SaveSetting(LastCheckSetting, DateTime.UtcNow.ToString("O"));
                return true;
            }

            // Check grace period for cached license
            var lastCheckStr = GetSetting(LastCheckSetting);
            // The grace window counts from the last successful store. A last check 8 days ago
            // gives 8 > 7, so the status becomes "Invalid" and the result is false. Exactly 7.0
            // days still passes.
            if (!string.IsNullOrEmpty(lastCheckStr) &&
                DateTime.TryParse(lastCheckStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var lastCheck))
            {
                var daysSinceCheck = (DateTime.UtcNow - lastCheck).TotalDays;
                if (daysSinceCheck > 7)
                {
                    SaveSetting(StatusSetting, "Invalid");
                    return false;
                }
            }
            else
            {
                // No last check date — shouldn't happen, but safe fallback
                return false;
            }

            // Offline: trust cached status if expiration hasn't passed
            if (status == "Valid" && expires.HasValue && expires.Value > DateTime.UtcNow)
                return true;

            // A cached license whose expiry has passed is marked "Expired" so that the status
            // texts report it.
            if (expires.HasValue && expires.Value <= DateTime.UtcNow)
            {
                SaveSetting(StatusSetting, "Expired");
                return false;
            }

            // Covers a status other than "Valid" inside the grace window, such as an earlier
            // "Invalid". The stored status is left unchanged.
            return false;
        }
        catch
        {
            return false;
        }
    }

    // ── Machine ID ───────────────────────────────────────────────

    private static string GenerateMachineId()
    {
        // Combines the baseboard serial, the processor id and the registry MachineGuid, in that
        // order. Each part that throws is replaced by a fixed marker so the hash can still be
        // computed.
        if (_cachedMachineId != null)
            return _cachedMachineId;

        try
        {
            var sb = new StringBuilder();

            // Board serial number
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    // Only the first WMI result is used. A null property adds an empty string, and
                    // no result adds nothing.
                    sb.Append(obj["SerialNumber"]?.ToString() ?? "");
                    break;
                }
            }
            catch { sb.Append("no-board"); }

            // Processor ID
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    sb.Append(obj["ProcessorId"]?.ToString() ?? "");
                    break;
                }
            }
            catch { sb.Append("no-cpu"); }

            // Windows MachineGuid from registry
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                // A missing registry key or value adds an empty string. The marker is added only
                // when an exception is thrown.
                var guid = key?.GetValue("MachineGuid")?.ToString() ?? "";
                sb.Append(guid);
            }
            catch { sb.Append("no-guid"); }

            // SHA256 hash, first 16 hex chars, lowercase
            var hash = System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(sb.ToString()));
            // SHA-256 gives 64 hex characters. The first 16, lower-cased, are kept, which is 64
            // bits of the hash.
            _cachedMachineId = Convert.ToHexString(hash)[..16].ToLowerInvariant();
        }
        catch
        {
            // Reached only when an exception escapes the three inner blocks. The fingerprint then
            // depends on the machine name alone.
            _cachedMachineId = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(Environment.MachineName)))[..16].ToLowerInvariant();
        }

        return _cachedMachineId;
    }

    // ── Server API ───────────────────────────────────────────────

    private static async Task<ApiResult?> ValidateWithServer(string key, string action,
        string? customerName = null, string? customerEmail = null)
    {
        // The customer fields are added only when non-empty. Timeouts and parse errors are not
        // caught here but passed on to the caller.
        var payload = new Dictionary<string, string>
        {
            ["license_key"] = key,
            ["machine_id"] = GenerateMachineId(),
            ["machine_name"] = Environment.MachineName,
            ["action"] = action
        };

        if (!string.IsNullOrEmpty(customerName))
            payload["customer_name"] = customerName;
        if (!string.IsNullOrEmpty(customerEmail))
            payload["customer_email"] = customerEmail;

        var content = new StringContent(
            JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync(ApiUrl, content);
        var json = await response.Content.ReadAsStringAsync();

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // A missing "valid" field counts as false.
        var valid = root.TryGetProperty("valid", out var vEl) && vEl.GetBoolean();
        var status = root.TryGetProperty("status", out var sEl) ? sEl.GetString() : null;
        var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        DateTime? expiresAt = null;

        if (root.TryGetProperty("expires_at", out var expEl))
        {
            var expStr = expEl.GetString();
            if (!string.IsNullOrEmpty(expStr) &&
                DateTime.TryParse(expStr, null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            {
                expiresAt = parsed;
            }
        }

        // Missing seat fields become 0. GetInt32 throws on a non-numeric value, and that exception
        // propagates.
        var machinesUsed = root.TryGetProperty("machines_used", out var muEl) ? muEl.GetInt32() : 0;
        var maxMachines = root.TryGetProperty("max_machines", out var mmEl) ? mmEl.GetInt32() : 0;
        // Only a JSON string is taken. A null or any other kind gives null, and callers then keep
        // the token they already have.
        var syncToken = root.TryGetProperty("sync_token", out var tokEl)
            && tokEl.ValueKind == JsonValueKind.String ? tokEl.GetString() : null;

        return new ApiResult(valid, status, message, expiresAt, machinesUsed, maxMachines, syncToken);
    }

    /// <summary>
    /// Carries a parsed server reply. The fields are null or 0 when the reply omits them.
    /// </summary>
    private record ApiResult(
        bool Valid,
        string? Status,
        string? Message,
        DateTime? ExpiresAt,
        int MachinesUsed,
        int MaxMachines,
        string? SyncToken);

    // ── Storage ──────────────────────────────────────────────────

    private static void StoreLicense(string key, string status, DateTime expires)
    {
        // Each SaveSetting call commits on its own, so these four rows are written one at a time.
        SaveSetting(KeySetting, key);
        SaveSetting(StatusSetting, status);
        // The "O" round-trip format is what GetExpirationDate parses back with RoundtripKind.
        SaveSetting(ExpiresSetting, expires.ToString("O"));
        SaveSetting(LastCheckSetting, DateTime.UtcNow.ToString("O"));
    }

    private static void StoreSeatInfo(int machinesUsed, int maxMachines)
    {
        SaveSetting(MachinesUsedSetting, machinesUsed.ToString());
        SaveSetting(MaxMachinesSetting, maxMachines.ToString());
    }

    private static void SaveSetting(string key, string? value)
    {
        try
        {
            using var ctx = new LogbookDbContext();
            // Updates the row if the key exists and inserts it otherwise. If duplicate keys exist,
            // FirstOrDefault updates only one of them.
            var setting = ctx.AppSettings.FirstOrDefault(s => s.Key == key);
            if (setting != null)
            {
                setting.Value = value;
            }
            else
            {
                ctx.AppSettings.Add(new AppSetting { Key = key, Value = value });
            }
            ctx.SaveChanges();
        }
        catch { }
    }

    private static string? GetSetting(string key)
    {
        try
        {
            using var ctx = new LogbookDbContext();
            // Returns null both for a missing row and for any database error, so callers cannot
            // tell the two apart.
            return ctx.AppSettings.FirstOrDefault(s => s.Key == key)?.Value;
        }
        catch
        {
            return null;
        }
    }
}
