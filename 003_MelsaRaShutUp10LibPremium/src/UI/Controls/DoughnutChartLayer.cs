using System.Windows.Media;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// One ring of the <see cref="MultiLayerDoughnutChartControl"/>: its filled share, its color and
    /// the counts it stands for.
    /// </summary>
    public class DoughnutChartLayer
    {
        public double Percentage { get; set; }
        public Brush Color { get; set; } = Brushes.Gray;
        public string? Label { get; set; }
        public int Value { get; set; }
        public int MaxValue { get; set; }
    }
}
