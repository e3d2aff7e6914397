using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.Shared.Lib.Base.Security;

namespace MelsaRa.ShutUp10.Lib.Engine.Config
{
    /// <summary>
    /// Product names, file names and links shared by the app, the premium library and the service.
    /// </summary>
    public static class SharedGlobals
    {
        public const string ProductID = "MelsaRa.ShutUp10";

        public const string ProductNameLong = "MelsaRa ShutUp10";

        public const string ApplicationNameFull = "MelsaRa ShutUp10";

        public const string InstallDisplayName = "MelsaRa ShutUp10";

        public const string RegistryChangesLogFileName = "RegistryChanges.log";

        public const string AutoReapplyEventLogFileName = "AutoReapplyEvents.jsonl";

        public const string AutoReapplyEventsShownFileName = "AutoReapplyEventsShown.json";

        /// <summary>
        /// The product's web address; empty because none is known, so no link is shown or opened.
        /// </summary>
        public const string HomePageURI = "";

        /// <summary>The application icon, a file next to the program.</summary>
        public static string ApplicationIcon => Path.Combine(SharedConfig.StartupPath, "ShutUp10.ico");

        /// <summary>Where downloaded updates are stored.</summary>
        public static string DownloadPath => Path.Combine(Path.GetTempPath(), "MelsaRa", "ShutUp10", "Download");

        /// <summary>The user interface languages the app has.</summary>
        public static IReadOnlyList<CultureInfo> Localizations { get; } = new[] { CultureInfo.GetCultureInfo("en") };

        public static string GetUpgradeURI() => HomePageURI;

        public static void OpenHomePage() => OpenUri(HomePageURI);

        public static void OpenChangeLog() => OpenUri(HomePageURI);

        public static void OpenBuyNow() => OpenUri(HomePageURI);

        public static void OpenLiveUpdateMoreInfo() => OpenUri(HomePageURI);

        private static void OpenUri(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
                return;
            Browser.OpenURI(uri);
        }
    }

    /// <summary>
    /// Facts about how and where this process runs, and the data folder of the product.
    /// </summary>
    public static class SharedConfig
    {
        /// <summary>
        /// The product's data folder under CommonApplicationData; settable so tests can point it
        /// at a temporary folder.
        /// </summary>
        public static string CommonDataPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MelsaRa", "ShutUp10");

        public static string LoggingPath => Path.Combine(CommonDataPath, "Logs");

        public static string StartupPath => AppContext.BaseDirectory;

        public static string InstallPath => AppContext.BaseDirectory;

        public static bool IsAdministrator => UserRole.IsAdministrator;

        /// <summary>Installed when the program runs from the Program Files folder.</summary>
        public static bool IsInstalled
        {
            get
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return programFiles.Length > 0 && StartupPath.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool IsPortable => !IsInstalled;

        /// <summary>Managed deployments this build has no way to join.</summary>
        public static bool IsBlueCon => false;

        public static bool IsFortressMode => false;

        public static bool IsTrial { get; set; }

        public static bool IsTrialExpired { get; set; }
    }
}
