// Stand-in for the maker's settings-dialog framework (MelsaRa.Shared.Lib.UI.Settings): the model of pages and their items.
using System.Globalization;
using MelsaRa.Shared.Lib.Base.Settings;
using Res = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Settings;

/// <summary>
/// What the dialog offers to the items it shows: redraw all items, or close (true commits).
/// </summary>
public interface ISettingsDialogHost
{
    void Refresh();
    void Close(bool ok);
}

public interface IGeneralSettings
{
    string Language { get; set; }
    SettingsBase.AppViewModeEnum AppViewMode { get; set; }
}

public interface ILogSettings
{
    bool LogEnabled { get; set; }
}

/// <summary>
/// Everything the settings dialog shows. Items edit through their setters while the dialog is open;
/// Committing is raised when the user confirms with OK.
/// </summary>
public class SettingsModel
{
    public string Title { get; set; } = string.Empty;
    public int HelpID { get; set; } = -1;
    public double Width { get; set; } = 800;
    public double Height { get; set; } = 600;
    public double MinWidth { get; set; }
    public double MinHeight { get; set; }
    public IList<SettingsPage> Pages { get; } = new List<SettingsPage>();

    public event EventHandler? Committing;

    public GeneralSettingsPage AddGeneralPage(IGeneralSettings settings, IEnumerable<CultureInfo> localizations, GeneralSettingsPageOptions options)
    {
        var general = new GeneralSettingsPage(settings, localizations, options);
        Pages.Add(general.Page);
        return general;
    }

    public void AddLogPage(ILogSettings settings, LogSettingsPageOptions options)
    {
        var page = new SettingsPage("log", Res.Settings_Log_Title, "\uE9F9");
        if (!string.IsNullOrEmpty(options.LogDescription))
            page.AddParagraph(options.LogDescription);

        page.AddGroup(new SettingsToggle
        {
            Key = "log.enabled",
            Title = Res.Settings_Log_Enabled,
            Getter = () => settings.LogEnabled,
            Setter = v => settings.LogEnabled = v
        });

        if (!string.IsNullOrEmpty(options.LogLocation))
        {
            page.AddGroup(new SettingsAction
            {
                Key = "log.location",
                Title = Res.Settings_Log_Location,
                Description = options.LogLocation,
                ButtonText = Res.Settings_Log_OpenFolder,
                Invoke = _ => OpenFolder(options.LogLocation)
            });
        }

        Pages.Add(page);
    }

    internal void RaiseCommitting() => Committing?.Invoke(this, EventArgs.Empty);

    private static void OpenFolder(string path)
    {
        string folder = System.IO.Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path) ?? path;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }
}

public class GeneralSettingsPageOptions
{
    public IReadOnlyList<SettingsBase.AppViewModeEnum> ViewModes { get; set; } = GeneralSettingsPage.AllViewModes;
}

public class LogSettingsPageOptions
{
    public string? LogDescription { get; set; }
    public string? LogLocation { get; set; }
}

/// <summary>
/// The page for language and view mode. Apps add their own items to Page.
/// </summary>
public class GeneralSettingsPage
{
    public static IReadOnlyList<SettingsBase.AppViewModeEnum> AllViewModes { get; } = Enum.GetValues<SettingsBase.AppViewModeEnum>();

    private readonly IGeneralSettings _settings;
    private readonly string _languageOriginal;
    private readonly SettingsBase.AppViewModeEnum _viewModeOriginal;

    internal GeneralSettingsPage(IGeneralSettings settings, IEnumerable<CultureInfo> localizations, GeneralSettingsPageOptions options)
    {
        _settings = settings;
        _languageOriginal = settings.Language;
        _viewModeOriginal = settings.AppViewMode;

        Page = new SettingsPage("general", Res.Settings_General_Title, "\uE713");

        var language = new SettingsChoice
        {
            Key = "general.language",
            Title = Res.Settings_General_Language,
            FallbackValue = settings.Language,
            Getter = () => settings.Language,
            Setter = v => settings.Language = v as string ?? settings.Language,
            ControlMinWidth = 220
        };
        foreach (var culture in localizations)
            language.Add(culture.Name, culture.NativeName);
        if (!language.Options.Any(o => Equals(o.Value, settings.Language)) && !string.IsNullOrEmpty(settings.Language))
            language.Add(settings.Language, settings.Language);

        var viewMode = new SettingsChoice
        {
            Key = "general.viewmode",
            Title = Res.Settings_General_ViewMode,
            FallbackValue = settings.AppViewMode,
            Getter = () => settings.AppViewMode,
            Setter = v =>
            {
                if (v is SettingsBase.AppViewModeEnum mode)
                    settings.AppViewMode = mode;
            },
            ControlMinWidth = 220
        };
        foreach (var mode in options.ViewModes)
            viewMode.Add(mode, ViewModeLabel(mode));

        Page.AddGroup(language, viewMode);
    }

    public SettingsPage Page { get; }

    public bool ViewModeChanged => _settings.AppViewMode != _viewModeOriginal;

    public bool LanguageChanged => !string.Equals(_settings.Language, _languageOriginal, StringComparison.OrdinalIgnoreCase);

    private static string ViewModeLabel(SettingsBase.AppViewModeEnum mode) => mode switch
    {
        SettingsBase.AppViewModeEnum.Light => Res.Settings_ViewMode_Light,
        SettingsBase.AppViewModeEnum.Dark => Res.Settings_ViewMode_Dark,
        _ => Res.Settings_ViewMode_System
    };
}

public class SettingsPage
{
    public SettingsPage(string key, string title, string glyph)
    {
        Title = title;
        Glyph = glyph;
    }

    public string Title { get; }
    public string Glyph { get; }
    public IList<SettingsItem> Items { get; } = new List<SettingsItem>();

    public void AddParagraph(string text) => Items.Add(new SettingsParagraph { Text = text });

    public void Add(SettingsItem item) => Items.Add(item);

    public void AddGroup(params SettingsItem[] items) => Items.Add(new SettingsGroup(items));
}

/// <summary>
/// Base of everything a page shows. EnabledWhen and VisibleWhen are asked each time the dialog refreshes.
/// </summary>
public abstract class SettingsItem
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Func<bool>? EnabledWhen { get; set; }
    public Func<bool>? VisibleWhen { get; set; }
}

public class SettingsParagraph : SettingsItem
{
    public string Text { get; set; } = string.Empty;
}

public class SettingsGroup : SettingsItem
{
    public SettingsGroup(params SettingsItem[] items)
    {
        Items = items.ToList();
    }

    public IList<SettingsItem> Items { get; }
}

public class SettingsToggle : SettingsItem
{
    public Func<bool>? Getter { get; set; }
    public Action<bool>? Setter { get; set; }
}

public class SettingsChoiceOption
{
    public SettingsChoiceOption(object value, string label)
    {
        Value = value;
        Label = label;
    }

    public object Value { get; }
    public string Label { get; }
    public Func<bool>? EnabledWhen { get; set; }
}

/// <summary>
/// A drop-down list. FallbackValue is selected when the getter's value is none of the options.
/// </summary>
public class SettingsChoice : SettingsItem
{
    public object? FallbackValue { get; set; }
    public Func<object>? Getter { get; set; }
    public Action<object>? Setter { get; set; }
    public Func<string>? Describe { get; set; }
    public double ControlMinWidth { get; set; } = 160;
    public IList<SettingsChoiceOption> Options { get; } = new List<SettingsChoiceOption>();

    public void Add(object value, string label) => Options.Add(new SettingsChoiceOption(value, label));
}

/// <summary>
/// A button. Explain returns a line shown beside it (for example why it is disabled), or null.
/// </summary>
public class SettingsAction : SettingsItem
{
    public string ButtonText { get; set; } = string.Empty;
    public string? Glyph { get; set; }
    public string? IconKey { get; set; }
    public Action<ISettingsDialogHost>? Invoke { get; set; }
    public Func<string?>? Explain { get; set; }
}

public enum SettingsNoteSeverity
{
    Error
}

public class SettingsNote : SettingsItem
{
    public string Text { get; set; } = string.Empty;
    public SettingsNoteSeverity Severity { get; set; }
}
