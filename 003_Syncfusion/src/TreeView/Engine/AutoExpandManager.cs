using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Manages automatic expansion of nodes when filtering is applied.
    /// Ensures that parent nodes of matched items are expanded to show the filter results.
    /// </summary>
    internal class AutoExpandManager
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoExpandManager"/> class.
        /// </summary>
        /// <param name="autoExpandOnFilter">Whether auto-expand is enabled.</param>
        public AutoExpandManager(bool autoExpandOnFilter)
        {
            // Fixed at construction, since the field is readonly; auto-expand cannot be switched
            // on or off later.
            this.autoExpandOnFilter = autoExpandOnFilter;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets a value indicating whether auto-expand is enabled.
        /// </summary>
        public bool IsAutoExpandEnabled => this.autoExpandOnFilter;

        /// <summary>
        /// Dictionary storing the expansion state of nodes before filtering.
        /// Used to restore original state when filter is cleared.
        /// </summary>
        private Dictionary<TreeViewNode, bool>? preFilterExpansionState;
        private readonly bool autoExpandOnFilter;
        #endregion

        #region Public Methods

        /// <summary>
        /// Captures the current expansion state of nodes before filtering.
        /// Should be called before applying any filter.
        /// </summary>
        /// <param name="nodes">The root nodes to capture state from.</param>
        public void CaptureExpansionState(TreeViewNodeCollection? nodes)
        {
            // A null or empty tree drops any earlier snapshot, so GetRestorationState then returns
            // an empty dictionary.
            if (nodes == null || nodes.Count == 0)
            {
                this.preFilterExpansionState = null;
                return;
            }

            // A new dictionary on each call, so nodes from an earlier capture are not carried
            // over.
            this.preFilterExpansionState = new Dictionary<TreeViewNode, bool>();
            CaptureExpansionStateRecursive(nodes);
        }

        /// <summary>
        /// Gets the list of nodes that need to be expanded to show filter results.
        /// Includes all ancestor nodes of matched items.
        /// </summary>
        /// <param name="filterResult">The filter evaluation result.</param>
        /// <returns>List of nodes that should be expanded, or empty list if none.</returns>
        public List<TreeViewNode> GetNodesToExpand(FilterResult? filterResult)
        {
            List<TreeViewNode> nodesToExpand = new List<TreeViewNode>();

            // No result or no matches gives an empty list, never null.
            if (filterResult == null || filterResult.MatchedNodes.Count == 0)
                return nodesToExpand;

            // Make a defensive copy while enumerating to guard against concurrent modifications
            List<TreeViewNode> snapshot = filterResult.MatchedNodes.ToList();
            // A set, so an ancestor shared by several matches is listed once. Example: matches C
            // and D under A > B give B and A, not B, A, B, A.
            HashSet<TreeViewNode> processedNodes = new HashSet<TreeViewNode>();

            foreach (var matchedNode in snapshot)
            {
                if (matchedNode == null) continue;

                // Walk up the hierarchy and collect all parent nodes
                TreeViewNode? currentParent = matchedNode.ParentNode;
                // Only ancestors are collected. A matched node is included only if it is also an
                // ancestor of another match, and a matched root adds nothing.
                while (currentParent != null)
                {
                    processedNodes.Add(currentParent);
                    currentParent = currentParent.ParentNode;
                }
            }

            // The order follows HashSet enumeration, which is not defined, so callers should not
            // rely on parents coming before children.
            nodesToExpand.AddRange(processedNodes);
            return nodesToExpand;
        }

        /// <summary>
        /// Gets the pre-filter expansion state for restoration.
        /// </summary>
        /// <param name="nodes">The nodes to restore state for.</param>
        /// <returns>Dictionary of nodes and their expansion state, or empty dictionary if none.</returns>
        public Dictionary<TreeViewNode, bool> GetRestorationState(TreeViewNodeCollection? nodes)
        {
            Dictionary<TreeViewNode, bool> restorationState = new Dictionary<TreeViewNode, bool>();

            // The nodes argument only gates the result. The returned entries are the whole
            // snapshot, not limited to these nodes.
            if (this.preFilterExpansionState == null || nodes == null || nodes.Count == 0)
                return restorationState;

            // Copy the pre-filter state
            foreach (var kvp in this.preFilterExpansionState)
            {
                // Copied so callers can modify the returned dictionary without altering the stored
                // snapshot.
                restorationState[kvp.Key] = kvp.Value;
            }

            return restorationState;
        }

        /// <summary>
        /// Clears the stored expansion state.
        /// </summary>
        public void ClearState()
        {
            this.preFilterExpansionState?.Clear();
            // After this, GetRestorationState returns an empty dictionary until the next capture.
            this.preFilterExpansionState = null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Recursively captures expansion state of all nodes.
        /// </summary>
        private void CaptureExpansionStateRecursive(IEnumerable<TreeViewNode>? nodes)
        {
            if (nodes is null || this.preFilterExpansionState is null)
                return;

            foreach (var node in nodes)
            {
                if (node is null) continue;

                // Every node in every subtree is recorded, including children of collapsed nodes.
                // A node reached twice keeps the value seen last.
                this.preFilterExpansionState[node] = node.IsExpanded;

                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    CaptureExpansionStateRecursive(node.ChildNodes);
                }
            }
        }

        #endregion
    }
}
