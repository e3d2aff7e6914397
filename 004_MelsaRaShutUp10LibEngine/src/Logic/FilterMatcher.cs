using System.Text.RegularExpressions;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// What the search of the settings lists looks at for one setting.
    /// </summary>
    public class SettingFilterData
    {
        public SettingFilterData(string name, string description, bool? enabled, RecommendationType? recommendation, bool isUsingAI,
            bool changed, bool isPolicy, bool requiresReboot, string id, string category, string categoryShort, string categoryId)
        {
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            Enabled = enabled;
            Recommendation = recommendation;
            IsUsingAI = isUsingAI;
            Changed = changed;
            IsPolicy = isPolicy;
            RequiresReboot = requiresReboot;
            ID = id ?? string.Empty;
            Category = category ?? string.Empty;
            CategoryShort = categoryShort ?? string.Empty;
            CategoryId = categoryId ?? string.Empty;
        }

        public string Name { get; }

        public string Description { get; }

        public bool? Enabled { get; }

        public RecommendationType? Recommendation { get; }

        public bool IsUsingAI { get; }

        public bool Changed { get; }

        public bool IsPolicy { get; }

        public bool RequiresReboot { get; }

        public string ID { get; }

        public string Category { get; }

        public string CategoryShort { get; }

        public string CategoryId { get; }
    }

    /// <summary>
    /// The result of matching one setting: whether it matches, whether only its ID matched, and
    /// the text to highlight in its name and description.
    /// </summary>
    public class FilterMatchResult
    {
        internal static readonly FilterMatchResult NoMatch = new(false, false, string.Empty);

        public FilterMatchResult(bool isMatch, bool matchedOnId, string highlightText)
        {
            IsMatch = isMatch;
            MatchedOnId = matchedOnId;
            HighlightText = highlightText;
        }

        public bool IsMatch { get; }

        public bool MatchedOnId { get; }

        public string HighlightText { get; }
    }

    /// <summary>
    /// Matches the search text of the settings lists against a setting. The text matches when it
    /// is part of the name, the description or the category (case ignored), or when it is the
    /// setting's ID; the highlight markup of a name shown earlier is not part of the text.
    /// </summary>
    public static class FilterMatcher
    {
        private static readonly Regex HighlightMarkup = new("</?hl>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static FilterMatchResult Match(string filter, SettingFilterData data)
        {
            string text = filter?.Trim() ?? string.Empty;
            if (text.Length == 0)
                return new FilterMatchResult(true, false, string.Empty);
            if (data == null)
                return FilterMatchResult.NoMatch;

            if (Contains(data.Name, text) || Contains(data.Description, text)
                || Contains(data.Category, text) || Contains(data.CategoryShort, text)
                || string.Equals(data.CategoryId, text, StringComparison.OrdinalIgnoreCase))
            {
                return new FilterMatchResult(true, false, text);
            }

            if (string.Equals(data.ID, text, StringComparison.OrdinalIgnoreCase))
                return new FilterMatchResult(true, true, string.Empty);

            return FilterMatchResult.NoMatch;
        }

        private static bool Contains(string value, string text)
        {
            return HighlightMarkup.Replace(value, string.Empty).Contains(text, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
