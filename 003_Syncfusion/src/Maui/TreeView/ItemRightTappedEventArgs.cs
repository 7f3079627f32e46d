using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.TreeView.Engine;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the ItemRightTappedEventArgs.
    /// </summary>
    public class ItemRightTappedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the node and point of a right tap; unlike the tapped args there is no Handled
        /// flag.
        /// </summary>
        private TreeViewNode node;

        private Point position;

        /// <summary>
        /// Sets the tree node.
        /// </summary>
        internal TreeViewNode Node
        {
            set { this.node = value; }
        }

        /// <summary>
        /// Sets the position.
        /// </summary>
        internal Point Position
        {
            set { this.position = value; }
        }
    }
}
