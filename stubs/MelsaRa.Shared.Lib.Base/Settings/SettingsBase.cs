// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Settings.SettingsBase: the application view modes
// a user can choose (light, dark, or as the system is set).
namespace MelsaRa.Shared.Lib.Base.Settings;

public static class SettingsBase
{
    public enum AppViewModeEnum
    {
        SYSTEM,
        Light,
        Dark,
    }
}
