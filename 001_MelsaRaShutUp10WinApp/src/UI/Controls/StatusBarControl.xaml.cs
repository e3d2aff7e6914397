/*
 * Drives a status bar made of item-count, buffered-changes, update-link, service-status,
 * filter-status and busy segments. Each public setter updates one segment's text and visibility
 * and then calls UpdateSeparators, which shows a separator only between two visible segments. The
 * update link appears only when a homepage URI is configured, and it is hidden whenever a service
 * status text is shown.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.ShutUp10.Lib.Engine.Config;
using MelsaRa.ShutUp10.WinApp.Properties;
using PremiumResources = MelsaRa.ShutUp10.Lib.Premium.Properties.Resources;

namespace MelsaRa.ShutUp10.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for StatusBarControl.xaml
    /// </summary>
    public partial class StatusBarControl : UserControl
    {
        /// <summary>
        /// Kept so SetServiceConnectedStatus can bring the update link back only when one was
        /// configured.
        /// </summary>
        private readonly bool _hasUpdateLink;

        public StatusBarControl()
        {
            InitializeComponent();

            _hasUpdateLink = !string.IsNullOrWhiteSpace(SharedGlobals.HomePageURI);

            if (_hasUpdateLink)
            {
                this.AboutNewVersionsLink.NavigateUri = new System.Uri(SharedGlobals.HomePageURI);
                this.AboutNewVersionsTextBlock.Text = SharedGlobals.HomePageURI;
                AutomationProperties.SetName(this.AboutNewVersionsLink, SharedGlobals.HomePageURI);
            }
            else
            {
                this.UpdateStatusBarItem.Visibility = Visibility.Collapsed;
            }
        }

        public void SetServiceConnectedStatus(string text)
        {
            this.ServiceConnectedStatus.Text = text ?? string.Empty;
            this.ServiceConnectedBarItem.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // The update link and the service status take turns: empty text shows the link if one
            // exists, non-empty text hides it.
            this.UpdateStatusBarItem.Visibility = string.IsNullOrEmpty(text) && _hasUpdateLink ? Visibility.Visible : Visibility.Collapsed;
            this.UpdateSeparators();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the program-updates page rather than following NavigateUri; Handled stops the
            // default navigation.
            CheckForUpdatedVersion();
            e.Handled = true;
        }

        private void Hyperlink_RequestNavigate_Homepage(object sender, RequestNavigateEventArgs e)
        {
            MelsaRa.Shared.Lib.Base.Online.GoID.Open(MelsaRa.Shared.Lib.Base.Online.GoID.Page.Homepage);
            e.Handled = true;
        }

        private static void CheckForUpdatedVersion()
        {
            GoID.Open(GoID.Page.ProgramUpdates);
        }

        public void SetVisibleItems(int itemVisibleCount, int itemTotalCount)
        {
            // One visible item uses the singular template, which takes only the total; e.g. 5 of
            // 40 uses the N template with (5, 40); 0 or a negative count hides the segment.
            if (itemVisibleCount == 1)
            {
                this.VisibleItemsText.Text = string.Format(Properties.Resources.StatusBar_VisibleItems_Template_1, itemTotalCount);
                this.VisibleItems.Visibility = Visibility.Visible;
            }
            else if (itemVisibleCount > 1)
            {
                this.VisibleItemsText.Text = string.Format(Properties.Resources.StatusBar_VisibleItems_Template_N, itemVisibleCount, itemTotalCount);
                this.VisibleItems.Visibility = Visibility.Visible;
            }
            else
            {
                this.VisibleItemsText.Text = string.Empty;
                this.VisibleItems.Visibility = Visibility.Collapsed;
            }
            this.UpdateSeparators();
        }

        public void SetBatchProgress(int current, int total, string statusMessage = null)
        {
            // A total of 0 or less hides the segment; e.g. current 3, total 10 sets the bar to 3
            // of 10 and the step text to "3/10".
            if (total > 0)
            {
                this.BusyProgressBar.IsIndeterminate = false;
                this.BusyProgressBar.Maximum = total;
                this.BusyProgressBar.Value = current;
                this.BusyStatusText.Text = statusMessage ?? string.Empty;
                this.BusyStepText.Text = $"{current}/{total}";
                this.BusyStatusBarItem.Visibility = Visibility.Visible;
            }
            else
            {
                this.BusyStepText.Text = string.Empty;
                this.BusyStatusBarItem.Visibility = Visibility.Collapsed;
            }
            this.UpdateSeparators();
        }

        public void SetBufferedChanges(int bufferedChanges)
        {
            if (bufferedChanges == 1)
            {
                // The singular template is formatted with no arguments, so it carries no count.
                this.BufferedChangesText.Text = string.Format(PremiumResources.StatusBar_BufferedChanges_Template_1);
                this.BufferedChanges.Visibility = Visibility.Visible;
            }
            else if (bufferedChanges > 1)
            {
                this.BufferedChangesText.Text = string.Format(PremiumResources.StatusBar_BufferedChanges_Template_N, bufferedChanges);
                this.BufferedChanges.Visibility = Visibility.Visible;
            }
            else
            {
                this.BufferedChangesText.Text = string.Empty;
                this.BufferedChanges.Visibility = Visibility.Collapsed;
            }
            this.UpdateSeparators();
        }

        public void SetBusyStatus(string message)
        {
            // Switches the bar to indeterminate and clears the step text left by SetBatchProgress;
            // an empty or null message hides the busy segment.
            this.BusyProgressBar.IsIndeterminate = true;
            this.BusyStepText.Text = string.Empty;
            this.BusyStatusText.Text = message ?? string.Empty;
            this.BusyStatusBarItem.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            this.UpdateSeparators();
        }

        public void SetFilterStatus(string message)
        {
            this.FilterStatusText.Text = message ?? string.Empty;
            this.FilterStatusBarItem.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
            this.UpdateSeparators();
        }

        private void UpdateSeparators()
        {
            // Order is significant: each separator sits after its item, and the busy segment
            // counts as coming after all of them.
            var items = new (StatusBarItem item, Separator separator)[]
            {
                (this.VisibleItems, this.SepAfterVisibleItems),
                (this.BufferedChanges, this.SepAfterBufferedChanges),
                (this.UpdateStatusBarItem, this.SepAfterUpdate),
                (this.ServiceConnectedBarItem, this.SepAfterServiceConnected),
                (this.FilterStatusBarItem, this.SepAfterFilterStatus)
            };

            bool hasBusy = this.BusyStatusBarItem.Visibility == Visibility.Visible;

            for (int i = 0; i < items.Length; i++)
            {
                bool itemVisible = items[i].item.Visibility == Visibility.Visible;
                // A visible busy segment counts as a visible next item for every separator. E.g.
                // with only VisibleItems and FilterStatus visible and not busy,
                // SepAfterVisibleItems shows and SepAfterFilterStatus stays collapsed; when busy,
                // both show.
                bool hasNextVisible = hasBusy;
                if (!hasNextVisible)
                {
                    for (int j = i + 1; j < items.Length; j++)
                    {
                        if (items[j].item.Visibility == Visibility.Visible)
                        {
                            hasNextVisible = true;
                            break;
                        }
                    }
                }

                items[i].separator.Visibility = itemVisible && hasNextVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
