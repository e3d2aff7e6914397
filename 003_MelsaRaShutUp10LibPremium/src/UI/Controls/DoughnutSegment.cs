using System.Windows;
using System.Windows.Media;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// One band of a segmented doughnut ring: its width in percent, its ring brush and an optional icon.
    /// </summary>
    public class DoughnutSegment
    {
        public DoughnutSegment(double width, Brush ringBrush, DataTemplate? iconTemplate)
        {
            Width = width;
            RingBrush = ringBrush;
            IconTemplate = iconTemplate;
        }

        public double Width { get; }
        public Brush RingBrush { get; }
        public DataTemplate? IconTemplate { get; }
    }
}
