namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Where a node's property change comes from.
    /// </summary>
    public enum PropertyChangeNotificationSource
    {
        /// <summary>A property of the node's data item.</summary>
        Content,

        /// <summary>The node's expansion, or the children it is given while expanding.</summary>
        IsExpanded,

        /// <summary>Any other property of the node itself.</summary>
        Node,
    }

    /// <summary>
    /// How a view rebuilds its nodes.
    /// </summary>
    public enum TreeViewRefreshMode
    {
        None,
        DeferRefresh,
    }

    /// <summary>
    /// The direction of a sort.
    /// </summary>
    public enum TreeViewSortDirection
    {
        Ascending,
        Descending,
    }
}
