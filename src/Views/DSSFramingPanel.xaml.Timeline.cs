/*
 * Draws a noon-to-noon, 24-hour strip for the selected site on TimelineCanvas and lets the user
 * scrub simulated time along it. DrawTimeline shades the strip by sun altitude and adds hour grid
 * lines, a minimum-altitude line, a now marker, the target and optional moon altitude curves, and
 * a thumb at the simulated time. That time is DateTime.UtcNow plus _currentTimeOffsetMs, which
 * mouse drags and the nudge and play buttons change, passing scripts to the web view through
 * ExecuteJs before redrawing. DrawTimeline sets _timelineDate, which UpdateTimelineThumb and
 * SetTimeFromTimelinePosition read, so it must run before them. Sun and moon positions use short
 * low-precision series rather than a full ephemeris.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views;

public partial class DSSFramingPanel
{
    // ── Timeline drawing ──────────────────────────────────────────────────────

    private void DrawTimeline()
    {
        // Nothing is drawn before layout gives the canvas a usable size, for example while
        // ActualWidth is still 0; once drawing goes ahead, every existing child, including the
        // thumb, is cleared.
        var c = TimelineCanvas; if (c is null) return;
        double w = c.ActualWidth, h = c.ActualHeight;
        if (w < 10 || h < 5) return;
        c.Children.Clear();

        // The site's zone id is used when set, and an empty id or a failed lookup falls back to
        // the machine's local zone.
        TimeZoneInfo tz;
        try { tz = !string.IsNullOrEmpty(_selectedSite?.TimeZoneId)
            ? TimeZoneInfo.FindSystemTimeZoneById(_selectedSite!.TimeZoneId)! : TimeZoneInfo.Local; }
        catch { tz = TimeZoneInfo.Local; }

        var simUtc = DateTime.UtcNow.AddMilliseconds(_currentTimeOffsetMs);
        var simLocal = TimeZoneInfo.ConvertTimeFromUtc(simUtc, tz);
        // The window starts at the noon before the current night, so the night is never split. A
        // simulated local time of 03:00 on the 5th gives noon on the 4th to noon on the 5th, while
        // 15:00 on the 5th gives noon on the 5th to noon on the 6th.
        _timelineDate = simLocal.Hour < 12
            ? simLocal.Date.AddDays(-1).AddHours(12)
            : simLocal.Date.AddHours(12);

        // With no site selected, latitude and longitude both default to 0.
        double lat = _selectedSite?.LatitudeDeg ?? 0, lon = _selectedSite?.LongitudeDeg ?? 0;
        // About one band per 3 pixels, never fewer than 48. A width of 600 gives 200 bands of 3
        // px, and a width of 90 gives 48 bands of 1.875 px.
        int segments = (int)(w / 3); if (segments < 48) segments = 48;
        double segW = w / segments;

        for (int i = 0; i < segments; i++)
        {
            // Each band takes the colour of the sun altitude at its midpoint.
            double frac = (i + 0.5) / segments;
            var localTime = _timelineDate.AddHours(frac * 24);
            // Band times are wall-clock times in the site zone, so they are read in tz and not as
            // machine-local.
            var utc = AstroCalculator.SiteTimeToUtc(localTime, tz);
            double alt = GetSunAltitude(utc, lat, lon);
            // Below 0° the bands follow the civil (-6°), nautical (-12°) and astronomical (-18°)
            // twilight limits, each blended between two colours. Above the horizon the colour
            // blends up to a full value at 12°, and below -18° it is one flat colour.
            var color = alt > 0 ? LerpColor(alt, 0, 12, FromHex("#3D5A80"), FromHex("#8B7535"))
                      : alt > -6 ? LerpColor(alt, -6, 0, FromHex("#1B2838"), FromHex("#3D5A80"))
                      : alt > -12 ? LerpColor(alt, -12, -6, FromHex("#0F1620"), FromHex("#1B2838"))
                      : alt > -18 ? LerpColor(alt, -18, -12, FromHex("#080C12"), FromHex("#0F1620"))
                      : FromHex("#080C12");
            // Each rectangle is one pixel wider than its slot, so neighbouring bands overlap and
            // fractional widths leave no seams.
            var rect = new Rectangle { Width = segW + 1, Height = h, Fill = new SolidColorBrush(color) };
            Canvas.SetLeft(rect, i * segW); Canvas.SetTop(rect, 0);
            c.Children.Add(rect);
        }

        // Thirteen grid lines, every 2 hours, including both edges; the label is skipped at hour
        // 24 because it would sit past the right edge.
        for (int hour = 0; hour <= 24; hour += 2)
        {
            double x = hour / 24.0 * w;
            var line = new Line { X1 = x, X2 = x, Y1 = 0, Y2 = h,
                Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), StrokeThickness = 1 };
            c.Children.Add(line);
            if (hour < 24)
            {
                // The window starts at noon, so the offset is shifted by 12: hour 0 reads "12:00"
                // and hour 14 reads "02:00".
                int displayHour = (hour + 12) % 24;
                string label = $"{displayHour:D2}:00";
                var txt = new TextBlock { Text = label, FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromArgb(160, 255, 255, 255)) };
                Canvas.SetLeft(txt, x + 3); Canvas.SetTop(txt, 1);
                c.Children.Add(txt);
            }
        }

        // Altitude maps linearly onto height, with 0° at the bottom edge and 90° at the top;
        // _minAltitude 30 on a 60 px canvas puts the line at y = 40.
        double thY = h - (_minAltitude / 90.0) * h;
        var thLine = new Line { X1 = 0, X2 = w, Y1 = thY, Y2 = thY,
            Stroke = new SolidColorBrush(Color.FromArgb(140, 200, 60, 60)), StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
        c.Children.Add(thLine);

        // The now marker uses the real clock rather than the simulated time and is drawn only when
        // that instant falls inside the window.
        double offsetDays = (TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz) - _timelineDate).TotalHours / 24.0;
        if (offsetDays >= 0 && offsetDays <= 1)
        {
            double nowX = offsetDays * w;
            var nowLine = new Line { X1 = nowX, X2 = nowX, Y1 = 0, Y2 = h,
                Stroke = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 } };
            c.Children.Add(nowLine);
        }

        // The thumb tracks the simulated time and is clamped to the window, so a time outside it
        // pins the thumb to an edge. With the window starting at noon, 18:00 gives 0.25 and x =
        // w/4; the -4 centres the 8 px thumb there.
        double camOffset = (simLocal - _timelineDate).TotalHours / 24.0;
        camOffset = Math.Max(0, Math.Min(1, camOffset));
        double camX = camOffset * w;
        var thumb = new Rectangle { Width = 8, Height = h,
            Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            Stroke = new SolidColorBrush(Color.FromArgb(100, 180, 180, 180)), StrokeThickness = 1,
            RadiusX = 2, RadiusY = 2, IsHitTestVisible = false, Tag = "thumb" };
        Canvas.SetLeft(thumb, camX - 4); Canvas.SetTop(thumb, 0);
        c.Children.Add(thumb);

        // The target curve appears only when the RA and Dec boxes parse. It is sampled about once
        // per 4 px, and below-horizon altitudes are clamped to 0, so that part lies on the bottom
        // edge.
        var targetCoords = GetTargetRaDec();
        if (targetCoords is not null)
        {
            var (targetRa, targetDec) = targetCoords.Value;
            int pts = Math.Max(48, (int)(w / 4));
            var pl = new PointCollection(pts);
            for (int p = 0; p < pts; p++)
            {
                double frac = (p + 0.5) / pts;
                var localTime = _timelineDate.AddHours(frac * 24);
                var utc = AstroCalculator.SiteTimeToUtc(localTime, tz);
                double alt = GetObjectAltitude(utc, lat, lon, targetRa, targetDec);
                double norm = Math.Max(0, alt) / 90.0;
                double x = frac * w;
                double y = h - norm * h;
                pl.Add(new Point(x, y));
            }
            var poly = new Polyline { Points = pl, Stroke = new SolidColorBrush(Color.FromArgb(180, 170, 170, 170)),
                StrokeThickness = 1.5, IsHitTestVisible = false };
            c.Children.Add(poly);
        }

        // The moon curve uses the same sampling as the target curve, is drawn only while the moon
        // toggle is on, and is dashed to tell it apart.
        if (_showMoonAltitude)
        {
            int mpts = Math.Max(48, (int)(w / 4));
            var mpl = new PointCollection(mpts);
            for (int p = 0; p < mpts; p++)
            {
                double frac = (p + 0.5) / mpts;
                var localTime = _timelineDate.AddHours(frac * 24);
                var utc = AstroCalculator.SiteTimeToUtc(localTime, tz);
                double alt = GetMoonAltitude(utc, lat, lon);
                double norm = Math.Max(0, alt) / 90.0;
                double x = frac * w;
                double y = h - norm * h;
                mpl.Add(new Point(x, y));
            }
            var moonPoly = new Polyline { Points = mpl,
                Stroke = new SolidColorBrush(Color.FromArgb(200, 136, 170, 255)), StrokeThickness = 1.4,
                StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
            c.Children.Add(moonPoly);
        }

        // The moon label describes the simulated instant, not the whole window.
        UpdateMoonLabel(simUtc, lat, lon, targetCoords);

        // Three grip lines at camX-2, camX and camX+2 carry the same "thumb" tag, so
        // UpdateTimelineThumb replaces them together with the thumb.
        for (int tick = -1; tick <= 1; tick++)
        {
            double tx = camX + tick * 2;
            var tickLine = new Line { X1 = tx, X2 = tx, Y1 = h * 0.3, Y2 = h * 0.7,
                Stroke = new SolidColorBrush(Color.FromArgb(120, 80, 80, 80)), StrokeThickness = 1,
                IsHitTestVisible = false, Tag = "thumb" };
            c.Children.Add(tickLine);
        }
    }

    /// <summary>
    /// Moves only the thumb, without redrawing the bands or curves. It relies on the _timelineDate
    /// from the last DrawTimeline, so a simulated time that has left that window pins the thumb to
    /// an edge until a full redraw.
    /// </summary>
    private void UpdateTimelineThumb()
    {
        var c = TimelineCanvas; if (c is null) return;
        double w = c.ActualWidth, h = c.ActualHeight;
        if (w < 10 || h < 5) return;

        TimeZoneInfo tz;
        try { tz = !string.IsNullOrEmpty(_selectedSite?.TimeZoneId)
            ? TimeZoneInfo.FindSystemTimeZoneById(_selectedSite!.TimeZoneId)! : TimeZoneInfo.Local; }
        catch { tz = TimeZoneInfo.Local; }
        var simUtc = DateTime.UtcNow.AddMilliseconds(_currentTimeOffsetMs);
        var simLocal = TimeZoneInfo.ConvertTimeFromUtc(simUtc, tz);
        double offsetDays = (simLocal - _timelineDate).TotalHours / 24.0;
        offsetDays = Math.Max(0, Math.Min(1, offsetDays));
        double camX = offsetDays * w;

        // Only elements tagged "thumb" are replaced: the thumb and ticks, whether drawn here or by
        // DrawTimeline.
        foreach (var child in c.Children.OfType<FrameworkElement>().Where(e => "thumb".Equals(e.Tag)).ToList())
            c.Children.Remove(child);

        var thumb = new Rectangle { Width = 8, Height = h,
            Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            Stroke = new SolidColorBrush(Color.FromArgb(100, 180, 180, 180)), StrokeThickness = 1,
            RadiusX = 2, RadiusY = 2, IsHitTestVisible = false, Tag = "thumb" };
        Canvas.SetLeft(thumb, camX - 4); Canvas.SetTop(thumb, 0);
        c.Children.Add(thumb);

        for (int tick = -1; tick <= 1; tick++)
        {
            double tx = camX + tick * 2;
            var tickLine = new Line { X1 = tx, X2 = tx, Y1 = h * 0.3, Y2 = h * 0.7,
                Stroke = new SolidColorBrush(Color.FromArgb(120, 80, 80, 80)), StrokeThickness = 1,
                IsHitTestVisible = false, Tag = "thumb" };
            c.Children.Add(tickLine);
        }
    }

    // ── Timeline mouse interaction ────────────────────────────────────────────

    private async void Timeline_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The mouse is captured so that MouseMove and MouseUp keep arriving when the pointer
        // leaves the canvas during a drag.
        _timelineDragging = true;
        _timelineBaseOffsetMs = _currentTimeOffsetMs;
        TimelineCanvas.CaptureMouse();
        if (_webViewReady) await ExecuteJs("dssApi.beginTimeDrag()");
        // The bucket is cleared so the click itself is never skipped as a repeat.
        _lastTimelineUpdateMs = long.MinValue;
        await SetTimeFromTimelinePosition(e.GetPosition(TimelineCanvas).X);
    }

    private async void Timeline_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_timelineDragging) return;
        await SetTimeFromTimelinePosition(e.GetPosition(TimelineCanvas).X);
    }

    /// <summary>
    /// Only an active drag is ended here: capture is released and the web view is told that the
    /// drag stopped.
    /// </summary>
    private async void Timeline_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_timelineDragging)
        {
            _timelineDragging = false;
            TimelineCanvas.ReleaseMouseCapture();
            if (_webViewReady) await ExecuteJs("dssApi.endTimeDrag()");
        }
    }

    private void Timeline_MouseLeave(object sender, MouseEventArgs e) { }

    /// <summary>
    /// Maps a canvas x to a local time in the window and stores it as an offset from the real
    /// current UTC. With w = 480 and x = 120, the fraction is 0.25, six hours after noon, which is
    /// 18:00 truncated to the whole minute. Positions outside the canvas clamp to its edges.
    /// </summary>
    private async Task SetTimeFromTimelinePosition(double x)
    {
        double w = TimelineCanvas.ActualWidth;
        if (w < 10) return;
        double fraction = Math.Max(0, Math.Min(1, x / w));

        var localTime = _timelineDate.AddHours(fraction * 24);
        localTime = new DateTime(localTime.Year, localTime.Month, localTime.Day,
                                  localTime.Hour, localTime.Minute, 0, DateTimeKind.Unspecified);

        TimeZoneInfo tz;
        try
        {
            tz = !string.IsNullOrEmpty(_selectedSite?.TimeZoneId)
            ? TimeZoneInfo.FindSystemTimeZoneById(_selectedSite!.TimeZoneId)! : TimeZoneInfo.Local;
        }
        catch { tz = TimeZoneInfo.Local; }
        // The picked time is a wall-clock time in the site zone, so it is converted with that zone
        // before the offset is taken.
        var utcTarget = AstroCalculator.SiteTimeToUtc(localTime, tz);
        long rawMs = (long)(utcTarget - DateTime.UtcNow).TotalMilliseconds;
        // Integer division truncates toward zero, so negative offsets snap toward zero as well.
        // Example: -1,250,000 ms becomes -1,200,000, not -1,800,000.
        long snapped = (rawMs / 600000L) * 600000L;

        // While dragging, moves inside the same 10-minute bucket are dropped so the sky view and
        // the redraw are not flooded; clicks always go through because MouseDown clears the
        // bucket first.
        if (_timelineDragging && snapped == _lastTimelineUpdateMs) return;
        // The snapped value serves only as the repeat key; the stored offset and the value sent to
        // the web view are the unrounded rawMs.
        _lastTimelineUpdateMs = snapped;
        _currentTimeOffsetMs = rawMs;

        if (_webViewReady) await ExecuteJs($"dssApi.setTimeOffset({rawMs})");
        // A full redraw updates the thumb, the curves and the moon label for the new offset.
        DrawTimeline();
    }

    // ── Solar altitude (simplified) ───────────────────────────────────────────
    private static double GetSunAltitude(DateTime utc, double lat, double lon)
    {
        // Converts DateTime ticks to a Julian date through the Unix epoch, then counts days from
        // J2000.
        double jd = (utc.Ticks - 621355968000000000L) / 864000000000.0 + 2440587.5;
        double d = jd - 2451545.0;
        // C# % keeps the sign of the dividend, so adding 360 and taking % again maps any angle
        // into [0, 360); -30 becomes 330.
        double L = ((280.46 + 0.9856474 * d) % 360 + 360) % 360;
        double g = ((357.528 + 0.9856003 * d) % 360 + 360) % 360;
        double gRad = g * Math.PI / 180.0;
        // The ecliptic longitude is the mean longitude plus two equation-of-centre terms, and the
        // obliquity is held fixed at 23.4393°.
        double lambda = L + 1.915 * Math.Sin(gRad) + 0.020 * Math.Sin(2 * gRad);
        double epsilon = 23.4393 * Math.PI / 180.0;
        double lambdaRad = lambda * Math.PI / 180.0;
        // Atan2 returns -180..180, and the check after Dec shifts negative right ascensions into
        // 0..360.
        double ra = Math.Atan2(Math.Cos(epsilon) * Math.Sin(lambdaRad), Math.Cos(lambdaRad)) * 180.0 / Math.PI;
        double dec = Math.Asin(Math.Sin(epsilon) * Math.Sin(lambdaRad)) * 180.0 / Math.PI;
        if (ra < 0) ra += 360;
        double T = (jd - 2451545.0) / 36525.0;
        double gmst = ((280.46061837 + 360.98564736629 * (jd - 2451545.0) + 0.000387933 * T * T - T * T * T / 38710000.0) % 360 + 360) % 360;
        // Longitude is added to sidereal time, so east longitudes count as positive.
        double lst = ((gmst + lon) % 360 + 360) % 360;
        double ha = ((lst - ra) % 360 + 360) % 360;
        double haRad = ha * Math.PI / 180.0;
        double decRad = dec * Math.PI / 180.0;
        double latRad = lat * Math.PI / 180.0;
        double sinAlt = Math.Sin(decRad) * Math.Sin(latRad) + Math.Cos(decRad) * Math.Cos(latRad) * Math.Cos(haRad);
        // sinAlt is clamped to [-1, 1] so rounding cannot push Asin to NaN; the result lies
        // between -90 and 90 degrees.
        return Math.Asin(Math.Max(-1, Math.Min(1, sinAlt))) * 180.0 / Math.PI;
    }

    // ── Object altitude from RA/Dec ───────────────────────────────────────────
    private static double GetObjectAltitude(DateTime utc, double lat, double lon, double raDeg, double decDeg)
    {
        // Uses the same sidereal-time and altitude steps as GetSunAltitude, but for a fixed RA and
        // Dec given in degrees.
        double jd = (utc.Ticks - 621355968000000000L) / 864000000000.0 + 2440587.5;
        double T = (jd - 2451545.0) / 36525.0;
        double gmst = ((280.46061837 + 360.98564736629 * (jd - 2451545.0) + 0.000387933 * T * T - T * T * T / 38710000.0) % 360 + 360) % 360;
        double lst = ((gmst + lon) % 360 + 360) % 360;
        double ha = ((lst - raDeg) % 360 + 360) % 360;
        double haRad = ha * Math.PI / 180.0;
        double decRad = decDeg * Math.PI / 180.0;
        double latRad = lat * Math.PI / 180.0;
        double sinAlt = Math.Sin(decRad) * Math.Sin(latRad) + Math.Cos(decRad) * Math.Cos(latRad) * Math.Cos(haRad);
        return Math.Asin(Math.Max(-1, Math.Min(1, sinAlt))) * 180.0 / Math.PI;
    }

    // ── Moon label update ────────────────────────────────────────────────────
    private void UpdateMoonLabel(DateTime simUtc, double lat, double lon, (double ra, double dec)? target)
    {
        // Returns when either named element is missing. When a target is set, the label adds the
        // moon-to-target separation at the simulated instant.
        if (MoonLabelText is null || MoonIconPath is null) return;
        double alt = GetMoonAltitude(simUtc, lat, lon);
        string label;
        if (target is not null)
        {
            var (moonRa, moonDec) = GetMoonRaDec(simUtc);
            double sep = AngularSeparation(moonRa, moonDec, target.Value.ra, target.Value.dec);
            label = $"Moon  {alt:F0}°  ·  {sep:F0}° sep";
        }
        else
        {
            label = $"Moon  {alt:F0}°";
        }
        MoonLabelText.Text = label;
        // The label is blue while the moon curve is shown; otherwise it turns grey and the icon
        // dims to 55% opacity.
        MoonLabelText.Foreground = _showMoonAltitude
            ? new SolidColorBrush(Color.FromRgb(136, 170, 255))
            : new SolidColorBrush(Color.FromRgb(136, 136, 136));
        MoonIconPath.Opacity = _showMoonAltitude ? 1.0 : 0.55;
    }

    private void MoonAltitudeToggle_Click(object sender, RoutedEventArgs e)
    {
        _showMoonAltitude = !_showMoonAltitude;
        // The setting is saved only outside loading, so restoring the setting does not write it
        // straight back.
        if (!_loading) SaveSetting("DSS_ShowMoonAltitude", _showMoonAltitude.ToString());
        DrawTimeline();
    }

    // ── Moon RA/Dec (simplified) ─────────────────────────────────────────────
    private static (double ra, double dec) GetMoonRaDec(DateTime utc)
    {
        // The mean elements are in degrees and grow without bound with T; they are never reduced
        // to 0..360 because only their sines are used.
        double jd = (utc.Ticks - 621355968000000000L) / 864000000000.0 + 2440587.5;
        double T = (jd - 2451545.0) / 36525.0;

        double Lp = 218.3164477 + 481267.88123421 * T;
        double D  = 297.8501921 + 445267.1114034  * T;
        double M  = 357.5291092 + 35999.0502909   * T;
        double Mp = 134.9633964 + 477198.8675055  * T;
        double F  =  93.272095  + 483202.0175233  * T;

        double DRad  = D  * Math.PI / 180;
        double MRad  = M  * Math.PI / 180;
        double MpRad = Mp * Math.PI / 180;
        double FRad  = F  * Math.PI / 180;

        // Sums the six largest longitude terms and four latitude terms of the lunar series, giving
        // a low-precision geocentric position.
        double sumL = 6.289 * Math.Sin(MpRad)
                    - 1.274 * Math.Sin(MpRad - 2 * DRad)
                    + 0.658 * Math.Sin(2 * DRad)
                    - 0.186 * Math.Sin(MRad)
                    - 0.059 * Math.Sin(2 * MpRad - 2 * DRad)
                    - 0.057 * Math.Sin(MpRad + MRad - 2 * DRad);

        double sumB = 5.128 * Math.Sin(FRad)
                    + 0.281 * Math.Sin(MpRad + FRad)
                    + 0.278 * Math.Sin(MpRad - FRad)
                    + 0.173 * Math.Sin(2 * DRad - FRad);

        double L1 = (Lp + sumL) * Math.PI / 180;
        double B  = sumB * Math.PI / 180;
        double eps = 23.4393 * Math.PI / 180;

        // Converts ecliptic longitude and latitude to equatorial RA and Dec with the same fixed
        // obliquity as the sun.
        double ra  = Math.Atan2(Math.Sin(L1) * Math.Cos(eps) - Math.Tan(B) * Math.Sin(eps), Math.Cos(L1)) * 180 / Math.PI;
        double dec = Math.Asin(Math.Sin(B) * Math.Cos(eps) + Math.Cos(B) * Math.Sin(eps) * Math.Sin(L1)) * 180 / Math.PI;
        if (ra < 0) ra += 360;
        return (ra, dec);
    }

    private static double GetMoonAltitude(DateTime utc, double lat, double lon)
    {
        var (ra, dec) = GetMoonRaDec(utc);
        return GetObjectAltitude(utc, lat, lon, ra, dec);
    }

    private static double AngularSeparation(double ra1, double dec1, double ra2, double dec2)
    {
        double ra1r = ra1 * Math.PI / 180, dec1r = dec1 * Math.PI / 180;
        double ra2r = ra2 * Math.PI / 180, dec2r = dec2 * Math.PI / 180;
        // Spherical law of cosines, with the cosine clamped before Acos; the result lies between 0
        // and 180 degrees.
        double cosSep = Math.Sin(dec1r) * Math.Sin(dec2r) + Math.Cos(dec1r) * Math.Cos(dec2r) * Math.Cos(ra1r - ra2r);
        return Math.Acos(Math.Max(-1, Math.Min(1, cosSep))) * 180 / Math.PI;
    }

    // ── Target coordinates from UI ───────────────────────────────────────────
    private (double ra, double dec)? GetTargetRaDec()
    {
        // RA hours are required, while unparsable minutes or seconds count as 0. RA is converted
        // to degrees at 15 per hour, so 5h 35m 17s gives about 83.82°.
        if (!Numbers.TryParseUser(RaHBox.Text, out double h)) return null;
        if (!Numbers.TryParseUser(RaMBox.Text, out double m)) m = 0;
        if (!Numbers.TryParseUser(RaSBox.Text, out double s)) s = 0;
        double ra = (h + m / 60 + s / 3600) * 15.0;
        string? decSignText = DecDBox.Text?.Trim();
        if (string.IsNullOrEmpty(decSignText)) return null;
        // The sign is read from the text rather than the parsed number, so "-0" with 30 arcminutes
        // still gives -0.5° rather than +0.5°.
        bool neg = decSignText.StartsWith("-");
        if (!Numbers.TryParseUser(decSignText.TrimStart('+', '-'), out double d)) return null;
        if (!Numbers.TryParseUser(DecMBox.Text, out double dm)) dm = 0;
        if (!Numbers.TryParseUser(DecSBox.Text, out double ds)) ds = 0;
        double dec = d + dm / 60 + ds / 3600;
        if (neg) dec = -dec;
        return (ra, dec);
    }

    // ── Color helpers ─────────────────────────────────────────────────────────
    private static Color FromHex(string hex)
    {
        // Expects six hex digits after an optional '#', and the colour is always fully opaque.
        hex = hex.TrimStart('#');
        byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
        byte gc = System.Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
        return Color.FromRgb(r, gc, b);
    }

    private static Color LerpColor(double val, double min, double max, Color cMin, Color cMax)
    {
        // t is clamped to 0..1, so values outside the range take the end colours. A value of -3
        // between -6 and 0 gives t = 0.5, and the byte casts truncate each channel.
        double t = Math.Max(0, Math.Min(1, (val - min) / (max - min)));
        return Color.FromRgb(
            (byte)(cMin.R + (cMax.R - cMin.R) * t),
            (byte)(cMin.G + (cMax.G - cMin.G) * t),
            (byte)(cMin.B + (cMax.B - cMin.B) * t));
    }

    // ── Time travel (nudge buttons call these) ────────────────────────────────

    private async void TimeMinusDay_Click(object sender, RoutedEventArgs e) => await AdvanceTime(-86400000L);
    /// <summary>
    /// The step sizes in milliseconds are 86,400,000 for a day, 3,600,000 for an hour and 600,000
    /// for 10 minutes.
    /// </summary>
    private async void TimeMinusHour_Click(object sender, RoutedEventArgs e) => await AdvanceTime(-3600000L);
    private async void TimeMinus10Min_Click(object sender, RoutedEventArgs e) => await AdvanceTime(-600000L);
    private async void TimePlus10Min_Click(object sender, RoutedEventArgs e) => await AdvanceTime(600000L);
    private async void TimePlusHour_Click(object sender, RoutedEventArgs e) => await AdvanceTime(3600000L);
    private async void TimePlusDay_Click(object sender, RoutedEventArgs e) => await AdvanceTime(86400000L);

    private async void TimeNow_Click(object sender, RoutedEventArgs e)
    {
        // Play is stopped first, so the web view is not left animating after the reset.
        if (_timePlaying) await StopTimePlay();

        _currentTimeOffsetMs = 0;

        if (_webViewReady) await ExecuteJs("dssApi.resetTime()");

        // The date boxes and time label are filled from the machine's local clock, not the site
        // zone; _updatingDateFields is true only while the three boxes are written.
        var now = DateTime.Now;
        _updatingDateFields = true;
        DateYearBox.Text = now.Year.ToString();
        DateMonthBox.Text = now.Month.ToString("D2");
        DateDayBox.Text = now.Day.ToString("D2");
        _updatingDateFields = false;
        TimeLabel.Text = now.ToString("HH:mm");

        DrawTimeline();
    }

    private async void TimePlay_Click(object sender, RoutedEventArgs e)
    {
        if (_timePlaying)
        {
            await StopTimePlay();
        }
        else
        {
            // Play sends setTimePlay(3600) to the web view and StopTimePlay sends 0; the button
            // glyph shows which action a click will take.
            _timePlaying = true;
            TimePlayBtn.Content = "⏸";
            if (_webViewReady) await ExecuteJs("dssApi.setTimePlay(3600)");
        }
    }

    private async Task StopTimePlay()
    {
        _timePlaying = false;
        TimePlayBtn.Content = "▶";
        if (_webViewReady) await ExecuteJs("dssApi.setTimePlay(0)");
    }

    private void InitDateTimeFields()
    {
        // Fills the same fields as TimeNow_Click but leaves the time offset and the web view
        // untouched.
        var now = DateTime.Now;
        _updatingDateFields = true;
        DateYearBox.Text = now.Year.ToString();
        DateMonthBox.Text = now.Month.ToString("D2");
        DateDayBox.Text = now.Day.ToString("D2");
        _updatingDateFields = false;
        TimeLabel.Text = now.ToString("HH:mm");
    }

    private async void YearUp_Click(object sender, RoutedEventArgs e) => await AdjustDateField(years: +1);
    private async void YearDown_Click(object sender, RoutedEventArgs e) => await AdjustDateField(years: -1);
    private async void MonthUp_Click(object sender, RoutedEventArgs e) => await AdjustDateField(months: +1);
    private async void MonthDown_Click(object sender, RoutedEventArgs e) => await AdjustDateField(months: -1);
    private async void DayUp_Click(object sender, RoutedEventArgs e) => await AdjustDateField(days: +1);
    private async void DayDown_Click(object sender, RoutedEventArgs e) => await AdjustDateField(days: -1);

    private async Task AdjustDateField(int years = 0, int months = 0, int days = 0)
    {
        // Starts from _lastSimLocal and applies years, then months, then days. AddMonths clamps
        // the day to the month's end, so January 31 plus one month gives the last day of February.
        var simLocal = _lastSimLocal;
        try
        {
            var target = simLocal.AddYears(years).AddMonths(months).AddDays(days);
            await SetAbsoluteTime(target);
        }
        catch { }
    }
}
