/*
 * Backs the Secure Boot certificates tab. The constructor and RefreshCommand both start
 * RefreshAsync, which reads a SecureBootStatus on the thread pool, stores it in _status and then
 * raises PropertyChanged for every derived text. All display properties are computed from _status
 * each time they are read, so they never hold a value of their own. ReadStatus asks the service
 * for a JSON status when the service is available and otherwise builds a local provider. Until the
 * first read ends, _status is null: the title shows the not-checked text and most other texts are
 * empty.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.Lib.Engine.SecureBootCertificates;
using MelsaRa.ShutUp10.Service.Lib;
using MelsaRa.ShutUp10.WinApp.Properties;

namespace MelsaRa.ShutUp10.WinApp.ViewModel;

/// <summary>
/// The Secure Boot certificates tab: reads the status through the service (which may read the
/// firmware and event log), or directly when the service is not available.
/// </summary>
public class SecureBootCertificatesViewModel : ObservableObject
{
    private SecureBootStatus? _status;
    private bool _isBusy;

    public SecureBootCertificatesViewModel(bool showTechnicalDetails)
    {
        ShowTechnicalDetails = showTechnicalDetails;
        // The task is discarded; RefreshAsync catches read failures itself and turns them into an
        // Unknown status.
        RefreshCommand = new RelayCommand(() => _ = RefreshAsync());
        _ = RefreshAsync();
    }

    public bool ShowTechnicalDetails { get; }

    public ICommand RefreshCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set { _isBusy = value; RaisePropertyChanged(nameof(IsBusy)); }
    }

    /// <summary>
    /// UpdateRequired and UpdatePending share one title, as do UpdatePendingWithError and
    /// UpdateFailed; any other value, Unknown included, falls to the unknown title.
    /// </summary>
    public string StatusTitle => _status == null ? Resources.SecureBootCertificates_ValueNotChecked : _status.Status switch
    {
        SecureBootCertificateStatus.SecureBootDisabled => Resources.SecureBootCertificates_StatusTitleSecureBootDisabled,
        SecureBootCertificateStatus.Updated => Resources.SecureBootCertificates_StatusTitleUpdated,
        SecureBootCertificateStatus.UpdateRequired or SecureBootCertificateStatus.UpdatePending => Resources.SecureBootCertificates_StatusTitleUpdateRequired,
        SecureBootCertificateStatus.UpdatePendingWithError or SecureBootCertificateStatus.UpdateFailed => Resources.SecureBootCertificates_StatusTitleError,
        _ => Resources.SecureBootCertificates_StatusTitleUnknown,
    };

    /// <summary>
    /// AccessDenied takes priority here: the status enum is only consulted when access was not
    /// denied.
    /// </summary>
    public string StatusText => _status == null ? string.Empty : _status.AccessDenied ? Resources.SecureBootCertificates_Error_AccessDenied : _status.Status switch
    {
        SecureBootCertificateStatus.SecureBootDisabled => Resources.SecureBootCertificates_StatusSecureBootDisabled,
        SecureBootCertificateStatus.Updated => Resources.SecureBootCertificates_StatusUpdated,
        SecureBootCertificateStatus.UpdateRequired or SecureBootCertificateStatus.UpdatePending => Resources.SecureBootCertificates_StatusUpdateRequired,
        SecureBootCertificateStatus.UpdatePendingWithError or SecureBootCertificateStatus.UpdateFailed => Resources.SecureBootCertificates_StatusError,
        _ => Resources.SecureBootCertificates_StatusUnknown,
    };

    /// <summary>
    /// Only UpdateFailed looks at UpdateError, and an UpdateError of exactly 2 selects the
    /// file-not-found text. In the fallback arm, AccessDenied switches to the text that asks for
    /// administrator rights.
    /// </summary>
    public string RecommendationText => _status == null ? string.Empty : _status.Status switch
    {
        SecureBootCertificateStatus.SecureBootDisabled => Resources.SecureBootCertificates_RecommendationSecureBootDisabled + " " + Resources.SecureBootCertificates_Recommendation_EnableSecureBoot,
        SecureBootCertificateStatus.Updated => Resources.SecureBootCertificates_RecommendationUpdated + " " + Resources.SecureBootCertificates_Recommendation_NoActionNeeded,
        SecureBootCertificateStatus.UpdateRequired => Resources.SecureBootCertificates_RecommendationUpdateRequired + " " + Resources.SecureBootCertificates_Recommendation_RunWindowsUpdate,
        SecureBootCertificateStatus.UpdatePending => Resources.SecureBootCertificates_Recommendation_RunWindowsUpdate,
        SecureBootCertificateStatus.UpdatePendingWithError => Resources.SecureBootCertificates_RecommendationUpdatePendingWithError,
        SecureBootCertificateStatus.UpdateFailed => _status.UpdateError == 2 ? Resources.SecureBootCertificates_RecommendationUpdateFailedFileNotFound : Resources.SecureBootCertificates_RecommendationUpdateFailed,
        _ => _status.AccessDenied ? Resources.SecureBootCertificates_RecommendationUnknownRequiresAdmin : Resources.SecureBootCertificates_RecommendationUnknown,
    };

    /// <summary>
    /// A null status and a null SecureBootEnabled both end in the unknown text.
    /// </summary>
    public string SecureBootText => _status?.SecureBootEnabled switch
    {
        true => Resources.SecureBootCertificates_ValueActive,
        false => Resources.SecureBootCertificates_ValueInactive,
        _ => Resources.SecureBootCertificates_ValueUnknown,
    };

    /// <summary>WindowsUEFICA2023Capable: 2 booting with the new certificate, 1 installed, 0 not there.</summary>
    public string CertificateStatusText => _status?.Capable switch
    {
        2 => Resources.SecureBootCertificates_ValueActive,
        1 => Resources.SecureBootCertificates_ValueInstalled,
        0 => Resources.SecureBootCertificates_ValueNotDetected,
        _ => Resources.SecureBootCertificates_ValueUnknown,
    };

    /// <summary>
    /// Null means unknown and 0 means none; any other value, whatever its bits, counts as
    /// available.
    /// </summary>
    public string PrerequisitesText => _status?.AvailableUpdates switch
    {
        null => Resources.SecureBootCertificates_ValueUnknown,
        0 => Resources.SecureBootCertificates_ValueNone,
        _ => Resources.SecureBootCertificates_ValueAvailable,
    };

    /// <summary>
    /// With LastEventId 42 and a timestamp, this gives "42 (" plus the local time in the short date
    /// and time pattern plus ")"; without a timestamp it is just "42". A null status gives the none
    /// text.
    /// </summary>
    public string LastEventText => _status?.LastEventId == null
        ? Resources.SecureBootCertificates_ValueNone
        : _status.LastEventId + (_status.LastEventTimeUtc.HasValue ? " (" + _status.LastEventTimeUtc.Value.ToLocalTime().ToString("g") + ")" : string.Empty);

    /// <summary>
    /// A null error and an error of 0 both read as no issues.
    /// </summary>
    public string LastErrorText => _status?.UpdateError is int error && error != 0
        ? error.ToString()
        : Resources.SecureBootCertificates_ValueNoIssues;

    public string DiagnosticText => _status?.BothEventsPresent == true ? Resources.SecureBootCertificates_DiagnosticBothEventsPresent : string.Empty;

    /// <summary>
    /// TrimEnd drops the trailing line breaks left when the last two lines are empty; an
    /// AvailableUpdates of 255 shows as "0xFF".
    /// </summary>
    public string TechnicalDetailsText => _status == null
        ? string.Empty
        : string.Join(Environment.NewLine,
            "UEFICA2023Status: " + (_status.UpdateStatus ?? "-"),
            "UEFICA2023Error: " + (_status.UpdateError?.ToString() ?? "-"),
            "WindowsUEFICA2023Capable: " + (_status.Capable?.ToString() ?? "-"),
            "AvailableUpdates: " + (_status.AvailableUpdates is int updates ? "0x" + updates.ToString("X") : "-"),
            _status.LastEventMessage ?? string.Empty,
            _status.EventLogError ?? string.Empty).TrimEnd();

    private async Task RefreshAsync()
    {
        // A refresh requested while one is running returns at once instead of queueing a second
        // read.
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            _status = await Task.Run(ReadStatus);
        }
        catch (Exception ex)
        {
            Internals.Log?.Debug(ex, "Reading the Secure Boot status failed");
            // After a failure the tab shows the unknown texts rather than the not-checked ones,
            // because _status is no longer null.
            _status = new SecureBootStatus { Status = SecureBootCertificateStatus.Unknown };
        }
        finally
        {
            // IsBusy is cleared before the notifications below, so the refresh command works again
            // by the time the new texts appear.
            IsBusy = false;
        }

        // Every derived property must appear in this list; one that is left out would keep showing
        // its old text after a refresh.
        foreach (var name in new[] { nameof(StatusTitle), nameof(StatusText), nameof(RecommendationText), nameof(SecureBootText), nameof(CertificateStatusText), nameof(PrerequisitesText), nameof(LastEventText), nameof(LastErrorText), nameof(DiagnosticText), nameof(TechnicalDetailsText) })
            RaisePropertyChanged(name);
    }

    private static SecureBootStatus ReadStatus()
    {
        // The service runs as system and can read what a standard user may not.
        if (Globals.IsServiceAvailable && GlobalServiceManager.GetSecureBootStatus() is string json)
        {
            // A null deserialization result becomes an empty status. A JSON error propagates to
            // RefreshAsync and ends in the Unknown status.
            return JsonSerializer.Deserialize<SecureBootStatus>(json) ?? new SecureBootStatus();
        }

        // Without the service, the status is read with the rights of this process.
        var provider = new SecureBootStatusProvider(new WindowsSecureBootChecker(), new WindowsSecureBootRegistryReader(), new WindowsSecureBootEventLogReader());
        return provider.GetStatus();
    }
}
