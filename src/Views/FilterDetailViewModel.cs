using System.Windows.Media;

namespace JALVOTRO.AstroPM.Views
{
    /// <summary>One filter row of a project card: its label, colour chip and progress.</summary>
    public class FilterDetailViewModel
    {
        /// <summary>Filter name with counts, e.g. "Ha: 10/20 × 300s".</summary>
        public string Summary { get; set; } = "";

        /// <summary>Counts only, e.g. "10/20 × 300s".</summary>
        public string ExposureDetail { get; set; } = "";

        /// <summary>The filter's short name.</summary>
        public string FilterLabel { get; set; } = "";

        /// <summary>Brush of the filter's colour chip.</summary>
        public Brush ChipColor { get; set; } = Brushes.Gray;

        /// <summary>Accepted against planned subs, 0–100.</summary>
        public double ProgressPercent { get; set; }

        /// <summary>
        /// The display colour of a filter, from its name: the narrowband lines and the LRGB
        /// filters have their own colours, anything else is grey.
        /// </summary>
        public static Color GetFilterColor(string filterName)
        {
            var n = (filterName ?? "").Trim().ToUpperInvariant();
            if (n.StartsWith("HA") || n.StartsWith("H-A") || n.StartsWith("HALPHA")) return Color.FromRgb(0xCC, 0x33, 0x33);
            if (n.StartsWith("OIII") || n.StartsWith("O3")) return Color.FromRgb(0x33, 0xAA, 0xCC);
            if (n.StartsWith("SII") || n.StartsWith("S2")) return Color.FromRgb(0x99, 0x22, 0x33);
            if (n.StartsWith("L")) return Color.FromRgb(0xCC, 0xCC, 0xCC);
            if (n.StartsWith("R")) return Color.FromRgb(0xDD, 0x33, 0x33);
            if (n.StartsWith("G")) return Color.FromRgb(0x33, 0xBB, 0x33);
            if (n.StartsWith("B")) return Color.FromRgb(0x33, 0x66, 0xDD);
            return Color.FromRgb(0x88, 0x88, 0x88);
        }
    }
}
