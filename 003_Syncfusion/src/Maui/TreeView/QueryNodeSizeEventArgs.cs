using Syncfusion.TreeView.Engine;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the QueryNodeSizeEventArgs.
    /// </summary>
    public class QueryNodeSizeEventArgs : EventArgs
    {
        /// <summary>
        /// Height and Handled are the values a subscriber can write back; node and item view are set
        /// internally.
        /// </summary>
        private TreeViewNode node;

        /// <summary>
        /// Write-only item view information assigned by the control before raising the event.
        /// </summary>
        private ITreeItemView treeNodeInfo;

        /// <summary>
        /// Sets the node.
        /// </summary>
        internal TreeViewNode Node
        {
            set { this.node = value; }
        }

        /// <summary>
        /// Gets or sets the height
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether the query node size event is handled or not.
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Sets the tree node information.
        /// </summary>
        internal ITreeItemView TreeNodeInfo
        {
            set { this.treeNodeInfo = value; }
        }
    }
}
