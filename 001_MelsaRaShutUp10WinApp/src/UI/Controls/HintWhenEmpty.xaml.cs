/*
 * Placeholder panel with bindable Title, Text and WaitProgress properties and a Click event wired
 * to an inner grid. Subscribing to Click gives the grid a hand cursor; removing a handler clears
 * the flag and resets the cursor to the default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls;

/// <summary>
/// Interaction logic for HintWhenEmpty.xaml
/// </summary>
public partial class HintWhenEmpty : UserControl
{
	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(HintWhenEmpty));
	public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(HintWhenEmpty));
	public static readonly DependencyProperty WaitProgressProperty = DependencyProperty.Register("WaitProgress", typeof(bool), typeof(HintWhenEmpty));
	/// <summary>
	/// AddOwner reuses the mouse left-button-down event, so Click is raised on the press, not on
	/// release.
	/// </summary>
	public static readonly RoutedEvent ClickEvent = UIElement.MouseLeftButtonDownEvent.AddOwner(typeof(HintWhenEmpty));

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public bool WaitProgress
	{
		get => (bool)GetValue(WaitProgressProperty);
		set => SetValue(WaitProgressProperty, value);
	}

	private bool ClickEventSubscribed = false;

	public event RoutedEventHandler Click
	{
		add
		{
			// Handlers are attached to GridToClick, so only presses inside that grid raise Click.
			this.GridToClick.AddHandler(ClickEvent, value);
			ClickEventSubscribed = true;
			this.GridToClick.Cursor = Cursors.Hand;
		}
		remove
		{
			this.GridToClick.RemoveHandler(ClickEvent, value);
			ClickEventSubscribed = false;
			this.GridToClick.Cursor = null;
		}
	}

	public HintWhenEmpty()
	{
		InitializeComponent();
		if (ClickEventSubscribed)
		{
			this.GridToClick.Cursor = Cursors.Hand;
		}
	}

	private void UserControl_Loaded(object sender, RoutedEventArgs e)
	{
	}
}
