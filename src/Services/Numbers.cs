using System.Globalization;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Number helpers for what the user types and what the program writes: values are stored and
/// formatted in the invariant culture, and a user may type either '.' or ',' as the decimal mark.
/// </summary>
public static class Numbers
{
    /// <summary>The invariant culture, for formatting and parsing stored values.</summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses a number as a user types it: surrounding blanks are ignored and a single ','
    /// counts as the decimal mark. Blank or malformed text gives false and 0.
    /// </summary>
    public static bool TryParseUser(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        if (s.Contains(',') && !s.Contains('.') && s.IndexOf(',') == s.LastIndexOf(','))
            s = s.Replace(',', '.');
        if (!double.TryParse(s, NumberStyles.Float, Inv, out var v) || double.IsNaN(v) || double.IsInfinity(v))
            return false;
        value = v;
        return true;
    }

    /// <summary>
    /// Carries seconds that round to 60.0 (at one decimal) into the minutes, minutes of 60 into
    /// the hours, and wraps the hours into 0–23.
    /// </summary>
    public static void NormalizeHms(ref int h, ref int m, ref double s)
    {
        CarrySeconds(ref h, ref m, ref s);
        h = ((h % 24) + 24) % 24;
    }

    /// <summary>
    /// Carries arcseconds that round to 60.0 (at one decimal) into the arcminutes and arcminutes
    /// of 60 into the degrees. The parts are magnitudes; the sign is kept by the caller.
    /// </summary>
    public static void NormalizeDms(ref int d, ref int m, ref double s) => CarrySeconds(ref d, ref m, ref s);

    private static void CarrySeconds(ref int whole, ref int m, ref double s)
    {
        s = Math.Round(s, 1);
        if (s >= 60.0) { s -= 60.0; m++; }
        if (s < 0) s = 0;
        if (m >= 60) { m -= 60; whole++; }
    }

    /// <summary>Formats a value in the invariant culture.</summary>
    public static string Fmt(double value, string format) => value.ToString(format, Inv);
}

/// <summary>The <see cref="Numbers.Fmt"/> helper in extension form.</summary>
public static class NumberExtensions
{
    /// <summary>Formats a value in the invariant culture.</summary>
    public static string Fmt(this double value, string format) => Numbers.Fmt(value, format);
}

/// <summary>Small parsing helpers for form fields.</summary>
public static class UiHelpers
{
    /// <summary>The number the user typed, or null when the field is blank or not a number.</summary>
    public static double? ParseNullableDoubleUserOrNull(string? text) =>
        Numbers.TryParseUser(text, out var v) ? v : null;
}
