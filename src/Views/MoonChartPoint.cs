namespace JALVOTRO.AstroPM.Views
{
    /// <summary>One point of a moon-avoidance chart series: the day of the cycle, its value and date.</summary>
    public class MoonChartPoint
    {
        public double Day { get; set; }
        public double Value { get; set; }
        public string DateLabel { get; set; } = "";
    }
}
