using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.SystemInfo;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using MelsaRa.ShutUp10.Lib.Engine.Features;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Engine.WinSys;
using MelsaRa.ShutUp10.WinApp.Accessibility;
using MelsaRa.ShutUp10.WinApp.Properties;
using MelsaRa.ShutUp10.WinApp.UI.Controls;
using MelsaRa.ShutUp10.WinApp.UI.Dialogs;
using MelsaRa.ShutUp10.WinApp.WinSys;

namespace MelsaRa.ShutUp10.WinApp.ViewModel
{
    /// <summary>
    /// Viewmodel for a set of settings.
    /// </summary>
    public class SettingViewModel : ObservableObject, IAutomationMetadata
    {
        /// <summary>
        /// The wrapped engine object; every read-only property below forwards to it and yields
        /// false, null or an empty string while it is null.
        /// </summary>
        private SettingSet Setting;

        private string _SearchText;

        /// <summary>
        /// Set after an apply command has been accepted but before it has finished; cleared once it has run and the setting has been read back.
        /// Discarded if the setting also changes during that window.
        /// </summary>
        private bool? _pendingEnabled;

        private bool _isDisabledDueToError;

        /// <summary>
        /// <c>true</c> once an apply attempt has been rejected by Windows during the current session.
        /// Remembered here (in addition to the persisted record) so the marking appears right away and does not
        /// disappear again if the object is rebuilt.
        /// </summary>
        private bool _blockedByWindowsInSession;

        private RelayCommand _retryBlockedSettingCommand;

        /// <summary>
        /// Gets or sets the text to search in the settings list.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "<Ausstehend>")]
        public string SearchText
        {
            get
            {
                return (_SearchText == null ? string.Empty : _SearchText);
            }
            set
            {
                // Comparison is against the raw field, so setting null when the field is already
                // null raises nothing; any other null is stored as an empty string.
                if (_SearchText != value)
                {
                    _SearchText = (value == null ? string.Empty : value);
                    RaisePropertyChanged("SearchText");
                    // Name and Description embed highlight markup built from the search text, so
                    // they must be re-read whenever it changes.
                    RaisePropertyChanged("Name");
                    RaisePropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// Gets the name of the setting.
        /// </summary>
        public string Name
        {
            get
            {
                if (Setting != null)
                {
                    // The unhighlighted name is cached on first read and never refreshed, so a
                    // later UI language switch keeps the first resolved name for this instance.
                    if (_Name == null)
                        _Name = (_SettingName == null ? string.Empty : _SettingName);
                    if (SearchText.Length > 0)
                    {
                        string Result = HighlightText(_Name, SearchText);
                        // When the search text also occurs in the description, a hint is appended
                        // to the name so a match hidden in the collapsed description is still
                        // pointed out.
                        if (DescriptionWithoutSearch.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(SearchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            Result = Result + ShutUp10.WinApp.Properties.Resources.Search_SeeDescription;
                        return Result;
                    }
                    else
                        return _Name;
                }
                else
                    return string.Empty;
            }
        }

        private string _Name;

        private string _SettingName
        {
            get
            {
                if (Setting == null)
                    return null;
                else
                    return Settings.ResourceManager.GetString(Setting.SettingID.ToString());
            }
        }

        private string _SettingDescription
        {
            get
            {
                if (Setting == null)
                    return null;
                else
                    return Settings.ResourceManager.GetString(Setting.SettingID.ToString() + "_Desc");
            }
        }

        private string DescriptionWithoutSearch
        {
            get
            {
                if (Setting != null)
                {
                    string Result;
                    Result = (_SettingDescription == null ? string.Empty : _SettingDescription);

                    if (Setting.IsPolicy)
                    {
                        // Each hint is separated by a blank line; the order here is the order
                        // shown to the user: policy, availability, reboot, hybrid suppression,
                        // then the identifier.
                        Result = Result + Environment.NewLine + Environment.NewLine + Settings._Hint_Policy;
                    }

                    if (Setting.IsNotAvailableOnAllSystems)
                    {
                        Result = Result + Environment.NewLine + Environment.NewLine + Settings._Hint_IsNotAvailableOnAllSystems;
                    }

                    if (Setting.RequiresSystemReboot)
                    {
                        Result = Result + Environment.NewLine + Environment.NewLine + Settings._Hint_SystemRebootRequired;
                    }

                    if (IsHybridModeSuppressed())
                    {
                        Result = Result + Environment.NewLine + Environment.NewLine + Settings._Hint_HybridModeSuppressed;
                    }

                    // The identifier line is shown if either the start parameter or the stored
                    // user setting asks for it.
                    if (AppConfig.StartParameters.ShowID || AppConfig.UserSettingsManager.UserSettings.ShowID)
                        Result = Result + Environment.NewLine + Environment.NewLine + string.Format(ShutUp10.WinApp.Properties.Resources.SettingViewModel_OEM_Description, this.ID);

                    return Result;
                }
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the description of the setting.
        /// </summary>
        public string Description
        {
            get
            {
                if (SearchText.Length > 0)
                    return HighlightText(DescriptionWithoutSearch, SearchText);
                else
                    return DescriptionWithoutSearch;
            }
        }

        /// <summary>
        /// Gets the enabled state of the setting.
        /// In user or buffered-change mode, returns the buffered value for this setting if one exists.
        /// Otherwise falls back to the actual setting value from the set.
        /// </summary>
        public bool? Enabled
        {
            get
            {
                // An in-flight service write wins over everything else, so the switch keeps
                // showing the requested value until the write has been read back.
                if (_pendingEnabled.HasValue)
                    return _pendingEnabled;
                // While a change is buffered, show the buffered value.
                if (Globals.SettingCollection?.IsDeferredMode == true && HasBufferedChange)
                    return BufferedValue;
                return Setting?.Enabled;
            }
            set
            {
                // Enabled is compared through the getter, so a pending or buffered value counts as
                // current; setting the same value again does nothing, and without write access
                // every change is dropped.
                if (Setting?.HasWriteAccess == true && Enabled != value)
                {
                    // Buffer the change during install, profile loading, or user-change mode
                    if (Globals.SettingCollection?.IsDeferredMode == true)
                    {
                        // In deferred mode nothing is written; the collection keeps the value and
                        // the buffered-state properties are raised so the row shows it straight
                        // away.
                        Globals.SettingCollection.BufferChange(Setting.ID, value);
                        RaisePropertyChanged("Enabled");
                        RaisePropertyChanged("HasBufferedChange");
                        RaisePropertyChanged("BufferedValue");
                        Globals.OnDeferredModeUIUpdate?.Invoke();
                        return;
                    }

                    // Serialize the changes if they are updated by the service
                    // Otherwise the changes would be overwritten
                    if (Globals.AlternativeApplyActionToRegistry != null)
                    {
                        // A service write is still pending from the previous change. Ignore this one
                        // instead of queueing/racing another concurrent service request.
                        if (_pendingEnabled.HasValue)
                        {
                            Internals.Log?.Debug($"Setting {ID}: change ignored; a service call is already in progress.");
                            return;
                        }
                        // The restore-point prompt comes before any state change, so declining it
                        // leaves the switch untouched.
                        if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                            return;

                        // Recorded before the background task starts so the getter already reports
                        // the target value while the write runs.
                        _pendingEnabled = value;
                        if (Setting.ID != null)
                            Globals.PendingUserChanges.TryAdd(Setting.ID, 0);
                        RaisePropertyChanged("Enabled");
                        RaisePropertyChanged("IsChecked");

                        // Only invalidate the display; do NOT refresh the whole list here.
                        // Refreshing the whole list right now would read back a value the service has not written yet and
                        // make the switch jump between values while it is being applied.
                        var _ui = TaskScheduler.FromCurrentSynchronizationContext();
                        var targetValue = value == true;
                        // Setting and its ID are captured so the background work and the
                        // continuation use the object that was current when the click happened.
                        var capturedSetting = Setting;
                        var capturedId = Setting.ID;
                        Task.Run(() =>
                        {
                            using (UndoRecorder.BeginOperation(UndoSourceKind.UserToggle))
                            {
                                // Null-conditional yields null when there is no set, and null is
                                // treated as a failure in the continuation.
                                var applied = capturedSetting?.SetEnabled(targetValue);
                                // Persist any undo image the service handed back before reporting the result.
                                UndoRecorder.Flush();
                                // The service-unavailable flag is read on the worker right after
                                // the write, before any other apply can overwrite the shared
                                // global.
                                return (applied, Globals.LastApplyWasServiceUnavailable);
                            }
                            // Once the service has written the value, read back the actual state and update the list.
                        }).ContinueWith(task =>
                        {
                            // Cleared first, whatever the outcome, so the getter falls back to
                            // reading the real value from the set.
                            _pendingEnabled = null;
                            if (capturedId != null)
                                Globals.PendingUserChanges.TryRemove(capturedId, out _);

                            // A faulted task or a null/false result all count as not applied.
                            var applied = task.IsCompletedSuccessfully && task.Result.Item1 == true;
                            if (!applied)
                            {
                                _isDisabledDueToError = true;
                                // A faulted task is reported as a Windows block, because the
                                // service-unavailable flag is only trusted when the task
                                // completed.
                                bool serviceUnavailable = task.IsCompletedSuccessfully && task.Result.Item2;
                                Internals.Log?.Error(serviceUnavailable
                                    ? $"Service unavailable while applying setting {ID}; the switch has been disabled."
                                    : $"Setting {ID} could not be written (blocked by Windows); the switch has been disabled.");
                                // A write was rejected (not merely a missing service): the setting cannot be
                                // changed on this system. Remember that, so the marking appears and is persisted.
                                if (!serviceUnavailable)
                                {
                                    _blockedByWindowsInSession = true;
                                    RaiseBlockedByWindowsChanged();
                                }
                                RaisePropertyChanged("IsSettingActive");
                                MessageBoxEx.Show(serviceUnavailable ? ShutUp10.WinApp.Properties.Resources.SettingViewModel_ServiceApplyFailed : ShutUp10.WinApp.Properties.Resources.SettingViewModel_SettingBlockedByWindows, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else
                            {
                                Globals.OnSettingApplied?.Invoke();
                                // Let the rest of the UI (expander counters, e.g. the System Restore exception count) recompute,
                                // matching the SHIFT-multi and multi-state apply paths; without it the counter stayed stale after toggling a single setting.
                                Globals.OnUserSettingChangeCompleted?.Invoke(capturedId ?? string.Empty);
                                // A successful apply means Windows accepted the write. Refresh the persisted
                                // blocked-by-Windows state (clears the record if the setting now works).
                                Globals.GlobalSettingsManager?.Load();
                                RaiseBlockedByWindowsChanged();
                                UpdateDescription();
                                // Offer the restart straight away if this change requires one (non-policy settings only).
                                if (capturedSetting != null && capturedSetting.RequiresSystemReboot && !capturedSetting.IsPolicy)
                                    MelsaRa.ShutUp10.WinApp.UI.Dialogs.RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
                                // Offer the User/Computer-pair re-sync if this change desynced a linked setting.
                                PromptLmCuLinkageIfNeeded(targetValue);
                            }

                            RaisePropertyChanged("Enabled");
                            RaisePropertyChanged("IsChecked");
                        }, _ui);
                    }
                    else
                    {
                        if (!SystemRestorePoint.AskUserToCreateSystemRestorePoint(false))
                            return;

                        bool _success;
                        // Direct mode writes synchronously on the calling thread, so the result is
                        // known before the next line.
                        using (UndoRecorder.BeginOperation(UndoSourceKind.UserToggle))
                        {
                            _success = Setting?.SetEnabled(value == true) ?? false;
                            // Persist any undo image (e.g. a firewall-rule snapshot) before reporting failure.
                            UndoRecorder.Flush();
                        }
                        RaisePropertyChanged("Enabled");
                        if (!_success)
                        {
                            _isDisabledDueToError = true;
                            // Direct write: the registry provider rejected it. Log it like the
                            // service-reported failures in the service-mode branch.
                            string _detail = OORegistry.LastWriteFailure;
                            Internals.Log?.Error($"Setting {ID} could not be written (blocked by Windows, direct mode); the switch has been disabled." + (_detail == null ? string.Empty : " Detail: " + _detail));
                            // A failed write means Windows rejected the value. Remember that, so the
                            // "blocked by Windows" marking (and context menu) appears just as in
                            // the service-based branch above.
                            _blockedByWindowsInSession = true;
                            RaiseBlockedByWindowsChanged();
                            RaisePropertyChanged("IsSettingActive");
                            RaisePropertyChanged("IsChecked");
                            MessageBoxEx.Show(ShutUp10.WinApp.Properties.Resources.SettingViewModel_SettingBlockedByWindows_Direct, SharedGlobals.ProductNameLong, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            // Notify main window to refresh status bar counters
                            Globals.OnSettingApplied?.Invoke();
                            // Offer the restart straight away if this change requires one (non-policy settings only).
                            if (Setting != null && Setting.RequiresSystemReboot && !Setting.IsPolicy)
                                MelsaRa.ShutUp10.WinApp.UI.Dialogs.RebootSystemDialog.ShowNonPolicyRebootDialogIfNeeded();
                            // Offer the User/Computer-pair re-sync if this change desynced a linked setting.
                            PromptLmCuLinkageIfNeeded(value == true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the setting is enabled or not. There is the same method as from Enabled without nullable bool to use for datagrid (IsEnabled does not work).
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return this.Enabled == true;
            }
            set
            {
                // Comparing with Enabled means a null state counts as different from false, so
                // unchecking a row with no value still goes through the setter.
                if (value != Enabled)
                {
                    Enabled = value;
                    RaisePropertyChanged("IsChecked");
                }
            }
        }

        /// <summary>
        /// Gets or sets if the setting was changed compared to last time ShutUp10++ was started.
        /// </summary>
        public bool ChangedComparedToLastStart
        {
            get
            {
                return Setting?.ChangedComparedToLastStart == true;
            }
            set
            {
                if (Setting != null)
                {
                    if (Setting.ChangedComparedToLastStart != value)
                        Setting.ChangedComparedToLastStart = value;
                }
            }
        }

        /// <summary>
        /// Gets if the setting was changed compared to last time Windows was started.
        /// </summary>
        public bool Changed
        {
            get
            {
                return Setting?.Changed == true;
            }
        }

        /// <summary>
        /// Gets if the change of the setting need a system reboot.
        /// </summary>
        public bool SystemMustBeRebooted
        {
            get
            {
                return Setting?.SystemMustBeRebooted == true;
            }
        }

        /// <summary>
        /// Gets what Recommendation type it is.
        /// </summary>
        public RecommendationType? Recommendation
        {
            get
            {
                return Setting?.Recommendation;
            }
        }

        /// <summary>
        /// Gets the ID of the SettingSet.
        /// </summary>
        public string ID
        {
            get
            {
                return Setting?.ID;
            }
        }

        /// <summary>
        /// Gets the Automation id of the SettingSet.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "Resource format string is passed through Machine-readable automation ID segments.")]
        public string AutomationId => AutomationIdHelper.ForSettingItem(Setting?.ID ?? string.Empty);

        /// <summary>
        /// Gets the stable toggle automation id of this setting.
        /// </summary>
        public string AutomationIdToggle => AutomationIdHelper.ForSettingToggle(Setting?.ID ?? string.Empty);

        /// <summary>
        /// Gets the spoken list item name (description-first layout).
        /// </summary>
        public string AccessibleName => _SettingName == null ? string.Empty : _SettingName;

        /// <summary>
        /// Gets the long description for Narrator's detail pass.
        /// </summary>
        public string AccessibleHelpText => _SettingDescription == null ? string.Empty : _SettingDescription;

        /// <summary>
        /// Gets the short toggle state for Narrator (no long description).
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Concatenated string is assigned to accessibility property; value type does not need Dispose.")]
        public string AccessibleStatus
        {
            get
            {
                string status = Enabled == true ? ShutUp10.WinApp.Properties.Resources.Accessibility_Status_Enabled : ShutUp10.WinApp.Properties.Resources.Accessibility_Status_Disabled;

                if (Recommendation == RecommendationType.Recommended)
                    status += ", " + ShutUp10.WinApp.Properties.Resources.Accessibility_Status_Recommended;
                else if (Recommendation == RecommendationType.Limit)
                    status += ", " + ShutUp10.WinApp.Properties.Resources.Accessibility_Status_Limited;
                else if (Recommendation == RecommendationType.DontRecommend)
                    status += ", " + ShutUp10.WinApp.Properties.Resources.Accessibility_Status_NotRecommended;

                if (IsSettingEnforced)
                    status += ", " + ShutUp10.WinApp.Properties.Resources.Accessibility_Status_Enforced;

                if (IsBlockedByWindows)
                    status += ", " + ShutUp10.WinApp.Properties.Resources.Accessibility_Status_BlockedByWindows;

                if (IsUsingAI)
                    status += ", " + ShutUp10.WinApp.Properties.Resources.Accessibility_Status_AI;

                return status;
            }
        }

        /// <summary>
        /// Gets the Minimum Required version for the setting.
        /// </summary>
        public SystemInfo.WindowsVersion? MinimumWindowsVersion
        {
            get
            {
                return Setting?.MinimumWindowsVersion;
            }
        }

        /// <summary>
        /// Gets the Maximum supported version for the setting.
        /// </summary>
        public SystemInfo.WindowsVersion? MaximumWindowsVersion
        {
            get
            {
                return Setting?.MaximumWindowsVersion;
            }
        }

        /// <summary>
        /// Determines whether this setting depends on the current user.
        /// </summary>
        public bool IsUserDependent
        {
            get
            {
                return Setting?.IsUserDependent == true;
            }
        }

        /// <summary>
        /// Gets if the user has write access to the registry keys which are used.
        /// </summary>
        public bool HasWriteAccess
        {
            get
            {
                return Setting?.HasWriteAccess == true;
            }
        }

        /// <summary>
        /// Gets if this setting is used for the current user (HKEY_CURRENT_USER).
        /// </summary>
        public bool IsForCurrentUser
        {
            get
            {
                return Setting?.IsForCurrentUser == true;
            }
        }

        /// <summary>
        /// Gets if this setting is used for the local machine (HKEY_LOCAL_MACHINE).
        /// </summary>
        public bool IsForLocalMachine
        {
            get
            {
                return Setting?.IsForLocalMachine == true;
            }
        }

        /// <summary>
        /// Gets if the configuration is a policy.
        /// </summary>
        public bool IsPolicy
        {
            get
            {
                return Setting?.IsPolicy == true;
            }
        }

        /// <summary>
        /// Gets if this setting requires a system reboot. Used in the Specifications Dialog.
        /// </summary>
        public bool RequiresSystemReboot
        {
            get
            {
                return Setting?.RequiresSystemReboot == true;
            }
        }

        /// <summary>
        /// Resets the settings to factory values.
        /// </summary>
        public void ResetToFactory()
        {
            Setting?.ResetToFactory();
        }

        /// <summary>
        /// Gets if the UAC icon is visible.
        /// </summary>
        public bool UACIconVisibility
        {
            get
            {
                // True also when there is no set, so the shield shows whenever write access cannot
                // be confirmed.
                return Setting?.HasWriteAccess != true;
            }
        }

        /// <summary>
        /// Get if the setting is enforced by an admin from the Enterprise Edition and it cannot be changed by non admin users.
        /// </summary>
        public bool IsSettingEnforced
        {
            get
            {
                // Any non-null enforcement value counts as enforced, whatever it holds.
                return Setting?.EnforceSetting != null;
            }
        }

        /// <summary>
        /// Gets if the setting is managed by the organization via registry (backed by a ShutUp10++ policy, even without GPO).
        /// </summary>
        public bool IsManagedByOrganization
        {
            // The registry-based indicator is retired; always false.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the tooltip text for organization‑managed settings.
        /// </summary>
        public string ManagedByOrganizationToolTip
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets whether this setting was changed from outside ShutUp10++ (GPO or any
        /// other external tool) within the last 60 seconds.  Used for display highlighting.
        /// </summary>
        public bool WasRecentlyChangedExternally
        {
            get
            {
                if (Setting == null || Setting.LastExternalChange == null)
                    return false;
                var elapsed = DateTime.UtcNow - Setting.LastExternalChange.Value;
                // Measured against UTC now on each read; the highlight only drops off when some
                // later refresh re-reads this property.
                return elapsed.TotalSeconds <= 60;
            }
        }

        /// <summary>
        /// Gets whether the current user is a normal user (not administrator).
        /// </summary>
        public static bool UACIsNormalUser
        {
            get
            {
                return !SharedConfig.IsAdministrator;
            }
        }

        /// <summary>
        /// Gets the UAC shield icon.
        /// </summary>
        public static ImageSource UACIcon
        {
            get
            {
                return StockIcons.GetUACShieldImage().Source;
            }
        }

        /// <summary>
        /// Gets the category of this setting.
        /// </summary>
        public string Category
        {
            get
            {
                // A missing category name falls back to an empty key, and a missing resource to an
                // empty string.
                return Settings.ResourceManager.GetString(Setting?.Category.Name ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets the short category of this setting.
        /// </summary>
        public string CategoryShort
        {
            get
            {
                string value = Settings.ResourceManager.GetString(Setting?.Category.ShortName ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture);

                // Falls back to the full localized category when the short name has no resource or
                // an empty one.
                if (!string.IsNullOrEmpty(value))
                    return value;
                else
                    return Category;
            }
        }

        /// <summary>
        /// Gets the locale-independent internal identifier of this setting's category (for filtering only).
        /// Unlike <see cref="Category"/> and <see cref="CategoryShort"/>, this value does not depend on the UI language.
        /// </summary>
        public string CategoryId
        {
            get
            {
                return Setting?.Category.ID.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Gets if the current setting is using AI or is using the setting to apply something about AI.
        /// </summary>
        public bool IsUsingAI
        {
            get
            {
                return Setting?.IsUsingAI == true;
            }
        }

        /// <summary>
        /// Gets if the current setting should be active or not.
        /// </summary>
        public bool IsSettingActive
        {
            get
            {
                // The error flag lasts for the lifetime of this object; only the retry command
                // clears it.
                if (_isDisabledDueToError)
                    return false;

                if (IsBlockedByWindows)
                    return false;

                return Setting?.IsSettingActive == true;
            }
        }

        // --- Blocked by Windows -------------------------------------------------------

        /// <summary>The persisted <c>BlockedSettings</c> entry for this setting, or <c>null</c> if none.</summary>
        private Lib.Engine.Config.Settings.BlockedSettingEntry BlockedEntry
        {
            get
            {
                if (Setting?.ID == null)
                    return null;
                // Lookup is keyed by setting ID and the current OS build, so a record made on
                // another build does not mark this row.
                return Lib.Engine.Logic.BlockedSettingsTracker.FindEntry(Globals.GlobalSettingsManager?.GlobalSettings?.BlockedSettings, Setting.ID, SystemInfo.OSBuildText);
            }
        }

        /// <summary>True once Windows has rejected writing this setting (persisted across runs, or just seen in this session).</summary>
        public bool IsBlockedByWindows
        {
            // Either source is enough; the session flag covers the time before the persisted
            // record is reloaded.
            get { return _blockedByWindowsInSession || BlockedEntry != null; }
        }

        /// <summary>Tooltip/context-menu description for the "blocked by Windows" marking.</summary>
        public string BlockedByWindowsToolTip
        {
            get { return ShutUp10.WinApp.Properties.Resources.SettingViewModel_BlockedByWindows_ToolTip; }
        }

        /// <summary>The stored Windows message (e.g. the rejected registry key) for the tooltip, if any.</summary>
        public string BlockedByWindowsNote
        {
            get
            {
                string _note = ShutUp10.WinApp.Properties.Resources.SettingViewModel_BlockedByWindows_Note;
                string _detail = BlockedEntry?.Detail;
                // The stored detail, if any, is put on its own line below the general note.
                return string.IsNullOrEmpty(_detail) ? _note : _note + Environment.NewLine + _detail;
            }
        }

        /// <summary>Context-menu command: forget the block and retry applying the setting once.</summary>
        public RelayCommand RetryBlockedSettingCommand
        {
            get { return _retryBlockedSettingCommand ?? (_retryBlockedSettingCommand = new RelayCommand(RetryBlockedSetting)); }
        }

        private void RetryBlockedSetting()
        {
            // Clear the session marking first so the value read-back below can decide afresh whether Windows accepted it.
            _blockedByWindowsInSession = false;
            _isDisabledDueToError = false;
            RaiseBlockedByWindowsChanged();
            // A write attempt clears the persisted block record again if Windows now accepts it, or reinstates it if it fails again.
            Enabled = !(Enabled ?? false);
        }

        private void RaiseBlockedByWindowsChanged()
        {
            RaisePropertyChanged("IsBlockedByWindows");
            RaisePropertyChanged("BlockedByWindowsNote");
            RaisePropertyChanged("IsSettingActive");
            RaisePropertyChanged("IsChecked");
            RaisePropertyChanged("Enabled");
            RaisePropertyChanged("IsTamperProtectedByDefender");
            RaisePropertyChanged("TamperProtectionNote");
        }

        // --- Defender Tamper Protection -----------------------------------------------

        /// <summary>
        /// True when this setting lives under a Microsoft Defender path and Defender Tamper Protection is active
        /// or a blocked write has been recorded for this setting.
        /// </summary>
        public bool IsTamperProtectedByDefender
        {
            get
            {
                if (Setting == null || Setting.IsInDefenderTamperProtectedArea != true)
                    return false;
                // Only settings in the Defender area qualify; there the live Tamper Protection
                // state or a stored record for this ID and build is enough.
                return Globals.TamperProtection.GetState() == DefenderTamperProtection.TamperProtectionState.On
                    || TamperProtectedEntry != null;
            }
        }

        /// <summary>The persisted <c>TamperProtectedSettings</c> entry for this setting, or <c>null</c> if none.</summary>
        private Lib.Engine.Config.Settings.TamperProtectedSettingEntry TamperProtectedEntry
        {
            get
            {
                if (Setting?.ID == null)
                    return null;
                return Lib.Engine.Logic.TamperProtectionBackoffTracker.FindEntry(Globals.GlobalSettingsManager?.GlobalSettings?.TamperProtectedSettings, Setting.ID, SystemInfo.OSBuildText);
            }
        }

        /// <summary>Tooltip text and context-menu item for the Tamper Protection marking (same structure as the "blocked by Windows" marking).</summary>
        public string TamperProtectionNote
        {
            get
            {
                string _note = ShutUp10.WinApp.Properties.Resources.SettingViewModel_TamperProtection_Note;
                Lib.Engine.Config.Settings.TamperProtectedSettingEntry _entry = TamperProtectedEntry;
                if (_entry == null)
                    return _note;
                // An abandoned entry adds a further sentence to the note before the optional
                // detail line.
                if (_entry.Abandoned)
                    _note = _note + " " + ShutUp10.WinApp.Properties.Resources.SettingViewModel_TamperProtection_Abandoned;
                return string.IsNullOrEmpty(_entry.Detail) ? _note : _note + Environment.NewLine + _entry.Detail;
            }
        }

        /// <summary>
        /// Returns true if Hybrid Mode is active and this setting (a policy) has been suppressed by the administrator.
        /// </summary>
        private bool IsHybridModeSuppressed()
        {
            if (Setting == null || !Setting.IsPolicy)
                return false;

            if (Globals.GlobalSettingsManager?.GlobalSettings?.HybridModeEnabled != true)
                return false;

            var suppressed = Globals.GlobalSettingsManager?.GlobalSettings?.HybridModeSuppressedSettings;
            if (suppressed == null || suppressed.Count == 0)
                return false;

            string id = Setting.ID;
            foreach (var entry in suppressed)
            {
                // Match exact ID, or entry stored as legacy ID|relativeKey but setting is multi-key.
                if (entry.Equals(id, StringComparison.OrdinalIgnoreCase) ||
                    entry.StartsWith(id + "|", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string HighlightText(string text, string search)
        {
            // Wraps each case-insensitive match in hl tags; e.g. text "Allow apps" with search
            // "app" gives "Allow <hl>app</hl>s".
            System.Text.StringBuilder _Result = new();
            int PosFound;
            // The lowered copy keeps its length only as long as lowering changes no character
            // count, since the found index is used on the original text.
            while ((PosFound = text.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(search, StringComparison.InvariantCultureIgnoreCase)) != -1)
            {
                _Result.Append(text[..PosFound]);
                _Result.Append("<hl>");
                // Keeps the original casing of the matched text inside the tags.
                _Result.Append(text.AsSpan(PosFound, search.Length));
                _Result.Append("</hl>");
                // Continues after the match, so matches never overlap and the loop ends once the
                // rest holds no match; an empty search string would never end it, and callers only
                // pass non-empty text.
                text = text[(PosFound + search.Length)..];
            }
            _Result.Append(text);
            return _Result.ToString();
        }

        /// <summary>
        /// Default constructor to satisfy XAML parsers and analysis tools.
        /// Internally creates an empty <see cref="SettingSet"/> instance.
        /// </summary>
        public SettingViewModel()
        {
            Init(new SettingSet());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingViewModel"/> class.
        /// </summary>
        /// <param name="setting">The setting.</param>
        public SettingViewModel(SettingSet setting)
        {
            Init(setting);
        }

        private void Init(SettingSet setting)
        {
            Setting = setting;
            // Sets the field to an empty string so the getters never see null; on a fresh object
            // this raises the name and description changes once.
            SearchText = string.Empty;
        }

        /// <summary>
        /// After a setting that is part of a linked User+Computer setting pair changed, offer to mirror it
        /// onto the linked switch so the pair stays in sync.
        /// A declined Yes/No leaves the value out of sync on purpose.
        /// </summary>
        private void PromptLmCuLinkageIfNeeded(bool appliedValue)
        {
            // Only the computer-side half of a linked pair prompts, so the mirror is offered from
            // one side only.
            if (Setting == null || !Setting.HasLmCuLinkage || !Setting.IsForLocalMachine)
                return;

            // Only while the pair is actually out of sync (a joint apply must not loop into itself).
            if (!Setting.HasLmCuMismatch)
                return;

            bool mirror = MessageBoxEx.Show(ShutUp10.WinApp.Properties.Resources.SettingViewModel_LmCuLinkage_Message, ShutUp10.WinApp.Properties.Resources.SettingViewModel_LmCuLinkage_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!mirror)
                return;

            // Apply to the linked setting directly, then notify about the change.
            Setting.LinkedSettingSet.SetEnabled(appliedValue);
            string linkedId = Setting.LinkedSettingSet.ID;
            Globals.OnLinkedSettingChanged?.Invoke(linkedId);

            // Refresh the linked row.
            Globals.OnUserSettingChangeCompleted?.Invoke(linkedId);
        }

        // --- Buffered change display support ---

        /// <summary>True if this setting has a buffered change during install, profile loading, or user-change mode.</summary>
        public bool HasBufferedChange
        {
            get
            {
                if (Setting == null)
                    return false;
                // A missing collection counts as no buffered change.
                return Globals.SettingCollection?.HasBufferedChange(Setting.ID) ?? false;
            }
        }

        /// <summary>The buffered value for this setting, or null if no buffered change.</summary>
        public bool? BufferedValue
        {
            get
            {
                if (Setting == null)
                    return null;
                return Globals.SettingCollection?.GetBufferedValue(Setting.ID);
            }
        }

        /// <summary>
        /// Gets the string representation of this setting.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Name + ". " + Description;
        }


        /// <summary>
        /// Updates the description.
        /// </summary>
        public void UpdateDescription()
        {
            RaisePropertyChanged("Description");
        }

        /// <summary>
        /// Notify WPF that buffered-change properties have changed (enabled state, markers).
        /// Called after FlushBufferedChanges to prevent stale cached values from showing.
        /// </summary>
        public void RefreshBufferedChangeProperties()
        {
            RaisePropertyChanged("Enabled");
            RaisePropertyChanged("IsChecked");
            RaisePropertyChanged("HasBufferedChange");
            RaisePropertyChanged("BufferedValue");
        }

        /// <summary>
        /// Notify WPF that all observable properties should re-query their getters.
        /// Called after user-setting switching completes so the settings list
        /// reflects the new profile's state.
        /// </summary>
        public void RefreshAllProperties()
        {
            RaisePropertyChanged("Enabled");
            RaisePropertyChanged("IsChecked");
            RaisePropertyChanged("Changed");
            RaisePropertyChanged("ChangedComparedToLastStart");
            RaisePropertyChanged("IsSettingActive");
            RaisePropertyChanged("Description");
            RaisePropertyChanged("IsSettingEnforced");
            RaisePropertyChanged("WasRecentlyChangedExternally");
            RaisePropertyChanged("HasBufferedChange");
            RaisePropertyChanged("BufferedValue");
        }
    }

    /// <summary>
    /// List with setting view models.
    /// </summary>
    public class SettingViewModelCollection : ObservableCollection<SettingViewModel>
    {
        private SettingsDataGridControl.ShowItemsType ShowItemsType;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingViewModelCollection" /> class.
        /// </summary>
        /// <param name="showItemsType">Type of the show items.</param>
        public SettingViewModelCollection(SettingsDataGridControl.ShowItemsType showItemsType)
        {
            this.ShowItemsType = showItemsType;
        }

        /// <summary>
        /// Initializes the data.
        /// </summary>
        public void Init()
        {
            this.Clear();
            // A shown setting that is for both the user and the computer appears in each list, but
            // only once within a list.
            foreach (SettingSet ss in Globals.SettingCollection)
            {
                if (ss.ShowSetting)
                {
                    if (ss.IsForCurrentUser == true && ShowItemsType == SettingsDataGridControl.ShowItemsType.CurrentUser)
                        this.Add(new SettingViewModel(ss));
                    else if (ss.IsForLocalMachine == true && ShowItemsType == SettingsDataGridControl.ShowItemsType.LocalMachine)
                        this.Add(new SettingViewModel(ss));
                }
            }
        }

        /// <summary>
        /// Refreshes display properties for settings that have buffered changes.
        /// Called after FlushBufferedChanges so cached WPF values match the new actual state.
        /// </summary>
        public void RefreshBufferedChangeProperties(List<string> settingIds)
        {
            if (settingIds == null || settingIds.Count == 0)
                return;
            foreach (SettingViewModel vm in this)
            {
                // List lookup makes this linear per row, and rows without an ID are skipped.
                if (vm.ID != null && settingIds.Contains(vm.ID))
                    vm.RefreshBufferedChangeProperties();
            }
        }

        /// <summary>
        /// Updates only the settings that were recently changed from outside
        /// ShutUp10++ (GPO or other external tools) without a full collection
        /// refresh that would cancel an active filter or search.
        /// </summary>
        public void RefreshExternallyChangedSettings()
        {
            foreach (SettingViewModel vm in this)
            {
                // Only rows within the 60-second window are refreshed, so the active filter and
                // search stay in place.
                if (vm.WasRecentlyChangedExternally)
                {
                    vm.RefreshAllProperties();
                }
            }
        }

        /// <summary>
        /// Re-reads the state markers of every row (enabled, enforced, changed externally) after
        /// settings were re-applied, without rebuilding the list.
        /// </summary>
        public void RefreshIndicators()
        {
            foreach (SettingViewModel vm in this)
                vm.RefreshAllProperties();
        }

        /// <summary>
        /// Refreshes the display properties of a single setting by its ID.
        /// Called after a user switch completes for a specific setting.
        /// No-op if the setting ID is not found.
        /// </summary>
        /// <param name="settingId">The ID of the setting to refresh.</param>
        public void RefreshSettingById(string settingId)
        {
            if (string.IsNullOrEmpty(settingId))
                return;

            foreach (SettingViewModel vm in this)
            {
                // IDs are compared exactly, case included; only the first match is refreshed.
                if (vm.ID == settingId)
                {
                    vm.RefreshAllProperties();
                    return;
                }
            }
        }
    }
}
