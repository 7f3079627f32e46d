using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// The control a tree view engine builds nodes for and reports node changes to.
    /// </summary>
    internal interface ITreeCollectionView
    {
        object ItemsSource { get; }

        string ChildPropertyName { get; }

        HierarchyPropertyDescriptors HierarchyPropertyDescriptors { get; }

        ICommand LoadOnDemandCommand { get; }

        TreeNodeCheckBoxMode CheckBoxMode { get; }

        TreeNodePopulationMode NodePopulationMode { get; }

        TreeViewAutoExpandMode AutoExpandMode { get; }

        void Node_PropertyChanged(TreeViewNode item, PropertyChangeNotificationSource source, PropertyChangedEventArgs args);

        /// <summary>
        /// Reports a change of a collection of shown nodes; the indexes of the args are row indexes.
        /// </summary>
        /// <param name="item">The parent of the changed collection; null for the root nodes.</param>
        /// <param name="updatedCount">For a reset, the number of rows below the parent whose lines are dropped; the rows are counted again on the next layout.</param>
        void Node_CollectionChanged(TreeViewNode item, int updatedCount, NotifyCollectionChangedEventArgs e);

        void ChildItemsSourceChanged(TreeViewNode node, int removedCount, int updatedCount, PropertyChangedEventArgs args);

        void RaiseNodeCheckedEvent(TreeViewNode item);
    }

    /// <summary>
    /// Asks for the data items of a parent item, or of the root when no parent is given.
    /// </summary>
    public class TreeViewRequestTreeItemsEventArgs : EventArgs
    {
        public object? ParentItem { get; set; }

        public TreeViewNode? ParentNode { get; set; }

        public System.Collections.IEnumerable? ChildItems { get; set; }

        /// <summary>
        /// Gets or sets whether nodes are built from the child items.
        /// </summary>
        public bool CanAddChildNode { get; set; } = true;
    }
}
