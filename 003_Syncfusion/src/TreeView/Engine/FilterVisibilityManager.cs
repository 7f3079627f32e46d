using System.Collections.Generic;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Manages visibility state for nodes based on filter results.
    /// Applies calculated visibility values to the nodes.
    /// </summary>
    internal class FilterVisibilityManager
    {
        #region Public Methods

        /// <summary>
        /// Applies filter visibility to nodes based on the filter evaluation result.
        /// </summary>
        /// <param name="filterResult">The filter evaluation result.</param>
        /// <param name="nodes">The root nodes to apply visibility to.</param>
        public void ApplyVisibility(FilterResult? filterResult, TreeViewNodeCollection? nodes)
        {
            // With no result or no nodes, the existing IsFilteredOut flags are left unchanged.
            if (filterResult == null || nodes == null || nodes.Count == 0)
                return;

            ApplyVisibilityRecursive(filterResult, nodes);
        }

        /// <summary>
        /// Clears filter visibility from all nodes in the collection.
        /// </summary>
        /// <param name="nodes">The root nodes to clear visibility from.</param>
        public void ClearVisibility(TreeViewNodeCollection? nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return;

            ClearVisibilityRecursive(nodes);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Recursively applies visibility to nodes based on filter result.
        /// </summary>
        /// <param name="filterResult">The filter evaluation result.</param>
        /// <param name="nodes">The nodes to apply visibility to.</param>
        private void ApplyVisibilityRecursive(FilterResult filterResult, IEnumerable<TreeViewNode>? nodes)
        {
            if (nodes is null)
                return;

            foreach (var node in nodes)
            {
                if (node is null)
                    continue;

                bool isVisible = this.IsNodeVisible(node, filterResult);

                // IsFilteredOut is the inverse of the computed visibility.
                node.IsFilteredOut = !isVisible;

                // Recursion continues beneath hidden nodes, so every descendant gets its own flag
                // set.
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    ApplyVisibilityRecursive(filterResult, node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Determines if a node should be visible based on filter result.
        /// </summary>
        /// <param name="node">The node to check.</param>
        /// <param name="filterResult">The filter evaluation result.</param>
        /// <returns>True if node should be visible, false otherwise.</returns>
        private bool IsNodeVisible(TreeViewNode? node, FilterResult? filterResult)
        {
            if (node == null || filterResult == null)
                return true;

            // An empty map means nothing was evaluated, so every node is shown rather than hidden.
            if (filterResult.NodeVisibility is null || filterResult.NodeVisibility.Count == 0)
                return true; // No filter evaluation performed

            if (filterResult.NodeVisibility.TryGetValue(node, out bool isVisible))
            {
                return isVisible;
            }

            return true; // Default to visible for nodes not in filter result
        }

        /// <summary>
        /// Recursively clears filter visibility from nodes.
        /// </summary>
        /// <param name="nodes">The nodes to clear visibility from.</param>
        private void ClearVisibilityRecursive(IEnumerable<TreeViewNode>? nodes)
        {
            if (nodes is null)
                return;

            foreach (var node in nodes)
            {
                if (node is null)
                    continue;

                // Every node in the subtree is reset, whatever the last result said.
                node.IsFilteredOut = false;

                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    ClearVisibilityRecursive(node.ChildNodes);
                }
            }
        }
        #endregion
    }
}
