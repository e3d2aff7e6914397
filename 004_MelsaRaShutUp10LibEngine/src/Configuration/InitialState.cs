using MelsaRa.ShutUp10.Lib.Engine.Logic;
using System.Xml.Serialization;

namespace MelsaRa.ShutUp10.Lib.Engine.Configuration
{
    /// <summary>
    /// The setting states found at the program's first start, kept so that they can be restored.
    /// </summary>
    public class InitialState
    {
        public InitialState()
        {
        }

        public InitialState(IEnumerable<SettingCollection.SettingFileEntry> states, DateTime timeStampUtc)
        {
            States = SettingStateEntry.FromList(states);
            TimeStamp = timeStampUtc;
        }

        /// <summary>When the states were taken, in UTC.</summary>
        public DateTime? TimeStamp { get; set; }

        public List<SettingStateEntry> States { get; set; } = new();

        [XmlIgnore]
        public int Count => States?.Count ?? 0;

        /// <summary>
        /// The states by setting ID (ignoring case); for an ID given twice the last entry wins.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, bool?> GetStatesAsDictionary
        {
            get
            {
                var result = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in States ?? new List<SettingStateEntry>())
                {
                    if (!string.IsNullOrEmpty(entry?.ID))
                        result[entry.ID] = entry.Enabled;
                }
                return result;
            }
        }
    }

    /// <summary>
    /// A setting state as stored in the user settings file.
    /// </summary>
    public class SettingStateEntry
    {
        public string? ID { get; set; }

        public bool? Enabled { get; set; }

        public static List<SettingStateEntry> FromList(IEnumerable<SettingCollection.SettingFileEntry>? entries)
        {
            return entries?.Select(e => new SettingStateEntry { ID = e.ID, Enabled = e.Enabled }).ToList() ?? new List<SettingStateEntry>();
        }

        public static RegSettingList ToList(IEnumerable<SettingStateEntry>? entries)
        {
            return new RegSettingList((entries ?? Enumerable.Empty<SettingStateEntry>())
                .Select(e => new SettingCollection.SettingFileEntry { ID = e.ID, Enabled = e.Enabled }));
        }
    }
}
