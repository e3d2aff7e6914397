using System.Windows.Controls;
using MelsaRa.ShutUp10.Lib.Engine.Config;

namespace MelsaRa.ShutUp10.Lib.Premium.UI.Controls
{
    /// <summary>
    /// Tells above a settings list that automatic protection keeps the settings, with the number of
    /// protected settings. The host decides when it is shown.
    /// </summary>
    public partial class EnforcementInfoControl : UserControl
    {
        public EnforcementInfoControl()
        {
            InitializeComponent();
            Refresh();
        }

        public void Refresh()
        {
            int protectedCount = Globals.GlobalSettingsManager?.GlobalSettings?.EnforcedSettings?.Count ?? 0;
            NoticeText.Text = Properties.Resources.InformationPanel_EnforcedSettings_Notice + " "
                + string.Format(Properties.Resources.Statistics_EnforcementEnabled, protectedCount);
        }
    }
}
