/*
 * Grid that hosts the drag visual for a tree view. It sits above sibling views and owns a popup
 * grid built from that tree view, plus slots for the invalid-drop icon and item-count labels.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;


namespace Syncfusion.Maui.TreeView
{
    internal class DragView : SfGrid
    {
        #region Constructor 

        internal DragView(SfTreeView treeView)
        {
            this.ZIndex = 1;
            this.DragPopupGrid = new SfDragPopupGrid(treeView);
        }

        #endregion

        #region Internal Properties

        internal SfIconLabel InvalidDropLabel;

        internal SfItemCountLabel DraggingItemsCountLabel;

        internal SfDragPopupGrid DragPopupGrid;

        #endregion
    }
}
