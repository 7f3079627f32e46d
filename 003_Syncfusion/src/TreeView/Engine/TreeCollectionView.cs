using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Holds the nodes of a tree and the rows they show as, keeps check states and reports node
    /// changes to the control.
    /// </summary>
    internal abstract class TreeCollectionView : IDisposable
    {
        /// <summary>
        /// The control the view works for.
        /// </summary>
        internal ITreeCollectionView? treeView;

        /// <summary>
        /// Gets or sets the root nodes.
        /// </summary>
        internal TreeViewNodeCollection? NodeCollection { get; set; }

        /// <summary>
        /// Gets the root nodes, building them first when needed.
        /// </summary>
        internal TreeViewNodeCollection? Nodes => this.GetNodes();

        /// <summary>
        /// Gets or sets the shown rows.
        /// </summary>
        internal TopLevelNode? RootNode { get; set; }

        /// <summary>
        /// Gets or sets whether node property changes are left unprocessed, while the view changes
        /// nodes itself.
        /// </summary>
        internal bool SuspendPropertyChangeProcess { get; set; }

        /// <summary>
        /// Gets or sets whether changes of the checked items are left unprocessed, while the view
        /// changes them itself.
        /// </summary>
        internal bool SuspendCheckedItemsChangeProcess { get; set; }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Handles a property change of any node.
        /// </summary>
        internal virtual void Nodes_PropertyChanged(TreeViewNode node, PropertyChangeNotificationSource source, PropertyChangedEventArgs e)
        {
            if (this.SuspendPropertyChangeProcess)
            {
                return;
            }

            if (e.PropertyName == nameof(TreeViewNode.IsChecked))
            {
                this.ProcessIsCheckedChanged(node);
            }
            else
            {
                this.treeView?.Node_PropertyChanged(node, source, e);
            }
        }

        /// <summary>
        /// Handles a change of any node collection: updates the parent, the check states and the
        /// rows, and reports the rows that changed.
        /// </summary>
        internal void Nodes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender is not TreeViewNodeCollection nodes)
            {
                return;
            }

            var parent = nodes.ParentNode;
            bool isShown = parent == null || (parent.IsExpanded && this.IsNodeVisible(parent));
            int parentRow = parent == null ? -1 : this.RootNode?.IndexOf(parent) ?? -1;

            // A reset's rows were counted before the change (at Suspend or Clear); any count now is the new one.
            int oldRows = e.Action == NotifyCollectionChangedAction.Reset ? nodes.OldRows : parent == null ? this.RootNode?.Count ?? 0 : Math.Max(0, parent.VisibleNodesCount);

            for (var node = parent; node != null; node = node.ParentNode)
            {
                node.SetDirty();
            }

            this.RootNode?.SetDirty();

            var newNode = e.NewItems?.Count > 0 ? e.NewItems[0] as TreeViewNode : null;
            var oldNode = e.OldItems?.Count > 0 ? e.OldItems[0] as TreeViewNode : null;
            if (e.Action == NotifyCollectionChangedAction.Add && newNode != null)
            {
                this.ProcessIsCheckedOnNodeCollectionChanged(e.Action, newNode, newNode);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && oldNode != null)
            {
                this.ProcessIsCheckedOnNodeCollectionChanged(e.Action, oldNode, oldNode);
            }
            else if (e.Action == NotifyCollectionChangedAction.Replace && newNode != null && oldNode != null)
            {
                this.ProcessIsCheckedOnNodeCollectionChanged(e.Action, newNode, oldNode);
            }

            if (!isShown || this.treeView == null)
            {
                return;
            }

            // The control takes row indexes: the first row of the collection follows its parent's row.
            int firstRow = parentRow + 1;
            NotifyCollectionChangedEventArgs rowArgs;
            int newRow = newNode != null ? this.RootNode?.IndexOf(newNode) ?? -1 : -1;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when newRow >= 0:
                    rowArgs = new NotifyCollectionChangedEventArgs(e.Action, newNode, newRow);
                    break;
                case NotifyCollectionChangedAction.Remove when oldNode != null:
                    rowArgs = new NotifyCollectionChangedEventArgs(e.Action, oldNode, firstRow + RowsBefore(nodes, e.OldStartingIndex, oldNode));
                    break;
                case NotifyCollectionChangedAction.Move when oldNode != null && newRow >= 0:
                    // A node moved up stands before its old place now: count one node more.
                    int before = e.OldStartingIndex + (e.NewStartingIndex < e.OldStartingIndex ? 1 : 0);
                    rowArgs = new NotifyCollectionChangedEventArgs(e.Action, oldNode, newRow, firstRow + RowsBefore(nodes, before, oldNode));
                    break;
                case NotifyCollectionChangedAction.Replace when newRow >= 0:
                    rowArgs = new NotifyCollectionChangedEventArgs(e.Action, newNode!, oldNode!, newRow);
                    break;
                default:
                    rowArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
                    break;
            }

            this.treeView.Node_CollectionChanged(parent, oldRows, rowArgs);
        }

        /// <summary>
        /// Carries a change of an observable data source over to the nodes built from it.
        /// </summary>
        internal void ProcessSourceCollectionChanged(TreeViewNodeCollection nodes, NotifyCollectionChangedEventArgs e)
        {
            var parent = nodes.ParentNode;
            int level = parent == null ? 0 : parent.Level + 1;

            // The node of an item is the one at its source index; sorted nodes stand elsewhere, so
            // there the node is found by its item.
            TreeViewNode? NodeOf(object? item, int index) =>
                index >= 0 && index < nodes.Count && Equals(nodes[index].Content, item) ? nodes[index] : nodes.FirstOrDefault(n => Equals(n.Content, item));
            if (e.Action == NotifyCollectionChangedAction.Move && NodeOf(e.OldItems?[0], e.OldStartingIndex) is { } moved)
            {
                // The node moves, keeping its children and state.
                nodes.Move(nodes.IndexOf(moved), Math.Min(e.NewStartingIndex, nodes.Count - 1));
            }
            else if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace) && e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    var node = NodeOf(item, e.OldStartingIndex);
                    if (node != null)
                    {
                        nodes.Remove(node);
                    }
                }
            }

            if ((e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace || e.Action == NotifyCollectionChangedAction.Move) && e.NewItems != null)
            {
                int index = e.NewStartingIndex < 0 ? nodes.Count : e.NewStartingIndex;
                foreach (var item in e.Action == NotifyCollectionChangedAction.Move ? Array.Empty<object>() : e.NewItems)
                {
                    var node = this.CreateTreeNode(item, index, false, parent!, level);
                    nodes.Insert(Math.Min(index++, nodes.Count), node);
                    this.RequestTreeItems(node);
                }

                if (this.treeView is SfTreeView sfTreeView)
                {
                    if (parent != null)
                    {
                        sfTreeView.ApplySortingForChildNodes(parent);
                    }
                    else
                    {
                        sfTreeView.ApplySortingFoVisibleNodes(this.RootNode!);
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                nodes.Suspend();
                nodes.Clear();
                this.CreateTreeNodes(nodes.ChildItems, nodes, false, parent);
                nodes.Resume();
                this.RequestTreeItems(nodes);
            }
        }

        internal virtual void RequestTreeItems(TreeViewRequestTreeItemsEventArgs args)
        {
        }

        /// <summary>
        /// Builds the children of a node that has none yet.
        /// </summary>
        internal void RequestTreeItems(TreeViewNode node)
        {
            this.RequestTreeItems(new TreeViewRequestTreeItemsEventArgs { ParentNode = node, ParentItem = node.Content });
        }

        internal void RequestTreeItems(TreeViewNodeCollection nodes)
        {
            foreach (var node in nodes.ToList())
            {
                this.RequestTreeItems(node);
            }
        }

        /// <summary>
        /// Builds a node for each data item of the source into the collection.
        /// </summary>
        internal void CreateTreeNodes(IEnumerable? source, TreeViewNodeCollection? nodes, bool hasChildNodes = false, TreeViewNode? parentNode = null)
        {
            if (source == null || nodes == null)
            {
                return;
            }

            nodes.View = this;
            nodes.ChildItems = source;
            int level = parentNode == null ? 0 : parentNode.Level + 1;
            int index = 0;
            foreach (var item in source)
            {
                nodes.Add(this.CreateTreeNode(item, index++, hasChildNodes, parentNode!, level));
            }
        }

        protected internal virtual TreeViewNode CreateTreeNode(object? item, int index, bool hasChildNodes, TreeViewNode parentNode, int level)
        {
            return new TreeViewNode(item, index, hasChildNodes, parentNode, level);
        }

        protected internal virtual void EnsureInitialized()
        {
        }

        protected internal virtual TreeViewNodeCollection? GetNodes()
        {
            return this.NodeCollection;
        }

        /// <summary>
        /// Builds the root nodes from the source.
        /// </summary>
        internal void PopulateTree()
        {
            this.RequestTreeItems(new TreeViewRequestTreeItemsEventArgs());
        }

        /// <summary>
        /// Expands a node, building its grandchildren so their expanders show; a node without
        /// children asks the load-on-demand command for them.
        /// </summary>
        internal void ExpandNode(TreeViewNode node, int level)
        {
            this.RequestTreeItems(node);
            if (!node.HasChildNodes && node.ChildNodes.Count == 0)
            {
                return;
            }

            this.SetIsExpanded(node, true);
            this.RequestTreeItems(node.ChildNodes);
            var command = this.treeView?.LoadOnDemandCommand;
            if (node.ChildNodes.Count == 0 && command != null && command.CanExecute(node))
            {
                command.Execute(node);
            }
        }

        internal void CollapseNode(TreeViewNode node, int level)
        {
            this.SetIsExpanded(node, false);
        }

        /// <summary>
        /// Expands the nodes down to the given level; -1 expands every level.
        /// </summary>
        internal void ExpandNodes(int level)
        {
            this.ExpandNodes(this.Nodes, level);
        }

        /// <summary>
        /// Collapses the nodes down to the given level; -1 collapses every level.
        /// </summary>
        internal void CollapseNodes(int level)
        {
            this.CollapseNodes(this.Nodes, level);
        }

        /// <summary>
        /// Gets whether every ancestor of the node is expanded.
        /// </summary>
        internal bool IsNodeVisible(TreeViewNode node)
        {
            for (var parent = node.ParentNode; parent != null; parent = parent.ParentNode)
            {
                if (!parent.IsExpanded)
                {
                    return false;
                }
            }

            return true;
        }

        internal void ChildItemsSourceChanged(TreeViewNode node, int removedCount, int updatedCount, PropertyChangedEventArgs e)
        {
            this.treeView?.ChildItemsSourceChanged(node, removedCount, updatedCount, e);
        }

        internal virtual void SetCheckedItems(ObservableCollection<object>? checkedItems, bool updateNodes = false)
        {
        }

        internal virtual void UpdateIsCheckedBasedOnCheckedItems(TreeViewNode? parentNode, TreeViewNodeCollection nodes, bool hasSetValue)
        {
        }

        internal virtual void ProcessIsCheckedOnNodeCollectionChanged(NotifyCollectionChangedAction action, TreeViewNode oldItem, TreeViewNode newItem)
        {
        }

        internal virtual void UpdateCheckedItems(TreeViewNode node)
        {
        }

        /// <summary>
        /// Gives a definite state to every node below the node.
        /// </summary>
        internal void UpdateChildNodes(TreeViewNode node, bool? isChecked, bool updateCheckedItems)
        {
            if (!isChecked.HasValue)
            {
                return;
            }

            var suspended = this.SuspendPropertyChangeProcess;
            this.SuspendPropertyChangeProcess = true;
            node.ShouldUpdateChildNodes = true;
            foreach (var child in node.ChildNodes)
            {
                child.SetIsChecked(isChecked, true);
                if (updateCheckedItems)
                {
                    this.UpdateCheckedItems(child);
                }

                this.UpdateChildNodes(child, isChecked, updateCheckedItems);
            }

            this.SuspendPropertyChangeProcess = suspended;
        }

        /// <summary>
        /// Gives the ancestors of a node the state their children have together.
        /// </summary>
        internal void UpdateParentNodesBasedonChildIsCheckedChanged(TreeViewNode node, bool? isChecked, bool updateCheckedItems)
        {
            for (var parent = node.ParentNode; parent != null; parent = parent.ParentNode)
            {
                this.SetStateFromChildNodes(parent, updateCheckedItems);
            }
        }

        /// <summary>
        /// Gives a parent, and its ancestors, the state their children have together.
        /// </summary>
        internal void UpdateIsCheckedBasedOnChildNodes(TreeViewNode parentNode)
        {
            this.SetStateFromChildNodes(parentNode, true);
            this.UpdateParentNodesBasedonChildIsCheckedChanged(parentNode, parentNode.IsChecked, true);
        }

        internal void DetachTreeView()
        {
            this.treeView = null;
        }

        protected virtual void Dispose(bool disposing)
        {
            this.NodeCollection?.Dispose();
            this.RootNode = null;
        }

        /// <summary>
        /// Gets the rows taken by the nodes before the given index of a collection, leaving out
        /// the given node.
        /// </summary>
        private static int RowsBefore(TreeViewNodeCollection nodes, int index, TreeViewNode left)
        {
            int rows = 0;
            for (int i = 0; i < index && i < nodes.Count; i++)
            {
                if (nodes[i] != left)
                {
                    rows += nodes[i].GetYAmountCache();
                }
            }

            return rows;
        }

        private void ProcessIsCheckedChanged(TreeViewNode node)
        {
            if (this.treeView == null || this.treeView.CheckBoxMode == TreeNodeCheckBoxMode.None)
            {
                return;
            }

            if (this.treeView.CheckBoxMode == TreeNodeCheckBoxMode.Recursive)
            {
                this.UpdateChildNodes(node, node.IsChecked, true);
                this.UpdateParentNodesBasedonChildIsCheckedChanged(node, node.IsChecked, true);
            }

            this.UpdateCheckedItems(node);
            this.treeView.RaiseNodeCheckedEvent(node);
        }

        private void SetStateFromChildNodes(TreeViewNode parent, bool updateCheckedItems)
        {
            if (parent.ChildNodes.Count == 0)
            {
                return;
            }

            bool? state = parent.ChildNodes[0].IsChecked;
            foreach (var child in parent.ChildNodes)
            {
                if (child.IsChecked != state)
                {
                    state = null;
                    break;
                }
            }

            var suspended = this.SuspendPropertyChangeProcess;
            this.SuspendPropertyChangeProcess = true;
            parent.SetIsChecked(state, false);
            this.SuspendPropertyChangeProcess = suspended;
            if (updateCheckedItems)
            {
                this.UpdateCheckedItems(parent);
            }
        }

        private void SetIsExpanded(TreeViewNode node, bool value)
        {
            var suspended = this.SuspendPropertyChangeProcess;
            this.SuspendPropertyChangeProcess = true;
            node.IsExpanded = value;
            this.SuspendPropertyChangeProcess = suspended;
        }

        private void ExpandNodes(TreeViewNodeCollection? nodes, int level)
        {
            if (nodes == null)
            {
                return;
            }

            foreach (var node in nodes.ToList())
            {
                if (level == -1 || node.Level <= level)
                {
                    this.ExpandNode(node, level);
                    this.ExpandNodes(node.ChildNodes, level);
                }
            }
        }

        private void CollapseNodes(TreeViewNodeCollection? nodes, int level)
        {
            if (nodes == null)
            {
                return;
            }

            foreach (var node in nodes)
            {
                if (level == -1 || node.Level <= level)
                {
                    this.CollapseNode(node, level);
                }

                this.CollapseNodes(node.ChildNodes, level);
            }
        }
    }

    /// <summary>
    /// The view of nodes given directly, without a data source.
    /// </summary>
    internal class TreeUnboundCollectionView : TreeCollectionView
    {
        public TreeUnboundCollectionView(TreeViewNodeCollection nodes, ITreeCollectionView treeView)
        {
            this.treeView = treeView;
            this.NodeCollection = nodes;
            nodes.NodePropertyChanged += this.Nodes_PropertyChanged;
            nodes.NodeCollectionChanged += this.Nodes_CollectionChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (this.NodeCollection != null)
            {
                this.NodeCollection.NodePropertyChanged -= this.Nodes_PropertyChanged;
                this.NodeCollection.NodeCollectionChanged -= this.Nodes_CollectionChanged;
            }

            this.DetachTreeView();
        }
    }
}
