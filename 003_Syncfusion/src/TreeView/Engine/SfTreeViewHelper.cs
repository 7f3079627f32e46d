using System.Collections;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    internal static class SfTreeViewHelper
    {
        /// <summary>
        /// Gets the source as a list that can be changed, or null.
        /// </summary>
        public static IList? GetSourceListCollection(IEnumerable? source)
        {
            return source as IList;
        }

        /// <summary>
        /// Gets the descriptor whose target type is the type of the node's data item.
        /// </summary>
        public static HierarchyPropertyDescriptor? GetHierarchyPropertyDescriptor(SfTreeView? treeView, TreeViewNode? node)
        {
            var type = node?.Content?.GetType();
            return treeView?.HierarchyPropertyDescriptors?.FirstOrDefault(descriptor => descriptor.TargetType == type);
        }

        public static TreeViewNode? GetNodeAtRowIndex(SfTreeView treeView, int rowIndex)
        {
            var rows = treeView.View?.RootNode;
            return rows != null && rowIndex >= 0 && rowIndex < rows.Count ? rows[rowIndex] : null;
        }

        /// <summary>
        /// Removes a node's data item from the list it comes from; the node goes with it, or
        /// directly when the list does not report its changes.
        /// </summary>
        public static void RemoveNodeOnBoundView(SfTreeView treeView, TreeViewNode node)
        {
            var view = treeView.View as TreeNestedCollectionView;
            IEnumerable? source = node.ParentNode == null
                ? view?.Source
                : view?.GetChildSource(node.ParentNode.Content!, GetHierarchyPropertyDescriptor(treeView, node.ParentNode)?.ChildPropertyName ?? treeView.ChildPropertyName, node.ParentNode);
            GetSourceListCollection(source)?.Remove(node.Content);
            if (node.Owner != null)
            {
                view?.RootNode?.Remove(node);
            }
        }

        public static bool HasEmptyView(SfTreeView treeView)
        {
            return treeView.EmptyView != null;
        }

        public static bool ShowEmptyViewTemplate(SfTreeView treeView)
        {
            return treeView.EmptyViewTemplate != null;
        }

        /// <summary>
        /// Gets whether the empty view takes the place of the rows: one is set and no row is shown.
        /// </summary>
        public static bool ShowEmptyView(SfTreeView treeView)
        {
            return (HasEmptyView(treeView) || ShowEmptyViewTemplate(treeView)) && (treeView.View?.RootNode?.Count ?? 0) == 0;
        }
    }
}
