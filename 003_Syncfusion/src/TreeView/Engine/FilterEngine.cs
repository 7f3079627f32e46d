using System;
using System.Collections.Generic;
using System.Globalization;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Main filtering engine that evaluates nodes against filter criteria and builds the filter result.
    /// </summary>
    internal class FilterEngine
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterEngine"/> class.
        /// </summary>
        /// <param name="filterMode">The filter comparison mode.</param>
        /// <param name="filterText">The text to filter by.</param>
        /// <param name="filterPath">The property path for property filtering.</param>
        /// <param name="filterPaths">Optional list of property paths for multi-path filtering.</param>
        /// <param name="filterPredicate">The custom filter predicate.</param>
        public FilterEngine(
            TreeViewFilterMode filterMode,
            string? filterText,
            string? filterPath,
            List<string>? filterPaths,
            Predicate<object>? filterPredicate,
            bool isUnBoundMode,
            NodeTextCache? cache = null,
            CultureInfo? culture = null)
        {
            this.filterMode = filterMode;
            this.filterPredicate = filterPredicate;
            this.cache = cache;
            this.isUnBoundMode = isUnBoundMode;

            // Create shared context for all evaluators with culture
            this.context = new TreeNodeFilterContext(filterText, filterPath, filterPaths, culture ?? CultureInfo.CurrentCulture);

            // Create specialized evaluators with cache
            if (filterMode != TreeViewFilterMode.None && filterMode != TreeViewFilterMode.Custom)
            {
                // Only the text modes get an evaluator. In None and Custom it stays null, and
                // EvaluateTreeViewNode then returns false. The context culture falls back to
                // CurrentCulture, but TextEvaluator compares with OrdinalIgnoreCase, so culture
                // only separates cache entries.
                this.textEvaluator = new TextEvaluator(context, cache);
            }

            // Create hierarchy processor
            this.hierarchyProcessor = new HierarchyVisibilityProcessor();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Evaluates a collection of nodes against the filter criteria.
        /// </summary>
        /// <param name="nodes">The nodes to evaluate.</param>
        /// <returns>FilterResult containing evaluation results, or empty result if none match.</returns>
        public FilterResult EvaluateNodes(TreeViewNodeCollection? nodes)
        {
            // Empty input gives a result with no matches and an empty NodeVisibility, which
            // FilterVisibilityManager treats as showing every node.
            if (nodes == null || nodes.Count == 0)
            {
                return new FilterResult();
            }

            // Evaluation must finish before the hierarchy rules run. The processor reads matches
            // from NodeVisibility and hides any node that has no entry.
            FilterResult result = new FilterResult();

            // Evaluate all nodes recursively
            EvaluateNodeRecursive(nodes, result);

            // Apply hierarchy visibility rules
            this.hierarchyProcessor.ApplyHierarchyRules(result, nodes);

            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Recursively evaluates nodes and their descendants.
        /// </summary>
        /// <param name="nodes">Nodes to evaluate.</param>
        /// <param name="result">Filter result to populate.</param>
        private void EvaluateNodeRecursive(IEnumerable<TreeViewNode>? nodes, FilterResult result)
        {
            if (nodes is null)
                return;

            foreach (var node in nodes)
            {
                // A node with null Content is skipped together with its whole subtree. None of
                // them gets an entry here, so the hierarchy pass later marks them hidden.
                if (node is null || node.Content is null)
                    continue;

                // Each node is judged on its own. A parent's match neither includes nor excludes
                // its children, and children are evaluated either way.
                bool isMatch = EvaluateNode(node);

                if (isMatch)
                {
                    // MatchedNodes and MatchedItems are filled together, so index i in one
                    // corresponds to index i in the other.
                    result.MatchedNodes.Add(node);
                    result.MatchedItems.Add(node.Content);
                }

                // Here true means matched and false means not matched. The hierarchy pass only
                // ever writes false.
                result.NodeVisibility[node] = isMatch;

                // Recursively evaluate child nodes
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    EvaluateNodeRecursive(node.ChildNodes, result);
                }
            }
        }
        /// <summary>
        /// Evaluates a single node against the filter criteria.
        /// </summary>
        /// <param name="node">The node to evaluate.</param>
        /// <returns>True if node matches filter criteria, false otherwise.</returns>
        private bool EvaluateNode(TreeViewNode? node)
        {
            if (node?.Content is null)
                return false;

            // Evaluate based on compare mode using specialized evaluators
            switch (filterMode)
            {
                case TreeViewFilterMode.None:
                    // None matches every node that has content.
                    return true;

                case TreeViewFilterMode.Contains:
                case TreeViewFilterMode.StartsWith:
                case TreeViewFilterMode.Equals:
                    return this.EvaluateTreeViewNode(node);

                case TreeViewFilterMode.Custom:
                    return this.EvaluateCustomPredicate(node);

                // Unknown modes match nothing.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Evaluates node against string-based filtering with path support.
        /// </summary>
        /// <param name="node">The node to evaluate.</param>
        /// <returns>True if node matches string or path filter criteria, false otherwise.</returns>
        private bool EvaluateTreeViewNode(TreeViewNode node)
        {
            // Unbound content is matched only as a string. Non-string content becomes null and
            // fails, and FilterPath and FilterPaths are not consulted.
            if(this.isUnBoundMode)
                return this.textEvaluator?.EvaluateString(node.Content as string, this.filterMode) ?? false;
            else
                return this.textEvaluator?.Evaluate(node.Content, this.filterMode) ?? false;
        }

        /// <summary>
        /// Evaluates node against custom predicate.
        /// </summary>
        /// <param name="node">The node to evaluate.</param>
        /// <returns>True if node matches custom predicate, false otherwise.</returns>
        private bool EvaluateCustomPredicate(TreeViewNode node)
        {
            // The predicate receives the TreeViewNode itself, not its Content. Without a
            // predicate, Custom mode matches nothing.
            if (filterPredicate == null)
                return false;

            if(filterPredicate is not null)
                return filterPredicate.Invoke(node);

            return false;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Shared context for all evaluators.
        /// </summary>
        private readonly TreeNodeFilterContext context;

        /// <summary>
        /// The filter comparison mode.
        /// </summary>
        private readonly TreeViewFilterMode filterMode;

        /// <summary>
        /// The custom filter predicate.
        /// </summary>
        private readonly Predicate<object>? filterPredicate;

        /// <summary>
        /// The text evaluator instance.
        /// </summary>
        private readonly TextEvaluator? textEvaluator;

        /// <summary>
        /// The hierarchy processor instance.
        /// </summary>
        private readonly HierarchyVisibilityProcessor hierarchyProcessor;

        /// <summary>
        /// The node text cache instance.
        /// </summary>
        private readonly NodeTextCache? cache;

        private readonly bool isUnBoundMode;

        #endregion
    }
}
