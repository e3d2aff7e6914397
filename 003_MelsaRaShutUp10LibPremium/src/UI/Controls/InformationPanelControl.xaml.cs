using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.ShutUp10.Lib.Engine.Logic;
using MelsaRa.Shared.Lib.Base;
using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Information panel showing educational content, privacy score and system impact
    /// </summary>
    public partial class InformationPanelControl : UserControl
    {
        public InformationPanelControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Update the information panel content
        /// </summary>
        public void UpdateInformation(bool enforcementEnabled)
        {
            try
            {
                // Errors in any step are only logged at debug level, so a failed refresh never
                // throws into the caller.
                CalculateAndDisplayPrivacyScore();

                // Show/hide about section based on enforcement mode
                // Show in enforcement mode, hide otherwise
                AboutSection.Visibility = enforcementEnabled ? Visibility.Visible : Visibility.Collapsed;

                // Update engagement prompt - show only if not all recommended settings are enabled
                UpdateEngagementPrompt();
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug("Error updating information panel: " + ex.Message);
            }
        }

        /// <summary>
        /// Calculate and display privacy score and system impact
        /// </summary>
        private void CalculateAndDisplayPrivacyScore()
        {
            try
            {
                var settings = Engine.Config.Globals.SettingCollection;
                // An unloaded or empty collection shows score 0 and the Basic level and hides the
                // impact section without running the calculator. The score brush is left as it
                // was.
                if (settings == null || !settings.Any())
                {
                    // No settings loaded yet
                    PrivacyScoreText.Text = "0";
                    PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_Basic;
                    SystemImpactSection.Visibility = Visibility.Collapsed;
                    return;
                }

                // Bands used below: exactly 100 is fully protected, above 60 is high, above 30 is
                // medium, and anything else is basic. For example, 60 shows as medium and 61 as
                // high. A brush missing from the theme falls back to the control's own foreground.
                var result = PrivacyScoreCalculator.Calculate(settings);
                
                // Update privacy score display
                PrivacyScoreText.Text = string.Format(Properties.Resources.InformationPanel_PrivacyScore_Value, result.Score);
                
                // Score text color based on value (uses theme resources)
                if (result.Score == 100)
                    PrivacyScoreText.Foreground = TryFindResource("PrivacyScoreHighBrush") as Brush ?? this.Foreground;
                else if (result.Score > 60)
                    PrivacyScoreText.Foreground = TryFindResource("PrivacyScoreGoodBrush") as Brush ?? this.Foreground;
                else if (result.Score > 30)
                    PrivacyScoreText.Foreground = TryFindResource("PrivacyScoreModerateBrush") as Brush ?? this.Foreground;
                else
                    PrivacyScoreText.Foreground = TryFindResource("PrivacyScoreLowBrush") as Brush ?? this.Foreground;
                
                // Privacy level text with resource strings
                if (result.Score == 100)
                    PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_FullyProtected;
                else if (result.Score > 60)
                    PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_High;
                else if (result.Score > 30)
                    PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_Medium;
                else
                    PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_Basic;
                
                // Update system impact display
                DisplaySystemImpact(result);
            }
            catch (Exception ex)
            {
                // Resets to the empty-collection state, so a failure partway through doesn't leave
                // a new score beside an old level.
                Logging.Internals.Log?.Debug("Error calculating privacy score: " + ex.Message);
                PrivacyScoreText.Text = "0";
                PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_Basic;
                SystemImpactSection.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Display system impact information
        /// </summary>
        private void DisplaySystemImpact(PrivacyScoreResult result)
        {
            // None hides the section but keeps the previous brushes and texts. All of them are
            // rewritten whenever the section is shown again.
            if (result.ImpactLevel == SystemImpactLevel.None)
            {
                // Hide section if no impact
                SystemImpactSection.Visibility = Visibility.Collapsed;
                return;
            }

            // Show the section
            SystemImpactSection.Visibility = Visibility.Visible;

            // High Impact: Show ALL enabled High Impact settings and warn about critical impact
            if (result.ImpactLevel == SystemImpactLevel.High)
            {
                // Use theme resource for border color
                var highBrush = TryFindResource("SystemImpactHighBrush") as Brush ?? this.Foreground;
                // One brush colours the border, title, count and warning, so the section reads in
                // a single colour. High reports the critical count, not the limited one.
                SystemImpactSection.BorderBrush = highBrush;
                SystemImpactTitleText.Foreground = highBrush;
                SystemImpactText.Text = string.Format(
                    Properties.Resources.InformationPanel_SystemImpact_High,
                    result.EnabledCritical);
                SystemImpactText.Foreground = highBrush;
                SystemImpactWarningText.Text = Properties.Resources.InformationPanel_Warning_Critical;
                SystemImpactWarningText.Foreground = highBrush;
            }
            // Limited Impact: Show ALL enabled Limited Impact settings and note no functionality impact
            else
            {
                // Use theme resource for border color
                var moderateBrush = TryFindResource("SystemImpactModerateBrush") as Brush ?? this.Foreground;
                // Every level other than None and High lands here and shows the limited count with
                // its warning.
                SystemImpactSection.BorderBrush = moderateBrush;
                SystemImpactTitleText.Foreground = moderateBrush;
                SystemImpactText.Text = string.Format(
                    Properties.Resources.InformationPanel_SystemImpact_Moderate,
                    result.EnabledLimited);
                SystemImpactText.Foreground = moderateBrush;
                SystemImpactWarningText.Text = Properties.Resources.InformationPanel_Warning_Limited;
                SystemImpactWarningText.Foreground = moderateBrush;
            }
        }

        /// <summary>
        /// Update engagement prompt based on whether user has enabled ALL recommended settings
        /// </summary>
        private void UpdateEngagementPrompt()
        {
            try
            {
                var settings = Engine.Config.Globals.SettingCollection;
                if (settings == null || !settings.Any())
                {
                    PrivacyLevelText.Text = Properties.Resources.InformationPanel_PrivacyLevel_Basic;
                    return;
                }

                // Get all Recommended settings
                var recommendedSettings = settings.Where(s => s.Recommendation == RecommendationType.Recommended).ToList();
                
                // With no recommended settings the prompt is hidden, the same as when all of them
                // are enabled.
                if (recommendedSettings.Count == 0)
                {
                    // No recommended settings available, hide section
                    EngagementSection.Visibility = Visibility.Collapsed;
                    return;
                }

                // Check if ALL recommended settings are enabled
                var enabledCount = recommendedSettings.Count(s => s.Enabled == true);
                var allEnabled = enabledCount == recommendedSettings.Count;

                // Hide engagement prompt if all recommended settings are enabled
                // Show only when there are disabled recommended settings
                EngagementSection.Visibility = allEnabled ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On failure the prompt is hidden rather than left showing.
                Logging.Internals.Log?.Debug("Error updating engagement prompt: " + ex.Message);
                EngagementSection.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Show or hide the Copilot update warning
        /// </summary>
        public void ShowCopilotWarning(bool show)
        {
            // Collapsed rather than Hidden, so the section takes no space when it is off.
            CopilotSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
