/*
 * Drives a panel that shows a sync token only when the license status reads "Valid", and offers
 * buttons to copy it, open a plugin download link, save a sequence template to a chosen file, and
 * open a local plugin folder. The token display is refreshed on load and whenever the panel
 * becomes visible, so license changes made elsewhere appear without rebuilding the control.
 * Template downloads share one static HttpClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace JALVOTRO.AstroPM.Views;

public partial class NinaIntegrationPanel : UserControl
{
    public NinaIntegrationPanel()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadSyncToken();
        // NewValue arrives boxed as object, so the "is true" pattern matches only when the panel
        // turns visible, not when it hides.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) LoadSyncToken(); };
    }

    private void LoadSyncToken()
    {
        // Both checks are needed: an unlicensed status hides the token even if one is stored.
        bool licensed = Services.LicenseService.GetStatusCategory() == "Valid";
        string token = Services.LicenseService.GetSyncToken();
        if (licensed && !string.IsNullOrEmpty(token))
        {
            TxtSyncToken.Text = token;
            TxtSyncToken.Visibility = Visibility.Visible;
            BtnCopyToken.Visibility = Visibility.Visible;
            TxtSyncTokenLabel.Visibility = Visibility.Visible;
            TxtSyncTokenPlaceholder.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtSyncToken.Text = "";
            TxtSyncToken.Visibility = Visibility.Collapsed;
            BtnCopyToken.Visibility = Visibility.Collapsed;
            TxtSyncTokenLabel.Visibility = Visibility.Collapsed;
            TxtSyncTokenPlaceholder.Visibility = Visibility.Visible;
        }
    }

    private void BtnCopyToken_Click(object sender, RoutedEventArgs e)
    {
        // The box is blanked when the token is hidden, so this skips putting empty text on the
        // clipboard.
        if (!string.IsNullOrEmpty(TxtSyncToken.Text))
            Clipboard.SetText(TxtSyncToken.Text);
    }

    private void BtnDownloadPlugin_Click(object sender, RoutedEventArgs e)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "http://downloads.example/downloads/nina/AstroPM.NINA.Plugin.zip",
            UseShellExecute = true
        };
        Process.Start(psi);
    }

    /// <summary>
    /// Static so every click reuses one client and its connections; the 30-second timeout makes a
    /// stalled download end in the catch below.
    /// </summary>
    private static readonly HttpClient _templateClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private async void BtnDownloadTemplate_Click(object sender, RoutedEventArgs e)
    {
        // The URL comes from the clicked button's Tag, so one handler serves several template
        // buttons; a missing or empty Tag returns silently.
        if (sender is not Button btn || btn.Tag is not string url || string.IsNullOrEmpty(url)) return;

        string suggestedName = "AstroPM-Sequence.json";
        try
        {
            // For a path ending "My%20Seq.json" this yields "My Seq.json"; if the URL fails to
            // parse, the default name stays.
            suggestedName = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
        }
        catch { }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save NINA Sequence Template",
            FileName = suggestedName,
            DefaultExt = ".json",
            Filter = "NINA Sequence (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Disabled while awaiting so repeated clicks cannot start overlapping downloads; the
            // finally block re-enables it even after a failure.
            btn.IsEnabled = false;
            byte[] bytes = await _templateClient.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(dialog.FileName, bytes);

            var answer = DarkMessageBox.Show(
                $"Saved \"{Path.GetFileName(dialog.FileName)}\".\n\n" +
                "Import it in NINA's Advanced Sequencer (Import / folder icon).\n\n" +
                "Open the containing folder now?",
                "Template Downloaded", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
            {
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{dialog.FileName}\"",
                    UseShellExecute = true
                });
            }
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(
                $"Could not download the template:\n{ex.Message}\n\nCheck your internet connection and try again.",
                "Download Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private void BtnOpenPluginFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NINA", "Plugins", "3.0.0");
        // Creating the folder first, which does nothing if it exists, keeps the shell open below
        // from failing on a missing path.
        System.IO.Directory.CreateDirectory(folder);
        Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = folder,
            UseShellExecute = true
        });
    }
}
