using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaRa.ShutUp10.Lib.Engine.Logic
{
    /// <summary>
    /// One setting of the catalogue: its registry values and its state.
    /// </summary>
    public class SettingSet
    {
        private const string PolicyKeyMarker = "\\Policies\\";
        private const string DefenderPolicyKey = "SOFTWARE\\Policies\\Microsoft\\Windows Defender";
        private const string DefenderKey = "SOFTWARE\\Microsoft\\Windows Defender";

        private readonly List<RegSetting> _regSettings = new();

        public SettingSet()
        {
            ID = string.Empty;
            Category = new Category(CategoryID.Miscellaneous, string.Empty, string.Empty);
        }

        internal SettingSet(string id, Category category, RecommendationType recommendation, IEnumerable<RegSetting> regSettings)
        {
            ID = id;
            Category = category;
            Recommendation = recommendation;
            _regSettings.AddRange(regSettings);
        }

        public string ID { get; }

        /// <summary>The key of the setting's name in the app's setting resources.</summary>
        public string SettingID => ID;

        public Category Category { get; }

        public RecommendationType Recommendation { get; }

        public IReadOnlyList<RegSetting> RegSettings => _regSettings;

        public bool RequiresSystemReboot { get; internal set; }

        public bool IsNotAvailableOnAllSystems { get; internal set; }

        public SystemInfo.WindowsVersion? MinimumWindowsVersion { get; internal set; }

        public SystemInfo.WindowsVersion? MaximumWindowsVersion { get; internal set; }

        /// <summary>The same setting for the other hive (machine / current user), if any.</summary>
        public SettingSet? LinkedSettingSet { get; internal set; }

        public bool HasLmCuLinkage => LinkedSettingSet != null;

        /// <summary>Whether this setting and its linked setting are in different states.</summary>
        public bool HasLmCuMismatch => LinkedSettingSet != null && LinkedSettingSet.Enabled != Enabled;

        public bool IsPolicy => _regSettings.Any(r => r.RegistryKey?.SubKey?.IndexOf(PolicyKeyMarker, StringComparison.OrdinalIgnoreCase) >= 0);

        public bool IsForCurrentUser => _regSettings.Any(r => r.RegistryKey?.RootKey == RegKeyType.CurrentUser);

        public bool IsForLocalMachine => _regSettings.Any(r => r.RegistryKey?.RootKey == RegKeyType.LocalMachine);

        public bool IsUserDependent => IsForCurrentUser;

        public bool IsCopilotCategory => Category.ID == CategoryID.CopilotAndAI;

        public bool IsUsingAI => IsCopilotCategory;

        public bool IsInDefenderTamperProtectedArea => _regSettings.Any(IsDefenderTamperProtected);

        public string DescribeDefenderTamperProtectedKeys() => string.Join(", ", _regSettings
            .Where(IsDefenderTamperProtected)
            .Select(r => r.RegistryKey + "\\" + r.ValueName));

        private static bool IsDefenderTamperProtected(RegSetting r) => r.RegistryKey?.RootKey == RegKeyType.LocalMachine
            && r.RegistryKey.SubKey != null
            && (r.RegistryKey.SubKey.StartsWith(DefenderPolicyKey, StringComparison.OrdinalIgnoreCase)
                || r.RegistryKey.SubKey.StartsWith(DefenderKey, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Whether the running Windows build lies within the setting's version range. An unknown
        /// build (not Windows) counts as applicable.
        /// </summary>
        public bool IsApplicableToThisSystem
        {
            get
            {
                int build = CurrentBuild;
                if (build < (int)SystemInfo.WindowsVersion.Windows10_1507)
                    return true;
                if (MinimumWindowsVersion.HasValue && build < (int)MinimumWindowsVersion.Value)
                    return false;
                if (MaximumWindowsVersion.HasValue && build > (int)MaximumWindowsVersion.Value)
                    return false;
                return true;
            }
        }

        private static int CurrentBuild
        {
            get
            {
                string text = SystemInfo.OSBuildText ?? string.Empty;
                int dot = text.IndexOf('.');
                return int.TryParse(dot < 0 ? text : text.Substring(0, dot), out int build) ? build : 0;
            }
        }

        /// <summary>
        /// Machine settings need an administrator, or the service when writes go through it.
        /// </summary>
        public bool HasWriteAccess => !IsForLocalMachine || SharedConfig.IsAdministrator || Globals.AlternativeApplyActionToRegistry != null;

        public bool IsSettingActive => _regSettings.Count > 0 && IsApplicableToThisSystem && HasWriteAccess;

        public bool ShowSetting { get; set; } = true;

        /// <summary>The state read at the last load; null when unknown.</summary>
        public bool? Enabled { get; private set; }

        /// <summary>The state as it is in the registry now, for the pinned user if any.</summary>
        public bool? CurrentEnabledState => ReadState();

        /// <summary>The state monitored by the app's change monitor.</summary>
        public bool? MonitorChanges { get; private set; }

        /// <summary>Changed by this program since it was loaded.</summary>
        public bool Changed { get; private set; }

        public bool ChangedComparedToLastStart { get; set; }

        public bool SystemMustBeRebooted => RequiresSystemReboot && Changed;

        public DateTime? LastExternalChange { get; set; }

        /// <summary>The value enforced for this setting, null when it is not enforced.</summary>
        public bool? EnforceSetting { get; set; }

        public void LoadRegistryState()
        {
            Enabled = ReadState();
            MonitorChanges = Enabled;
        }

        public void UpdateCurrentMonitorState(bool? state)
        {
            MonitorChanges = state;
        }

        private bool? ReadState()
        {
            if (_regSettings.Count == 0)
                return null;
            foreach (var regSetting in _regSettings)
            {
                if (regSetting.RegistryKey == null)
                    return null;
                if (!RegSetting.ValueEquals(OORegistry.GetValue(regSetting.RegistryKey, regSetting.ValueName), regSetting.OnValue))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Enables or disables the setting; null resets it to the factory state. Writes go through
        /// the service when the app has set an alternative apply action.
        /// </summary>
        public bool SetEnabled(bool? enable)
        {
            if (enable == null)
                return ResetToFactory();
            return Apply("SetEnabled", enable, r => enable.Value ? r.OnValue : r.OffValue);
        }

        /// <summary>
        /// Resets to the factory values. A direct-mode reset is journaled as no longer enforced,
        /// as the service drops the enforced entry on a reset.
        /// </summary>
        public bool ResetToFactory()
        {
            bool success = Apply("ResetToFactory", true, r => r.DefaultValue);
            if (success && Globals.AlternativeApplyActionToRegistry == null && PendingEnforcementJournal.IsEnabled)
                PendingEnforcementJournal.Append(ID, null);
            return success;
        }

        private bool Apply(string action, bool? enable, Func<RegSetting, object?> target)
        {
            if (_regSettings.Count == 0 || _regSettings.Any(r => r.RegistryKey == null))
            {
                OORegistry.SetLastWriteFailure(RegistryWriteFailureKind.InvalidSetting, $"setting {ID} has no registry data");
                return false;
            }
            if (!IsApplicableToThisSystem)
            {
                OORegistry.SetLastWriteFailure(RegistryWriteFailureKind.BuildUnsupported, $"setting {ID} is not available on Windows build {SystemInfo.OSBuildText}");
                return false;
            }

            bool? previous = Enabled;
            bool success;
            var alternative = Globals.AlternativeApplyActionToRegistry;
            if (alternative != null)
            {
                bool? answer = alternative(action, ID, enable);
                Globals.LastApplyWasServiceUnavailable = answer == null;
                success = answer == true;
            }
            else
            {
                Globals.LastApplyWasServiceUnavailable = false;
                success = true;
                foreach (var regSetting in _regSettings)
                {
                    if (!OORegistry.SetValue(regSetting.RegistryKey!, regSetting.ValueName, target(regSetting), regSetting.Kind))
                        success = false;
                }
            }

            LoadRegistryState();
            if (success && previous != Enabled)
            {
                Changed = true;
                Globals.OnSettingStateChanged?.Invoke(ID, previous, Enabled);
            }
            return success;
        }

        public override string ToString() => ID;
    }
}
