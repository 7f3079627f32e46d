using Syncfusion.TreeView.Engine;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the NodeExpandedCollapsedEventArgs.
    /// </summary>
    public class NodeExpandedCollapsedEventArgs : EventArgs
    {
        /// <summary>
        /// Write-only here; the control assigns the node after the expand or collapse has taken
        /// effect.
        /// </summary>
        private TreeViewNode node;

        /// <summary>
        /// Sets the expanded or collapsed tree node.
        /// </summary>
        internal TreeViewNode Node
        {
            set { this.node = value; }
        }
    }
}
