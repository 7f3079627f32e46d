using System.Collections.Generic;
using System.ComponentModel;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the ItemSelectionChangingEventArgs.
    /// </summary>
    public class ItemSelectionChangingEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Both lists are only assigned through internal setters; subscribers can cancel through
        /// the CancelEventArgs base before selection changes.
        /// </summary>
        private IList<object> addedItems;

        private IList<object> removedItems;

        /// <summary>
        /// Sets the added tree nodes.
        /// </summary>
        internal IList<object> AddedItems
        {
            set { this.addedItems = value; }
        }
 
        /// <summary>
        /// Sets the removed tree nodes.
        /// </summary>
        internal IList<object> RemovedItems
        {
            set { this.removedItems = value; }
        }
    }
}
