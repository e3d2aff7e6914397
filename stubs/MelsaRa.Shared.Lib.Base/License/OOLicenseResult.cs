// Stand-in for the maker's licensing library MelsaRa.License.SharedLib.OOLicenseResult: the outcome of a licence
// check. Its validity names come from two callers; Valid is another name of LicenseOk.
namespace MelsaRa.License.SharedLib.OOLicenseResult;

public enum LicenseValidityEnum
{
    NoLicense,
    LicenseOk,
    Valid = LicenseOk,
    LicenseAboutExpiring,
    LicenseExpired,
    Trial,
    Invalid,
}
