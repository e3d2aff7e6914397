// Stand-in for the maker's About window (MelsaRa.Shared.Lib.UI.Dialogs.AboutDialog and its Parameters).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.Lib.UI.Support.Help;
using Res = MelsaRa.Shared.Lib.UI.Properties.Resources;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// Shows product, version, program status, update status and licence, with buttons for the update check,
/// registration, licence removal, the home page and copying the support information.
/// </summary>
public class AboutDialog : Window
{
    public class Parameters
    {
        public enum UpdateStatusEnum
        {
            NotChecked,
            UpToDate,
            UpdateAvailable,
            ConnectionError,
            CommunicationError
        }

        public enum LicenseValidityEnum
        {
            NoLicense,
            LicenseOk,
            LicenseAboutExpiring,
            LicenseExpired
        }

        public enum AppStatusEnum
        {
            Unknown,
            Installed,
            Portable,
            FortressMode,
            BlueConAssignment
        }

        public Parameters(string productName, string version)
        {
            ProductName = productName;
            Version = version;
        }

        public string ProductName { get; }
        public string Version { get; }

        public Action? RevokeLicenseCallback { get; set; }
        public LicenseValidityEnum LicenseValidity { get; set; }
        public DateTime? LicenseEndTimeLocal { get; set; }
        public string? LicenseSerialNoWithDashes { get; set; }

        public Action<Window>? DoUpdateCheckCallback { get; set; }
        public Func<bool>? AppUpdateAvailableProvider { get; set; }
        public Func<object?>? NewVersionAvailableProvider { get; set; }
        public Func<UpdateStatusEnum>? UpdateStatusProvider { get; set; }

        public Action? OpenHomePageCallback { get; set; }
        public string? ApplicationIcon { get; set; }
        public int HelpID { get; set; } = -1;
        public Func<Parameters, string>? GetSupportTextCallback { get; set; }
        public AppStatusEnum AppStatus { get; set; }
        public string? InstallPath { get; set; }

        public string AppStatusText => AppStatus switch
        {
            AppStatusEnum.Installed => Res.About_Status_Installed,
            AppStatusEnum.Portable => Res.About_Status_Portable,
            AppStatusEnum.FortressMode => Res.About_Status_FortressMode,
            AppStatusEnum.BlueConAssignment => Res.About_Status_BlueCon,
            _ => Res.About_Status_Unknown
        };

        public string AppUpdateText
        {
            get
            {
                var status = UpdateStatusProvider?.Invoke() ?? UpdateStatusEnum.NotChecked;
                if (AppUpdateAvailableProvider?.Invoke() == true)
                    status = UpdateStatusEnum.UpdateAvailable;

                return status switch
                {
                    UpdateStatusEnum.UpdateAvailable => string.Format(Res.About_Update_Available, NewVersionAvailableProvider?.Invoke()?.ToString() ?? string.Empty),
                    UpdateStatusEnum.UpToDate => Res.About_Update_UpToDate,
                    UpdateStatusEnum.ConnectionError => Res.About_Update_ConnectionError,
                    UpdateStatusEnum.CommunicationError => Res.About_Update_CommunicationError,
                    _ => Res.About_Update_NotChecked
                };
            }
        }

        public string AppLicenseText
        {
            get
            {
                string text = LicenseValidity switch
                {
                    LicenseValidityEnum.LicenseOk => Res.About_License_Ok,
                    LicenseValidityEnum.LicenseAboutExpiring => Res.About_License_AboutExpiring,
                    LicenseValidityEnum.LicenseExpired => Res.About_License_Expired,
                    _ => Res.About_License_None
                };

                if (LicenseValidity != LicenseValidityEnum.NoLicense && LicenseEndTimeLocal is { } end)
                    text += " " + string.Format(Res.About_License_EndTime, end.ToString("d"));
                if (LicenseValidity != LicenseValidityEnum.NoLicense && !string.IsNullOrEmpty(LicenseSerialNoWithDashes))
                    text += " " + string.Format(Res.About_License_SerialNo, LicenseSerialNoWithDashes);

                return text;
            }
        }
    }

    private readonly Parameters _parameters;
    private readonly TextBlock _updateText;
    private readonly TextBlock _licenseText;

    /// <summary>
    /// True when the user asked to register; the caller opens the registration wizard after the dialog closes.
    /// </summary>
    public bool ShowRegWizard { get; private set; }

    public AboutDialog(Parameters parameters)
    {
        _parameters = parameters;
        Title = string.Format(Res.About_Title, parameters.ProductName);
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        MinWidth = 420;
        ShowInTaskbar = false;
        this.CenterWindow();
        HelpProviderBase.SetHelpID(this, parameters.HelpID);

        var icon = SafeIconLoader.LoadIconSafely(parameters.ApplicationIcon ?? string.Empty);
        if (icon != null)
            Icon = icon;

        var panel = new StackPanel { Margin = new Thickness(20) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        if (icon != null)
            header.Children.Add(new Image { Source = icon, Width = 48, Height = 48, Margin = new Thickness(0, 0, 12, 0) });
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Text = parameters.ProductName, FontSize = 18, FontWeight = FontWeights.SemiBold });
        names.Children.Add(new TextBlock { Text = string.Format(Res.About_Version, parameters.Version) });
        header.Children.Add(names);
        panel.Children.Add(header);

        panel.Children.Add(Line(Res.About_Status_Label, parameters.AppStatusText));
        if (!string.IsNullOrEmpty(parameters.InstallPath))
            panel.Children.Add(Line(Res.About_InstallPath_Label, parameters.InstallPath));

        _updateText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(Line(Res.About_Update_Label, _updateText));
        _licenseText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(Line(Res.About_License_Label, _licenseText));
        RefreshTexts();

        var buttons = new WrapPanel { Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        if (parameters.DoUpdateCheckCallback != null)
            buttons.Children.Add(MakeButton(Res.About_Button_CheckForUpdates, () =>
            {
                parameters.DoUpdateCheckCallback(this);
                RefreshTexts();
            }));
        buttons.Children.Add(MakeButton(Res.About_Button_Register, () =>
        {
            ShowRegWizard = true;
            Close();
        }));
        if (parameters.RevokeLicenseCallback != null && parameters.LicenseValidity != Parameters.LicenseValidityEnum.NoLicense)
            buttons.Children.Add(MakeButton(Res.About_Button_RevokeLicense, RevokeLicense));
        if (parameters.GetSupportTextCallback != null)
            buttons.Children.Add(MakeButton(Res.About_Button_CopySupportInfo, CopySupportInfo));
        if (parameters.OpenHomePageCallback != null)
            buttons.Children.Add(MakeButton(Res.About_Button_HomePage, parameters.OpenHomePageCallback));
        var close = MakeButton(Res.Button_Close, Close);
        close.IsCancel = true;
        close.IsDefault = true;
        buttons.Children.Add(close);
        panel.Children.Add(buttons);

        Content = panel;

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                HelpProviderBase.ShowOnlineHelpCallback?.Invoke(parameters.HelpID);
                e.Handled = true;
            }
        };
    }

    private void RefreshTexts()
    {
        _updateText.Text = _parameters.AppUpdateText;
        _licenseText.Text = _parameters.AppLicenseText;
    }

    private void RevokeLicense()
    {
        if (MessageBoxEx.Show(Res.About_RevokeLicense_Confirm, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        _parameters.RevokeLicenseCallback?.Invoke();
        _parameters.LicenseValidity = Parameters.LicenseValidityEnum.NoLicense;
        RefreshTexts();
    }

    private void CopySupportInfo()
    {
        string text = _parameters.GetSupportTextCallback?.Invoke(_parameters) ?? string.Empty;
        try
        {
            Clipboard.SetText(text);
            MessageBoxEx.Show(Res.About_SupportInfo_Copied, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            MessageBoxEx.Show(text, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static FrameworkElement Line(string label, string value) => Line(label, new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });

    private static FrameworkElement Line(string label, TextBlock value)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2), MaxWidth = 520 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
        return grid;
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 88, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 4, 0, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }
}
