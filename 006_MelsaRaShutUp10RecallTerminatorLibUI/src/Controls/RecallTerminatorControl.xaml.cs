/*
 * Shows three panels, AI settings, installed Copilot apps and Recall data, and runs one action for
 * each. The settings come from the SettingCollection filtered to the Copilot category. The app and
 * Recall scans run through AppBuster and SafeErase on background tasks. The static
 * ShutUp10Control, AppBusterControl and SafeEraseControl callbacks supply the host's part:
 * restore-point prompts, service availability and the service-side removal, detection and erase.
 * The _isBusy flag is shared by all handlers: SetBusy(true) disables every action button, and
 * SetBusy(false) calls Update, which reads all three panels again.
 */
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Logic;
using Res = MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Properties.Resources;

namespace MelsaRa.ShutUp10.RecallTerminator.Lib.UI.Controls;

/// <summary>
/// The AI-protection tab: the Copilot/AI settings, the Copilot apps and the Recall data.
/// </summary>
public partial class RecallTerminatorControl : UserControl
{
    /// <summary>
    /// One row of the AI-settings list.
    /// </summary>
    public sealed record AISettingItem(string Name, string State);

    /// <summary>
    /// The setting names live in the app's resources, keyed by setting ID.
    /// </summary>
    private static readonly Lazy<ResourceManager?> SettingNames = new(() =>
    {
        // With no entry assembly there is no name resource, so GetSettingName falls back to the
        // setting ID; Lazy builds the manager once, on the first lookup.
        var app = Assembly.GetEntryAssembly();
        return app == null ? null : new ResourceManager("MelsaRa.ShutUp10.WinApp.Properties.Settings", app);
    });

    private readonly SettingCollection _settingCollection;
    /// <summary>
    /// Set only through SetBusy, on the UI thread before and after each await; it stops a second
    /// action or a refresh from starting while one runs.
    /// </summary>
    private bool _isBusy;

    public RecallTerminatorControl(SettingCollection settingCollection)
    {
        _settingCollection = settingCollection;
        InitializeComponent();
    }

    /// <summary>
    /// Refreshes all three parts.
    /// </summary>
    public void Update()
    {
        // A refresh skipped here is not lost, because SetBusy(false) calls Update once the action
        // ends.
        if (_isBusy)
            return;

        UpdateAISettings();
        UpdateCopilotApps();
        UpdateRecallData();
    }

    #region AI settings

    private List<SettingSet> CopilotSettings => _settingCollection.Where(p => p.IsCopilotCategory).ToList();

    private static bool IsBlockedByWindows(SettingSet setting)
    {
        // An enabled setting is never reported as blocked, and a missing callback yields null,
        // which counts as not blocked.
        return setting.Enabled != true && ShutUp10Control.IsSettingBlockedByWindowsCallback?.Invoke(setting.ID) == true;
    }

    private void UpdateAISettings()
    {
        var settings = CopilotSettings;
        // The state is chosen in order: Applied first, then BlockedByWindows, then NotApplied.
        AISettingsList.ItemsSource = settings.Select(p => new AISettingItem(GetSettingName(p),
            p.Enabled == true ? Res.AISettings_State_Applied
            : IsBlockedByWindows(p) ? Res.AISettings_State_BlockedByWindows
            : Res.AISettings_State_NotApplied)).ToList();

        // With 5 Copilot settings of which 3 are enabled, the format receives 3 and 5.
        AISettingsStatusText.Text = string.Format(Res.AISettings_Status_Format, settings.Count(p => p.Enabled == true), settings.Count);
        ApplyAISettingsButton.IsEnabled = settings.Any(IsToApply);
    }

    private static bool IsToApply(SettingSet setting)
    {
        return setting.Enabled != true && setting.HasWriteAccess && !IsBlockedByWindows(setting);
    }

    private static string GetSettingName(SettingSet setting)
    {
        string? name = null;
        try
        {
            // The lookup uses SettingID; MissingManifestResourceException is raised when the entry
            // assembly lacks that resource, and it leaves name null.
            name = SettingNames.Value?.GetString(setting.SettingID);
        }
        catch (MissingManifestResourceException)
        {
        }
        return string.IsNullOrEmpty(name) ? setting.ID : name;
    }

    private async void ApplyAISettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;
        // A missing callback gives null, not false, so only an explicit false from the host
        // cancels the change.
        if (ShutUp10Control.AskUserToCreateSystemRestorePointCallback?.Invoke() == false)
            return;

        // The list is built on the UI thread, and the background task works on this snapshot.
        var settings = CopilotSettings.Where(IsToApply).ToList();
        SetBusy(true);
        AISettingsStatusText.Text = Res.AISettings_Applying;

        int failed = await Task.Run(() =>
        {
            int failures = 0;
            // All writes of this click are grouped into one batch undo operation, flushed before
            // the scope ends.
            using (UndoRecorder.BeginOperation(UndoSourceKind.Batch))
            {
                foreach (var setting in settings)
                {
                    // The ID stays in PendingUserChanges only while its own write runs; the
                    // finally removes it even when SetEnabled throws.
                    Globals.PendingUserChanges.TryAdd(setting.ID, 0);
                    try
                    {
                        // A false result and an exception each count as one failure, and the loop
                        // goes on with the remaining settings.
                        if (!setting.SetEnabled(true))
                            failures++;
                    }
                    catch (Exception ex)
                    {
                        Internals.Log?.Debug("RecallTerminatorControl: Applying {0} failed: {1}", setting.ID, ex.Message);
                        failures++;
                    }
                    finally
                    {
                        Globals.PendingUserChanges.TryRemove(setting.ID, out _);
                    }
                }
                UndoRecorder.Flush();
            }
            return failures;
        });

        // SetBusy(false) refreshes the panel and rewrites AISettingsStatusText synchronously, so
        // the failure line must be appended afterwards; with 2 failures the status gains one extra
        // line.
        SetBusy(false);
        ShutUp10Control.OnSettingsChangedCallback?.Invoke();
        if (failed > 0)
            AISettingsStatusText.Text += Environment.NewLine + string.Format(Res.AISettings_ApplyFailed_Format, failed);
    }

    #endregion

    #region Copilot apps

    private async void UpdateCopilotApps()
    {
        CopilotAppsStatusText.Text = Res.Checking;
        RemoveCopilotAppsButton.IsEnabled = false;

        // Reading the installed packages runs off the UI thread; the button stays disabled until
        // it returns.
        var apps = await Task.Run(() => new AppBuster().CopilotApps);

        CopilotAppsStatusText.Text = apps.Count > 0
            ? string.Format(Res.CopilotApps_Installed_Format, string.Join(", ", apps.Select(p => p.FamilyName)))
            : Res.CopilotApps_NotInstalled;
        // _isBusy is checked again because an action may have started while the scan ran.
        RemoveCopilotAppsButton.IsEnabled = apps.Count > 0 && !_isBusy;
    }

    private async void RemoveCopilotAppsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;
        if (AppBusterControl.AskUserToCreateSystemRestorePointCallback?.Invoke() == false)
            return;

        SetBusy(true);
        CopilotAppsStatusText.Text = Res.CopilotApps_Removing;

        // The service path is chosen only when the service reports available and its callback is
        // set; otherwise AppBuster removes the packages in this process.
        bool viaService = AppBusterControl.IsServiceAvailableCallback?.Invoke() == true && AppBusterControl.UninstallCopilotAppsViaServiceCallback != null;
        bool? success = await Task.Run(() => viaService
            ? AppBusterControl.UninstallCopilotAppsViaServiceCallback!()
            : new AppBuster().RemoveCopilotApps());

        SetBusy(false);
        // Null means the service was lost, false means removal failed; the panels were already
        // refreshed by SetBusy(false).
        if (success != true)
            ShowMessage(success == null ? Res.Service_Lost : Res.CopilotApps_RemoveFailed);
    }

    private void AppBusterPoweredBy_Click(object sender, RoutedEventArgs e)
    {
        AppBuster.OpenPoweredByLinkCallback?.Invoke();
    }

    #endregion

    #region Recall data

    private async void UpdateRecallData()
    {
        RecallDataStatusText.Text = Res.Checking;
        EraseRecallDataButton.IsEnabled = false;

        var safeErase = await Task.Run(DetectRecallData);

        // TotalSize is shown in MiB: 3,145,728 bytes divided by 1,048,576 gives 3.0.
        RecallDataStatusText.Text = safeErase.DoLocalFilesOrFoldersExist
            ? string.Format(Res.RecallData_Found_Format, safeErase.Files.Count, safeErase.Folders.Count, safeErase.TotalSize / (1024.0 * 1024.0))
            : Res.RecallData_NotFound;
        EraseRecallDataButton.IsEnabled = safeErase.DoLocalFilesOrFoldersExist && !_isBusy;
    }

    /// <summary>
    /// Asks the service when it is there (it can read the protected folder), else scans here.
    /// </summary>
    private static SafeErase DetectRecallData()
    {
        var safeErase = new SafeErase();
        string? json = null;
        // When the service is missing, gives null or sends unreadable JSON, the folder is scanned
        // locally with Init instead.
        if (SafeEraseControl.IsServiceAvailableCallback?.Invoke() == true && SafeEraseControl.DetectRecallFoldersViaServiceCallback != null)
            json = SafeEraseControl.DetectRecallFoldersViaServiceCallback();
        if (json == null || !safeErase.InitFromServiceJson(json))
            safeErase.Init();
        return safeErase;
    }

    private async void EraseRecallDataButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;
        // The delegate is captured once so the check and the background call use the same one.
        // Erasing has no local fallback.
        var safeEraseViaService = SafeEraseControl.SafeEraseViaServiceCallback;
        if (SafeEraseControl.IsServiceAvailableCallback?.Invoke() != true || safeEraseViaService == null)
        {
            ShowMessage(Res.RecallData_ServiceRequired);
            return;
        }
        // Only Yes proceeds; any other answer leaves the data untouched.
        if (MessageBoxEx.Show(Res.RecallData_Confirm, Res.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        SetBusy(true);
        RecallDataStatusText.Text = Res.RecallData_Erasing;

        bool? success = await Task.Run(() => safeEraseViaService());

        SetBusy(false);
        if (success != true)
            ShowMessage(success == null ? Res.Service_Lost : Res.RecallData_EraseFailed);
    }

    private void SafeErasePoweredBy_Click(object sender, RoutedEventArgs e)
    {
        SafeErase.OpenPoweredByLinkCallback?.Invoke();
    }

    #endregion

    /// <summary>
    /// While busy no other action can start; afterwards all three parts are read anew.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        if (busy)
        {
            ApplyAISettingsButton.IsEnabled = false;
            RemoveCopilotAppsButton.IsEnabled = false;
            EraseRecallDataButton.IsEnabled = false;
        }
        else
        {
            // _isBusy is already false here, so Update is not skipped.
            Update();
        }
    }

    private static void ShowMessage(string text)
    {
        MessageBoxEx.Show(text, Res.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
