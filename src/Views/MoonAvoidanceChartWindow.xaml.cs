/*
 * Shows a dialog that plots, over one 30-day lunar cycle, how much angular separation from the
 * Moon a target needs under the current moon-avoidance settings and under values typed into the
 * form, alongside Moon illumination and, optionally, the target's actual Moon distance. The
 * constructor copies the settings into the text boxes and labels, then calls BuildChart, which
 * rebuilds the whole OxyPlot model from scratch. Once the _loading flag is cleared, every text or
 * checkbox change triggers the same rebuild. Typed values are read through ParseNewConstraints
 * both for drawing and when Apply is pressed. Apply copies them into the Result properties, sets
 * Applied and closes the window for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views
{
    public partial class MoonAvoidanceChartWindow : Window
    {
        /// <summary>
        /// Settings the dialog opened with; they drive the blue and orange reference curves and the
        /// "current" values shown in the labels.
        /// </summary>
        private readonly ObservingConstraints _currentConstraints;
        /// <summary>
        /// Target right ascension in hours and declination in degrees, passed with the observer
        /// longitude to the Moon separation calculation for the target trace.
        /// </summary>
        private readonly double _raHours;
        private readonly double _decDeg;
        private readonly double _latDeg;
        private readonly double _lonDeg;
        /// <summary>
        /// Reference new moon instant; Moon age is the number of days elapsed since it, modulo
        /// SynodicPeriod.
        /// </summary>
        private static readonly DateTime NewMoonEpoch = new DateTime(2000, 1, 6, 18, 14, 0, DateTimeKind.Utc);
        /// <summary>
        /// Mean days between new moons; half of it (about 14.77) is taken as Full Moon, the peak of
        /// every avoidance curve.
        /// </summary>
        private const double SynodicPeriod = 29.53059;

        // Start of the current lunar cycle and today's Moon age
        private DateTime _cycleStart;
        /// <summary>
        /// Both are recomputed on each BuildChart from the current UTC time.
        /// </summary>
        private double _todayMoonAge;

        /// <summary>
        /// Tag of the help icon whose text the popup last showed, so a second click on the same
        /// icon closes it.
        /// </summary>
        private string _lastHelpTag;

        /// <summary>
        /// Set only by BtnApply_Click; while false, the Result values stay at their default of
        /// zero.
        /// </summary>
        public bool Applied { get; private set; }
        public double ResultSeparation { get; private set; }
        public double ResultWidth { get; private set; }
        public double ResultRelaxScale { get; private set; }
        public double ResultMinAlt { get; private set; }
        public double ResultMaxAlt { get; private set; }

        /// <summary>
        /// Starts true so TextChanged and checkbox events raised while the form is built and
        /// pre-filled don't rebuild the chart; it is cleared just before the single explicit
        /// BuildChart.
        /// </summary>
        private bool _loading = true;

        public MoonAvoidanceChartWindow(ObservingConstraints constraints,
                                         double raHours, double decDeg,
                                         double latDeg, double lonDeg)
        {
            InitializeComponent();

            _currentConstraints = constraints;
            _raHours = raHours;
            _decDeg = decDeg;
            _latDeg = latDeg;
            _lonDeg = lonDeg;

            // Pre-fill input fields with current values
            TxtNewSeparation.Text = constraints.MinMoonSeparationDeg.ToString("F0");
            TxtNewWidth.Text = constraints.MoonAvoidanceWidthDays.ToString("F0");
            TxtNewRelaxScale.Text = constraints.MoonRelaxScale.ToString("F1");
            TxtNewMinAlt.Text = constraints.MinMoonAltitude.ToString("F0");
            TxtNewMaxAlt.Text = constraints.MaxMoonAltitude.ToString("F0");

            // The labels keep the original values visible while the boxes above are edited.
            LblSeparation.Text = $"Separation (°)  (current: {constraints.MinMoonSeparationDeg:F0})";
            LblWidth.Text = $"Width (days to 50%)  (current: {constraints.MoonAvoidanceWidthDays:F0})";
            LblRelaxScale.Text = $"Relax Scale  (current: {constraints.MoonRelaxScale:F1})";
            LblMinAlt.Text = $"Min Alt (°)  (current: {constraints.MinMoonAltitude:F0})";
            LblMaxAlt.Text = $"Max Alt (°)  (current: {constraints.MaxMoonAltitude:F0})";

            _loading = false;

            BuildChart();
        }

        private void BuildChart()
        {
            // All dates derive from this one UTC snapshot, so the cycle start and the Today marker
            // agree within a rebuild.
            var now = DateTime.UtcNow;

            // Example: 40 days after the epoch gives 40 % 29.53059 = 10.47 days of Moon age. The
            // remainder is negative only for times before the epoch, hence the correction below.
            double daysSinceNewMoon = (now - NewMoonEpoch).TotalDays % SynodicPeriod;
            if (daysSinceNewMoon < 0) daysSinceNewMoon += SynodicPeriod;
            // .Date truncates the cycle start to midnight, so each chart day i is a calendar date
            // and may sit up to a day off the exact new moon.
            _cycleStart = now.AddDays(-daysSinceNewMoon).Date;
            _todayMoonAge = daysSinceNewMoon;

            var textColor = OxyColor.FromRgb(204, 204, 204);
            var axisColor = OxyColor.FromRgb(85, 85, 85);

            var model = new PlotModel
            {
                Background = OxyColor.FromRgb(26, 26, 26),
                PlotAreaBorderColor = OxyColor.FromRgb(68, 68, 68),
                TextColor = textColor
            };

            // X axis
            var xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Moon Age (days)",
                Minimum = 0,
                Maximum = 30,
                MajorStep = 5,
                MinorStep = 1,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromArgb(40, 255, 255, 255),
                AxislineColor = axisColor,
                TicklineColor = axisColor,
                TitleColor = OxyColor.FromRgb(153, 153, 153),
                TextColor = OxyColor.FromRgb(170, 170, 170),
                Key = "date"
            };
            // Series bind to axes by the Key strings "date", "separation" and "illumination";
            // renaming a key means updating every XAxisKey and YAxisKey below.
            model.Axes.Add(xAxis);

            // Left Y axis — Separation
            var yAxisSep = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Required Separation (°)",
                Minimum = 0,
                Maximum = 100,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColor.FromArgb(30, 255, 255, 255),
                AxislineColor = axisColor,
                TicklineColor = axisColor,
                TitleColor = OxyColor.FromRgb(153, 153, 153),
                TextColor = OxyColor.FromRgb(170, 170, 170),
                Key = "separation"
            };
            model.Axes.Add(yAxisSep);

            // Right Y axis — Illumination
            var yAxisIll = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "Moon Illumination %",
                Minimum = 0,
                Maximum = 100,
                MajorStep = 25,
                MajorGridlineStyle = LineStyle.None,
                AxislineColor = axisColor,
                TicklineColor = axisColor,
                TitleColor = OxyColor.FromRgb(102, 102, 102),
                TextColor = OxyColor.FromRgb(102, 102, 102),
                Key = "illumination"
            };
            // Illumination has its own 0–100 scale on the right, so the percentage curve does not
            // share the degree scale on the left.
            model.Axes.Add(yAxisIll);

            // --- Temporary constraints reflecting the CURRENT constraints ---
            var tempCurrent = new ObservingConstraints
            {
                MoonAvoidanceEnabled = true,
                MinMoonSeparationDeg = _currentConstraints.MinMoonSeparationDeg,
                MoonAvoidanceWidthDays = _currentConstraints.MoonAvoidanceWidthDays,
                MoonRelaxScale = 0, // No relaxation
                MinMoonAltitude = _currentConstraints.MinMoonAltitude,
                MaxMoonAltitude = _currentConstraints.MaxMoonAltitude
            };

            // The typed values are read on every rebuild, so the green curve and the target trace
            // follow each keystroke.
            var tempNew = ParseNewConstraints();

            // {0} is the series title; DateLabel, Day and Value are read from the MoonChartPoint
            // item behind each tracked point.
            string tooltipFormat = "{0}\n{DateLabel} (Day {Day:F0}): {Value:F1}°";
            string illuminationTooltipFormat = "{0}\n{DateLabel} (Day {Day:F0}): {Value:F0}%";

            // ========== SERIES ==========

            // 1. Illumination curve (filled area, on the illumination axis)
            var illuminationPoints = new List<MoonChartPoint>();
            var currentPoints = new List<MoonChartPoint>();
            var currentNoRelaxPoints = new List<MoonChartPoint>();
            var newPoints = new List<MoonChartPoint>();

            // Every series uses ItemsSource plus a Mapping that turns each MoonChartPoint into Day
            // on x and Value on y. The lists are filled after the series are created, which works
            // because OxyPlot reads them when the model is plotted.
            var illuminationSeries = new AreaSeries
            {
                Title = "Moon Illumination",
                Color = OxyColor.FromArgb(80, 200, 200, 100),
                Fill = OxyColor.FromArgb(25, 200, 200, 100),
                StrokeThickness = 1,
                YAxisKey = "illumination",
                XAxisKey = "date",
                ItemsSource = illuminationPoints,
                Mapping = item => { var p = (MoonChartPoint)item; return new DataPoint(p.Day, p.Value); },
                TrackerFormatString = illuminationTooltipFormat,
            };

            // 2) Current constraints (RENDERED WITH RELAXATION)
            var currentSeries = new LineSeries
            {
                Title = "Current (with relaxation)",
                Color = OxyColor.FromRgb(51, 153, 255),
                StrokeThickness = 2.5,
                YAxisKey = "separation",
                XAxisKey = "date",
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                MarkerFill = OxyColor.FromRgb(51, 153, 255),
                ItemsSource = currentPoints,
                Mapping = item => { var p = (MoonChartPoint)item; return new DataPoint(p.Day, p.Value); },
                TrackerFormatString = tooltipFormat
            };

            // 2b) Current constraints WITHOUT relaxation (pure thresholds, orange dashed)
            var currentNoRelaxSeries = new LineSeries
            {
                Title = "Current (no relaxation)",
                Color = OxyColor.FromRgb(204, 122, 0),
                StrokeThickness = 2,
                LineStyle = LineStyle.Dash,
                YAxisKey = "separation",
                XAxisKey = "date",
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                MarkerFill = OxyColor.FromRgb(204, 122, 0),
                ItemsSource = currentNoRelaxPoints,
                Mapping = item => { var p = (MoonChartPoint)item; return new DataPoint(p.Day, p.Value); },
                TrackerFormatString = tooltipFormat
            };

            // 2c) Target Separation Lines (with gaps for culls)
            var targetSepPoints = new List<MoonChartPoint>();
            // Actual target–Moon distances are split across two lists. Points at or above the
            // required separation go to the white series, and points below it go to the red one.
            var targetBelowLinePoints = new List<MoonChartPoint>();

            var targetSeries = new LineSeries
            {
                Title = "Target Separation",
                Color = OxyColor.FromRgb(238, 238, 238),
                StrokeThickness = 1.5,
                LineStyle = LineStyle.Dash,
                InterpolationAlgorithm = InterpolationAlgorithms.CatmullRomSpline,
                CanTrackerInterpolatePoints = false,
                YAxisKey = "separation",
                XAxisKey = "date",
                ItemsSource = targetSepPoints,
                Mapping = item => { var p = (MoonChartPoint)item; return new DataPoint(p.Day, p.Value); },
                TrackerFormatString = tooltipFormat
            };

            // Hidden from the legend. It traces the same quantity as the white target line, but
            // only over the stretches that fail the requirement.
            var targetBelowSeries = new LineSeries
            {
                Title = "Target (below avoidance)",
                Color = OxyColor.FromRgb(255, 68, 68),
                StrokeThickness = 1.5,
                LineStyle = LineStyle.Dash,
                InterpolationAlgorithm = InterpolationAlgorithms.CatmullRomSpline,
                CanTrackerInterpolatePoints = false,
                YAxisKey = "separation",
                XAxisKey = "date",
                ItemsSource = targetBelowLinePoints,
                Mapping = item => { var p = (MoonChartPoint)item; return new DataPoint(p.Day, p.Value); },
                TrackerFormatString = tooltipFormat,
                RenderInLegend = false
            };

            // 3) New input constraints (highlights current typed inputs)
            var newSeries = new LineSeries
            {
                Title = "New Settings",
                Color = OxyColor.FromRgb(0, 204, 102),
                StrokeThickness = 2.5,
                YAxisKey = "separation",
                XAxisKey = "date",
                MarkerType = MarkerType.Circle,
                MarkerSize = 3,
                MarkerFill = OxyColor.FromRgb(0, 204, 102),
                ItemsSource = newPoints,
                Mapping = item => { var p = (MoonChartPoint)item; return new DataPoint(p.Day, p.Value); },
                TrackerFormatString = tooltipFormat
            };

            // Calculate reference lines (WITH relaxation helpers applied to angles)
            double currentAdjSep = _currentConstraints.MinMoonSeparationDeg;
            double currentAdjWidth = _currentConstraints.MoonAvoidanceWidthDays;
            // When scale > 0, relaxation shifts the peak by scale × (1 − MaxMoonAltitude), floored
            // at 0. It multiplies the width by (1 − MinMoonAltitude) / (Max − Min), floored at
            // 0.1, and leaves the width as is when the altitude range is empty or inverted.
            // Example: separation 60, width 5, scale 1, min −5, max 30 gives a peak of 60 + (1 −
            // 30) = 31 and a width of 5 × 6/35 ≈ 0.86.
            if (_currentConstraints.MoonRelaxScale > 0)
            {
                double altRange = _currentConstraints.MaxMoonAltitude - _currentConstraints.MinMoonAltitude;
                currentAdjSep = Math.Max(0, currentAdjSep + (_currentConstraints.MoonRelaxScale * (1 - _currentConstraints.MaxMoonAltitude)));
                currentAdjWidth = altRange > 0 ? Math.Max(0.1, currentAdjWidth * Math.Max(0, (1 - _currentConstraints.MinMoonAltitude) / altRange)) : currentAdjWidth;
            }

            // The same inputs with the relaxation step skipped, used for the orange dashed
            // comparison curve.
            double currentPureSep = _currentConstraints.MinMoonSeparationDeg;
            double currentPureWidth = _currentConstraints.MoonAvoidanceWidthDays;

            // The identical derivation applied to the typed values; width is already at least 0.1
            // from ParseNewConstraints.
            double newAdjSep = tempNew.MinMoonSeparationDeg;
            double newAdjWidth = tempNew.MoonAvoidanceWidthDays;
            if (tempNew.MoonRelaxScale > 0)
            {
                double altRange2 = tempNew.MaxMoonAltitude - tempNew.MinMoonAltitude;
                newAdjSep = Math.Max(0, newAdjSep + (tempNew.MoonRelaxScale * (1 - tempNew.MaxMoonAltitude)));
                newAdjWidth = altRange2 > 0 ? Math.Max(0.1, newAdjWidth * Math.Max(0, (1 - tempNew.MinMoonAltitude) / altRange2)) : newAdjWidth;
            }

            // Avoidance peaks at Full Moon (half a synodic period)
            double targetDay = 2 * SynodicPeriod / 4.0;

            // Generate smooth data points
            for (int i = 0; i <= 30; i++)
            {
                // Whole days 0..30 give 31 points per curve; the last sample lies past the
                // 29.53-day cycle.
                double day = i;
                double daysFromFull = Math.Abs(i - targetDay);
                var d = _cycleStart.AddDays(i);
                string dateLabel = d.ToString("MMM d");

                // Illumination is sampled at noon UTC of each chart date.
                double illum = AstroCalculator.MoonIllumination(d.AddHours(12));
                illuminationPoints.Add(new MoonChartPoint { Day = day, Value = illum, DateLabel = dateLabel });

                // Each curve is peak / (1 + (d/width)²), where d is the distance in days from Full
                // Moon. It reaches the peak at Full Moon and half of it when d equals width.
                // Example: peak 60, width 5, day 10 gives d ≈ 4.77 and 60 / 1.91 ≈ 31.4°.
                double curVal = currentAdjSep / (1 + (daysFromFull * daysFromFull) / (currentAdjWidth * currentAdjWidth));
                currentPoints.Add(new MoonChartPoint { Day = day, Value = curVal, DateLabel = dateLabel });

                double curNoRelaxVal = currentPureSep / (1 + (daysFromFull * daysFromFull) / (currentPureWidth * currentPureWidth));
                currentNoRelaxPoints.Add(new MoonChartPoint { Day = day, Value = curNoRelaxVal, DateLabel = dateLabel });

                double newVal = newAdjSep / (1 + (daysFromFull * daysFromFull) / (newAdjWidth * newAdjWidth));
                newPoints.Add(new MoonChartPoint { Day = day, Value = newVal, DateLabel = dateLabel });
            }

            // Generate Target Separation and Target Below segments against the new settings (with relaxation)
            bool? lastWasClear = null;
            // Quarter-day steps give 121 samples, so the splined target line follows the Moon's
            // motion more closely and its colour changes fall nearer the real crossings.
            for (double day = 0; day <= 30; day += 0.25)
            {
                double daysFromFull = Math.Abs(day - targetDay);
                var d = _cycleStart.AddDays(day);
                string dateLabel = d.ToString("MMM d");

                // Each distance is compared with the new settings' relaxed requirement, so the
                // colour shows whether the typed values would clear the target at that time.
                double dist = AstroCalculator.MoonTargetSeparation(d.AddHours(12), _raHours, _decDeg, _lonDeg);
                double avoidReq = newAdjSep / (1 + (daysFromFull * daysFromFull) / (newAdjWidth * newAdjWidth));
                bool isClear = dist >= avoidReq;

                var pt = new MoonChartPoint { Day = day, Value = dist, DateLabel = dateLabel };

                // At a change of state, the point also goes to the series being left, so that
                // series ends exactly where the other begins.
                if (lastWasClear != null && lastWasClear != isClear)
                {
                    // Transition boundary - add point to both series to ensure visual continuity
                    if (isClear)
                        targetBelowLinePoints.Add(pt);
                    else
                        targetSepPoints.Add(pt);
                }

                if (isClear)
                    targetSepPoints.Add(pt);
                else
                    targetBelowLinePoints.Add(pt);

                // Add separator NaN to break line
                if (lastWasClear != null && lastWasClear != isClear)
                {
                    // A NaN value breaks an OxyPlot line, so the series just left stops here
                    // instead of joining this stretch to its next stretch later in the cycle.
                    var nanPoint = new MoonChartPoint { Day = day, Value = double.NaN, DateLabel = dateLabel };
                    if (isClear)
                        targetBelowLinePoints.Add(nanPoint);
                    else
                        targetSepPoints.Add(nanPoint);
                }

                // This is null only before the first sample, so day 0 never counts as a
                // transition.
                lastWasClear = isClear;
            }

            // ========== ANNOTATIONS ==========

            // Phase markers
            var phases = new[] {
                (0.0, "🌑 New"),
                (SynodicPeriod / 4.0, "🌓 1st Qtr"),
                (2 * SynodicPeriod / 4.0, "🌕 Full"),
                (3 * SynodicPeriod / 4.0, "🌗 3rd Qtr")
            };

            // Each phase gets a faint vertical line and a label at 95% of the separation axis
            // maximum, which is 95°.
            foreach (var (d, phase) in phases)
            {
                model.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    X = d,
                    Color = OxyColor.FromArgb(50, 255, 255, 255),
                    StrokeThickness = 1,
                    LineStyle = LineStyle.Dot,
                });

                model.Annotations.Add(new TextAnnotation
                {
                    TextPosition = new DataPoint(d, yAxisSep.Maximum > 0 ? yAxisSep.Maximum * 0.95 : 80),
                    Text = phase,
                    TextColor = OxyColor.FromRgb(136, 136, 136),
                    FontSize = 10,
                    StrokeThickness = 0,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                });
            }

            // "Today" line
            double todayMoonAge = (now - NewMoonEpoch).TotalDays % SynodicPeriod;
            // The same Moon age as _todayMoonAge, recomputed from the same snapshot; the Today
            // line sits at that fractional day.
            if (todayMoonAge < 0) todayMoonAge += SynodicPeriod;
            if (todayMoonAge <= 30)
            {
                model.Annotations.Add(new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    X = todayMoonAge,
                    Color = OxyColor.FromArgb(120, 255, 255, 0),
                    StrokeThickness = 1.5,
                    LineStyle = LineStyle.Solid,
                    Text = "Today",
                    TextColor = OxyColor.FromRgb(255, 255, 0),
                    FontSize = 10
                });
            }

            // Add series
            model.Series.Add(illuminationSeries);
            // Series draw in the order they are added. Illumination therefore sits beneath the
            // separation curves, and the target lines, when shown, sit on top.
            model.Series.Add(currentNoRelaxSeries);
            model.Series.Add(currentSeries);
            model.Series.Add(newSeries);

            var chkShow = ChkShowTarget;
            // The target lines are added only while the checkbox is ticked; their points are
            // computed either way.
            if (chkShow?.IsChecked == true)
            {
                model.Series.Add(targetSeries);
                model.Series.Add(targetBelowSeries);
            }

            // Legend
            model.Legends.Add(new Legend
            {
                LegendPosition = LegendPosition.TopRight,
                LegendPlacement = LegendPlacement.Inside,
                LegendBackground = OxyColor.FromArgb(180, 30, 30, 30),
                LegendBorder = OxyColor.FromRgb(68, 68, 68),
                LegendTextColor = OxyColor.FromRgb(204, 204, 204),
                LegendFontSize = 11
            });

            // Replacing the Model on each rebuild discards the previous plot, its annotations and
            // its tracker state.
            MoonChart.Model = model;

            // Mouse controller - enable hover tooltips
            var controller = new PlotController();
            // Removes the default left-button binding and shows the tracker on hover, snapped to
            // the nearest point.
            controller.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None);
            controller.BindMouseEnter(PlotCommands.HoverSnapTrack);
            MoonChart.Controller = controller;
        }

        /// <summary>
        /// The results of TryParseUser are ignored, so whatever each out value holds after a failed
        /// parse is charted and, through Apply, returned. Width is floored at 0.1 to keep the curve
        /// formula's divisor nonzero, and relax scale is clamped to 0..10. Separation and altitudes
        /// pass through as parsed.
        /// </summary>
        private ObservingConstraints ParseNewConstraints()
        {
            double sep, width, relaxScale, minAlt, maxAlt;
            Numbers.TryParseUser(TxtNewSeparation.Text, out sep);
            Numbers.TryParseUser(TxtNewWidth.Text, out width);
            Numbers.TryParseUser(TxtNewRelaxScale.Text, out relaxScale);
            Numbers.TryParseUser(TxtNewMinAlt.Text, out minAlt);
            Numbers.TryParseUser(TxtNewMaxAlt.Text, out maxAlt);

            return new ObservingConstraints
            {
                MoonAvoidanceEnabled = true,
                MinMoonSeparationDeg = sep,
                MoonAvoidanceWidthDays = Math.Max(0.1, width),
                MoonRelaxScale = Math.Clamp(relaxScale, 0.0, 10.0),
                MinMoonAltitude = minAlt,
                MaxMoonAltitude = maxAlt
            };
        }

        private void OnNewSettingChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skips events raised during construction; see _loading.
            if (_loading) return;
            BuildChart();
        }

        /// <summary>
        /// Toggling the checkbox needs a full rebuild because the target series are added to the
        /// model only when it is ticked.
        /// </summary>
        private void OnShowTargetChanged(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            BuildChart();
        }

        /// <summary>
        /// Re-parses the text boxes, so the results match what the green curve last drew from the
        /// same text.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var c = ParseNewConstraints();
            ResultSeparation = c.MinMoonSeparationDeg;
            ResultWidth = c.MoonAvoidanceWidthDays;
            ResultRelaxScale = c.MoonRelaxScale;
            ResultMinAlt = c.MinMoonAltitude;
            ResultMaxAlt = c.MaxMoonAltitude;
            Applied = true;
            Close();
        }

        /// <summary>
        /// Closes without setting Applied, leaving the Result properties at their defaults.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The help text is stored in each icon's Tag. Clicking the icon whose text is already open
        /// closes the popup. Any other click sets the text, then closes and reopens the popup so it
        /// opens afresh for the clicked icon.
        /// </summary>
        private void HelpIcon_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBlock icon && icon.Tag is string tag)
            {
                if (HelpPopup.IsOpen && tag == _lastHelpTag)
                {
                    HelpPopup.IsOpen = false;
                    _lastHelpTag = null;
                }
                else
                {
                    HelpPopupText.Text = tag;
                    HelpPopup.IsOpen = false;
                    HelpPopup.IsOpen = true;
                    _lastHelpTag = tag;
                }
            }
            // Marks the click as handled so it does not route on to parent elements.
            e.Handled = true;
        }

        private void HelpPopupClose_Click(object sender, MouseButtonEventArgs e)
        {
            // Clearing the tag means the next click on any icon reopens the popup.
            HelpPopup.IsOpen = false;
            _lastHelpTag = null;
            e.Handled = true;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left mouse button is pressed, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
