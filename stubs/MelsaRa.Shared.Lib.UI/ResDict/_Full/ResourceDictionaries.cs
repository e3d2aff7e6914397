// Stand-in for the maker's resource dictionary locator (MelsaRa.Shared.Lib.UI.ResDict._Full.ResourceDictionaries).
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.UI.ResDict._Full;

/// <summary>
/// Each style folder holds Colors.xaml (light, also used when no theme is chosen), Colors.Dark.xaml and Styles.xaml.
/// </summary>
public static class ResourceDictionaries
{
    public enum ThemeLoaded
    {
        None,
        Light,
        Dark
    }

    public static string GetColorsPath(string baseUri, ThemeLoaded theme)
    {
        return Combine(baseUri, theme == ThemeLoaded.Dark ? "Colors.Dark.xaml" : "Colors.xaml");
    }

    public static string GetStylesPath(string baseUri)
    {
        return Combine(baseUri, "Styles.xaml");
    }

    /// <summary>
    /// SYSTEM follows the Windows app theme (AppsUseLightTheme, light when it cannot be read).
    /// </summary>
    internal static ThemeLoaded ThemeFor(SettingsBase.AppViewModeEnum appViewMode)
    {
        return appViewMode switch
        {
            SettingsBase.AppViewModeEnum.Dark => ThemeLoaded.Dark,
            SettingsBase.AppViewModeEnum.Light => ThemeLoaded.Light,
            _ => SystemUsesDarkTheme() ? ThemeLoaded.Dark : ThemeLoaded.Light
        };
    }

    private static bool SystemUsesDarkTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Combine(string baseUri, string file) => baseUri.EndsWith('/') ? baseUri + file : baseUri + "/" + file;
}
