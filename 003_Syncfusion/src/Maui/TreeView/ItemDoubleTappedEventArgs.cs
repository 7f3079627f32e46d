using Microsoft.Maui.Graphics;
using Syncfusion.TreeView.Engine;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the ItemDoubleTappedEventArgs.
    /// </summary>
    public class ItemDoubleTappedEventArgs : EventArgs
    {
        /// <summary>
        /// Same shape as the tapped args.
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

        /// <summary>
        /// Gets or sets the value indicating whether the item double tapped event is handled or not.
        /// </summary>
        public bool Handled { get; set; }
    }
}
