/*
 * Shows a banner with the deviation count, using the singular text for one and a formatted plural
 * otherwise. The review button opens the deviations dialog when a premium manager exists.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.ShutUp10.Lib.Premium.Config;
using MelsaRa.ShutUp10.Lib.Premium.Properties;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    public partial class ProfileDeviationInfoControl : UserControl
    {
        public ProfileDeviationInfoControl() => InitializeComponent();

        public void Update(int count)
        {
            // A zero or negative count hides the whole control and leaves the text unchanged.
            if (count <= 0) { Visibility = Visibility.Collapsed; return; }
            DeviationCountText.Text = count == 1
                ? Properties.Resources.ExternalChanges_Banner_Count_1
                : string.Format(Properties.Resources.ExternalChanges_Banner_Count_N, count);
            Visibility = Visibility.Visible;
        }

        private void ReviewButton_Click(object sender, RoutedEventArgs e) =>
            PremiumGlobals.PremiumManager?.ShowProfileDeviationsDialog(null);
    }
}
