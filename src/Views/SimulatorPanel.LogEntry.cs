using System.Windows.Media;

namespace JALVOTRO.AstroPM.Views
{
    internal static partial class SimulatorPanel
    {
        /// <summary>One line of a scheduled night's command log (slew, filter, image, dither…).</summary>
        internal class SimLogEntry
        {
            public string Command { get; set; } = "";
            public string Time { get; set; } = "";
            public string Target { get; set; } = "";
            public string Panel { get; set; } = "";
            public string SubNum { get; set; } = "";
            public string Filter { get; set; } = "";
            public string Exposure { get; set; } = "";
            public string Gain { get; set; } = "";
            public string Offset { get; set; } = "";
            public string Bin { get; set; } = "";
            public string ReadoutMode { get; set; } = "";
            public string Rotation { get; set; } = "";
            public string RA { get; set; } = "";
            public string DEC { get; set; } = "";
            public string Sort1 { get; set; } = "";
            public string Sort2 { get; set; } = "";
            public string Sort3 { get; set; } = "";
            public string Sort4 { get; set; } = "";
            public string Altitude { get; set; } = "";
            public string MoonSep { get; set; } = "";
            public string MoonSafe { get; set; } = "";
            public string MoonAvoidSep { get; set; } = "";
            public string DarkSafe { get; set; } = "";
            public string LaEnabled { get; set; } = "";
            public string LaSafe { get; set; } = "";
            public string FilterProfile { get; set; } = "";
            public string AcceptedProfiles { get; set; } = "";
            public Brush? RowColor { get; set; }
            public int SlotIndex { get; set; }
            public DateTime UtcTime { get; set; }
        }
    }
}
