// Stand-in for the maker's colour scheme switcher (MelsaRa.Shared.Lib.UI.Support.ResDictSwitch).
using System.Windows;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.ResDict._Full;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// Swaps the colour dictionary of every style folder for the one of the chosen view mode.
/// </summary>
public class ResDictSwitch
{
    private readonly Window _window;
    private readonly List<string> _styleDictionaries;

    public ResDictSwitch(Window window, List<string> styleDictionaries)
    {
        _window = window;
        _styleDictionaries = styleDictionaries;
    }

    public void ToggleResourceSheme(SettingsBase.AppViewModeEnum appViewMode)
    {
        var theme = ResourceDictionaries.ThemeFor(appViewMode);
        var merged = (Application.Current?.Resources ?? _window.Resources).MergedDictionaries;

        foreach (string styleDictionary in _styleDictionaries)
        {
            var known = Enum.GetValues<ResourceDictionaries.ThemeLoaded>()
                .Select(t => ResourceDictionaries.GetColorsPath(styleDictionary, t))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            int index = -1;
            for (int i = 0; i < merged.Count; i++)
            {
                if (merged[i].Source != null && known.Contains(merged[i].Source.OriginalString))
                {
                    index = i;
                    break;
                }
            }

            string wanted = ResourceDictionaries.GetColorsPath(styleDictionary, theme);
            if (index >= 0 && string.Equals(merged[index].Source.OriginalString, wanted, StringComparison.OrdinalIgnoreCase))
                continue;

            ResourceDictionary colors;
            try
            {
                colors = new ResourceDictionary { Source = new Uri(wanted, UriKind.Absolute) };
            }
            catch (Exception)
            {
                // A folder without colours for this mode keeps the ones it has.
                continue;
            }

            if (index >= 0)
                merged[index] = colors;
            else
                merged.Insert(0, colors);
        }
    }
}
