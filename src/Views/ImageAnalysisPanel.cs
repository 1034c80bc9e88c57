/*
 * Loads an astro image file on a background thread, shows an auto-stretched preview, and starts
 * star detection at once. The detection result decides which analysis buttons are enabled. The
 * autorun flag and the last opened file path are stored as key/value rows in the logbook database,
 * and the first time the panel loads or becomes visible, the last file is reopened if it still
 * exists. The window width switches the layout between a wide grid with a right column and a
 * tabbed layout. The sigma, R² and fit-model controls re-run detection under a cancellation token,
 * so a superseded run never updates the UI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Threading;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using Microsoft.Win32;

namespace JALVOTRO.AstroPM.Views
{
    public partial class ImageAnalysisPanel : UserControl
    {
        /// <summary>
        /// Stays true until InitializeComponent returns, so change handlers fired while the XAML
        /// applies initial values do not write settings to the database.
        /// </summary>
        private bool _loading        = true;
        /// <summary>
        /// Set on the first Loaded event; visibility changes before that are ignored, so nothing is
        /// refreshed before the control is in a window.
        /// </summary>
        private bool _initialized    = false;
        /// <summary>
        /// Makes RestoreSettings run only once, although RefreshSelectors runs on every Loaded and
        /// on every change to visible.
        /// </summary>
        private bool _hasRestoredSettings = false;
        private string? _loadedFilePath;
        private ImageData? _imageData;
        private int _binning = 1;   // current binning factor, shown beside the pixel size
        /// <summary>
        /// Null until detection has completed for the current image; the slider handlers re-run
        /// detection only when it is non-null. A new load clears it.
        /// </summary>
        private StarDetectionResult? _lastStarResult;
        private List<ArtifactMeasurement> _manualArtifacts = new();
        /// <summary>
        /// Zero means not yet known; the plate scale and the pixel size are reset to zero on every
        /// image load.
        /// </summary>
        private double _plateScaleArcsecPerPx    = 0;
        private double _pixelSizeUm              = 0;
        private double _focalRatio               = 0;
        private double _focalLengthMm            = 0;
        private Point  _panStart;
        private double _panOriginX, _panOriginY;
        private bool _isPanning, _isDustDrawing;
        private Point _dustDrawCenter;
        private Ellipse? _dustDrawPreview;
        private bool _isPSFDrawing;
        private Point _psfDrawStart;
        private System.Windows.Shapes.Rectangle? _psfDrawPreview;
        private TiltResult? _lastTiltForView;
        private ImageAnalyzer.ExposureResult? _lastExposureResult;

        private bool _tiltMainActive;
        /// <summary>
        /// These are used as AxisAngleRotation3D angles, which WPF measures in degrees.
        /// </summary>
        private double _tiltMainRotX = -10;
        private double _tiltMainRotZ = 0;
        private Point  _tiltMainDragStart;
        private bool   _isTiltMainDragging;
        private AxisAngleRotation3D? _tiltMainPitch;
        private AxisAngleRotation3D? _tiltMainYaw;

        /// <summary>
        /// Starts false to match the wide arrangement, so a first layout call for a wide window
        /// returns early without moving anything.
        /// </summary>
        private bool _imgAnalysisSmallMode = false;

        // Sigma-based star re-detection
        private CancellationTokenSource? _sigmaDetectionCts;
        private bool   _loupeActive   = false;
        private string? _activeOverlay;
        private bool _vigDragging;
        private string? _vigDragAxis;
        private VignetteResult? _lastVignetteResult;
        private double _vigSampleX = 0.5, _vigSampleY = 0.5;
        private const double ResBarMaxWidth        = 180.0;
        private const double TiltHeatMaxAlpha      = 180.0;   // heat map alpha at the widest HFR

        public ImageAnalysisPanel()
        {
            InitializeComponent();
            _loading = false;
            // Window.GetWindow only finds the window once the control sits in its visual tree, so
            // the width hookup waits for Loaded; the direct call applies the layout for the width
            // at that moment.
            Loaded += (_, _) =>
            {
                _initialized = true;
                RefreshSelectors();
                var win = Window.GetWindow(this);
                if (win != null)
                {
                    win.SizeChanged += (_, _) => UpdateImageAnalysisLayout(win.ActualWidth);
                    UpdateImageAnalysisLayout(win.ActualWidth);
                }
            };
            // Each time the panel becomes visible again, tool availability is re-checked; the
            // settings restore inside RefreshSelectors runs only the first time.
            IsVisibleChanged += (_, e) => { if (_initialized && e.NewValue is bool v && v) RefreshSelectors(); };
        }


    // =========================================================================
    // Adaptive layout  small monitors (<1800px)
    //
    // On narrow windows the image, the metadata and the external tools move
    // into tabs and the right column collapses; on wide windows they go back
    // into the grid and the right panel.
    // =========================================================================
    private void UpdateImageAnalysisLayout(double windowWidth)
    {
        // For example, a width of 1600 gives the tabbed layout and 1920 gives the wide one; while
        // the mode stays the same, resize events return here without re-parenting anything.
        bool isSmall = windowWidth < 1800;
        if (isSmall == _imgAnalysisSmallMode) return;
        _imgAnalysisSmallMode = isSmall;

        try
        {
            // The cast assumes the scroller's content is a StackPanel and throws otherwise; the
            // catch below logs that.
            var rightContent = (StackPanel)RightPanelScroller.Content;

            // Remove children — detach both; re-add to correct locations.
            ImageAnalysisRoot.Children.Remove(ImageDisplayGrid);
            // A WPF element can have only one logical parent, so every moved element is detached
            // from all of its possible homes first; the same sequence then works whichever mode
            // the panel was in.
            ImageAnalysisRoot.Children.Remove(RightPanelScroller);
            rightContent.Children.Remove(HeaderInfoPanel);
            rightContent.Children.Remove(ExternalToolsPanel);
            TabImage.Content    = null;
            TabMetadata.Content = null;
            TabExtTools.Content = null;

            if (isSmall)
            {
                // A zero width hides the right column; the scroller is still placed in column 3,
                // but without the header and tools panels that now live in the tabs.
                RightColumnDef.Width = new GridLength(0);
                TabImage.Content    = ImageDisplayGrid;
                TabMetadata.Content = HeaderInfoPanel;
                TabExtTools.Content = ExternalToolsPanel;
                ImageAnalysisRoot.Children.Add(RightPanelScroller);
                Grid.SetColumn(RightPanelScroller, 3);
                ImageAnalysisTabs.Visibility = System.Windows.Visibility.Visible;
                ImageAnalysisTabs.SelectedIndex = 0;
            }
            else
            {
                RightColumnDef.Width = new GridLength(260);
                ImageAnalysisRoot.Children.Add(ImageDisplayGrid);
                Grid.SetColumn(ImageDisplayGrid, 2);
                Grid.SetColumnSpan(ImageDisplayGrid, 1);
                // Inserting at index 0 puts the header back at the top of the right panel; the
                // tools panel goes back at the end.
                rightContent.Children.Insert(0, HeaderInfoPanel);
                rightContent.Children.Add(ExternalToolsPanel);
                ImageAnalysisRoot.Children.Add(RightPanelScroller);
                Grid.SetColumn(RightPanelScroller, 3);
                ImageAnalysisTabs.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        catch (Exception ex) { Debug.WriteLine($"UpdateImageAnalysisLayout error: {ex.Message}"); }
    }


        private void RefreshSelectors()
        {
            if (!_hasRestoredSettings)
            {
                _hasRestoredSettings = true;
                RestoreSettings();
            }
            CheckToolAvailability();
        }

        // =====================================================================
        // Settings persistence
        // =====================================================================

        private void SaveSettings()
        {
            // Skipped during construction; an empty path is never stored.
            if (_loading) return;
            if (!string.IsNullOrEmpty(_loadedFilePath))
                SaveSetting("ImgAnalysis_LastFilePath", _loadedFilePath);
        }

        private void RestoreSettings()
        {
            using var db = new LogbookDbContext();

            // A missing or unparseable value leaves the checkbox at its XAML default.
            var autorun = db.AppSettings.FirstOrDefault(s => s.Key == "ImgAnalysis_Autorun");
            if (autorun != null && bool.TryParse(autorun.Value, out bool ar))
                ChkAutorun.IsChecked = ar;

            var lastFile = db.AppSettings.FirstOrDefault(s => s.Key == "ImgAnalysis_LastFilePath");
            // The file is reopened only if it still exists on disk; otherwise the panel stays
            // empty.
            if (lastFile != null && !string.IsNullOrEmpty(lastFile.Value)
                && System.IO.File.Exists(lastFile.Value))
            {
                _loadedFilePath = lastFile.Value;
                TxtFilePath.Text = System.IO.Path.GetFileName(_loadedFilePath);
                TxtFilePath.ToolTip = _loadedFilePath;
                // The task is discarded; errors after the reset are caught inside
                // LoadAndDisplayImageAsync and shown in LoadingText.
                _ = LoadAndDisplayImageAsync();
            }
        }

        private void ChkAutorun_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            SaveSetting("ImgAnalysis_Autorun", (ChkAutorun.IsChecked == true).ToString());
        }

        private static int LoadSavedId(LogbookDbContext db, string key)
        {
            var setting = db.AppSettings.FirstOrDefault(s => s.Key == key);
            // Returns 0 when the key is missing or its value is not an integer.
            return (setting != null && int.TryParse(setting.Value, out int id)) ? id : 0;
        }

        private static void SaveSetting(string key, string value)
        {
            using var db = new LogbookDbContext();
            // Upsert: if a row with the key exists, the first match is updated, otherwise a row is
            // added. Each call uses its own context and saves at once.
            var setting = db.AppSettings.FirstOrDefault(s => s.Key == key);
            if (setting != null) setting.Value = value;
            else db.AppSettings.Add(new AppSetting { Key = key, Value = value });
            db.SaveChanges();
        }

        /// <summary>
        /// Programmatically open and analyse the given FITS file.
        /// </summary>
        public void LoadImageFromPath(string filePath)
        {
            // A null, empty or nonexistent path is ignored silently, and the current image stays.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return;

            _loadedFilePath = filePath;
            TxtFilePath.Text = System.IO.Path.GetFileName(_loadedFilePath);
            TxtFilePath.ToolTip = _loadedFilePath;

            SaveSetting("ImgAnalysis_LastFilePath", _loadedFilePath);

            _ = LoadAndDisplayImageAsync();
        }


        private void BtnOpenImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title  = "Open Astro Image",
                Filter = "Astro Images|*.fit;*.fits;*.fts;*.xisf|All Files|*.*"
            };
            // ShowDialog returns a nullable bool; cancel or close gives false, and nothing
            // changes.
            if (dialog.ShowDialog() != true) return;

            _loadedFilePath = dialog.FileName;
            TxtFilePath.Text = System.IO.Path.GetFileName(_loadedFilePath);
            TxtFilePath.ToolTip = _loadedFilePath;

            SaveSetting("ImgAnalysis_LastFilePath", _loadedFilePath);

            _ = LoadAndDisplayImageAsync();
        }

        private async Task LoadAndDisplayImageAsync()
        {
            if (string.IsNullOrEmpty(_loadedFilePath)) return;

            // Every result, overlay and zoom state from the previous image is cleared before
            // loading, so stale measurements are never shown against the new frame.
            PlaceholderText.Visibility = Visibility.Collapsed;
            LoadingText.Visibility = Visibility.Visible;
            PreviewImage.Source = null;
            LoadingText.Text = "Loading image…";
            _lastStarResult = null;
            _plateScaleArcsecPerPx = 0;
            _pixelSizeUm = 0;
            _manualArtifacts.Clear();
            AstapResults.Visibility = Visibility.Collapsed;
            TxtAstapStatus.Text = "";
            ClearOverlay(); HideTiltMainView();
            ResetZoom();
            StarDetectionResults.Visibility = Visibility.Collapsed;
            ImageStatsBar.Visibility = Visibility.Collapsed;
            ResetAllResults();
            // The analysis buttons stay disabled until a detection run finishes without a
            // FailReason; ReRunStarDetectionAsync turns them back on.
            BtnAnalyzeTilt.IsEnabled       = false;
            BtnAnalyzeVignetting.IsEnabled = false;
            BtnAnalyzeCollimation.IsEnabled = false;
            BtnAnalyzeEccentricity.IsEnabled = false;
            BtnAnalyzeDust.IsEnabled         = false;
            BtnShowStarDetection.IsEnabled   = false;  TxtAnalysisHint.Text = "Run Star Detection first";
            TxtAnalysisHint.Visibility = Visibility.Visible;
            TxtStarDetectionStatus.Text = "";
            TxtStarDetectionStatus.Foreground = MakeBrush("#888888");

            try
            {
                // The path is copied into a local before the background call, so that work reads
                // the value as it was when this load started.
                string filePath = _loadedFilePath;
                var imageData = await Task.Run(() => ImageLoader.LoadImageData(filePath, 2500));

                // A null result or zero pixels counts as a failure; the loading text stays visible
                // with the failure message.
                if (imageData == null || imageData.Pixels.Length == 0)
                {
                    LoadingText.Text = "Failed to load image.";
                    return;
                }

                _imageData = imageData;

                TxtImageDimensions.Text = $"{imageData.OriginalWidth} x {imageData.OriginalHeight}";

                // GetExtension gives an empty string when there is no extension, and the null
                // checks give "" for a null result; an unknown extension is shown as is.
                string ext = System.IO.Path.GetExtension(_loadedFilePath)?.TrimStart('.').ToUpperInvariant() ?? "";
                // For example, "m31.fit" gives "FIT" and is shown as "FITS".
                string fileType = ext switch
                {
                    "FITS" or "FIT" or "FTS"                => "FITS",
                    "XISF"                                  => "XISF",
                    "CR2" or "CR3" or "NEF" or "ARW" or "RAF" or "DNG" => "RAW",
                    _                                       => ext
                };

                float pixMax = float.MinValue;
                { foreach (var v in imageData.Pixels) if (!float.IsNaN(v) && !float.IsInfinity(v) && v > pixMax) pixMax = v; }
                int  bitDepth     = ImageAnalyzer.InferBitDepthPublic(pixMax, imageData.Headers);
                // For example, 32 gives "32-bit Float" and 16 gives "16-bit".
                string bitDepthStr = bitDepth == 32 ? "32-bit Float" : $"{bitDepth}-bit";

                TxtFileType.Text = fileType;
                TxtBitDepth.Text = bitDepthStr;
                FileInfoPanel.Visibility = Visibility.Visible;
                ApplyCurrentStretch();

                LoadingText.Visibility = Visibility.Collapsed;

                PopulateHeaderMetadata(imageData);
                // Opening a frame records it as inspected for the project whose folder holds it.
                _ = SubFrameInspectionService.MarkInspectedAsync(new[] { filePath });

                // Detection starts automatically through the same handler as its button; this runs
                // on the UI thread after the await.
                BtnRunStarDetection_Click(this, new RoutedEventArgs());
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Error: " + ex.Message;
                Debug.WriteLine($"LoadAndDisplayImage error: {ex}");
            }
        }

        private void ApplyCurrentStretch()
        {
            if (_imageData == null) return;
            // The slider value is passed as the stretch strength, so every slider move rebuilds
            // the whole preview bitmap.
            double kSigma = StretchSlider.Value;
            var bmp = AutoStretch.CreateStretchedBitmap(_imageData, kSigma);
            PreviewImage.Source = bmp;
        }

        private void StretchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can fire during InitializeComponent before any image exists, and before
            // StretchText is assigned.
            if (_imageData == null) return;
            if (StretchText != null)
                StretchText.Text = $"{StretchSlider.Value:F1}x";
            ApplyCurrentStretch();
        }

        private void CmbFitModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against SelectionChanged firing during InitializeComponent before
            // PanelR2Filter is assigned.
            if (PanelR2Filter == null) return;
            string? model = (CmbFitModel.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            // The R² filter panel is shown only for the Moffat4 model.
            bool isMoffat4 = model == "Moffat4";
            PanelR2Filter.Visibility = isMoffat4 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void R2Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (R2Text != null)
                R2Text.Text = $"{R2Slider.Value:F2}";
            // If detection already done, re-run star detection with the new filter
            if (_imageData != null && _lastStarResult != null)
            {
                // Cancelling the previous source marks any detection still running as superseded;
                // only the run tied to the newest token may publish results.
                _sigmaDetectionCts?.Cancel();
                _sigmaDetectionCts = new System.Threading.CancellationTokenSource();
                _ = ReRunStarDetectionAsync(_sigmaDetectionCts.Token);
            }
        }

        private void SigmaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SigmaText != null)
                SigmaText.Text = $"{SigmaSlider.Value:F1}";
            if (_imageData != null && _lastStarResult != null)
            {
                _sigmaDetectionCts?.Cancel();
                _sigmaDetectionCts = new CancellationTokenSource();
                _ = ReRunStarDetectionAsync(_sigmaDetectionCts.Token);
            }
        }

        /// <summary>
        /// The caller must pass a token from a fresh CancellationTokenSource, which becomes the one
        /// stored in _sigmaDetectionCts.
        /// </summary>
        private async Task ReRunStarDetectionAsync(CancellationToken ct)
        {
            if (_imageData == null || _lastStarResult == null) return;

            // All control values are read here on the UI thread, because WPF controls cannot be
            // read from the Task.Run thread.
            var imageData = _imageData;
            float detSigma = (float)SigmaSlider.Value;
            string model = (CmbFitModel.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Auto";
            float r2f = (float)R2Slider.Value;
            try
            {
                TxtStarDetectionStatus.Text       = "";
                TxtStarDetectionStatus.Foreground = MakeBrush("#888888");

                var result = await Task.Run(() =>
                    ImageAnalyzer.RunStarDetection(imageData,
                        detThreshSigma: detSigma,
                        fitModel: model,
                        psfR2: r2f),
                    ct);

                // The token passed to Task.Run only stops a run that has not started; a superseded
                // run that finishes anyway is dropped here, so an older result cannot overwrite a
                // newer one.
                if (ct.IsCancellationRequested) return;

                _lastStarResult = result;

                // A null FailReason means success: green status and the star-based analyses
                // enabled; otherwise the reason is shown in red.
                TxtStarDetectionStatus.Text = result.FailReason ?? "";
                TxtStarDetectionStatus.Foreground = result.FailReason != null
                    ? MakeBrush("#e57373") : MakeBrush("#4caf50");
                StarDetectionResults.Visibility = Visibility.Visible;
                ShowStarDetectionResult(result);
                // The star overlay is redrawn only while it is the active overlay, so it follows
                // the new detection.
                if (_activeOverlay == "stars") DrawStarOverlay();
                BtnAnalyzeTilt.IsEnabled       = result.FailReason == null;
                BtnAnalyzeVignetting.IsEnabled = result.FailReason == null;
                BtnAnalyzeCollimation.IsEnabled = result.FailReason == null;
                BtnAnalyzeEccentricity.IsEnabled = result.FailReason == null;
                // Dust analysis does not depend on detected stars, so it is enabled even when
                // detection fails.
                BtnAnalyzeDust.IsEnabled         = true;  // no star dependency
                BtnShowStarDetection.IsEnabled   = result.FailReason == null;
                TxtAnalysisHint.Visibility = result.FailReason == null ? Visibility.Collapsed : Visibility.Visible;
                PopulateAirmassInHeader(result);
                // Runs after the airmass is filled in, so any autorun analysis works on the new
                // detection result.
                AutoRunAnalysisIfEnabled();
            }
            catch (OperationCanceledException) { /* newer request already queued */ }
            catch (Exception ex)
            {
                Debug.WriteLine($"ReRunStarDetection error: {ex}");
            }
        }
}
}
