/*
 * A WPF window collects measured candidate stars from saved frames into an observable list bound
 * to a grid. It re-runs StarCalibration's per-star computation and zeropoint fit whenever a star
 * is added or a row is edited, and it saves the last fit as a CalibrationResult. Each row is
 * wrapped in a CalStarVM, which writes edits into the underlying CalStar and then calls back into
 * RecomputeAndRefit, so the cached zeropoint, scatter, count and FWHM track the latest fit. Call
 * SetContext before adding stars: without a context, per-star values are not recomputed and Save
 * refuses. Clear drops both the stars and the context.
 */
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>
    /// Session-scoped star-calibration panel: per-saved-frame star rows with estimated
    /// or user-set spectral type, a live zeropoint fit, and one-click save via
    /// StarCalibration.
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        public CalibrationWindow()
        {
            InitializeComponent();
            // Binding the grid to the same collection lets Add and Clear on _stars update the rows
            // with no manual refresh.
            GridStars.ItemsSource = _stars;
        }

        // The optics/frame the stars were measured against (zeropoint is per-band).
        public sealed record CalibrationContext(string FilterName, double FilterCenterNm,
            double EGain, double Exptime, string CameraName, string ScopeName);
        private CalibrationContext? _ctx;
        private readonly ObservableCollection<CalStarVM> _stars = new();
        /// <summary>
        /// These hold the results of the last RecomputeAndRefit. BtnSave_Click reads them instead
        /// of refitting, so every change must go through a refit.
        /// </summary>
        private double _lastZp, _lastScatter, _lastFwhm;
        private int _lastN;

        public void SetContext(CalibrationContext ctx)
        {
            // Filters are compared by canonical key, so spellings that map to the same band raise
            // no warning. A different filter only shows a warning; the new context still replaces
            // the old one.
            if (_ctx != null &&
                !string.Equals(ExposureCalculator.CanonicalFilterKey(_ctx.FilterName),
                               ExposureCalculator.CanonicalFilterKey(ctx.FilterName),
                               StringComparison.Ordinal))
                TxtHint.Text = $"⚠ This frame's filter ({ctx.FilterName}) differs from the session's " +
                               $"({_ctx.FilterName}). Zeropoints are per-band — Clear and start over for " +
                               $"a different filter.";
            _ctx = ctx;
            UpdateContextLabel();
        }

        /// <summary>Add a measured candidate star (from a saved frame) to the fit.</summary>
        public void AddStar(CalStar s)
        {
            // The row gets RecomputeAndRefit as its change callback, so later grid edits refit the
            // whole set.
            _stars.Add(new CalStarVM(s, RecomputeAndRefit));
            RecomputeAndRefit();
        }

        // ── fit + labels ───────────────────────────────────────────────────────

        public void RecomputeAndRefit()
        {
            // Without a context, the per-star values are not recomputed. The fit still runs on
            // whatever values the models already carry.
            if (_ctx != null)
                foreach (var v in _stars)
                    StarCalibration.Compute(v.Model, _ctx.FilterCenterNm, _ctx.EGain, _ctx.Exptime);

            var (zp, scatter, n) = StarCalibration.Fit(_stars.Select(v => v.Model));
            _lastFwhm = StarCalibration.MeasuredFwhm(_stars.Select(v => v.Model));
            _lastZp = zp; _lastScatter = scatter; _lastN = n;

            // Refresh raises change notifications so the cells show the values that Compute and
            // Fit just wrote into each model, such as the outlier flag behind Note.
            foreach (var v in _stars) v.Refresh();

            if (n == 0) TxtResult.Text = "Add stars to compute a zeropoint.";
            else TxtResult.Text = $"Zeropoint = {zp:F2}  ±{scatter:F2} mag   ({n} star{(n == 1 ? "" : "s")})" +
                             (_lastFwhm > 0 ? $"   ·   FWHM ≈ {_lastFwhm:F1}\"" : "");
        }

        private void UpdateContextLabel()
        {
            TxtContext.Text = _ctx == null
                ? "No frame yet."
                : $"Filter: {_ctx.FilterName}    Exposure: {_ctx.Exptime:0.#}s    " +
                  $"EGAIN: {_ctx.EGain:0.###} e⁻/ADU    {_ctx.CameraName} / {_ctx.ScopeName}";
        }

        // ── footer ─────────────────────────────────────────────────────────────

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // The stars are cleared before the refit, so the fit sees n = 0. That resets the
            // result text and sets _lastN to 0, which blocks Save until stars are added again.
            _stars.Clear();
            _ctx = null;
            UpdateContextLabel();
            RecomputeAndRefit();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Both checks are needed: _lastN comes from the last fit, and _ctx supplies the
            // filter, optics and exposure for the saved record.
            if (_ctx == null || _lastN == 0)
            {
                DarkMessageBox.Show("Add at least one usable star first.", "Calibration");
                return;
            }
            // The timestamp is UTC in the round-trip "o" format.
            var result = new CalibrationResult(_ctx.FilterName, _lastZp, _lastScatter, _lastN,
                _ctx.CameraName, _ctx.ScopeName, _ctx.Exptime, _ctx.EGain,
                DateTime.UtcNow.ToString("o"), _lastFwhm);
            StarCalibration.Save(result);
            string seeing = _lastFwhm > 0
                ? $"\nMeasured FWHM ≈ {_lastFwhm:F1}\" (seeds the calculator's seeing)." : "";
            DarkMessageBox.Show(
                $"Saved zeropoint {_lastZp:F2} ±{_lastScatter:F2} for band " +
                $"{ExposureCalculator.CanonicalFilterKey(_ctx.FilterName)} ({_lastN} stars).{seeing}\n\n" +
                "The exposure calculator's exoplanet mode will now use it for this filter.",
                "Calibration");
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>
    /// DataGrid row binding a CalStar to editable text. Editing Type marks the
    /// row's color as user-set; editing Type or Included triggers a refit.
    /// </summary>
    public sealed class CalStarVM : INotifyPropertyChanged
    {
        private readonly Action _onChanged;
        public CalStar Model { get; }

        public CalStarVM(CalStar s, Action onChanged)
        {
            Model = s;
            _onChanged = onChanged;
        }

        public string Name => Model.Name;
        public string VDisplay => Model.VMag.ToString("F2");

        public bool Included
        {
            get => Model.Included;
            // Toggling inclusion refits every row through the callback, not just this one.
            set { Model.Included = value; _onChanged(); }
        }

        public string Type
        {
            get => Model.SpectralClass.ToString();
            set
            {
                // Only the first non-space character is kept, upper-cased, so "k5" becomes 'K';
                // empty or whitespace input falls back to 'G'. If the class is unchanged, the
                // setter returns early and skips a refit.
                char c = !string.IsNullOrWhiteSpace(value) ? char.ToUpperInvariant(value.Trim()[0]) : 'G';
                if (c == Model.SpectralClass) return;
                Model.SpectralClass = c;
                Model.TempK = ExposureCalculator.SpectralClassTempK(c);
                Model.BpRp = null;           // user-set class overrides measured color
                // Marking the colour as resolved clears the "set type" note for this row.
                Model.ColorResolved = true;
                _onChanged();
            }
        }

        /// <summary>
        /// For example, 2345 e⁻/s shows as "2.3k" and 850 shows as "850".
        /// </summary>
        public string EPerSecDisplay => Model.EPerSec >= 1000
            ? $"{Model.EPerSec / 1000:F1}k" : $"{Model.EPerSec:F0}";
        /// <summary>
        /// A zero or negative rate gives no usable zeropoint, so a dash is shown instead.
        /// </summary>
        public string ZeroPointDisplay => Model.EPerSec > 0
            ? Model.ZeroPoint.ToString("F2") : "—";
        public string Note
        {
            get
            {
                // The order of checks sets priority: a star that is saturated and also an outlier
                // shows only "saturated".
                if (Model.Saturated) return "saturated";
                if (Model.IsOutlier) return "outlier";
                if (Model.Variable)  return "variable!";
                return Model.ColorResolved ? "" : "set type";
            }
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(Type));
            OnPropertyChanged(nameof(EPerSecDisplay));
            OnPropertyChanged(nameof(ZeroPointDisplay));
            OnPropertyChanged(nameof(Note));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
