using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.Win32;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// The settings page: tool paths, Stellarium connection, image folder, sync, theme, logging
    /// and the licence. Every field is an <see cref="AppSetting"/> row (SettingsPanel.Settings.cs).
    /// </summary>
    public partial class SettingsPanel : UserControl
    {
        private bool _loading;

        public SettingsPanel()
        {
            InitializeComponent();
            Loaded += (_, _) => { LoadFields(); RefreshLicense(); };
        }

        // ── Sections ──

        /// <summary>Scrolls to a section: "PlateSolving", "AppConnections", "Images", "Sync", "Catalogs", "Appearance" or "License".</summary>
        public void ShowSection(string? section)
        {
            if (string.IsNullOrEmpty(section)) { SettingsScroller.ScrollToTop(); return; }
            if (FindName("Section" + section) is FrameworkElement target)
                Dispatcher.BeginInvoke(() => target.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ── Fields ──

        private void LoadFields()
        {
            _loading = true;
            TxtAstapPath.Text = GetAstapPath() ?? "";
            TxtCcdInspectorPath.Text = GetCcdInspectorPath() ?? "";
            TxtAstrometryApiKey.Text = GetSettingOrNull(AstrometryApiKeyKey) ?? "";
            TxtStellariumPath.Text = GetSettingOrNull(StellariumPathKey) ?? "";
            TxtStellariumPort.Text = GetStellariumPort() ?? "";
            TxtStellariumPassword.Password = GetStellariumPassword();
            TxtImageRootFolder.Text = GetSettingOrNull(ImageRootKey) ?? "";
            ChkSyncActiveOnly.IsChecked = IsSyncActiveOnlyEnabled;
            ChkDeleteRemoteAfterSync.IsChecked = GetSettingOrNull(DeleteRemoteAfterSyncKey) == "true";
            ChkLoggingEnabled.IsChecked = AppLog.IsEnabled;
            TxtLogPath.Text = AppLog.LogFilePath;
            (ThemeManager.Current == AppTheme.Light ? RbThemeLight : RbThemeDark).IsChecked = true;
            CatalogsPanel.Children.Clear();
            foreach (var catalog in SkyViewCatalogs.All.Where(c => c.ShowInSkyView))
            {
                var box = new CheckBox { Content = catalog.DisplayName, IsChecked = CatalogSettings.GetEnabled(catalog), Width = 200 };
                box.Click += (_, _) => CatalogSettings.SetEnabled(catalog, box.IsChecked == true);
                CatalogsPanel.Children.Add(box);
            }
            _loading = false;
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            var port = TxtStellariumPort.Text.Trim();
            if (port.Length > 0 && (!int.TryParse(port, out var p) || p < 1 || p > 65535))
            {
                DarkMessageBox.Show("The Stellarium port must be a number from 1 to 65535.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SaveSettings(new[]
            {
                (AstapPathKey, TxtAstapPath.Text.Trim()),
                (CcdInspectorPathKey, TxtCcdInspectorPath.Text.Trim()),
                (AstrometryApiKeyKey, TxtAstrometryApiKey.Text.Trim()),
                (StellariumPathKey, TxtStellariumPath.Text.Trim()),
                (StellariumPortKey, port),
                (StellariumPasswordKey, TxtStellariumPassword.Password),
                (ImageRootKey, TxtImageRootFolder.Text.Trim()),
                (SyncActiveOnlyKey, ChkSyncActiveOnly.IsChecked == true ? "true" : "false"),
                (DeleteRemoteAfterSyncKey, ChkDeleteRemoteAfterSync.IsChecked == true ? "true" : "false"),
            });
            AppLog.IsEnabled = ChkLoggingEnabled.IsChecked == true;
            TxtSaveResult.Text = $"Saved at {DateTime.Now:T}.";
        }

        private void BtnBrowseExe_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not string boxName || FindName(boxName) is not TextBox box) return;
            var dlg = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*" };
            if (dlg.ShowDialog() == true) box.Text = dlg.FileName;
        }

        private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { InitialDirectory = TxtImageRootFolder.Text };
            if (dlg.ShowDialog() == true) TxtImageRootFolder.Text = dlg.FolderName;
        }

        private void Theme_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            ThemeManager.Apply(RbThemeLight.IsChecked == true ? AppTheme.Light : AppTheme.Dark);
        }

        // ── Licence ──

        private void RefreshLicense()
        {
            TxtLicenseStatus.Text = $"{LicenseService.GetStatusText()} ({LicenseService.GetStatusCategory()})";
            TxtLicenseDays.Text = LicenseService.GetDaysRemaining().ToString();
            TxtLicenseSeats.Text = LicenseService.GetSeatsText();
            TxtLicenseKeyMasked.Text = LicenseService.GetMaskedKey();
            TxtLicenseUser.Text = $"{LicenseService.GetUserName()} {LicenseService.GetUserEmail()}".Trim();
            if (string.IsNullOrEmpty(TxtLicenseName.Text)) TxtLicenseName.Text = LicenseService.GetUserName() ?? "";
            if (string.IsNullOrEmpty(TxtLicenseEmail.Text)) TxtLicenseEmail.Text = LicenseService.GetUserEmail() ?? "";
        }

        private async void BtnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            BtnActivateLicense.IsEnabled = false;
            TxtLicenseMessage.Text = "Activating…";
            var (_, message, _) = await LicenseService.ActivateLicense(TxtLicenseKey.Text,
                TxtLicenseName.Text.Trim(), TxtLicenseEmail.Text.Trim());
            TxtLicenseMessage.Text = message;
            BtnActivateLicense.IsEnabled = true;
            RefreshLicense();
        }

        private async void BtnStartTrial_Click(object sender, RoutedEventArgs e)
        {
            BtnStartTrial.IsEnabled = false;
            TxtLicenseMessage.Text = "Starting trial…";
            var (_, message, _) = await LicenseService.StartTrial(TxtLicenseName.Text.Trim(), TxtLicenseEmail.Text.Trim());
            TxtLicenseMessage.Text = message;
            BtnStartTrial.IsEnabled = true;
            RefreshLicense();
        }

        private async void BtnRemoveLicense_Click(object sender, RoutedEventArgs e)
        {
            if (DarkMessageBox.Show("Remove the licence from this computer?", "Licence",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await LicenseService.RemoveLicenseAsync();
            TxtLicenseMessage.Text = "Licence removed.";
            RefreshLicense();
        }
    }
}
