using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium.Logic;
using MelsaRa.ShutUp10.Service.Lib;

namespace MelsaRa.ShutUp10.WinApp;

/// <summary>
/// The program: reads the command line and the settings, then creates the main window.
/// </summary>
public class App : Application
{
    public enum AppStartResult
    {
        Success = 0,
        ErrorLicenseInvalid = 1,
        SuccessLiveUpdateCheckAfterExit = 2
    }

    private const string AutostartParameter = "/AUTOSTART";

    private string[] _args = Array.Empty<string>();

    /// <summary>Started by the autostart entry: the window stays hidden in the tray.</summary>
    public static bool RunInBackground { get; private set; }

    /// <summary>Windows is logging off or shutting down.</summary>
    public static bool IsSessionEnding { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App { _args = args };
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        RunInBackground = Array.Exists(_args, a => string.Equals(a, AutostartParameter, StringComparison.OrdinalIgnoreCase));
        AppConfig.StartParameters = StartParameters.Parse(_args);

        AppConfig.UserSettingsManager.Load();
        Globals.GlobalSettingsManager.Load();
        // The log file the settings dialog offers (in SharedConfig.LoggingPath) is written from the
        // start after it was switched on.
        if (AppConfig.UserSettingsManager.UserSettings.LogEnabled)
        {
            var logger = new Logger("App");
            logger.ConfigureLog4Net(SharedConfig.LoggingPath, "App.log", 5, "10MB");
            Internals.Log = logger;
        }
        Internals.Log?.Info(WinApp.Properties.Resources.Log_AppStart);
        // The language chosen in the settings dialog takes effect at this start.
        UICulture.SetCurrentCulture(AppConfig.UserSettingsManager.UserSettings.Language, null, false);

        // With the service running, setting writes go through it, so machine settings need no
        // administrator.
        Globals.IsServiceAvailable = GlobalServiceManager.IsServiceAvailable();
        if (Globals.IsServiceAvailable)
        {
            Globals.AlternativeApplyActionToRegistry = GlobalServiceManager.ApplyActionToRegistry;
        }

        Globals.SettingCollection.Init(false);
        // The premium log dialog and toasts name settings from the app's setting texts.
        SettingDisplayName.SettingsResourceManager = WinApp.Properties.Settings.ResourceManager;

        WinApp.MainWindow.OnStartup();
        var mainWindow = new WinApp.MainWindow();
        MainWindow = mainWindow;

        if (RunInBackground)
            mainWindow.ShowWindow(false);
        else
            mainWindow.Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        IsSessionEnding = true;
        Lib.Premium.Config.PremiumGlobals.PremiumManager?.TaskbarIcon?.IsExiting = true;
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Internals.Log?.Info(WinApp.Properties.Resources.Log_AppExits);
        base.OnExit(e);
    }

    /// <summary>
    /// Starts the program again with the same command line (elevated if asked) and ends this
    /// instance. A declined elevation prompt leaves this instance running.
    /// </summary>
    public void RestartApp(bool runAsAdmin = false)
    {
        var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true
        };
        foreach (string arg in _args)
            startInfo.ArgumentList.Add(arg);
        if (runAsAdmin)
            startInfo.Verb = "runas";

        try
        {
            Process.Start(startInfo);
        }
        catch (Win32Exception ex)
        {
            Internals.Log?.Error(ex, "Restart failed");
            MessageBoxEx.Show(WinApp.Properties.Resources.Msg_App_Restart_LaunchFailed, WinApp.Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Closing the window for the restart ends the program instead of asking or hiding it in the tray
        // (likewise at the session end and ShutdownApp).
        Lib.Premium.Config.PremiumGlobals.PremiumManager?.TaskbarIcon?.IsExiting = true;
        Shutdown();
    }

    public void ShutdownApp(AppStartResult result)
    {
        Internals.Log?.Info(WinApp.Properties.Resources.Log_AppStartResult + ": " + result);
        Lib.Premium.Config.PremiumGlobals.PremiumManager?.TaskbarIcon?.IsExiting = true;
        Shutdown((int)result);
    }

    /// <summary>
    /// Reads a settings file and applies it. Returns 0 when the file was applied.
    /// </summary>
    public static int LoadRegSettingFile(string path)
    {
        RegSettingList? settings = SettingFile.Load(path);
        if (settings == null)
        {
            MessageBoxEx.Show(WinApp.Properties.Resources.Msg_OpenFile_Error, WinApp.Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        if (settings.Count == 0)
        {
            MessageBoxEx.Show(WinApp.Properties.Resources.Msg_OpenFile_Error_EmptyFile, WinApp.Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return 2;
        }

        WriteRegSettingsToSystem(settings, true);
        return 0;
    }

    /// <summary>
    /// Brings the listed settings to their recorded states. Returns the number of settings changed.
    /// </summary>
    public static int WriteRegSettingsToSystem(RegSettingList settings, bool showResultMessage)
    {
        var states = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in settings)
        {
            if (!string.IsNullOrEmpty(entry.ID))
                states[entry.ID] = entry.Enabled;
        }

        int applied = Globals.SettingCollection.SetRegSettings(states);
        if (applied > 0)
            Globals.OnSettingApplied?.Invoke();

        if (showResultMessage)
        {
            string message = applied switch
            {
                0 => WinApp.Properties.Resources.Msg_OpenFile_Success_NoSettings,
                1 => WinApp.Properties.Resources.Msg_OpenFile_Success_OneSettings,
                _ => string.Format(WinApp.Properties.Resources.Msg_OpenFile_Success_NSettings, applied)
            };
            MessageBoxEx.Show(message, WinApp.Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return applied;
    }
}
