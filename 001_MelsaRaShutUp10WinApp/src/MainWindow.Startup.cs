/*
 * Checks on first render whether the background service answers and tries to start it; if that
 * fails, it may offer a dialog that restarts the app. After that check it queues the startup
 * dialogs on the dispatcher. RefreshServiceStatusBarAsync re-reads service availability, sends
 * registry writes through the service while it answers, updates the service-dependent UI, and
 * rebuilds the settings grid when availability differs from the last grid refresh.
 * MonitorSettingChangesAsync compares each setting's stored state with its live state, reloads the
 * settings that differ, marks them against a baseline captured on its first run, and notifies. The
 * _settingChangeMonitorRunning flag and _monitorBaseline carry state from one call to the next.
 */
#region Using Directives

using MelsaRa.License.LiveUpdateLib;
using MelsaRa.License.RegWizardLib;
using MelsaRa.License.RegWizardLib.Logic;
using MelsaRa.License.RegWizardLib.UI;
using MelsaRa.License.SharedLib;
using MelsaRa.Shared.Lib.Base;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Install;
using MelsaRa.Shared.Lib.Products;
using MelsaRa.Shared.Lib.UI;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.ShutUp10.Lib.Premium;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.UI;
using MelsaRa.ShutUp10.Lib.Premium.UI.Dialogs;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.WinApp.WinSys;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;

#endregion

namespace MelsaRa.ShutUp10.WinApp;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
	/// <summary>
	/// Because this is async void, errors in the service check are logged and swallowed, so the
	/// window preparation at the end still runs.
	/// </summary>
	protected override async void OnContentRendered(EventArgs e)
	{
		base.OnContentRendered(e);

		try
		{
			if (!GlobalServiceManager.IsServiceAvailable())
			{
				bool ensured = await GlobalServiceManager.EnsureServiceRunningAsync();
				await RefreshServiceStatusBarAsync();

				// The dialog appears only when the start failed, the app is not running in the
				// background, and the service's delayed auto-start window has passed.
				if (!ensured
					&& !App.RunInBackground
					&& !GlobalServiceManager.IsWithinDelayedAutoStartWindow())
				{
					ServiceUnavailableDialog dlg = new();
					// A true result restarts the app and skips window preparation; any other
					// result refreshes the status bar again.
					if (dlg.ShowDialog() == true)
					{
						// The start was already attempted by EnsureServiceRunningAsync.
						((App)System.Windows.Application.Current).RestartApp(false);
						return;
					}
					await RefreshServiceStatusBarAsync();
				}
			}
		}
		catch (Exception ex)
		{
			Log?.Debug(ex, "Error during service startup check");
		}

		// This call is not awaited, and PrepareMainWindowAsync catches and logs its own
		// exceptions.
		PrepareMainWindowAsync();
	}

	private async Task RefreshServiceStatusBarAsync()
	{
		try
		{
			await GlobalServiceManager.RefreshServiceAvailabilityAsync();
			// Writes go through the service while it answers, also when it was started after the app.
			Globals.AlternativeApplyActionToRegistry = Globals.IsServiceAvailable ? GlobalServiceManager.ApplyActionToRegistry : null;
			PremiumGlobals.PremiumManager?.UpdateServiceStatus(StatusBarControl);
			PremiumGlobals.PremiumManager?.RefreshServiceDependentUi();
			UpdateLocalMachineAdminBanner();
			UpdateStartServiceMenuVisibility();

			// Rebuild the settings grid when service availability changes.
			if (IsLoaded && _serviceAvailabilityAtLastGridRefresh != Globals.IsServiceAvailable)
			{
				RefreshSettings();
			}
		}
		catch (Exception ex)
		{
			Log?.Debug("Error refreshing service status bar: " + ex.Message);
		}
	}

	private async Task PrepareMainWindowAsync()
	{
		try
		{
			// The startup dialogs run as a separate dispatcher operation instead of inside the
			// render callback.
			await Dispatcher.InvokeAsync(ShowDialogsAfterStart);
		}
		catch (Exception ex)
		{
			Log?.Debug(ex, "Error preparing main window");
		}
	}

	private async Task MonitorSettingChangesAsync()
	{
		// While the window is visible, the status refresh is started fire-and-forget on every
		// call, even when the rest of this method is skipped.
		bool isVisible = IsWindowUserVisible;
		if (isVisible)
		{
			_ = RefreshServiceStatusBarAsync();
		}

		// The guard stops overlapping runs, because the awaited scan lets another call enter; the
		// finally block clears the flag.
		if (_settingChangeMonitorRunning || Globals.SettingCollection == null)
		{
			return;
		}

		if (isVisible && IsAnyMenuOpen())
		{
			return;
		}

		_settingChangeMonitorRunning = true;
		try
		{
			try
			{
				List<SettingSet> settings = Globals.SettingCollection.ToList();
				// The baseline is captured only once and omits settings with a null Enabled value,
				// so those settings can never count as reverted.
				if (_monitorBaseline == null)
				{
					_monitorBaseline = settings
						.Where(s => s.Enabled.HasValue)
						.ToDictionary(s => s.ID, s => s.Enabled);
				}

				List<string> changedIds = new();
				// The scan runs on a thread-pool thread and skips settings with pending user
				// changes. changedIds is filled there and is only read after the await.
				await Task.Run(() =>
				{
					foreach (SettingSet setting in settings)
					{
						if (setting.Enabled.HasValue && !Globals.PendingUserChanges.ContainsKey(setting.ID))
						{
							bool? current = setting.CurrentEnabledState;
							// For example, with Enabled true and a live state of false, the
							// registry state is reloaded and the ID is recorded; a null live state
							// is ignored.
							if (current.HasValue && current != setting.Enabled)
							{
								setting.LoadRegistryState();
								changedIds.Add(setting.ID);
							}
						}
					}
				});

				// With no new differences, only flagged settings are revisited. For example, if
				// the baseline is true and a setting went false and back to true, its flag is
				// cleared and the views are refreshed.
				if (changedIds.Count == 0)
				{
					if (!settings.Any(s => s.ChangedComparedToLastStart))
					{
						return;
					}

					bool reverted = false;
					foreach (SettingSet setting in settings.Where(s => s.ChangedComparedToLastStart))
					{
						if (_monitorBaseline != null
							&& _monitorBaseline.TryGetValue(setting.ID, out bool? baseline)
							&& setting.Enabled == baseline)
						{
							setting.ChangedComparedToLastStart = false;
							reverted = true;
						}
					}

					if (reverted)
					{
						RefreshPremiumOverviewTab();
						PremiumGlobals.PremiumManager?.RefreshSettingsDataGrid();
					}
					return;
				}

				RefreshPremiumOverviewTab();
				foreach (string id in changedIds)
				{
					SettingSet setting = settings.FirstOrDefault(s => s.ID == id);
					// The flag is set only on active settings with a known state, and it is true
					// unless the reloaded state equals the baseline.
					if (setting != null && setting.IsSettingActive && setting.Enabled.HasValue)
					{
						if (_monitorBaseline != null
							&& _monitorBaseline.TryGetValue(id, out bool? baseline)
							&& setting.Enabled == baseline)
						{
							setting.ChangedComparedToLastStart = false;
						}
						else
						{
							setting.ChangedComparedToLastStart = true;
						}
					}
				}

				PremiumGlobals.PremiumManager?.RefreshSettingsDataGrid();
				PremiumGlobals.PremiumManager?.RecordExternalChanges(changedIds);
				PremiumGlobals.PremiumManager?.RefreshProfileDeviationBanner();

				IReadOnlyList<string> notifyIds = changedIds;
				// When external changes are accepted, notification is limited to IDs the change
				// store has recorded; if there is no store, the set is empty and no IDs are
				// notified.
				if (Globals.GlobalSettingsManager?.GlobalSettings?.AcceptExternalChanges == true)
				{
					HashSet<string> recordedIds = PremiumGlobals.ExternalChanges?.GetRecordedIds()
						?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					notifyIds = changedIds.Where(recordedIds.Contains).ToList();
				}

				_notificationManager?.NotifySettingsChanged(notifyIds);
			}
			catch (Exception ex)
			{
				Log?.Debug(ex, "SettingChangeMonitorTimer: unexpected error");
			}
		}
		finally
		{
			// This runs on every path past the guards, including early returns and errors.
			_notificationManager?.CheckAndShowNewEvents();
			_settingChangeMonitorRunning = false;
		}
	}
}

/// <summary>
/// Both methods pass the window's native handle, which WPF reports as zero until the window's
/// source is created.
/// </summary>
public static class MainWindowEx
{
	public static void SetPlacement(this Window window, string placementList, bool minimizeWindow)
	{
		WindowPlacement.SetPlacementList(new WindowInteropHelper(window).Handle, placementList, minimizeWindow);
	}

	public static string GetPlacement(this Window window)
	{
		return WindowPlacement.GetPlacementList(new WindowInteropHelper(window).Handle);
	}
}
