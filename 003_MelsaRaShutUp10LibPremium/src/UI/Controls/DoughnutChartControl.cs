/*
 * Draws the whole chart itself in OnRender, using the smaller side of the control so that the ring
 * stays round. A track at a quarter opacity is drawn first, then the percentage, clamped to 0 to
 * 100, as a stroked arc on top. Percentage, IsDisabled and the overridden Foreground are all
 * registered with AffectsRender, so changing any of them redraws the chart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Single-ring doughnut chart: a faint full track and, on top, an arc of <see cref="Percentage"/>
    /// drawn clockwise from the top in the control's Foreground. A disabled chart shows only a gray track.
    /// </summary>
    public class DoughnutChartControl : Control
    {
        private const double FullPercentage = 100;
        private const double TrackOpacity = 0.25;

        public static readonly DependencyProperty PercentageProperty =
            DependencyProperty.Register(nameof(Percentage), typeof(double), typeof(DoughnutChartControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsDisabledProperty =
            DependencyProperty.Register(nameof(IsDisabled), typeof(bool), typeof(DoughnutChartControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        static DoughnutChartControl()
        {
            // The chart defaults to a gray Foreground and takes an inherited Foreground from its
            // parent, so it matches the surrounding text unless set.
            ForegroundProperty.OverrideMetadata(typeof(DoughnutChartControl),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
        }

        public double Percentage
        {
            get => (double)GetValue(PercentageProperty);
            set => SetValue(PercentageProperty, value);
        }

        public bool IsDisabled
        {
            get => (bool)GetValue(IsDisabledProperty);
            set => SetValue(IsDisabledProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double size = Math.Min(ActualWidth, ActualHeight);
            // Before layout, or when either side is zero, nothing is drawn.
            if (size <= 0) return;

            // At a size of 100 this gives a thickness of 12 and a radius of 44, so the outer edge
            // of the stroke (44 + 6) just touches the edge of the box; the minimum of 2 keeps tiny
            // charts visible.
            double thickness = Math.Max(2, size * 0.12);
            double radius = (size - thickness) / 2;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);

            // A disabled chart draws its track gray whatever the Foreground is.
            var trackPen = new Pen(IsDisabled ? Brushes.Gray : Foreground, thickness);
            drawingContext.PushOpacity(TrackOpacity);
            drawingContext.DrawEllipse(null, trackPen, center, radius, radius);
            drawingContext.Pop();

            // For example, 130 becomes 100 and -5 becomes 0.
            double percentage = Math.Max(0, Math.Min(FullPercentage, Percentage));
            if (IsDisabled || percentage <= 0) return;

            var arcPen = new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // A full ring is drawn as an ellipse, because an arc whose end point equals its start
            // point draws nothing.
            if (percentage >= FullPercentage)
            {
                drawingContext.DrawEllipse(null, arcPen, center, radius, radius);
                return;
            }

            // Angles run clockwise from the top (-90 degrees) because screen y grows downward.
            double sweep = percentage * 3.6;
            double startRad = -Math.PI / 2;
            // At 25 percent the sweep is 90 degrees and endRad is 0, so the arc ends at the three
            // o'clock point.
            double endRad = (sweep - 90) * Math.PI / 180.0;
            var start = new Point(center.X + radius * Math.Cos(startRad), center.Y + radius * Math.Sin(startRad));
            var end = new Point(center.X + radius * Math.Cos(endRad), center.Y + radius * Math.Sin(endRad));

            var figure = new PathFigure { StartPoint = start, IsClosed = false };
            // The large-arc flag is set above 180 degrees; at 75 percent (a sweep of 270) WPF
            // would otherwise take the short way to the end point.
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            drawingContext.DrawGeometry(null, arcPen, geometry);
        }
    }
}
