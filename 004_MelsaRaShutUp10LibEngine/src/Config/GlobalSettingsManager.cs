using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using System;
using System.IO;
using System.Text.Json;

namespace MelsaRa.ShutUp10.Lib.Engine.Config
{
    /// <summary>
    /// Loads and saves the global settings file. Saves come from several threads of the service,
    /// so loads and saves are serialised.
    /// </summary>
    public class GlobalSettingsManager
    {
        public enum LoadResult
        {
            Success,
            NotFound,
            Error
        }

        private static readonly JsonSerializerOptions s_jsonOptions = new() { WriteIndented = true };
        private readonly object _lock = new();

        public static string GlobalSettingsFilePath => Path.Combine(SharedConfig.CommonDataPath, "GlobalSettings.json");

        public GlobalSettings GlobalSettings { get; private set; } = new GlobalSettings();

        public Exception? LastSaveError { get; private set; }

        /// <summary>
        /// Reads the file into GlobalSettings; without a readable file the defaults are used.
        /// </summary>
        public LoadResult Load()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(GlobalSettingsFilePath))
                    {
                        GlobalSettings = new GlobalSettings();
                        return LoadResult.NotFound;
                    }
                    GlobalSettings = JsonSerializer.Deserialize<GlobalSettings>(File.ReadAllText(GlobalSettingsFilePath), s_jsonOptions) ?? new GlobalSettings();
                    return LoadResult.Success;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    GlobalSettings = new GlobalSettings();
                    return LoadResult.Error;
                }
            }
        }

        /// <summary>
        /// Writes GlobalSettings (or the given settings, which then become current) to the file.
        /// Returns false and keeps the error in LastSaveError when the file could not be written (or a
        /// list was changed by another thread while it was written).
        /// </summary>
        public bool Save(GlobalSettings? settings = null)
        {
            lock (_lock)
            {
                if (settings != null)
                    GlobalSettings = settings;
                try
                {
                    string path = GlobalSettingsFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    string temp = path + ".tmp";
                    File.WriteAllText(temp, JsonSerializer.Serialize(GlobalSettings, s_jsonOptions));
                    File.Move(temp, path, true);
                    LastSaveError = null;
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is InvalidOperationException)
                {
                    LastSaveError = ex;
                    return false;
                }
            }
        }
    }
}
