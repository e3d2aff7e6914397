using Microsoft.Win32;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// The hive of a setting's key. The names are part of the service's watcher keys.
    /// </summary>
    public enum RegKeyType
    {
        LocalMachine,
        CurrentUser
    }

    /// <summary>
    /// A registry key of a setting. The sub key is the plain path below the hive; current-user keys
    /// are routed to HKEY_USERS\&lt;sid&gt; by OORegistry when a user SID is pinned.
    /// </summary>
    public class RegKey
    {
        public RegKey(RegKeyType rootKey, string subKey)
        {
            RootKey = rootKey;
            SubKey = subKey;
        }

        public RegKeyType RootKey { get; }

        public string? SubKey { get; }

        public override string ToString() => (RootKey == RegKeyType.LocalMachine ? "HKEY_LOCAL_MACHINE\\" : "HKEY_CURRENT_USER\\") + SubKey;
    }

    /// <summary>
    /// One registry value written by a setting: the value for the enabled state, for the disabled
    /// state and for the factory state; a null value means the value is deleted.
    /// </summary>
    public class RegSetting
    {
        public RegSetting(RegKey registryKey, string valueName, RegistryValueKind kind, object? onValue, object? offValue, object? defaultValue)
        {
            RegistryKey = registryKey;
            ValueName = valueName;
            Kind = kind;
            OnValue = onValue;
            OffValue = offValue;
            DefaultValue = defaultValue;
        }

        public RegKey? RegistryKey { get; }

        public string ValueName { get; }

        public RegistryValueKind Kind { get; }

        public object? OnValue { get; }

        public object? OffValue { get; }

        public object? DefaultValue { get; }

        /// <summary>
        /// Whether a value read from the registry equals the given target; null targets match a
        /// missing value only.
        /// </summary>
        public static bool ValueEquals(object? current, object? target)
        {
            if (current == null || target == null)
                return current == null && target == null;
            if (target is int t)
                return current is int c && c == t;
            return string.Equals(Convert.ToString(current, System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToString(target, System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A snapshot of setting states by ID, as kept for the initial and recent state and written to
    /// settings files.
    /// </summary>
    public class RegSettingList : List<SettingCollection.SettingFileEntry>
    {
        public RegSettingList()
        {
        }

        public RegSettingList(IEnumerable<SettingCollection.SettingFileEntry> entries) : base(entries)
        {
        }
    }
}
