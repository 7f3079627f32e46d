using Syncfusion.TreeView.Engine;
using System.ComponentModel;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the NodeExpandingCollapsingEventArgs.
    /// </summary>
    public class NodeExpandingCollapsingEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Only a setter exists, so the node is filled in by the control and nothing in this type
        /// reads it back.
        /// </summary>
        private TreeViewNode node;

        /// <summary>
        /// Sets the expanding or collapsing tree node.
        /// </summary>
        internal TreeViewNode Node
        {
            set { this.node = value; }
        }
    }
}
