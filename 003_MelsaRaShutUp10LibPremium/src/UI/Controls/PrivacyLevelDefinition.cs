using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Defines a privacy level band for the multi-sample doughnut chart.
    /// Each level occupies a percentage range and has its own visual styling.
    /// </summary>
    public class PrivacyLevelDefinition
    {
        /// <summary>Lower bound of the privacy enforcement percentage for this level (inclusive).</summary>
        public double MinPercentage { get; set; }

        /// <summary>Upper bound of the privacy enforcement percentage for this level (exclusive).</summary>
        public double MaxPercentage { get; set; }

        /// <summary>Resource key for the ring (foreground) brush.</summary>
        public string RingBrushResourceKey { get; set; } = string.Empty;

        /// <summary>Resource key for the text brush.</summary>
        public string TextBrushResourceKey { get; set; } = string.Empty;

        /// <summary>Resource key for the icon template. Null or empty = no icon.</summary>
        public string? IconTemplateResourceKey { get; set; }

        /// <summary>Resource key for the localized label string (displayed in status card).</summary>
        public string LabelResourceKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Static definitions for the five privacy enforcement levels.
    /// Excellent from 90%, Good from 60%, Medium from 30%, Basic from 10%, None below 10%.
    /// </summary>
    public static class PrivacyLevelDefinitions
    {
        /// <summary>All level definitions, ordered from highest to lowest.</summary>
        public static IReadOnlyList<PrivacyLevelDefinition> Levels { get; } = new[]
        {
            new PrivacyLevelDefinition
            {
                // Bands are contiguous: each Min equals the Max of the level above, so every value
                // from 0 to 100 falls in exactly one band. The top Max of 101 keeps 100 inside
                // Excellent, since Max is exclusive.
                MinPercentage = 90,
                MaxPercentage = UnboundedMax,
                RingBrushResourceKey = "PrivacyLevel4Ring",
                TextBrushResourceKey = "PrivacyLevel4Text",
                LabelResourceKey = "PrivacyStatus_Level_Excellent"
            },
            new PrivacyLevelDefinition
            {
                MinPercentage = 60,
                MaxPercentage = 90,
                RingBrushResourceKey = "PrivacyLevel3Ring",
                TextBrushResourceKey = "PrivacyLevel3Text",
                LabelResourceKey = "PrivacyStatus_Level_Good"
            },
            new PrivacyLevelDefinition
            {
                MinPercentage = 30,
                MaxPercentage = 60,
                RingBrushResourceKey = "PrivacyLevel2Ring",
                TextBrushResourceKey = "PrivacyLevel2Text",
                LabelResourceKey = "PrivacyStatus_Level_Medium"
            },
            new PrivacyLevelDefinition
            {
                MinPercentage = 10,
                MaxPercentage = 30,
                RingBrushResourceKey = "PrivacyLevel1Ring",
                TextBrushResourceKey = "PrivacyLevel1Text",
                LabelResourceKey = "PrivacyStatus_Level_Basic"
            },
            new PrivacyLevelDefinition
            {
                MinPercentage = 0,
                MaxPercentage = 10,
                RingBrushResourceKey = "PrivacyLevel0Ring",
                TextBrushResourceKey = "PrivacyLevel0Text",
                LabelResourceKey = "PrivacyStatus_Level_None"
            }
        };

        private const double UnboundedMax = 101;

        /// <summary>
        /// Returns the privacy level definition matching the given compliance percentage.
        /// The <see cref="IReadOnlyList{T}"/> ordering (Excellent → None) guarantees correctness
        /// as long as the first matching bound wins.
        /// </summary>
        public static PrivacyLevelDefinition GetLevel(double compliancePercentage)
        {
            // Only lower bounds are tested, which works because the list runs from highest to
            // lowest. For example, 75 fails 90 and matches 60 (Good), while exactly 90 is
            // Excellent.
            foreach (var level in Levels)
            {
                if (compliancePercentage >= level.MinPercentage)
                    return level;
            }
            // Reached only for values below 0 (or NaN), which are treated as None.
            return Levels[^1];
        }

        /// <summary>
        /// Returns the ring segments for the multi-sample chart.
        /// Segments start with the lowest level, each filling its band until the
        /// percentage is used up.
        /// </summary>
        public static List<DoughnutSegment> BuildSegments(double compliancePercentage, FrameworkElement resourceResolver)
        {
            // Example for 45: None takes 10 (35 left), Basic takes 20 (15 left), Medium takes 15
            // (0 left), and the loop stops. The segments always sum to the part of the input they
            // cover.
            var segments = new List<DoughnutSegment>();
            var remaining = compliancePercentage;

            // Walks from the last, lowest level upward. Zero or negative input returns an empty
            // list.
            for (var i = Levels.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var level = Levels[i];
                var bandWidth = level.MaxPercentage - level.MinPercentage;

                // The bands total 101 (Excellent spans 11), so input beyond 101 leaves a remainder
                // that no segment takes.
                var segmentWidth = Math.Min(remaining, bandWidth);
                if (segmentWidth <= 0) continue;

                // Missing theme brushes fall back to gray, so every band that receives a share
                // adds a segment.
                var ringBrush = resourceResolver.TryFindResource(level.RingBrushResourceKey) as Brush ?? System.Windows.Media.Brushes.Gray;
                var textBrush = resourceResolver.TryFindResource(level.TextBrushResourceKey) as Brush ?? System.Windows.Media.Brushes.Gray;
                // Icons are looked up only when a key is set, and none of the levels above sets
                // one.
                var iconTemplate = !string.IsNullOrEmpty(level.IconTemplateResourceKey)
                    ? resourceResolver.TryFindResource(level.IconTemplateResourceKey) as DataTemplate
                    : null;

                segments.Add(new DoughnutSegment(segmentWidth, ringBrush, iconTemplate));
                remaining -= segmentWidth;
            }

            return segments;
        }
    }
}
