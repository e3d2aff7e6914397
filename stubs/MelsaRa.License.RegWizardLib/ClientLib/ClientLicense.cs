// Stand-in for the maker's licence client (MelsaRa.License.ClientLib.ClientLicense). No licence authority can be had,
// so this licence check always refuses: no valid licence, no trial, nothing stored or set makes it pass.
using MelsaRa.License.SharedLib.Data;
using MelsaRa.License.SharedLib.OOLicenseResult;

namespace MelsaRa.License.ClientLib;

public abstract class ClientLicense
{
    protected ClientLicense(string productId, bool fortressMode, bool blueCon)
    {
    }

    public bool IsLicenseValid => false;

    public bool IsTrial => false;

    public bool HasLicense => false;

    /// <summary>
    /// Where the app keeps the encrypted licence text.
    /// </summary>
    protected abstract void SaveEncryptedLicense(string license);

    protected abstract string LoadEncryptedLicense();

    /// <summary>
    /// A stored licence could only be verified by the maker's licence authority, which this build cannot reach;
    /// so validation leaves the licence refused.
    /// </summary>
    public void ValidateLicense()
    {
    }

    public int GetTrialDaysLeft() => 0;

    /// <summary>
    /// Removes the stored licence.
    /// </summary>
    public void RevokeLicense()
    {
        SaveEncryptedLicense(string.Empty);
    }

    public LicenseValidityEnum GetLicenseValidity() => LicenseValidityEnum.NoLicense;

    public DateTime? GetLicenseEndTimeUtc() => null;

    public string GetSerialNoWithDashes() => string.Empty;

    /// <summary>
    /// Asks the maker's update server for update information; that server cannot be had, so there is no answer (null).
    /// </summary>
    public OOUpdateInformationV2? GetUpdateInformationV2() => null;
}
