using Microsoft.Maui.Graphics;
using Syncfusion.TreeView.Engine;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the ItemLongPressEventArgs.
    /// </summary>
    public class ItemLongPressEventArgs : EventArgs
    {
        /// <summary>
        /// The tree node of the long pressed item.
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
        /// Gets or sets the value indicating whether the item long pressed event is handled or not.
        /// </summary>
        public bool Handled { get; set; }
    }
}
