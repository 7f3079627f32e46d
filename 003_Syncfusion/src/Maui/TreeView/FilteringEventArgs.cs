using System.Collections.Generic;
using System.ComponentModel;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the FilteringEventArgs.
    /// </summary>
    public class FilteringEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Raised before filtering and can be cancelled; a single path and a path list can both be
        /// supplied.
        /// </summary>
        private TreeViewFilterMode filterMode;

        private string filterText;

        private string filterPath;

        private IList<string> filterPaths;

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
        /// Sets the filter path.
        /// </summary>
        internal string FilterPath
        {
            set { this.filterPath = value; }
        }

        /// <summary>
        /// Sets the filter paths
        /// </summary>
        internal IList<string> FilterPaths
        {
            set { this.filterPaths = value; }
        }
    }
}
