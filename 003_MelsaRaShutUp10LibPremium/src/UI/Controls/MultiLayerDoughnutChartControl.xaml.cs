using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Multi-layered doughnut chart control that displays multiple concentric rings representing different data dimensions
    /// </summary>
    public partial class MultiLayerDoughnutChartControl : UserControl
    {
        // ========== Constants ==========

        /// <summary>
        /// Fixed size for the chart canvas (300x300 pixels).
        /// </summary>
        private const double CanvasSize = 300;
        
        /// <summary>
        /// Margin between chart edge and outermost ring (10 pixels)
        /// </summary>
        private const double ChartMargin = 10;
        
        /// <summary>
        /// Full circle percentage (100%)
        /// </summary>
        private const double FullPercentage = 100;

        /// <summary>
        /// Opacity for background ring (30% for subtle background track)
        /// </summary>
        private const double BackgroundRingOpacity = 0.3;

        /// <summary>
        /// Layers is assigned after InitializeComponent so ChartCanvas exists when OnLayersChanged
        /// renders. Going through the property also subscribes to the new collection.
        /// </summary>
        public MultiLayerDoughnutChartControl()
        {
            InitializeComponent();
            
            // Initialize collection
            Layers = new ObservableCollection<DoughnutChartLayer>();
        }

        // ========== Dependency Properties ==========

        /// <summary>
        /// Collection of layers to be rendered from outermost to innermost.
        /// </summary>
        public static readonly DependencyProperty LayersProperty =
            DependencyProperty.Register(
                nameof(Layers),
                typeof(ObservableCollection<DoughnutChartLayer>),
                typeof(MultiLayerDoughnutChartControl),
                new PropertyMetadata(null, OnLayersChanged));

        /// <summary>
        /// Thickness of each ring in pixels (25 default)
        /// </summary>
        public static readonly DependencyProperty RingThicknessProperty =
            DependencyProperty.Register(
                nameof(RingThickness),
                typeof(double),
                typeof(MultiLayerDoughnutChartControl),
                new PropertyMetadata(25.0, OnVisualPropertyChanged));

        /// <summary>
        /// Space between concentric rings in pixels (5 default)
        /// </summary>
        public static readonly DependencyProperty RingSpacingProperty =
            DependencyProperty.Register(
                nameof(RingSpacing),
                typeof(double),
                typeof(MultiLayerDoughnutChartControl),
                new PropertyMetadata(5.0, OnVisualPropertyChanged));

        /// <summary>
        /// Text displayed in the center of the chart
        /// </summary>
        public static readonly DependencyProperty CenterLabelProperty =
            DependencyProperty.Register(
                nameof(CenterLabel),
                typeof(string),
                typeof(MultiLayerDoughnutChartControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Whether to show the center label text
        /// </summary>
        public static readonly DependencyProperty ShowCenterLabelProperty =
            DependencyProperty.Register(
                nameof(ShowCenterLabel),
                typeof(bool),
                typeof(MultiLayerDoughnutChartControl),
                new PropertyMetadata(true, OnShowCenterLabelChanged));

        /// <summary>
        /// Gets or sets the collection of chart layers
        /// </summary>
        public ObservableCollection<DoughnutChartLayer> Layers
        {
            get => (ObservableCollection<DoughnutChartLayer>)GetValue(LayersProperty);
            set => SetValue(LayersProperty, value);
        }

        /// <summary>
        /// Gets or sets the thickness of each ring in pixels
        /// </summary>
        public double RingThickness
        {
            get => (double)GetValue(RingThicknessProperty);
            set => SetValue(RingThicknessProperty, value);
        }

        /// <summary>
        /// Gets or sets the spacing between rings in pixels
        /// </summary>
        public double RingSpacing
        {
            get => (double)GetValue(RingSpacingProperty);
            set => SetValue(RingSpacingProperty, value);
        }

        /// <summary>
        /// Gets or sets the center label text
        /// </summary>
        public string CenterLabel
        {
            get => (string)GetValue(CenterLabelProperty);
            set => SetValue(CenterLabelProperty, value);
        }

        /// <summary>
        /// Gets or sets whether to show the center label
        /// </summary>
        public bool ShowCenterLabel
        {
            get => (bool)GetValue(ShowCenterLabelProperty);
            set => SetValue(ShowCenterLabelProperty, value);
        }

        // ========== Event Handlers ==========

        private static void OnLayersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Moves the subscription from the old collection to the new one, so edits to a
            // replaced collection no longer redraw this chart. Either value may be null.
            if (d is MultiLayerDoughnutChartControl control)
            {
                // Unsubscribe from old collection
                if (e.OldValue is ObservableCollection<DoughnutChartLayer> oldCollection)
                {
                    oldCollection.CollectionChanged -= control.Layers_CollectionChanged;
                }

                // Subscribe to new collection
                if (e.NewValue is ObservableCollection<DoughnutChartLayer> newCollection)
                {
                    newCollection.CollectionChanged += control.Layers_CollectionChanged;
                }

                // A newly assigned collection is drawn at once, not only on its next change.
                control.RenderChart();
            }
        }

        /// <summary>
        /// Thickness and spacing change every radius, so the whole chart is rebuilt.
        /// </summary>
        private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiLayerDoughnutChartControl control)
            {
                control.RenderChart();
            }
        }

        /// <summary>
        /// Only the label changes; the rings are not redrawn.
        /// </summary>
        private static void OnShowCenterLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiLayerDoughnutChartControl control)
            {
                control.UpdateCenterLabelVisibility();
            }
        }

        /// <summary>
        /// ObservableCollection reports membership changes only. Edits to a layer's own properties
        /// don't arrive here and show only after some other redraw.
        /// </summary>
        private void Layers_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RenderChart();
        }

        /// <summary>
        /// Update the visibility of center label
        /// </summary>
        private void UpdateCenterLabelVisibility()
        {
            // Guards calls made before the named elements are connected.
            if (CenterText != null)
            {
                CenterText.Visibility = ShowCenterLabel ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ========== Rendering ==========

        /// <summary>
        /// Render the chart with current layers using WPF controls
        /// </summary>
        private void RenderChart()
        {
            // Property callbacks can reach here while Layers is null.
            if (ChartCanvas == null || Layers == null) return;

            // Clear existing chart content
            ChartCanvas.Children.Clear();

            // An empty collection leaves a cleared, blank canvas.
            if (Layers.Count == 0) return;

            // Center of the canvas (always centered)
            var centerX = CanvasSize / 2;
            // Geometry is fixed to the 300x300 canvas declared in XAML, whatever size the control
            // is given.
            var centerY = CanvasSize / 2;

            // Calculate base radius for the outermost ring
            var baseRadius = (CanvasSize / 2) - (RingThickness / 2) - ChartMargin;

            // Render each layer from outermost to innermost
            for (int i = 0; i < Layers.Count; i++)
            {
                // Each layer adds two paths: first the faded full track, then its value arc, so
                // the arc draws on top.
                var layer = Layers[i];
                // Radii point to the middle of the stroke. With the defaults the outer radius is
                // 150 − 12.5 − 10 = 127.5, and each further ring steps in 30: 127.5, 97.5, 67.5,
                // 37.5.
                var radius = baseRadius - (i * (RingThickness + RingSpacing));

                // This layer and every later one are skipped. With the defaults the fifth radius,
                // 7.5, ends the loop, so at most four rings appear.
                if (radius < RingThickness) return; // Stop if ring becomes too small

                // Draw background ring (100% full circle with 30% opacity)
                CreateRing(centerX, centerY, radius, FullPercentage, layer.Color, BackgroundRingOpacity);

                // Draw foreground ring (actual percentage with full opacity)
                CreateRing(centerX, centerY, radius, layer.Percentage, layer.Color, 1.0);
            }
        }

        /// <summary>
        /// Create a Path (arc segment) for a ring
        /// </summary>
        private void CreateRing(double centerX, double centerY, double radius, double percentage, Brush color, double opacity)
        {
            // Clamp percentage between 0 and 100
            percentage = Math.Max(0, Math.Min(FullPercentage, percentage));

            // A layer at 0% adds no arc and shows only its background track.
            if (percentage <= 0) return;

            // Calculate angle from percentage (3.6 degrees per 1%)
            var sweepAngle = percentage >= FullPercentage ? 359.9 : percentage * 3.6;

            // Start from top (-90 degrees)
            var startAngle = -90.0;
            // A full circle is drawn as 359.9° because an arc whose start and end points coincide
            // renders nothing. The round caps hide the gap. For example, 25% sweeps 90° and ends
            // at the 3 o'clock point.
            var endAngle = startAngle + sweepAngle;

            // Convert to radians for calculation
            var startRad = (startAngle * Math.PI) / 180.0;
            // Screen y grows downward, so −90° is the top and increasing angles run clockwise.
            var endRad = (endAngle * Math.PI) / 180.0;

            // Calculate start and end points on the circle
            var startPoint = new Point(
                centerX + radius * Math.Cos(startRad),
                centerY + radius * Math.Sin(startRad));

            var endPoint = new Point(
                centerX + radius * Math.Cos(endRad),
                centerY + radius * Math.Sin(endRad));

            // Determine if we need the large arc flag (for arcs > 180 degrees)
            var largeArc = sweepAngle > 180;

            // Create path geometry using ArcSegment
            var pathGeometry = new PathGeometry();
            var pathFigure = new PathFigure { StartPoint = startPoint, IsClosed = false };
            
            // IsLargeArc must be set above 180°, otherwise ArcSegment takes the shorter way
            // between the two points. For example, 75% (270°) would draw as a 90° arc.
            var arcSegment = new ArcSegment
            {
                Point = endPoint,
                Size = new Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = largeArc
            };
            
            pathFigure.Segments.Add(arcSegment);
            pathGeometry.Figures.Add(pathFigure);

            // Create Path shape with the geometry
            var path = new Path
            {
                Data = pathGeometry,
                Stroke = color,
                StrokeThickness = RingThickness,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = opacity
            };

            // Round caps stick out half a thickness past each end, so very small values look
            // longer than their share.
            ChartCanvas.Children.Add(path);
        }
    }
}
