using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// A profile of setting states saved by the user; stored in the user settings and exported
    /// as an XML file.
    /// </summary>
    public class CustomProfile : ICloneable
    {
        private const int MaxNameLength = 64;
        private const int MaxNoteLength = 500;

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Name { get; set; } = string.Empty;

        public string Note { get; set; } = string.Empty;

        public ProfileApplicationMode ApplicationMode { get; set; } = ProfileApplicationMode.AddOnly;

        public bool IsTemporary { get; set; }

        public bool IsDefault { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime ModifiedDate { get; set; }

        public List<Setting> Settings { get; set; } = new();

        public int SettingsCount => Settings?.Count ?? 0;

        public static string TruncateName(string name)
        {
            if (name == null)
                return string.Empty;
            name = name.Trim();
            return name.Length > MaxNameLength ? name.Substring(0, MaxNameLength).TrimEnd() : name;
        }

        public static string TruncateNote(string note)
        {
            if (note == null)
                return null!;
            return note.Length > MaxNoteLength ? note.Substring(0, MaxNoteLength) : note;
        }

        /// <summary>
        /// A profile needs a name and a settings list whose entries all name a setting.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Name)
                && Settings != null
                && Settings.All(s => s != null && !string.IsNullOrWhiteSpace(s.Name));
        }

        public object Clone()
        {
            var clone = (CustomProfile)MemberwiseClone();
            clone.Settings = Settings?.Select(s => new Setting { Name = s.Name, Value = s.Value }).ToList() ?? new List<Setting>();
            return clone;
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The user's custom profiles.
    /// </summary>
    public class CustomProfiles : List<CustomProfile>
    {
        public bool NameExists(string name) => NameExists(name, null);

        /// <summary>
        /// Whether another profile has this name (ignoring case); the profile with the given ID
        /// is not counted.
        /// </summary>
        public bool NameExists(string name, string? excludeProfileId)
        {
            return this.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                && (excludeProfileId == null || !string.Equals(p.Id, excludeProfileId, StringComparison.OrdinalIgnoreCase)));
        }

        public CustomProfile? FindById(string id) => this.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

        public CustomProfile? FindByName(string name) => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool RemoveById(string id) => RemoveAll(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
    }
}
