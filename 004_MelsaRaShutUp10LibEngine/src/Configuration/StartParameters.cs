namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// The program's command line: /silent, /nosrp, /showid and /id:&lt;setting ID&gt; (also
    /// with "-" instead of "/", case ignored).
    /// </summary>
    public class StartParameters
    {
        /// <summary>Started without user interaction (e.g. by the autostart).</summary>
        public bool Silent { get; set; }

        /// <summary>No system restore points are offered.</summary>
        public bool NoSRP { get; set; }

        /// <summary>The setting IDs are shown in the descriptions.</summary>
        public bool ShowID { get; set; }

        /// <summary>A setting ID to search for at start, or null.</summary>
        public string? SearchID { get; set; }

        public static StartParameters Parse(IEnumerable<string>? args)
        {
            var result = new StartParameters();
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(arg) || (arg[0] != '/' && arg[0] != '-'))
                    continue;
                string option = arg.Substring(1).Trim();
                int colon = option.IndexOf(':');
                string name = (colon < 0 ? option : option.Substring(0, colon)).ToLowerInvariant();
                string? value = colon < 0 ? null : option.Substring(colon + 1).Trim();

                switch (name)
                {
                    case "silent":
                        result.Silent = true;
                        break;
                    case "nosrp":
                        result.NoSRP = true;
                        break;
                    case "showid":
                        result.ShowID = true;
                        break;
                    case "id":
                        if (!string.IsNullOrEmpty(value))
                            result.SearchID = value;
                        break;
                }
            }
            return result;
        }
    }
}
