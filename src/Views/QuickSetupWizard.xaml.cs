/*
 * Runs a five-step modal setup wizard that walks the user through choosing an image root folder,
 * installing a star catalog, locating ASTAP, entering an Astrometry.net key and locating
 * Stellarium. Each value is written to the AppSettings table through SaveSetting as soon as it is
 * confirmed, not only at the end, so closing early keeps whatever was already saved. The Loaded
 * handler reads the stored settings and probes default install locations before the first step is
 * shown. ShowStep drives all panel, label and button state from _currentStep, and the Back, Skip
 * and Primary buttons all move through AdvanceOrFinish or ShowStep. A catalog download sets
 * _catalogDownloading, which blocks Back, Skip and window closing until it ends; finishing the
 * last step stores CompletedKey and closes with DialogResult true.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace JALVOTRO.AstroPM.Views
{
    public partial class QuickSetupWizard : Window
    {
        /// <summary>
        /// Keys for rows in the AppSettings table; each value read or written by this wizard is
        /// stored under one of them as a string.
        /// </summary>
        private const string ImageRootKey = "Settings_ImageRootFolder";
        private const string AstapPathKey = "Settings_AstapExePath";
        private const string AstrometryApiKeyKey = "Settings_AstrometryApiKey";
        private const string StellariumPathKey = "Settings_StellariumExePath";
        private const string StellariumPortKey = "Settings_StellariumPort";
        /// <summary>
        /// Public so other code can check whether the wizard has been finished; it is written only
        /// by AdvanceOrFinish on the last step.
        /// </summary>
        public  const string CompletedKey = "Settings_QuickSetupCompleted";

        /// <summary>
        /// Upper bound for navigation: AdvanceOrFinish finishes instead of advancing once
        /// _currentStep reaches this value, and the step label divides by it.
        /// </summary>
        private const int TotalSteps = 5;

        /// <summary>
        /// Starts at 1 so UpdatePrimaryEnabledForStep1, which returns early on any other step,
        /// already works while the Loaded handler fills step 1.
        /// </summary>
        private int _currentStep = 1;

        // Detected paths held across navigation
        private string? _detectedAstapPath = null;
        /// <summary>
        /// Set by the load methods when an executable is found, and read only by the matching "use
        /// detected" button handlers.
        /// </summary>
        private string? _detectedStellariumPath = null;

        // Catalog download state
        private CancellationTokenSource? _catalogCts = null;
        /// <summary>
        /// Mirrors whether RefreshCatalogStatus last found the catalog; step 2's Primary button
        /// either advances or starts a download based on it.
        /// </summary>
        private bool _catalogInstalled = false;
        /// <summary>
        /// True only while StartCatalogDownload is running; Back, Skip and OnClosing check it so
        /// the user cannot leave mid-download.
        /// </summary>
        private bool _catalogDownloading = false;

        public QuickSetupWizard()
        {
            InitializeComponent();

            // Restore state from existing settings on open
            Loaded += (_, _) =>
            {
                // Every step is loaded up front, while only step 1 is visible, so later steps
                // already show their detected state when reached.
                LoadStep1State();
                LoadStep3DefaultDetect();
                LoadStep4State();
                LoadStep5DefaultDetect();
                // Called last so the step 1 buttons are set from the text that LoadStep1State has
                // just filled in.
                ShowStep(1);
            };
        }

        // ── Title bar drag ────────────────────────────────────────────────────

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has its own title bar, so dragging with the left button moves the window;
            // other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        // ── Hyperlink helper ──────────────────────────────────────────────────

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the link in the default browser; any failure to launch is
            // ignored and the event is still marked handled.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            e.Handled = true;
        }

        // ── Settings helpers ──────────────────────────────────────────────────

        private static void SaveSetting(string key, string value)
        {
            // Upsert by key: an existing row has its value replaced, otherwise a new row is added.
            // Each call opens its own context, and any exception is caught and ignored, so callers
            // get no signal when a write does not happen.
            try
            {
                using var db = new LogbookDbContext();
                var s = db.AppSettings.FirstOrDefault(x => x.Key == key);
                if (s != null) s.Value = value;
                else db.AppSettings.Add(new AppSetting { Key = key, Value = value });
                db.SaveChanges();
            }
            catch { }
        }

        /// <summary>
        /// Returns null both for a missing key and for any database error, and callers treat null,
        /// empty and whitespace the same way through IsNullOrWhiteSpace.
        /// </summary>
        private static string? GetSetting(string key)
        {
            try
            {
                using var db = new LogbookDbContext();
                return db.AppSettings.FirstOrDefault(x => x.Key == key)?.Value;
            }
            catch { return null; }
        }

        // ── Colour helpers ────────────────────────────────────────────────────

        private static SolidColorBrush Green  => new(Color.FromRgb(0x6a, 0xb0, 0x4c));
        /// <summary>
        /// Each of these properties builds a new brush on every access instead of sharing one
        /// instance.
        /// </summary>
        private static SolidColorBrush Amber  => new(Color.FromRgb(0xcc, 0x88, 0x00));
        private static SolidColorBrush Red    => new(Color.FromRgb(0xcc, 0x33, 0x33));
        private static SolidColorBrush Gray   => new(Color.FromRgb(0x66, 0x66, 0x66));

        // ── Step navigation ───────────────────────────────────────────────────

        private void ShowStep(int step)
        {
            _currentStep = step;

            // Exactly one panel is visible at a time; the others are collapsed so they take no
            // layout space.
            Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            Step4Panel.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            Step5Panel.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

            TxtStepLabel.Text = $"Step {step} of {TotalSteps}";

            // Dot indicators
            Dot1.Fill = step >= 1 ? new SolidColorBrush(Color.FromRgb(0x00,0x7a,0xcc)) : new SolidColorBrush(Color.FromRgb(0x3c,0x3c,0x3c));
            // A dot takes the first colour when its step is at or before the current one, so on
            // step 3 dots 1 to 3 are filled and dots 4 and 5 are not.
            Dot2.Fill = step >= 2 ? new SolidColorBrush(Color.FromRgb(0x00,0x7a,0xcc)) : new SolidColorBrush(Color.FromRgb(0x3c,0x3c,0x3c));
            Dot3.Fill = step >= 3 ? new SolidColorBrush(Color.FromRgb(0x00,0x7a,0xcc)) : new SolidColorBrush(Color.FromRgb(0x3c,0x3c,0x3c));
            Dot4.Fill = step >= 4 ? new SolidColorBrush(Color.FromRgb(0x00,0x7a,0xcc)) : new SolidColorBrush(Color.FromRgb(0x3c,0x3c,0x3c));
            Dot5.Fill = step >= 5 ? new SolidColorBrush(Color.FromRgb(0x00,0x7a,0xcc)) : new SolidColorBrush(Color.FromRgb(0x3c,0x3c,0x3c));

            // Back button
            BtnBack.Visibility = step > 1 ? Visibility.Visible : Visibility.Hidden;

            // Sets title, blurb and button state for each step. Step 1 hides Skip, so the root
            // folder cannot be skipped; step 2 leaves the Primary label to UpdatePrimaryForStep2;
            // step 5 labels Primary "Finish" because AdvanceOrFinish closes the window from there.
            switch (step)
            {
                case 1:
                    TxtStepTitle.Text = "Set your imaging root folder";
                    TxtStepBlurb.Text = "All imagery and projects will be organized under this location. " +
                                        "You can change it any time later in Settings.";
                    BtnSkip.Visibility = Visibility.Collapsed;
                    BtnPrimary.Content = "Next";
                    // Primary on step 1 is enabled only when the path box is not blank.
                    UpdatePrimaryEnabledForStep1();
                    break;

                case 2:
                    TxtStepTitle.Text = "Install the star catalog";
                    TxtStepBlurb.Text = "Download the Tycho-2 catalog so the Image Annotator " +
                                        "can label stars instantly and offline.";
                    BtnSkip.Visibility = Visibility.Visible;
                    BtnSkip.IsEnabled = true;
                    // Re-checks the catalog each time step 2 is shown, so the button shows Next or
                    // Download according to what is on disk now.
                    RefreshCatalogStatus();
                    UpdatePrimaryForStep2();
                    break;

                case 3:
                    TxtStepTitle.Text = "Set up ASTAP";
                    TxtStepBlurb.Text = "ASTAP is the primary plate solver. " +
                                        "We'll check the default install location.";
                    BtnSkip.Visibility = Visibility.Visible;
                    BtnSkip.IsEnabled = true;
                    BtnPrimary.Content = "Next";
                    BtnPrimary.IsEnabled = true;
                    break;

                case 4:
                    TxtStepTitle.Text = "Add Astrometry.net key (optional)";
                    TxtStepBlurb.Text = "Used as a fallback plate solver when ASTAP can't solve a frame.";
                    BtnSkip.Visibility = Visibility.Visible;
                    BtnSkip.IsEnabled = true;
                    BtnPrimary.Content = "Next";
                    BtnPrimary.IsEnabled = true;
                    break;

                case 5:
                    TxtStepTitle.Text = "Connect Stellarium (optional)";
                    TxtStepBlurb.Text = "If you have Stellarium installed, we can detect it for one-click target import.";
                    BtnSkip.Visibility = Visibility.Visible;
                    BtnSkip.IsEnabled = true;
                    BtnPrimary.Content = "Finish";
                    BtnPrimary.IsEnabled = true;
                    break;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // The Back button is also disabled during a download, and this check stops the click
            // as well.
            if (_catalogDownloading) return;   // block back while downloading
            // Back never goes below step 1 and saves nothing; values already saved stay in the
            // settings.
            if (_currentStep > 1) ShowStep(_currentStep - 1);
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            if (_catalogDownloading) return;
            AdvanceOrFinish();
        }

        /// <summary>
        /// Primary does step-specific work before advancing. Steps 3 and 5 fall to the default
        /// case, because their values are saved by the browse and "use detected" buttons, not by
        /// Next.
        /// </summary>
        private async void BtnPrimary_Click(object sender, RoutedEventArgs e)
        {
            switch (_currentStep)
            {
                case 1:
                    // Create the root now so a folder that doesn't exist yet can be used
                    EnsureRootCreatedThenAdvance();
                    // If the folder could not be created, the path is still invalid and the wizard
                    // stays on step 1 with no message beyond the status line.
                    if (IsValidRoot(TxtImageRoot.Text))
                    {
                        AdvanceOrFinish();
                    }
                    break;

                case 2:
                    // When the catalog is missing the first click only downloads and stays on step
                    // 2; after a successful install the button reads Next and a second click
                    // advances.
                    if (_catalogInstalled)
                    {
                        AdvanceOrFinish();
                    }
                    else
                    {
                        // Trigger download
                        await StartCatalogDownload();
                    }
                    break;

                case 4:
                    var key = TxtAstrometryKey.Text.Trim();
                    // A blank key is not saved, so clearing the box does not remove a key that was
                    // already stored.
                    if (!string.IsNullOrWhiteSpace(key)) SaveSetting(AstrometryApiKeyKey, key);
                    AdvanceOrFinish();
                    break;

                default:
                    AdvanceOrFinish();
                    break;
            }
        }

        private void AdvanceOrFinish()
        {
            // Before the last step this just shows the next panel; on the last step it stores the
            // completion flag, sets DialogResult and closes, and OnClosing then runs.
            if (_currentStep < TotalSteps)
            {
                ShowStep(_currentStep + 1);
            }
            else
            {
                SaveSetting(CompletedKey, "true");
                DialogResult = true;
                Close();
            }
        }

        // ── Step 1: Image root ────────────────────────────────────────────────

        private void LoadStep1State()
        {
            // A stored root takes priority over the default proposal, even if that folder no
            // longer exists; UpdateRootStatus then shows it as not yet created.
            var saved = GetSetting(ImageRootKey);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                TxtImageRoot.Text = saved;
                UpdateRootStatus(saved);
                return;
            }

            // Default proposal
            var defaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "AstroPM");
            // The default is a folder named AstroPM under the user's Pictures folder. If it
            // already exists, UpdateRootStatus saves it at once.
            TxtImageRoot.Text = defaultPath;
            UpdateRootStatus(defaultPath);
        }

        private void BtnBrowseRoot_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select Imaging Root Folder" };
            // The dialog opens at the current path only if that folder exists; otherwise it keeps
            // its own default location.
            if (!string.IsNullOrWhiteSpace(TxtImageRoot.Text) && Directory.Exists(TxtImageRoot.Text))
                dlg.InitialDirectory = TxtImageRoot.Text;
            if (dlg.ShowDialog() == true)
            {
                TxtImageRoot.Text = dlg.FolderName;
                UpdateRootStatus(dlg.FolderName);
            }
        }

        /// <summary>
        /// Used after step 1's folder creation: the path must be non-blank and must exist as a
        /// directory.
        /// </summary>
        private static bool IsValidRoot(string? path) =>
            !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

        /// <summary>
        /// Three states: blank is gray, an existing folder is green and saved right away, and a
        /// missing folder is amber and is not saved until EnsureRootCreatedThenAdvance creates it.
        /// </summary>
        private void UpdateRootStatus(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                RootStatusDot.Fill = Gray;
                TxtRootStatus.Text = "No folder selected.";
            }
            else if (Directory.Exists(path))
            {
                RootStatusDot.Fill = Green;
                TxtRootStatus.Text = $"Ready — {path}";
                SaveSetting(ImageRootKey, path);   // save early so other wizard steps can use it
            }
            else
            {
                RootStatusDot.Fill = Amber;
                TxtRootStatus.Text = "Folder doesn't exist yet — it will be created when you click Next.";
            }

            UpdatePrimaryEnabledForStep1();
        }

        /// <summary>
        /// Checks only that the box is not blank, not that the folder exists, because clicking Next
        /// creates a missing folder.
        /// </summary>
        private void UpdatePrimaryEnabledForStep1()
        {
            // Outside step 1 this returns at once, so calls from UpdateRootStatus cannot change
            // the Primary button of another step.
            if (_currentStep != 1) return;
            var path = TxtImageRoot.Text?.Trim() ?? "";
            BtnPrimary.IsEnabled = !string.IsNullOrWhiteSpace(path);
        }

        // ── Step 2: Star catalog ──────────────────────────────────────────────

        private void RefreshCatalogStatus()
        {
            // A non-null info means the catalog is installed. The size is shown in mebibytes with
            // one decimal, so 52,428,800 bytes shows as 50.0 MB.
            var info = AstroPMStarCatalog.GetInfo(AstroPMStarCatalog.Tier.Named);
            if (info is not null)
            {
                _catalogInstalled = true;
                CatalogStatusDot.Fill  = Green;
                TxtCatalogStatus.Text  = $"Installed: {info.StarCount:N0} stars, {info.FileSizeBytes / 1024.0 / 1024.0:F1} MB.";
            }
            else
            {
                _catalogInstalled = false;
                CatalogStatusDot.Fill  = Gray;
                TxtCatalogStatus.Text  = "Not installed.";
            }
        }

        private void UpdatePrimaryForStep2()
        {
            if (_catalogInstalled)
            {
                BtnPrimary.Content   = "Next";
                BtnPrimary.IsEnabled = true;
            }
            else
            {
                BtnPrimary.Content   = "Download";
                // While a download is running the button stays on Download but disabled, so a
                // second download cannot be started.
                BtnPrimary.IsEnabled = !_catalogDownloading;
            }
        }

        /// <summary>
        /// Runs the install for the Named tier and keeps the wizard locked until it ends. On
        /// success the status is read again from disk; on failure the catalog stays not installed,
        /// so the Primary button shows Download again for a retry.
        /// </summary>
        private async Task StartCatalogDownload()
        {
            // The flag is set before anything is awaited, so the Back, Skip and close guards apply
            // for the whole download.
            _catalogDownloading  = true;
            BtnPrimary.IsEnabled = false;
            BtnSkip.IsEnabled    = false;
            BtnBack.IsEnabled    = false;
            CatalogProgressPanel.Visibility = Visibility.Visible;
            CatalogProgress.Value  = 0;
            TxtCatalogProgress.Text = "Starting…";
            // A failed earlier try left the text red.
            TxtCatalogProgress.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
            CatalogStatusDot.Fill  = Amber;
            TxtCatalogStatus.Text  = "Downloading...";

            _catalogCts = new CancellationTokenSource();
            // Progress<T> is created on the UI thread, so each report runs its callback there and
            // can set the controls directly. Percent is scaled by 100, so a report of 0.42 shows
            // as 42.
            var progress = new Progress<StarCatalogInstaller.Progress>(p =>
            {
                CatalogProgress.Value   = p.Percent * 100;
                TxtCatalogProgress.Text = $"{p.Phase} — {p.Message}";
            });

            try
            {
                await StarCatalogInstaller.InstallAsync(AstroPMStarCatalog.Tier.Named, progress, _catalogCts.Token);
                // Success is shown by reading the catalog info again, not by trusting the install
                // call, so the dot and _catalogInstalled reflect what is on disk.
                RefreshCatalogStatus();
                TxtCatalogProgress.Text = "Done.";
            }
            catch (OperationCanceledException)
            {
                TxtCatalogProgress.Text = "Cancelled.";
            }
            catch (Exception ex)
            {
                // Sets the red text that the next attempt clears with ClearValue at the start of
                // this method.
                TxtCatalogProgress.Foreground = Red;
                TxtCatalogProgress.Text       = $"Install failed: {ex.Message}";
                CatalogStatusDot.Fill          = Red;
                TxtCatalogStatus.Text          = "Install failed.";
            }
            finally
            {
                // Runs on success, cancellation and failure alike: the token source is released,
                // the lock is lifted, and the Primary button is set from the refreshed state.
                _catalogCts?.Dispose();
                _catalogCts          = null;
                _catalogDownloading  = false;
                BtnSkip.IsEnabled    = true;
                BtnBack.IsEnabled    = true;
                UpdatePrimaryForStep2();
            }
        }

        // ── Step 3: ASTAP detect ──────────────────────────────────────────────

        private void LoadStep3DefaultDetect()
        {
            // Candidate locations are tried in this order and the first one that exists is used.
            var astapPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),         @"astap\astap.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),      @"astap\astap.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"astap\astap.exe"),
                @"C:\astap\astap.exe",
            };

            var saved = GetSetting(AstapPathKey);
            // A stored path wins only if the file still exists; a stale path falls through to
            // probing the default locations.
            if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved))
            {
                _detectedAstapPath = saved;
                TxtAstapPath.Text  = saved;
                AstapStatusDot.Fill = Green;
                TxtAstapStatus.Text = "Already configured.";
                // The "use detected" button is hidden because the stored path is already saved.
                BtnUseDetectedAstap.Visibility = Visibility.Collapsed;
                return;
            }

            // Takes the first candidate that exists; a path found here is only shown and is not
            // saved until the user clicks the "use detected" button.
            string? found = astapPaths.FirstOrDefault(File.Exists);

            if (found is not null)
            {
                _detectedAstapPath  = found;
                TxtAstapPath.Text   = found;
                AstapStatusDot.Fill = Green;
                TxtAstapStatus.Text = "Found in default location.";
                BtnUseDetectedAstap.Visibility = Visibility.Visible;
            }
            else
            {
                TxtAstapPath.Text   = "";
                AstapStatusDot.Fill = Gray;
                TxtAstapStatus.Text = "Not found in default location. Browse for it, or skip.";
                BtnUseDetectedAstap.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnUseDetectedAstap_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if detection found no path.
            if (string.IsNullOrWhiteSpace(_detectedAstapPath)) return;
            SaveSetting(AstapPathKey, _detectedAstapPath);
            AstapStatusDot.Fill = Green;
            TxtAstapStatus.Text = "Saved.";
            BtnUseDetectedAstap.Visibility = Visibility.Collapsed;
        }

        private void BtnBrowseAstap_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Select ASTAP Executable",
                Filter = "ASTAP Executable|astap.exe;astap_cli.exe|All Executables|*.exe",
                CheckFileExists = true
            };

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "astap");
            // Opens in Program Files\astap only when that folder exists.
            if (Directory.Exists(dir)) dlg.InitialDirectory = dir;

            if (dlg.ShowDialog() == true)
            {
                TxtAstapPath.Text   = dlg.FileName;
                SaveSetting(AstapPathKey, dlg.FileName);
                AstapStatusDot.Fill = Green;
                TxtAstapStatus.Text = "Saved.";
                BtnUseDetectedAstap.Visibility = Visibility.Collapsed;
            }
        }

        // ── Step 4: Astrometry.net key ────────────────────────────────────────

        private void LoadStep4State()
        {
            // Only fills the box and marks it green when a key is stored; otherwise the XAML
            // defaults stay as they are.
            var saved = GetSetting(AstrometryApiKeyKey);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                TxtAstrometryKey.Text          = saved;
                AstrometryStatusDot.Fill        = Green;
                TxtAstrometryStatus.Text        = "Already configured.";
            }
        }

        // ── Step 5: Stellarium detect ─────────────────────────────────────────

        private void LoadStep5DefaultDetect()
        {
            // Unlike the ASTAP probe, only the two Program Files locations are checked.
            var programFilesPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),         @"Stellarium\stellarium.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),      @"Stellarium\stellarium.exe"),
            };

            var saved = GetSetting(StellariumPathKey);
            // Same rule as ASTAP: a stored path is used only if the file is still there.
            if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved))
            {
                _detectedStellariumPath           = saved;
                TxtStellariumPath.Text            = saved;
                StellariumStatusDot.Fill          = Green;
                TxtStellariumStatus.Text          = "Already configured.";
                BtnUseDetectedStellarium.Visibility = Visibility.Collapsed;
                return;
            }

            // A path found here is shown but not saved until the "use detected" button is clicked.
            string? found = programFilesPaths.FirstOrDefault(File.Exists);

            if (found is not null)
            {
                _detectedStellariumPath           = found;
                TxtStellariumPath.Text            = found;
                StellariumStatusDot.Fill          = Green;
                TxtStellariumStatus.Text          = "Found in default location.";
                BtnUseDetectedStellarium.Visibility = Visibility.Visible;
            }
            else
            {
                TxtStellariumPath.Text            = "";
                StellariumStatusDot.Fill          = Gray;
                TxtStellariumStatus.Text          = "Not found in default location. Browse for it, or skip.";
                BtnUseDetectedStellarium.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnUseDetectedStellarium_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if detection found no path.
            if (string.IsNullOrWhiteSpace(_detectedStellariumPath)) return;
            SaveSetting(StellariumPathKey, _detectedStellariumPath);
            // The default port is written only when no port is stored yet. A port the user
            // configured elsewhere is kept, and the status text shows the stored port.
            if (string.IsNullOrWhiteSpace(GetSetting(StellariumPortKey)))
                SaveSetting(StellariumPortKey, "8090");
            StellariumStatusDot.Fill = Green;
            // Reads the port back from the settings, so the text shows the stored value, or
            // nothing if the write above failed.
            TxtStellariumStatus.Text = $"Saved (port set to {GetSetting(StellariumPortKey)}).";
            BtnUseDetectedStellarium.Visibility = Visibility.Collapsed;
        }

        private void BtnBrowseStellarium_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Select Stellarium Executable",
                Filter = "Stellarium|stellarium.exe|All Executables|*.exe",
                CheckFileExists = true
            };
            // The dialog starts in Program Files\Stellarium only if that folder exists.
            var progFiles = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Stellarium");
            if (Directory.Exists(progFiles)) dlg.InitialDirectory = progFiles;

            if (dlg.ShowDialog() == true)
            {
                TxtStellariumPath.Text = dlg.FileName;
                SaveSetting(StellariumPathKey, dlg.FileName);
                // Same port rule as the detected path: a stored port is kept, and only a missing
                // one is set to the default.
                if (string.IsNullOrWhiteSpace(GetSetting(StellariumPortKey)))
                    SaveSetting(StellariumPortKey, "8090");
                StellariumStatusDot.Fill = Green;
                TxtStellariumStatus.Text = $"Saved (port set to {GetSetting(StellariumPortKey)}).";
                BtnUseDetectedStellarium.Visibility = Visibility.Collapsed;
            }
        }

        // ── Window close guard ────────────────────────────────────────────────

        protected override void OnClosing(CancelEventArgs e)
        {
            // Block closing while a catalog download is in progress
            if (_catalogDownloading)
            {
                // This also blocks the title bar and system close while a download runs; the flag
                // is cleared in StartCatalogDownload's finally block.
                e.Cancel = true;   // don't close until download finishes
                return;
            }

            // Create image root folder if user typed a valid path
            EnsureRootCreatedThenAdvance();   // best-effort; doesn't block close

            // Runs for every close that is not blocked, including closing early or cancelling, so
            // a typed root folder is still created and saved.
            base.OnClosing(e);
        }

        /// <summary>Creates the chosen image root folder if it doesn't already exist.</summary>
        private void EnsureRootCreatedThenAdvance()
        {
            // Creates the typed root folder and saves it; it does not change the step, so
            // advancing is left to the caller. CreateDirectory does nothing for a folder that
            // already exists, and a creation error is caught and ignored. The path is saved only
            // if the folder exists afterwards, so an invalid or inaccessible path is never stored.
            var path = TxtImageRoot.Text?.Trim();
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                Directory.CreateDirectory(path);
            }
            catch { }
            // Save again in case the path was typed manually
            if (Directory.Exists(path)) SaveSetting(ImageRootKey, path);
        }
    }
}
