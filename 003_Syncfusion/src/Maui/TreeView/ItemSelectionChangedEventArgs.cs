using System;
using System.Collections.Generic;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the ItemSelectionChangedEventArgs.
    /// </summary>
    public class ItemSelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Filled by the control after selection has changed; the lists are assigned as given and
        /// no copy is made here.
        /// </summary>
        private IList<object> addedItems;

        private IList<object> removedItems;

        /// <summary>
        /// Sets the added items.
        /// </summary>
        internal IList<object> AddedItems
        {
            set { this.addedItems = value; }
        }

        /// <summary>
        /// Sets the removed items.
        /// </summary>
        internal IList<object> RemovedItems
        {
            set { this.removedItems = value; }
        }
    }
}
