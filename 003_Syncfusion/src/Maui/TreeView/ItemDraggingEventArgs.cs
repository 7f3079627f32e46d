using Microsoft.Maui.Graphics;
using Syncfusion.TreeView.Engine;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the ItemDraggingEventArgs.
    /// </summary>
    public class ItemDraggingEventArgs : CancelEventArgs
    {
        #region Private Fields

        /// <summary>
        /// All drag details are write-only internals; Handled is the only public settable member.
        /// </summary>
        private DragAction action;

        private Point position;

        /// <summary>
        /// Nullable because a drag can be raised without any current drop position.
        /// </summary>
        private DropPosition? dropPosition;

        /// <summary>
        /// A list is used because several nodes can be dragged together.
        /// </summary>
        private List<TreeViewNode> draggingNodes;

        private TreeViewNode targetNode;

        #endregion

        #region Internal Properties

        /// <summary>
        /// Sets the action.
        /// </summary>
        internal DragAction Action
        {
            set { this.action = value; }
        }

        /// <summary>
        /// Sets the cursor position.
        /// </summary>
        internal Point Position
        {
            set { this.position = value; }
        }

        /// <summary>
        /// Sets the current drop position.
        /// </summary>
        internal DropPosition? DropPosition
        {
            set { this.dropPosition = value; }
        }

        /// <summary>
        /// Sets the dragging node.
        /// </summary>
        internal List<TreeViewNode> DraggingNodes
        {
            set { this.draggingNodes = value; }
        }


        /// <summary>
        /// Sets the target node.
        /// </summary>
        internal TreeViewNode TargetNode
        {
            set { this.targetNode = value; }
        }

        /// <summary>
        /// Gets a value indicating whether to handle the dragging or not.
        /// </summary>
        public bool Handled { get; set; }
        #endregion
    }
}
