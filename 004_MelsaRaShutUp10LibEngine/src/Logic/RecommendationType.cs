namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// How strongly a setting is recommended. Each setting has one of the single values; masks of
    /// them select settings for batch operations. Names that callers use for the same level are
    /// aliases; the app's names (Limit, DontRecommend) come last, so ToString, which the settings
    /// grid shows, gives them.
    /// </summary>
    [Flags]
    public enum RecommendationType
    {
        Recommended = 1,
        Limited = 2,
        LowImpacts = Limited,
        Limit = Limited,
        Default = 4,
        HighImpacts = Default,
        DontRecommend = Default,
        RecommendedAndLimited = Recommended | Limited,
        All = Recommended | Limited | DontRecommend
    }

    /// <summary>
    /// The categories of the settings catalogue.
    /// </summary>
    public enum CategoryID
    {
        Privacy,
        AppPrivacy,
        Security,
        Location,
        UserBehavior,
        WindowsUpdate,
        MicrosoftEdge,
        Miscellaneous,
        CopilotAndAI
    }

    /// <summary>
    /// A category of the catalogue; Name and ShortName are keys of the app's setting resources.
    /// </summary>
    public class Category
    {
        public Category(CategoryID id, string name, string shortName)
        {
            ID = id;
            Name = name;
            ShortName = shortName;
        }

        public CategoryID ID { get; }

        public string Name { get; }

        public string ShortName { get; }
    }

    /// <summary>
    /// Progress of a batch operation: settings processed so far and settings in the batch.
    /// </summary>
    public readonly struct BatchProgressUpdate
    {
        public BatchProgressUpdate(int current, int total)
        {
            Current = current;
            Total = total;
        }

        public int Current { get; }

        public int Total { get; }
    }
}
