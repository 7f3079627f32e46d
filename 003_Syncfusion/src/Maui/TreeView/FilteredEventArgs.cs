using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the FilteredEventArgs.
    /// </summary>
    public class FilteredEventArgs : EventArgs
    {
        /// <summary>
        /// Raised after filtering; the match count is assigned by the control and is not read here.
        /// </summary>
        private TreeViewFilterMode filterMode;

        private string filterText;

        private int matchCount;

        /// <summary>
        /// Sets the filter mode.
        /// </summary>
        internal TreeViewFilterMode FilterMode
        {
            set { this.filterMode = value; }
        }

        /// <summary>
        /// Sets the filter text.
        /// </summary>
        internal string FilterText
        {
            set { this.filterText = value; }
        }

        /// <summary>
        /// Sets the match count.
        /// </summary>
        internal int MatchCount
        {
            set { this.matchCount = value; }
        }
    }
}
