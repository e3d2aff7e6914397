// Stand-in for the maker's message box (MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx): the WPF message box, or a small window for own button texts.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

public static class MessageBoxEx
{
    /// <summary>
    /// Own texts for up to four buttons. Button1 answers OK, Button2 Yes, Button3 No and Button4 Cancel; a button without text is not shown.
    /// </summary>
    public class MessageBoxButtonOverride
    {
        public enum Button
        {
            None,
            Button1,
            Button2,
            Button3,
            Button4
        }

        public string? Button1 { get; set; }
        public string? Button2 { get; set; }
        public string? Button3 { get; set; }
        public string? Button4 { get; set; }
        public Button DefaultButton { get; set; }
        public Button CancelButton { get; set; }
    }

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, bool noWindowOwner = false)
    {
        return OnUiThread(() =>
        {
            Window? owner = noWindowOwner ? null : FindOwner();
            return owner != null
                ? MessageBox.Show(owner, text, caption, buttons, icon)
                : MessageBox.Show(text, caption, buttons, icon);
        });
    }

    /// <summary>
    /// Shows the message with the override's buttons; returns the answer and whether "do not show again" was ticked.
    /// </summary>
    public static (MessageBoxResult Result, bool DoNotShowAgain) Show(string text, string caption, MessageBoxButtonOverride buttons, MessageBoxImage icon, bool noWindowOwner = false, bool showDontShowAgainCheckBox = false)
    {
        return OnUiThread(() =>
        {
            var window = new OverrideWindow(text, caption, buttons, icon, showDontShowAgainCheckBox);
            Window? owner = noWindowOwner ? null : FindOwner();
            if (owner != null)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            window.ShowDialog();
            return (window.Result, window.DoNotShowAgain);
        });
    }

    public static MessageBoxButtonOverride.Button TranslateMessageBoxResult(MessageBoxResult result)
    {
        return result switch
        {
            MessageBoxResult.OK => MessageBoxButtonOverride.Button.Button1,
            MessageBoxResult.Yes => MessageBoxButtonOverride.Button.Button2,
            MessageBoxResult.No => MessageBoxButtonOverride.Button.Button3,
            MessageBoxResult.Cancel => MessageBoxButtonOverride.Button.Button4,
            _ => MessageBoxButtonOverride.Button.None
        };
    }

    /// <summary>
    /// Asks whether to restart now so the chosen language takes effect; OK means restart.
    /// </summary>
    public static MessageBoxResult ShowLanguageChangeRestart(CultureInfo language, bool noWindowOwner)
    {
        return Show(string.Format(Properties.Resources.Msg_LanguageChangeRestart, language.NativeName), Properties.Resources.Msg_LanguageChangeRestart_Title,
            MessageBoxButton.OKCancel, MessageBoxImage.Question, noWindowOwner);
    }

    private static T OnUiThread<T>(Func<T> show)
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher == null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
    }

    private static Window? FindOwner()
    {
        var app = Application.Current;
        if (app == null)
            return null;

        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
               ?? (app.MainWindow is { IsVisible: true } main ? main : null);
    }

    private sealed class OverrideWindow : Window
    {
        private readonly MessageBoxButtonOverride _buttons;
        private readonly CheckBox? _doNotShowAgain;

        public MessageBoxResult Result { get; private set; }

        public bool DoNotShowAgain => _doNotShowAgain?.IsChecked == true;

        public OverrideWindow(string text, string caption, MessageBoxButtonOverride buttons, MessageBoxImage icon, bool showDontShowAgainCheckBox)
        {
            _buttons = buttons;
            Title = caption;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MaxWidth = 560;
            Result = ResultOf(buttons.CancelButton);

            var body = new DockPanel { Margin = new Thickness(16), LastChildFill = true };

            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            AddButton(buttonPanel, buttons.Button1, MessageBoxButtonOverride.Button.Button1);
            AddButton(buttonPanel, buttons.Button2, MessageBoxButtonOverride.Button.Button2);
            AddButton(buttonPanel, buttons.Button3, MessageBoxButtonOverride.Button.Button3);
            AddButton(buttonPanel, buttons.Button4, MessageBoxButtonOverride.Button.Button4);
            body.Children.Add(buttonPanel);

            if (showDontShowAgainCheckBox)
            {
                _doNotShowAgain = new CheckBox { Content = Properties.Resources.MessageBox_DoNotShowAgain, Margin = new Thickness(0, 12, 0, 0) };
                DockPanel.SetDock(_doNotShowAgain, Dock.Bottom);
                body.Children.Add(_doNotShowAgain);
            }

            var image = IconImage(icon);
            if (image != null)
            {
                DockPanel.SetDock(image, Dock.Left);
                body.Children.Add(image);
            }

            body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            Content = body;
        }

        private void AddButton(Panel panel, string? text, MessageBoxButtonOverride.Button which)
        {
            if (string.IsNullOrEmpty(text))
                return;

            var button = new Button
            {
                Content = text,
                MinWidth = 88,
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = _buttons.DefaultButton == which,
                IsCancel = _buttons.CancelButton == which
            };
            button.Click += (_, _) =>
            {
                Result = ResultOf(which);
                DialogResult = true;
            };
            panel.Children.Add(button);
        }

        private static MessageBoxResult ResultOf(MessageBoxButtonOverride.Button which) => which switch
        {
            MessageBoxButtonOverride.Button.Button1 => MessageBoxResult.OK,
            MessageBoxButtonOverride.Button.Button2 => MessageBoxResult.Yes,
            MessageBoxButtonOverride.Button.Button3 => MessageBoxResult.No,
            MessageBoxButtonOverride.Button.Button4 => MessageBoxResult.Cancel,
            _ => MessageBoxResult.None
        };

        private static Image? IconImage(MessageBoxImage icon)
        {
            System.Drawing.Icon? systemIcon = icon switch
            {
                MessageBoxImage.Question => System.Drawing.SystemIcons.Question,
                MessageBoxImage.Warning => System.Drawing.SystemIcons.Warning,
                MessageBoxImage.Error => System.Drawing.SystemIcons.Error,
                MessageBoxImage.Information => System.Drawing.SystemIcons.Information,
                _ => null
            };
            if (systemIcon == null || !OperatingSystem.IsWindows())
                return null;

            var source = Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            return new Image { Source = source, Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        }
    }
}
