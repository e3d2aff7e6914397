namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// How much the applied settings may restrict Windows functions.
    /// </summary>
    public enum SystemImpactLevel
    {
        None,
        Limited,
        High
    }

    public class PrivacyScoreResult
    {
        /// <summary>Share of the recommended settings that are applied, 0 to 100.</summary>
        public int Score { get; set; }

        public SystemImpactLevel ImpactLevel { get; set; }

        /// <summary>Applied settings that are not recommended.</summary>
        public int EnabledCritical { get; set; }

        /// <summary>Applied settings that are recommended with limits.</summary>
        public int EnabledLimited { get; set; }
    }

    /// <summary>
    /// Rates the current setting states: the privacy score is the percentage of recommended
    /// settings with a known state that are applied; the impact is high when a not-recommended
    /// setting is applied, limited when a limited one is.
    /// </summary>
    public static class PrivacyScoreCalculator
    {
        public static PrivacyScoreResult Calculate(SettingCollection settings)
        {
            var list = settings?.ToList() ?? new List<SettingSet>();
            var recommended = list.Where(s => s.Recommendation == RecommendationType.Recommended && s.Enabled.HasValue).ToList();
            var result = new PrivacyScoreResult
            {
                Score = recommended.Count == 0 ? 0 : (int)Math.Round(100.0 * recommended.Count(s => s.Enabled == true) / recommended.Count),
                EnabledCritical = list.Count(s => s.Recommendation == RecommendationType.DontRecommend && s.Enabled == true),
                EnabledLimited = list.Count(s => s.Recommendation == RecommendationType.Limited && s.Enabled == true),
            };
            result.ImpactLevel = result.EnabledCritical > 0 ? SystemImpactLevel.High
                : result.EnabledLimited > 0 ? SystemImpactLevel.Limited
                : SystemImpactLevel.None;
            return result;
        }
    }
}
