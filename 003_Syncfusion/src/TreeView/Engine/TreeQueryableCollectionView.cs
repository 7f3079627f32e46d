/*
 * Builds and maintains the TreeViewNode tree for a data source and keeps node checked state in
 * step with an external CheckedItems collection. GetNodes lazily calls EnsureInitialized, which
 * replaces the node collection, subscribes to its events, populates it and applies the tree view's
 * auto-expand mode. A node property change either fills children from a newly set ChildItemSource
 * or rebuilds them when the content's child property changes. Checked state flows both ways: node
 * changes are written into CheckedItems under SuspendCheckedItemsChangeProcess, which makes
 * CheckedItems_CollectionChanged ignore them, while outside edits to CheckedItems are applied to
 * nodes under SuspendPropertyChangeProcess.
 */
using Syncfusion.Maui.TreeView;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Syncfusion.TreeView.Engine
{
    internal class TreeQueryableCollectionView : TreeCollectionView
    {
        /// <summary>
        /// Gets the reference of source.
        /// </summary>
        internal IEnumerable? Source;

        /// <summary>
        /// The refresh mode of the view.
        /// </summary>
        private TreeViewRefreshMode refreshMode;

        /// <summary>
        /// Initializes a new instance of the <see cref="TreeQueryableCollectionView" /> class.
        /// </summary>
        /// <param name="data">The data to be stored in view.</param>
        /// <param name="treeView">Inner TreeView</param>
        public TreeQueryableCollectionView(IEnumerable data, ITreeCollectionView treeView)
        {
            // SetSource is virtual and runs before treeView is assigned, so an override runs ahead
            // of any derived constructor body and sees treeView unset.
            SetSource(data);
            this.treeView = treeView;
        }

        /// <summary>
        /// Gets the checked items.
        /// </summary>
        internal ObservableCollection<object>? CheckedItems { get; set; }

        #region Override Methods
        internal override void Nodes_PropertyChanged(TreeViewNode node, PropertyChangeNotificationSource source, PropertyChangedEventArgs e)
        {
            // A ChildItemSource set on the node replaces its children. The node and every ancestor
            // up to the root are then marked dirty, and the backing field is cleared so the same
            // source is not applied twice.
            if (source == PropertyChangeNotificationSource.IsExpanded && e.PropertyName == "ChildItemSource")
            {
                PopulateNodes(node, node.ChildItemSource);
                node.SetDirty();
                var pn = node.ParentNode;
                while (pn is not null)
                {
                    pn.SetDirty();
                    pn = pn.ParentNode;
                }
                node.childItemSource = null;
            }
            else if (source == PropertyChangeNotificationSource.Content)
            {
                // When the changed content property is the child property of a hierarchy
                // descriptor or of the tree view, the node's children are dropped and requested
                // again.
                if ((treeView is not null && treeView.HierarchyPropertyDescriptors.Any(hd => hd.ChildPropertyName == e.PropertyName)) || e.PropertyName == treeView?.ChildPropertyName)
                {
                    // The value from GetYAmountCache, less one, is taken before clearing and again
                    // after the new request. Both values reach ChildItemsSourceChanged only when
                    // the node is visible and expanded.
                    int previousItem = node.GetYAmountCache() - 1;
                    node?.ChildNodes?.Suspend();
                    node?.ChildNodes?.Clear();
                    // HasChildNodes is reset together with the children because the nested view's
                    // RequestTreeItems reads child items only for a node that has no children and
                    // HasChildNodes false.
                    node!.HasChildNodes = false;
                    node?.ChildNodes?.Resume();
                    RootNode?.SetDirty();
                    RequestTreeItems(node!);

                    int currentItem = node.GetYAmountCache() - 1;
                    if (IsNodeVisible(node) && node.IsExpanded)
                    {
                        this.ChildItemsSourceChanged(node, previousItem, currentItem, e);
                    }
                }
            }
            else
                base.Nodes_PropertyChanged(node, source, e);
        }

        /// <summary>
        /// Populates the root nodes.
        /// </summary>
        /// <param name="source">The source.</param>
        internal void PopulateRootNodes(IEnumerable source)
        {
            this.CreateTreeNodes(source, Nodes);
        }

        /// <summary>
        /// Populates the tree nodes.
        /// </summary>
        /// <param name="args">The args.</param>
        internal void PopulateTreeNodes(TreeViewRequestTreeItemsEventArgs args)
        {
            if (args.ParentItem == null)
            {
                if (args.ChildItems is not null)
                {
                    Nodes?.Suspend();
                    // The as cast yields null for a source that is not IEnumerable<object>. A
                    // List<int> is such a case, since generic variance does not cover value types.
                    PopulateRootNodes(args.ChildItems as IEnumerable<object>);
                    Nodes?.Resume();
                }
            }
            else
            {
                // Children are created only for a parent whose child collection is empty, so a
                // repeated request does not duplicate nodes.
                if (args?.ParentNode?.ChildNodes?.Count == 0)
                {
                    PopulateNodes(args.ParentNode!, args.ChildItems);
                }
            }
        }

        /// <summary>
        /// Populates the nodes.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="childItems">The child items.</param>
        internal void PopulateNodes(TreeViewNode node, IEnumerable? childItems)
        {
            // Existing children are cleared and rebuilt from childItems between Suspend and
            // Resume. Afterwards HasChildNodes reflects whether any node was created, and an
            // SfTreeView re-applies its sorting to the new children. node must be non-null: only
            // this first line tolerates null.
            node?.ChildNodes?.Suspend();

            if (node!.ChildNodes.Any())
            {
                node.ChildNodes.Clear();
            }

            this.CreateTreeNodes(childItems, node.ChildNodes, false, node);

            node.ChildNodes.Resume();

            if (node.ChildNodes.Any())
            {
                node.HasChildNodes = true;

                if (this.treeView is Syncfusion.Maui.TreeView.SfTreeView sfTreeView)
                {
                    sfTreeView.ApplySortingForChildNodes(node);
                }
            }
            else
            {
                node.HasChildNodes = false;
            }
        }

        /// <summary>
        /// In None checkbox mode this returns at once and keeps the current collection. The handler
        /// is detached from the old collection before the swap and attached to the new one last, so
        /// only the current collection drives the nodes.
        /// </summary>
        internal override void SetCheckedItems(ObservableCollection<object>? checkedItems, bool updateNodes = false)
        {
            if (treeView?.CheckBoxMode == TreeNodeCheckBoxMode.None)
                return;

            if (CheckedItems != null)
            {
                CheckedItems.CollectionChanged -= CheckedItems_CollectionChanged;
            }

            var previousItems = CheckedItems;
            CheckedItems = checkedItems;
            var isRecursiveInstant = treeView?.CheckBoxMode == TreeNodeCheckBoxMode.Recursive
                               && treeView.NodePopulationMode == TreeNodePopulationMode.Instant;
            if (updateNodes)
            {
                // Nodes of the previous items are unchecked before nodes of the new items are
                // checked, so an item in both collections ends checked. In Recursive mode with
                // Instant population, the change is also pushed through the whole tree.
                if (previousItems is not null && previousItems.Count > 0)
                {
                    UpdatedNodesIsChecked(previousItems, false);
                    if (isRecursiveInstant)
                    {
                        UpdateIsCheckedBasedOnCheckedItems(null, Nodes!, false);
                    }
                }
                if (CheckedItems != null)
                {
                    UpdatedNodesIsChecked(CheckedItems, true);
                    if (isRecursiveInstant)
                    {
                        UpdateIsCheckedBasedOnCheckedItems(null, Nodes!, true);
                    }
                }
            }
            if (CheckedItems != null)
            {
                CheckedItems.CollectionChanged += CheckedItems_CollectionChanged;
            }
        }

        /// <summary>
        /// Pushes hasSetValue from nodes that already hold it down to their children, and recurses
        /// into subtrees where a node differs. After the last sibling of a collection, the parent
        /// is recalculated from that child. Example with true: for siblings A (checked) and B
        /// (unchecked, with children), A's children are set, B's children are visited recursively,
        /// and then B's parent is updated from B.
        /// </summary>
        internal override void UpdateIsCheckedBasedOnCheckedItems(TreeViewNode? parentNode, TreeViewNodeCollection nodes, bool hasSetValue)
        {
            if (nodes is null)
                return;

            // When the parent itself already has the value, its whole subtree is set without
            // inspecting children one by one.
            if (parentNode is not null && parentNode.IsChecked == hasSetValue)
            {
                UpdateChildNodes(parentNode, hasSetValue, hasSetValue);
            }
            else
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (nodes[i].IsChecked == hasSetValue)
                    {
                        UpdateChildNodes(nodes[i], hasSetValue, hasSetValue);
                    }
                    else if (nodes[i].ChildNodes.Any())
                    {
                        UpdateIsCheckedBasedOnCheckedItems(nodes[i], nodes[i].ChildNodes, hasSetValue);
                    }

                    if (i == nodes.Count - 1 && nodes[i].ParentNode is not null)
                    {
                        UpdateParentNodesBasedonChildIsCheckedChanged(nodes[i], nodes[i].IsChecked, hasSetValue);
                    }
                }
            }
        }

        /// <summary>
        /// Items that have no node are skipped. GetNode receives true, the same flag GetTreeNode
        /// passes in Delayed population mode.
        /// </summary>
        internal void UpdatedNodesIsChecked(ObservableCollection<object> items, bool hasSetValue)
        {
            if (items is not null)
            {
                SuspendPropertyChangeProcess = true;
                for (int i = 0; i < items.ToList().Count; i++)
                {
                    var treeNode = RootNode?.GetNode(items[i], true);

                    if (treeNode != null)
                    {
                        treeNode.SetIsChecked(hasSetValue, false);
                    }
                }
                SuspendPropertyChangeProcess = false;
            }
        }

        /// <summary>
        /// Nothing happens in None checkbox mode. Add and Replace treat oldItem as the node
        /// entering the tree, while Remove and Replace treat newItem as the node leaving it.
        /// </summary>
        internal override void ProcessIsCheckedOnNodeCollectionChanged(NotifyCollectionChangedAction action, TreeViewNode oldItem, TreeViewNode newItem)
        {
            if (treeView?.CheckBoxMode == TreeNodeCheckBoxMode.None)
                return;
            if (action == NotifyCollectionChangedAction.Add)
            {
                // An incoming node whose content is listed in CheckedItems is checked. In
                // Recursive mode, its parent is then recalculated from its children.
                if (CheckedItems != null && CheckedItems.Contains(oldItem.Content!))
                {
                    SuspendPropertyChangeProcess = true;
                    oldItem.SetIsChecked(true, false);
                    SuspendPropertyChangeProcess = false;
                }
                if (oldItem.ParentNode != null && treeView?.CheckBoxMode == TreeNodeCheckBoxMode.Recursive)
                {
                    UpdateIsCheckedBasedOnChildNodes(oldItem.ParentNode);
                }
            }
            else if (action == NotifyCollectionChangedAction.Remove)
            {
                // For an outgoing node, the parent is recalculated first, and then the node's
                // content and all its descendants' contents are dropped from CheckedItems.
                if (newItem.ParentNode != null && treeView?.CheckBoxMode == TreeNodeCheckBoxMode.Recursive)
                {
                     UpdateIsCheckedBasedOnChildNodes(newItem.ParentNode);
                }
                RemoveCheckedItemsRecursivly(newItem);
            }
            else if (action == NotifyCollectionChangedAction.Replace)
            {
                if (CheckedItems != null && CheckedItems.Contains(oldItem.Content!))
                {
                    SuspendPropertyChangeProcess = true;
                    oldItem.SetIsChecked(true, false);
                    SuspendPropertyChangeProcess = false;
                }

                // On Replace, the parent is recalculated only when the two nodes differ in
                // IsChecked.
                if (newItem.IsChecked != oldItem.IsChecked && oldItem.ParentNode != null && treeView?.CheckBoxMode == TreeNodeCheckBoxMode.Recursive)
                {
                    UpdateIsCheckedBasedOnChildNodes(oldItem.ParentNode);
                }

                RemoveCheckedItemsRecursivly(newItem);
            }
        }

        /// <summary>
        /// True adds the content once, while false or null removes it.
        /// SuspendCheckedItemsChangeProcess makes CheckedItems_CollectionChanged skip the events
        /// these edits raise.
        /// </summary>
        internal override void UpdateCheckedItems(TreeViewNode node)
        {
            if (CheckedItems == null)
                return;
            this.SuspendCheckedItemsChangeProcess = true;

            if (node.IsChecked == true)
            {
                if (!this.CheckedItems.Contains(node.Content!))
                {
                    this.CheckedItems.Add(node.Content!);
                }
            }
            else
            {
                this.CheckedItems.Remove(node.Content!);
            }

            this.SuspendCheckedItemsChangeProcess = false;
        }

        /// <summary>
        /// Removes contents depth first, and every removal runs with the flag set. Each call leaves
        /// SuspendCheckedItemsChangeProcess false when it finishes, even if the flag was true on
        /// entry.
        /// </summary>
        internal void RemoveCheckedItemsRecursivly(TreeViewNode node)
        {
            if (this.CheckedItems == null)
                return;

            this.SuspendCheckedItemsChangeProcess = true;
            this.CheckedItems.Remove(node.Content!);

            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                this.RemoveCheckedItemsRecursivly(node.ChildNodes[i]);
            }

            this.SuspendCheckedItemsChangeProcess = false;
        }

        internal void Remove(object item)
        {
            // Nothing happens when GetSourceListCollection returns no list or the list does not
            // contain item.
            var list = SfTreeViewHelper.GetSourceListCollection(this.Source);

            if (list != null && list.Contains(item))
            {
                list.Remove(item);
            }
        }

        /// <summary>
        /// Ensures the root nodes.
        /// </summary>
        protected internal override void EnsureInitialized()
        {
            // refreshMode returns to None first, so the GetNodes call that triggered this does not
            // rebuild again.
            refreshMode = TreeViewRefreshMode.None;

            if (this.NodeCollection is not null)
            {
                NodeCollection.Dispose();
                this.NodeCollection = null;
            }

            // The handlers are attached before PopulateTree, so changes raised while populating
            // reach Nodes_PropertyChanged and Nodes_CollectionChanged.
            this.NodeCollection = new TreeViewNodeCollection();
            this.NodeCollection.NodePropertyChanged += this.Nodes_PropertyChanged;
            this.NodeCollection.NodeCollectionChanged += this.Nodes_CollectionChanged;
            this.PopulateTree();

            if (treeView != null)
            {
                // All-nodes expansion passes -1 and root-only expansion passes 0 to ExpandNodes.
                // With neither mode, the root nodes only get their items requested.
                if (treeView.AutoExpandMode == TreeViewAutoExpandMode.AllNodesExpanded)
                {
                    this.ExpandNodes(-1);
                }
                else if (treeView.AutoExpandMode == TreeViewAutoExpandMode.RootNodesExpanded)
                {
                    this.ExpandNodes(0);
                }
                else
                {
                    RequestTreeItems(Nodes!);
                }
            }
        }

        protected internal override TreeViewNodeCollection? GetNodes()
        {
            // Rebuilds when no node collection exists yet or a deferred refresh is pending.
            if (this.NodeCollection == null || refreshMode == TreeViewRefreshMode.DeferRefresh)
            {
                this.EnsureInitialized();
            }

            return base.GetNodes();
        }

        /// <summary>
        /// Creats the tree node.
        /// </summary>
        /// <param name="item">The node.</param>
        /// <param name="index">The node index.</param>
        /// <param name="hasChildNodes">if set to <c>true</c> [has child nodes].</param>
        /// <param name="parentNode">The parent node.</param>
        /// <returns>TreeViewNode</returns>
        protected internal override TreeViewNode CreateTreeNode(object? item, int index, bool hasChildNodes, TreeViewNode parentNode, int level)
        {
            TreeViewNode node = new TreeViewNode(item, index, hasChildNodes, parentNode, level);

            // In Recursive mode under a parent flagged ShouldUpdateChildNodes, a definite parent
            // state (true or false) is copied to the new node and recorded in CheckedItems, while
            // an indeterminate parent leaves the node as created. In every other case, the node is
            // checked only when its item is listed in CheckedItems.
            if (this.treeView?.CheckBoxMode == TreeNodeCheckBoxMode.Recursive && parentNode != null && parentNode.ShouldUpdateChildNodes)
            {
                if (parentNode.IsChecked.HasValue)
                {
                    SuspendPropertyChangeProcess = true;
                    node.SetIsChecked(parentNode.IsChecked, true);
                    SuspendPropertyChangeProcess = false;
                    UpdateCheckedItems(node);
                }
            }
            else
            {
                if (this.CheckedItems != null && this.CheckedItems.Contains(item!))
                {
                    SuspendPropertyChangeProcess = true;
                    node.SetIsChecked(true, false);
                    SuspendPropertyChangeProcess = false;
                }
            }

            return node;
        }

        /// <summary>
        /// Sets the data to be stored in view.
        /// </summary>
        /// <param name="data">The data to be stored in view.</param>
        protected virtual void SetSource(IEnumerable data)
        {
            this.Source = data;
        }

        /// <summary>
        /// Dispose the view.
        /// </summary>
        /// <param name="disposing">Return while disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // Teardown order: the CheckedItems handler is detached and the collection cleared, the
            // node event handlers are detached and the root ChildItems cleared, then base disposal
            // runs, and finally Source is cleared and the tree view detached.
            if (CheckedItems != null)
            {
                this.CheckedItems.CollectionChanged -= CheckedItems_CollectionChanged;
                this.CheckedItems = null;
            }

            if (this.NodeCollection != null)
            {
                this.NodeCollection.NodePropertyChanged -= this.Nodes_PropertyChanged;
                this.NodeCollection.NodeCollectionChanged -= this.Nodes_CollectionChanged;
               
                Nodes!.ChildItems = null;
            }

            base.Dispose(disposing);
        
            this.Source = null;
            this.DetachTreeView();
        }

        /// <summary>
        /// Handles the collection changed event of checked items
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="e">Notify collection changed event</param>
        private void CheckedItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Edits made by UpdateCheckedItems or RemoveCheckedItemsRecursivly are ignored here.
            if (SuspendCheckedItemsChangeProcess) return;

            SuspendPropertyChangeProcess = true;

            // Each action applies only the first element of NewItems or OldItems, and Replace
            // unchecks the old item before checking the new one.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        this.UpdateCheckedState(e.NewItems[0]!, true);
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        this.UpdateCheckedState(e.OldItems[0]!, false);
                    }

                    break;
                case NotifyCollectionChangedAction.Replace:
                    if (e.OldItems != null)
                    {
                        this.UpdateCheckedState(e.OldItems[0]!, false);
                    }

                    if (e.NewItems != null)
                    {
                        this.UpdateCheckedState(e.NewItems[0]!, true);
                    }

                    break;
                case NotifyCollectionChangedAction.Reset:
                    if (this.RootNode != null)
                    {
                        // Reset unchecks every node that RootNode enumerates and pushes the
                        // cleared state down to that node's children.
                        foreach (TreeViewNode node in this.RootNode)
                        {
                            node.SetIsChecked(false, false);
                            if (node.HasChildNodes)
                            {
                                UpdateChildNodes(node, node.IsChecked, true);
                            }
                        }
                    }
                    break;
            }

            SuspendPropertyChangeProcess = false;
        }

        /// <summary>
        /// Updates checked state of a TreeViewNode alone with child and parent nodes.
        /// </summary>
        /// <param name="item">The added or removed item.</param>
        /// <param name="hasSetValue">The value which needs to be set in Node's IsChecked property.</param>
        private void UpdateCheckedState(object item, bool hasSetValue)
        {
            // An item with no node in the tree is ignored.
            var treeNode = this.GetTreeNode(item);

            if (treeNode != null)
            {
                treeNode.SetIsChecked(hasSetValue, false);
                UpdateTreeViewNodesForRecursiveChecking(treeNode);
            }
        }
        /// <summary>
        /// Gets the tree node respect to item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>TreeNode</returns>
        private TreeViewNode? GetTreeNode(object item)
        {
            if (treeView == null || this.RootNode == null)
            {
                return null;
            }
            // Delayed population passes true to GetNode, and every other mode passes false.
            var isLazy = treeView.NodePopulationMode == TreeNodePopulationMode.Delayed;
            return this.RootNode.GetNode(item, isLazy);
        }

        /// <summary>
        /// Updates IsChecked property of child node and parent node alone with some other properties
        /// </summary>
        /// <param name="node">The node.</param>
        private void UpdateTreeViewNodesForRecursiveChecking(TreeViewNode node)
        {
            // Outside Recursive mode nothing propagates. Otherwise the state goes down to the
            // children first, and then the parents are recalculated from this node.
            if (treeView != null && this.treeView.CheckBoxMode == TreeNodeCheckBoxMode.Recursive)
            {
                if (node.HasChildNodes)
                {
                    this.UpdateChildNodes(node, node.IsChecked, true);
                }

                if (node.ParentNode != null)
                {
                    this.UpdateParentNodesBasedonChildIsCheckedChanged(node, node.IsChecked, true);
                }
            }
        }
        #endregion
    }
}
