/*
 * Declares the option sets taken by the tree view's settings. The selection controller uses two of
 * them. A TreeViewTouchGesture selects only when it equals the view's selection gesture. The
 * TreeViewSelectionMode decides whether tapping a selected row deselects it and whether other
 * selections stay.
 */
namespace Syncfusion.Maui.TreeView
{
    public enum TreeViewFilterMode
    {
        None,
        Contains,
        StartsWith,
        Equals,
        Custom,
    }

    public enum TreeNodePopulationMode
    {
        OnDemand,
        Instant,
        Delayed,
    }

    public enum TreeNodeCheckBoxMode
    {
        None,
        Individual,
        Recursive,
    }

    public enum TreeViewAutoExpandMode
    {
        None,
        RootNodesExpanded,
        AllNodesExpanded,
    }

    public enum TreeViewNotificationSubscriptionMode
    {
        None,
    }

    public enum TreeViewExpanderPosition
    {
        Start,
        End,
    }

    public enum TreeViewExpandActionTarget
    {
        Expander,
    }

    public enum TreeViewSelectionMode
    {
        None,
        /// <summary>
        /// Single keeps a selected node selected when it is tapped again, while SingleDeselect lets
        /// that tap clear it.
        /// </summary>
        Single,
        SingleDeselect,
        Multiple,
    }

    public enum TreeViewNodeSizeMode
    {
        None,
        Dynamic,
    }

    public enum ItemTemplateContextType
    {
        Item,
        Node,
    }

    public enum TreeViewItemType
    {
        Node,
        EmptyView,
    }

    public enum AnimationType
    {
        None,
        Transform,
        FadeIn,
    }

    public enum TreeViewTouchGesture
    {
        Tap,
        DoubleTap,
        LongPress,
    }

    public enum DropPosition
    {
        None,
        DropAbove,
        DropBelow,
        DropAsChild,
    }

    public enum DragAction
    {
        Start,
        Dragging,
        Dropping,
        Drop,
    }
}
