using Syncfusion.Maui.Core;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Holds a row's expander; a tap on it expands or collapses the row's node.
    /// </summary>
    internal class ExpanderView : SfContentView
    {
        private readonly TreeNodeView treeNodeView;

        public ExpanderView(TreeNodeView treeNodeView)
        {
            this.treeNodeView = treeNodeView;
        }

        /// <summary>
        /// Expands a collapsed node or collapses an expanded one, unless a handler of the
        /// expanding or collapsing event cancels it.
        /// </summary>
        internal void OnTap()
        {
            var treeView = this.treeNodeView.TreeViewItemInfo?.TreeView;
            var node = this.treeNodeView.TreeViewItemInfo?.Node;
            if (treeView == null || node == null || !node.HasChildNodes)
            {
                return;
            }

            if (node.IsExpanded)
            {
                if (treeView.RaiseNodeCollapsingEvent(node))
                {
                    treeView.CollapseNode(node);
                    treeView.RaiseNodeCollapsedEvent(node);
                }
            }
            else if (treeView.RaiseNodeExpandingEvent(node))
            {
                treeView.ExpandNode(node);
                treeView.RaiseNodeExpandedEvent(node);
            }
        }
    }

    /// <summary>
    /// Holds a row's content.
    /// </summary>
    internal class ContentView : SfContentView
    {
        public ContentView(TreeNodeView treeNodeView)
        {
        }
    }
}
