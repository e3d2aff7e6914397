// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Settings.UICulture: switches the user-interface
// language of the process.
using System.Globalization;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Shared.Lib.Base.Settings;

public static class UICulture
{
    /// <summary>
    /// Sets the UI culture to language (a culture name such as "de-DE"), or to fallbackLanguage when language is
    /// empty; with neither, the system's language stays. Unless currentThreadOnly, all threads and the
    /// assemblies installed with CustomResourceManager use it too.
    /// </summary>
    public static void SetCurrentCulture(string? language, string? fallbackLanguage, bool currentThreadOnly)
    {
        string? name = string.IsNullOrEmpty(language) ? fallbackLanguage : language;
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        var culture = CultureInfo.GetCultureInfo(name);
        CultureInfo.CurrentUICulture = culture;
        if (!currentThreadOnly)
        {
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CustomResourceManager.SetCulture(culture);
        }
    }
}
