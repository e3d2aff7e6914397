using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// Loads and saves the <see cref="UserSettings"/> of the current Windows user as an XML file
    /// in the user's local application data.
    /// </summary>
    public class UserSettingsManager
    {
        private const string UserSettingsFileName = "UserSettings.xml";

        private static readonly object _fileLock = new();
        private static readonly XmlSerializer _serializer = new(typeof(UserSettings));

        /// <summary>
        /// The folder of the user settings file (and of the undo history). Settable so that tests
        /// can point it at a temporary folder.
        /// </summary>
        public static string SettingsFolder { get; set; } = DefaultSettingsFolder;

        private static string DefaultSettingsFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MelsaRa", "ShutUp10");

        /// <summary>The full path of the user settings file in use.</summary>
        public static string ActiveConfigFilename => Path.Combine(SettingsFolder, UserSettingsFileName);

        public UserSettings UserSettings { get; set; } = new();

        public SignalNotifications SignalNotifications { get; } = new();

        /// <summary>Reads the settings file; a missing or unreadable file gives the defaults.</summary>
        public void Load()
        {
            lock (_fileLock)
            {
                string file = ActiveConfigFilename;
                try
                {
                    if (File.Exists(file))
                    {
                        using var stream = File.OpenRead(file);
                        using var reader = XmlReader.Create(stream);
                        UserSettings = _serializer.Deserialize(reader) as UserSettings ?? new UserSettings();
                        return;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is XmlException)
                {
                    Internals.Log?.Error(ex, "Could not read the user settings file {0}; using defaults", file);
                }
                UserSettings = new UserSettings();
            }
        }

        public void Save() => Save(null, null);

        /// <summary>
        /// Writes the given settings (null: the current ones) to the given file (null: the active
        /// settings file). The file is replaced only once it is written completely.
        /// </summary>
        public void Save(string? fileName, UserSettings? userSettings)
        {
            lock (_fileLock)
            {
                string file = fileName ?? ActiveConfigFilename;
                string tempFile = file + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                    using (var stream = File.Create(tempFile))
                    using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
                    {
                        _serializer.Serialize(writer, userSettings ?? UserSettings);
                    }
                    File.Move(tempFile, file, true);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
                {
                    Internals.Log?.Error(ex, "Could not write the user settings file {0}", file);
                }
            }
        }

        public bool HasInitialState => UserSettings.CurrentInitialState?.Count > 0;

        public void SetAndSaveInitialState(RegSettingList states)
        {
            UserSettings.CurrentInitialState = new InitialState(states, DateTime.UtcNow);
            Save();
        }

        public bool HasRecentState => UserSettings.RecentState?.Count > 0;

        /// <summary>The setting states saved at the end of the last run, or null.</summary>
        public RegSettingList? GetRecentState() => UserSettings.RecentState == null ? null : SettingStateEntry.ToList(UserSettings.RecentState);

        public void SetAndSaveRecentState(RegSettingList states)
        {
            UserSettings.RecentState = SettingStateEntry.FromList(states);
            Save();
        }

        public RegSettingList GetEnforcedSettings() => SettingStateEntry.ToList(UserSettings.EnforcedSettings);

        public RegSettingList GetSettingVisibility() => SettingStateEntry.ToList(UserSettings.SettingVisibility);

        public bool HasShowMenuEntries => UserSettings.MenuVisibility?.Count > 0;

        /// <summary>
        /// "Don't show again" of the reboot hint for non-policy settings; setting it saves at once.
        /// </summary>
        public bool DoNotShowNonPolicyRebootHint
        {
            get => UserSettings.DoNotShowNonPolicyRebootHint;
            set
            {
                UserSettings.DoNotShowNonPolicyRebootHint = value;
                Save();
            }
        }
    }
}
