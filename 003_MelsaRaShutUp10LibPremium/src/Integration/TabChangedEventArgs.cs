using System;
using System.Windows.Controls;

namespace MelsaRa.ShutUp10.Lib.Premium.Integration
{
    /// <summary>
    /// Event args for when tabs are changed
    /// </summary>
    public class TabChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The previous tab
        /// </summary>
        public TabItem? PreviousTab { get; set; }
        /// <summary>
        /// Current tab
        /// </summary>
        public TabItem? CurrentTab { get; set; }
    }
}
