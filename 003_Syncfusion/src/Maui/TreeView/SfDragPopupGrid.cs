using Syncfusion.Maui.Core;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// The grid of the drag popup: the invalid-drop icon beside the dragged item.
    /// </summary>
    internal class SfDragPopupGrid : SfGrid
    {
        public SfDragPopupGrid(SfTreeView treeView)
        {
            this.Background = treeView.Background;
        }
    }
}
