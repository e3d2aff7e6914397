// Stand-in for the maker's update library (MelsaRa.License.LiveUpdateLib.Logic: LiveUpdate, LiveUpdateInfo).
// The update server cannot be had: a check asks the callback for update information, gets no answer,
// records the time of the check and never offers an update.
using System.Windows.Media;
using MelsaRa.License.SharedLib.Data;

namespace MelsaRa.License.LiveUpdateLib.Logic;

public class LiveUpdateInfo
{
    public enum DownloadRequestEnum
    {
        Wait,
        Resume,
        Shutdown
    }

    public Action<DownloadRequestEnum>? DownloadRequestCallback { get; set; }
    public Action? SaveSettingsCallback { get; set; }
    public Func<OOUpdateInformationV2?>? GetUpdateInformationV2Callback { get; set; }
    public Action? MoreInfoURICallback { get; set; }
    public UpdateCheck UpdateCheck { get; set; } = new();
    public ImageSource? ProductImage { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductVersion { get; set; } = string.Empty;
    public string DownloadPath { get; set; } = string.Empty;
    public bool AllowInstallAfterExit { get; set; }
}

public class LiveUpdate
{
    public enum CheckOutcomeEnum
    {
        /// <summary>No check has ended yet.</summary>
        None,
        Answered,
        Failed,
        Unanswered,
        NoUpdateFound,
        TLSErrorCatched,
        NoCertificate
    }

    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromDays(1);

    private readonly LiveUpdateInfo _info;
    private int _running;

    public LiveUpdate(LiveUpdateInfo info)
    {
        _info = info;
    }

    public CheckOutcomeEnum LastCheckOutcome { get; private set; }

    /// <summary>
    /// Starts a check in the background; false when one is already running. Without force, the check is skipped
    /// when the user turned checks off or the last one is less than a day old.
    /// </summary>
    public bool DoUpdateCheck(bool force)
    {
        var check = _info.UpdateCheck;
        if (!force && (!check.DoCheckOnline || check.IgnoreAllUpdates ||
                       check.TimeStampLastCheck is { } last && DateTime.UtcNow - last.ToUniversalTime() < AutomaticCheckInterval))
            return true;

        if (Interlocked.Exchange(ref _running, 1) == 1)
            return false;

        Task.Run(() =>
        {
            try
            {
                CheckOutcomeEnum outcome;
                try
                {
                    var information = _info.GetUpdateInformationV2Callback?.Invoke();
                    outcome = information is { IsDataValid: true } ? CheckOutcomeEnum.NoUpdateFound : CheckOutcomeEnum.Unanswered;
                }
                catch (Exception)
                {
                    outcome = CheckOutcomeEnum.Failed;
                }

                // An answer carries no newer version this stand-in could offer.
                if (outcome == CheckOutcomeEnum.NoUpdateFound)
                    check.IsUpdateAvailable = false;

                LastCheckOutcome = outcome;
                check.TimeStampLastCheck = DateTime.UtcNow;
                _info.SaveSettingsCallback?.Invoke();
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        });

        return true;
    }

    /// <summary>
    /// Installing after exit needs a downloaded update; this stand-in never loads one.
    /// </summary>
    public void CheckForLiveUpdateAfterExit()
    {
    }

    /// <summary>
    /// Offers an update already downloaded; there never is one.
    /// </summary>
    public bool OfferLoadedUpdate() => false;
}
