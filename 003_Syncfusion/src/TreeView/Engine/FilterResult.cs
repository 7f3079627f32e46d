using System.Collections.Generic;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Strongly-typed result container for filter evaluation outcomes.
    /// </summary>
    internal class FilterResult
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterResult"/> class.
        /// </summary>
        public FilterResult()
        {
            // All three collections exist from construction, so an empty result still has usable,
            // empty collections.
            NodeVisibility = new Dictionary<TreeViewNode, bool>();
            MatchedNodes = new List<TreeViewNode>();
            // Each entry here is the Content of the MatchedNodes entry at the same index.
            MatchedItems = new List<object>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the visibility state calculated for each evaluated node.
        /// </summary>
        public Dictionary<TreeViewNode, bool> NodeVisibility { get; }

        /// <summary>
        /// Gets the collection of nodes that matched the filter criteria.
        /// These nodes form the basis for filtered results.
        /// </summary>
        public List<TreeViewNode> MatchedNodes { get; }

        /// <summary>
        /// Gets the corresponding data items of matched nodes.
        /// </summary>
        public List<object> MatchedItems { get; }

        /// <summary>
        /// Gets the number of nodes that matched the filter criteria.
        /// </summary>
        public int MatchCount => MatchedNodes.Count;

        #endregion
    }
}
