/*
 * Shows, for each category, how many settings are applied out of a total, as a layered doughnut
 * chart plus count texts, with an optional second set of preview counts. Callers push numbers
 * through the dependency properties, for example from bindings, or through UpdateStatus and
 * UpdatePreview, and each property change fires a static callback that redraws. The eight
 * current-count properties and CountTextFormat lead to UpdateVisualization, which rebuilds three
 * chart layers and four count texts. The eight nullable preview properties lead only to
 * UpdatePreviewTexts. HidePreviewTexts separately collapses or shows the four preview texts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.ShutUp10.Lib.Premium.UI.Controls;
using PremiumResources = MelsaRa.ShutUp10.Lib.Premium.Properties.Resources;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Interaktionslogik für ProfileStatusVisualizationControl.xaml
    /// </summary>
    public partial class ProfileStatusVisualizationControl : UserControl
    {
        /// <summary>
        /// Current counts, one applied/total pair per category, each defaulting to 0. WPF raises
        /// the change callback only when a value actually differs, so setting the same number again
        /// does not redraw anything.
        /// </summary>
        public static readonly DependencyProperty RecommendedAppliedProperty =
            DependencyProperty.Register(nameof(RecommendedApplied), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty RecommendedTotalProperty =
            DependencyProperty.Register(nameof(RecommendedTotal), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty LimitedAppliedProperty =
            DependencyProperty.Register(nameof(LimitedApplied), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty LimitedTotalProperty =
            DependencyProperty.Register(nameof(LimitedTotal), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty CriticalAppliedProperty =
            DependencyProperty.Register(nameof(CriticalApplied), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty CriticalTotalProperty =
            DependencyProperty.Register(nameof(CriticalTotal), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty TotalAppliedProperty =
            DependencyProperty.Register(nameof(TotalApplied), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        /// <summary>
        /// The Total pair feeds only the TotalCount text, because UpdateChart draws no layer for
        /// it. Nothing here checks that it equals the sum of the other three pairs.
        /// </summary>
        public static readonly DependencyProperty TotalTotalProperty =
            DependencyProperty.Register(nameof(TotalTotal), typeof(int), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(0, OnDataChanged));

        // Preview Properties
        public static readonly DependencyProperty RecommendedPreviewAppliedProperty =
            DependencyProperty.Register(nameof(RecommendedPreviewApplied), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        /// <summary>
        /// Preview counts are nullable and default to null. A category's preview text is shown only
        /// when both its applied and total values are non-null, so setting just one half of a pair
        /// hides that text.
        /// </summary>
        public static readonly DependencyProperty RecommendedPreviewTotalProperty =
            DependencyProperty.Register(nameof(RecommendedPreviewTotal), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        public static readonly DependencyProperty LimitedPreviewAppliedProperty =
            DependencyProperty.Register(nameof(LimitedPreviewApplied), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        public static readonly DependencyProperty LimitedPreviewTotalProperty =
            DependencyProperty.Register(nameof(LimitedPreviewTotal), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        public static readonly DependencyProperty CriticalPreviewAppliedProperty =
            DependencyProperty.Register(nameof(CriticalPreviewApplied), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        public static readonly DependencyProperty CriticalPreviewTotalProperty =
            DependencyProperty.Register(nameof(CriticalPreviewTotal), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        public static readonly DependencyProperty TotalPreviewAppliedProperty =
            DependencyProperty.Register(nameof(TotalPreviewApplied), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        public static readonly DependencyProperty TotalPreviewTotalProperty =
            DependencyProperty.Register(nameof(TotalPreviewTotal), typeof(int?), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(null, OnPreviewDataChanged));

        /// <summary>
        /// Composite format for every count text, with {0} as applied and {1} as total; a format of
        /// "{0} / {1}" with 3 and 4 gives "3 / 4". It uses OnDataChanged, so a change rewrites the
        /// current counts but not the preview texts, which pick up the new format on the next
        /// preview property change. A null format, or one referring to an index above {1}, makes
        /// string.Format throw.
        /// </summary>
        public static readonly DependencyProperty CountTextFormatProperty =
            DependencyProperty.Register(nameof(CountTextFormat), typeof(string), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(PremiumResources.PremiumOverview_Status_Count, OnDataChanged));

        /// <summary>
        /// Defaults to false. While it is true, preview updates are skipped entirely rather than
        /// written into collapsed elements.
        /// </summary>
        public static readonly DependencyProperty HidePreviewTextsProperty =
            DependencyProperty.Register(nameof(HidePreviewTexts), typeof(bool), typeof(ProfileStatusVisualizationControl),
                new PropertyMetadata(false, OnHidePreviewTextsChanged));

        public bool HidePreviewTexts
        {
            get => (bool)GetValue(HidePreviewTextsProperty);
            set => SetValue(HidePreviewTextsProperty, value);
        }

        /// <summary>
        /// Runs whenever HidePreviewTexts changes value, in either direction.
        /// </summary>
        private static void OnHidePreviewTextsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProfileStatusVisualizationControl control)
            {
                control.UpdatePreviewTextsVisibility();
            }
        }

        /// <summary>
        /// Uses Collapsed, which frees the layout space, whereas UpdatePreviewTexts hides an empty
        /// preview with Hidden, which keeps it. Unhiding does not re-run UpdatePreviewTexts, so
        /// each preview text becomes Visible with whatever text it last held, even if its preview
        /// values are now null, until a preview property changes again.
        /// </summary>
        private void UpdatePreviewTextsVisibility()
        {
            var visibility = HidePreviewTexts ? Visibility.Collapsed : Visibility.Visible;
            
            if (RecommendedPreview != null) RecommendedPreview.Visibility = visibility;
            if (LimitedPreview != null) LimitedPreview.Visibility = visibility;
            if (CriticalPreview != null) CriticalPreview.Visibility = visibility;
            if (TotalPreview != null) TotalPreview.Visibility = visibility;
        }

        public ProfileStatusVisualizationControl()
        {
            // InitializeComponent connects the named XAML elements that the update methods
            // null-check before use.
            InitializeComponent();
        }

        public int RecommendedApplied
        {
            get => (int)GetValue(RecommendedAppliedProperty);
            set => SetValue(RecommendedAppliedProperty, value);
        }

        public int RecommendedTotal
        {
            get => (int)GetValue(RecommendedTotalProperty);
            set => SetValue(RecommendedTotalProperty, value);
        }

        public int LimitedApplied
        {
            get => (int)GetValue(LimitedAppliedProperty);
            set => SetValue(LimitedAppliedProperty, value);
        }

        public int LimitedTotal
        {
            get => (int)GetValue(LimitedTotalProperty);
            set => SetValue(LimitedTotalProperty, value);
        }

        public int CriticalApplied
        {
            get => (int)GetValue(CriticalAppliedProperty);
            set => SetValue(CriticalAppliedProperty, value);
        }

        public int CriticalTotal
        {
            get => (int)GetValue(CriticalTotalProperty);
            set => SetValue(CriticalTotalProperty, value);
        }

        public int TotalApplied
        {
            get => (int)GetValue(TotalAppliedProperty);
            set => SetValue(TotalAppliedProperty, value);
        }

        public int TotalTotal
        {
            get => (int)GetValue(TotalTotalProperty);
            set => SetValue(TotalTotalProperty, value);
        }

        public int? RecommendedPreviewApplied
        {
            get => (int?)GetValue(RecommendedPreviewAppliedProperty);
            set => SetValue(RecommendedPreviewAppliedProperty, value);
        }

        public int? RecommendedPreviewTotal
        {
            get => (int?)GetValue(RecommendedPreviewTotalProperty);
            set => SetValue(RecommendedPreviewTotalProperty, value);
        }

        public int? LimitedPreviewApplied
        {
            get => (int?)GetValue(LimitedPreviewAppliedProperty);
            set => SetValue(LimitedPreviewAppliedProperty, value);
        }

        public int? LimitedPreviewTotal
        {
            get => (int?)GetValue(LimitedPreviewTotalProperty);
            set => SetValue(LimitedPreviewTotalProperty, value);
        }

        public int? CriticalPreviewApplied
        {
            get => (int?)GetValue(CriticalPreviewAppliedProperty);
            set => SetValue(CriticalPreviewAppliedProperty, value);
        }

        public int? CriticalPreviewTotal
        {
            get => (int?)GetValue(CriticalPreviewTotalProperty);
            set => SetValue(CriticalPreviewTotalProperty, value);
        }

        public int? TotalPreviewApplied
        {
            get => (int?)GetValue(TotalPreviewAppliedProperty);
            set => SetValue(TotalPreviewAppliedProperty, value);
        }

        public int? TotalPreviewTotal
        {
            get => (int?)GetValue(TotalPreviewTotalProperty);
            set => SetValue(TotalPreviewTotalProperty, value);
        }

        public string CountTextFormat
        {
            get => (string)GetValue(CountTextFormatProperty);
            set => SetValue(CountTextFormatProperty, value);
        }

        /// <summary>
        /// Sets the eight current counts one by one, and each assignment that changes a value
        /// triggers its own full redraw. One call may therefore rebuild the chart up to eight
        /// times, and the redraws in between mix new and old values, for example a new applied
        /// count against the old total. The last redraw sees all eight final values.
        /// </summary>
        public void UpdateStatus(int recommendedApplied, int recommendedTotal, 
                                  int limitedApplied, int limitedTotal,
                                  int criticalApplied, int criticalTotal,
                                  int totalApplied, int totalTotal)
        {
            RecommendedApplied = recommendedApplied;
            RecommendedTotal = recommendedTotal;
            LimitedApplied = limitedApplied;
            LimitedTotal = limitedTotal;
            CriticalApplied = criticalApplied;
            CriticalTotal = criticalTotal;
            TotalApplied = totalApplied;
            TotalTotal = totalTotal;
        }

        /// <summary>
        /// Same pattern for previews: each changed value triggers UpdatePreviewTexts, and a null in
        /// either half of a pair hides that category's preview.
        /// </summary>
        public void UpdatePreview(int? recommendedApplied, int? recommendedTotal,
                                     int? limitedApplied, int? limitedTotal,
                                     int? criticalApplied, int? criticalTotal,
                                     int? totalApplied, int? totalTotal)
        {
            RecommendedPreviewApplied = recommendedApplied;
            RecommendedPreviewTotal = recommendedTotal;
            LimitedPreviewApplied = limitedApplied;
            LimitedPreviewTotal = limitedTotal;
            CriticalPreviewApplied = criticalApplied;
            CriticalPreviewTotal = criticalTotal;
            TotalPreviewApplied = totalApplied;
            TotalPreviewTotal = totalTotal;
        }

        /// <summary>
        /// Nulls all eight previews, leaving each present preview text Hidden with its space kept.
        /// If the values are already null, no callback fires and the texts keep their current
        /// visibility.
        /// </summary>
        public void ClearPreview()
        {
            UpdatePreview(null, null, null, null, null, null, null, null);
        }

        /// <summary>
        /// Shared by the eight count properties and CountTextFormat. The type check is needed
        /// because the static callback receives the owner only as a DependencyObject.
        /// </summary>
        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProfileStatusVisualizationControl control)
            {
                control.UpdateVisualization();
            }
        }

        /// <summary>
        /// Preview changes never touch the chart; only the four preview texts are updated.
        /// </summary>
        private static void OnPreviewDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProfileStatusVisualizationControl control)
            {
                control.UpdatePreviewTexts();
            }
        }

        /// <summary>
        /// Chart and count texts are always rebuilt together, so even a change to CountTextFormat
        /// alone rebuilds the chart layers.
        /// </summary>
        private void UpdateVisualization()
        {
            UpdateChart();
            UpdateCountTexts();
        }

        private void UpdateChart()
        {
            // Without the chart element there is nothing to draw, and the count texts are still
            // handled by UpdateCountTexts afterwards.
            if (MultiLayerChart == null) return;

            // Clearing first makes every redraw replace the layers instead of appending to them.
            // Layers are then added in the order Recommended, Limited, Critical.
            MultiLayerChart.Layers.Clear();

            // Percentage of applied over total: 3 of 4 gives 3.0 / 4 * 100 = 75.0. The cast to
            // double avoids integer division, which would give 0 for 3 / 4, and a total of 0
            // yields 0 instead of dividing by zero. The result is not clamped, so an applied count
            // above the total gives more than 100.
            double recommendedPercentage = RecommendedTotal > 0 
                ? (double)RecommendedApplied / RecommendedTotal * 100.0 
                : 0;
            // FindResource throws when the key cannot be resolved from this control, so each of
            // the three brush keys used in this method must be reachable from here.
            MultiLayerChart.Layers.Add(new DoughnutChartLayer
            {
                Percentage = recommendedPercentage,
                Color = (Brush)FindResource("StatusRecommendedBrush"),
                Label = PremiumResources.PremiumOverview_Status_Recommended,
                Value = RecommendedApplied,
                MaxValue = RecommendedTotal
            });

            double limitedPercentage = LimitedTotal > 0 
                ? (double)LimitedApplied / LimitedTotal * 100.0 
                : 0;
            MultiLayerChart.Layers.Add(new DoughnutChartLayer
            {
                Percentage = limitedPercentage,
                Color = (Brush)FindResource("StatusLimitedBrush"),
                Label = PremiumResources.PremiumOverview_Status_Limited,
                Value = LimitedApplied,
                MaxValue = LimitedTotal
            });

            double criticalPercentage = CriticalTotal > 0 
                ? (double)CriticalApplied / CriticalTotal * 100.0 
                : 0;
            MultiLayerChart.Layers.Add(new DoughnutChartLayer
            {
                Percentage = criticalPercentage,
                Color = (Brush)FindResource("StatusCriticalBrush"),
                Label = PremiumResources.PremiumOverview_Status_Critical,
                Value = CriticalApplied,
                MaxValue = CriticalTotal
            });
        }

        /// <summary>
        /// Formats each pair with CountTextFormat and forces every present count text to Visible,
        /// whatever the numbers. A category with 0 of 0 still shows its text, for example "0 / 0".
        /// </summary>
        private void UpdateCountTexts()
        {
            if (RecommendedCount != null)
            {
                RecommendedCount.Text = string.Format(CountTextFormat, RecommendedApplied, RecommendedTotal);
                RecommendedCount.Visibility = Visibility.Visible;
            }

            if (LimitedCount != null)
            {
                LimitedCount.Text = string.Format(CountTextFormat, LimitedApplied, LimitedTotal);
                LimitedCount.Visibility = Visibility.Visible;
            }

            if (CriticalCount != null)
            {
                CriticalCount.Text = string.Format(CountTextFormat, CriticalApplied, CriticalTotal);
                CriticalCount.Visibility = Visibility.Visible;
            }

            if (TotalCount != null)
            {
                TotalCount.Text = string.Format(CountTextFormat, TotalApplied, TotalTotal);
                TotalCount.Visibility = Visibility.Visible;
            }

            // The four section elements are only ever set to Visible in this file, and nothing
            // here hides them again.
            if (RecommendedSection != null) RecommendedSection.Visibility = Visibility.Visible;
            if (LimitedSection != null) LimitedSection.Visibility = Visibility.Visible;
            if (CriticalSection != null) CriticalSection.Visibility = Visibility.Visible;
            if (TotalSection != null) TotalSection.Visibility = Visibility.Visible;
        }

        private void UpdatePreviewTexts()
        {
            // The early return leaves the preview texts untouched while HidePreviewTexts has them
            // collapsed.
            if (HidePreviewTexts) return;

            if (RecommendedPreview != null)
            {
                // Both halves must be present, and a pair with one null value falls to the else
                // branch. Applied 5 with total null hides the text rather than formatting a
                // partial count.
                if (RecommendedPreviewApplied.HasValue && RecommendedPreviewTotal.HasValue)
                {
                    RecommendedPreview.Text = string.Format(CountTextFormat, RecommendedPreviewApplied.Value, RecommendedPreviewTotal.Value);
                    RecommendedPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    // Hidden rather than Collapsed keeps the preview's layout slot, so the
                    // surrounding layout does not shift as previews come and go.
                    RecommendedPreview.Visibility = Visibility.Hidden;
                }
            }

            if (LimitedPreview != null)
            {
                if (LimitedPreviewApplied.HasValue && LimitedPreviewTotal.HasValue)
                {
                    LimitedPreview.Text = string.Format(CountTextFormat, LimitedPreviewApplied.Value, LimitedPreviewTotal.Value);
                    LimitedPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    LimitedPreview.Visibility = Visibility.Hidden;
                }
            }

            if (CriticalPreview != null)
            {
                if (CriticalPreviewApplied.HasValue && CriticalPreviewTotal.HasValue)
                {
                    CriticalPreview.Text = string.Format(CountTextFormat, CriticalPreviewApplied.Value, CriticalPreviewTotal.Value);
                    CriticalPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    CriticalPreview.Visibility = Visibility.Hidden;
                }
            }

            if (TotalPreview != null)
            {
                // The Total preview follows the same rule as the other three. Like the Total
                // current counts, it has no chart layer.
                if (TotalPreviewApplied.HasValue && TotalPreviewTotal.HasValue)
                {
                    TotalPreview.Text = string.Format(CountTextFormat, TotalPreviewApplied.Value, TotalPreviewTotal.Value);
                    TotalPreview.Visibility = Visibility.Visible;
                }
                else
                {
                    TotalPreview.Visibility = Visibility.Hidden;
                }
            }
        }
    }
}
