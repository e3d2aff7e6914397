namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// The program's command line: /silent, /nosrp and /showid (also with "-" instead of "/",
    /// case ignored).
    /// </summary>
    public class StartParameters
    {
        /// <summary>Started without user interaction (e.g. by the autostart).</summary>
        public bool Silent { get; set; }

        /// <summary>No system restore points are offered.</summary>
        public bool NoSRP { get; set; }

        /// <summary>The setting IDs are shown in the descriptions.</summary>
        public bool ShowID { get; set; }

        public static StartParameters Parse(IEnumerable<string>? args)
        {
            var result = new StartParameters();
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(arg) || (arg[0] != '/' && arg[0] != '-'))
                    continue;
                switch (arg.Substring(1).Trim().ToLowerInvariant())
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
                }
            }
            return result;
        }
    }
}
