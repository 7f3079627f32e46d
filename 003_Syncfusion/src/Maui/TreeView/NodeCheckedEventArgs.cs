using Syncfusion.Maui.Core;
using Syncfusion.TreeView.Engine;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the NodeCheckedArgs.
    /// </summary>
    public class NodeCheckedEventArgs : EventArgs
    {
        /// <summary>
        /// Set by the control; this type exposes no way to read the node back.
        /// </summary>
        private TreeViewNode node;

        /// <summary>
        /// Sets the checked node.
        /// </summary>
        internal TreeViewNode Node
        {
            set { this.node = value; }
        }
    }
}
