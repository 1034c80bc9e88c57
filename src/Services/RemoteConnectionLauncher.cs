using System.Diagnostics;
using JALVOTRO.AstroPM.Data;

namespace JALVOTRO.AstroPM.Services;

/// <summary>Starts the remote-desktop connection a <c>RemoteConnection</c> row describes.</summary>
public static class RemoteConnectionLauncher
{
    /// <summary>
    /// Opens the connection: its saved connection file when it has one, else the client of its
    /// service type (Remote Desktop, TeamViewer, AnyDesk) with its remote id, or the remote id
    /// itself when it is a web address.
    /// </summary>
    public static void Launch(int remoteConnectionId)
    {
        try
        {
            using var db = new LogbookDbContext();
            var rc = db.RemoteConnections.Find(remoteConnectionId);
            if (rc == null) return;
            string service = (rc.ServiceType ?? "").ToLowerInvariant();
            string id = (rc.RemoteId ?? "").Trim();
            ProcessStartInfo psi;
            if (!string.IsNullOrWhiteSpace(rc.FilePath))
                psi = new ProcessStartInfo(rc.FilePath) { UseShellExecute = true };
            else if (service.Contains("rdp") || service.Contains("remote desktop"))
                psi = new ProcessStartInfo("mstsc.exe", $"/v:{id}") { UseShellExecute = true };
            else if (service.Contains("teamviewer"))
                psi = new ProcessStartInfo($"teamviewer10://control?device={Uri.EscapeDataString(id)}") { UseShellExecute = true };
            else if (service.Contains("anydesk"))
                psi = new ProcessStartInfo($"anydesk:{id}") { UseShellExecute = true };
            else if (Uri.TryCreate(id, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            else
            {
                AppLog.Log("Remote", $"Launch: nothing to start for connection {remoteConnectionId} ({rc.ServiceType})");
                return;
            }
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            AppLog.Log("Remote", $"Launch: {ex.Message}");
        }
    }
}
