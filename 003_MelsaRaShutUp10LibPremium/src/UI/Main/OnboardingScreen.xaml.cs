using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Main;

/// <summary>
/// Interaction logic for OnboardingScreen.xaml
/// </summary>
public partial class OnboardingScreen : UserControl
{

    public OnboardingScreen()
    {
        InitializeComponent();
    }

    public event EventHandler ApplyRecommendedRequested;                // Used to request recommended settings to be applied right away
    public event EventHandler ReviewSettingsRequested;                  // Used to request navigating to the settings tab

    /// <summary>
    /// With no subscriber both clicks do nothing. This screen applies no settings and navigates
    /// nowhere by itself.
    /// </summary>
    private void ApplyRecommendedButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyRecommendedRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ReviewSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        ReviewSettingsRequested?.Invoke(this, EventArgs.Empty);
    }
}    
