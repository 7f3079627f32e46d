using System.Collections.Generic;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Processes hierarchy-based visibility rules for filtering.
    /// Ensures that non-matching descendants are hidden while ancestors of matches remain visible.
    /// </summary>
    internal class HierarchyVisibilityProcessor
    {
        #region Public Methods

        /// <summary>
        /// Processes hierarchy visibility rules on the filter result.
        /// Ensures non-matching descendants are hidden while ancestors of matches remain visible.
        /// </summary>
        /// <param name="filterResult">The filter result to process.</param>
        /// <param name="nodes">The root nodes collection.</param>
        public void ApplyHierarchyRules(FilterResult? filterResult, TreeViewNodeCollection? nodes)
        {
            if (filterResult == null || nodes == null || nodes.Count == 0)
                return;

            HideNonMatchingDescendants(filterResult, nodes);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Hides non-matching descendant nodes.
        /// Handles cases where matched descendants are beneath non-matched parents.
        /// </summary>
        /// <param name="filterResult">The filter result to process.</param>
        /// <param name="allNodes">The root nodes collection.</param>
        private void HideNonMatchingDescendants(FilterResult filterResult, TreeViewNodeCollection? allNodes)
        {
            if (allNodes != null && allNodes.Count > 0)
            {
                this.HideNonMatchingDescendantsRecursive(allNodes, filterResult);
            }
        }

        /// <summary>
        /// Recursively hides non-matching descendants.
        /// </summary>
        /// <param name="nodes">The nodes to process.</param>
        /// <param name="filterResult">The filter result to update.</param>
        private void HideNonMatchingDescendantsRecursive(IEnumerable<TreeViewNode>? nodes, FilterResult filterResult)
        {
            if (nodes is null)
                return;

            foreach (var node in nodes)
            {
                if (node is null)
                    continue;

                // If this node has not been evaluated, mark it as hidden
                if (!filterResult.NodeVisibility.ContainsKey(node))
                {
                    // Nodes without an entry were skipped during evaluation, either for null
                    // Content or for being beneath such a node. They are hidden.
                    filterResult.NodeVisibility[node] = false;
                }
                else
                {
                    // Every evaluated node has an entry by now, so true here means the node
                    // matched.
                    bool isMatch = filterResult.NodeVisibility[node];

                    // Matched nodes are never changed by this pass.
                    if (!isMatch)
                    {
                        // Check if this node has any matched descendants anywhere in its subtree
                        if (!IsAncestorOfMatch(node, filterResult))
                        {
                            // Not an ancestor of any match - mark as hidden
                            filterResult.NodeVisibility[node] = false;
                        }
                    }
                }

                // Recursively process child nodes
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    // Children are processed even under a hidden node, so each node ends up with
                    // an explicit entry.
                    HideNonMatchingDescendantsRecursive(node.ChildNodes, filterResult);
                }
            }
        }


        /// <summary>
        /// Checks if a node is an ancestor of any matched node.
        /// Uses hierarchy walking to determine this relationship.
        /// </summary>
        /// <param name="node">The node to check.</param>
        /// <param name="filterResult">The filter result containing matched nodes.</param>
        /// <returns>True if the node is an ancestor of any matched node, false otherwise.</returns>
        private bool IsAncestorOfMatch(TreeViewNode node, FilterResult filterResult)
        {
            // A leaf has no descendants, so the subtree walk is skipped.
            if (node?.ChildNodes is null || node.ChildNodes.Count == 0)
                return false;

            return HasMatchedDescendant(node, filterResult);
        }

        /// <summary>
        /// Recursively checks if a node has any matched descendants in its subtree.
        /// This handles cases where matched items are buried deep in non-matched parent hierarchies.
        /// </summary>
        /// <param name="node">The node to check for matched descendants.</param>
        /// <param name="filterResult">The filter result containing matched nodes.</param>
        /// <returns>True if any descendant (at any depth) is a matched node, false otherwise.</returns>
        private bool HasMatchedDescendant(TreeViewNode? node, FilterResult filterResult)
        {
            if (node is null)
                return false;

            // Check direct children first
            if (node.ChildNodes != null && node.ChildNodes.Count > 0)
            {
                // Depth-first walk that returns on the first match; otherwise the whole subtree is
                // visited. This runs for every non-matching node, so a deep chain of non-matches
                // is walked again at each level.
                foreach (var child in node.ChildNodes)
                {
                    if (child is null)
                        continue;

                    // If this child is a matched node, return true
                    if (filterResult.NodeVisibility.TryGetValue(child, out bool isMatch) && isMatch)
                    {
                        return true;
                    }

                    // Recursively check this child's descendants
                    if (HasMatchedDescendant(child, filterResult))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion
    }
}
