/*
 * Turns taps and key presses into selection changes and keeps SelectedItems and SelectedItem
 * consistent with each other. User changes go through ProcessSelection and ApplySelection: the
 * changing event is raised first, and the change is applied and the changed event raised only if
 * the changing event returns true. Outside writes to SelectedItem or SelectedItems are mirrored
 * into the other without selection events, and isInternalChange stops each mirror reacting to the
 * controller's own writes. Selected items are data objects when ItemsSource is set and nodes
 * otherwise.
 */
using System.Collections.Specialized;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.TreeView.Engine;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Selects nodes on taps and keys, keeps SelectedItems, SelectedItem and the rows in step,
    /// and raises the selection events for changes the user makes.
    /// </summary>
    internal class SelectionController
    {
        private readonly SfTreeView treeView;

        /// <summary>
        /// Set while the controller changes the selection itself.
        /// </summary>
        private bool isInternalChange;

        public SelectionController(SfTreeView treeView)
        {
            this.treeView = treeView;
        }

        /// <summary>
        /// Gets what the selection holds for a node's content: the data item in a bound tree,
        /// the node otherwise.
        /// </summary>
        internal object ResolveTreeNodeContent(object content)
        {
            if (this.treeView.ItemsSource != null)
            {
                return content;
            }

            // In an unbound tree the content is looked up as a node under the root; with no view
            // or no match, the content itself is returned.
            return (object?)this.treeView.View?.RootNode?.GetNode(content, false) ?? content;
        }

        internal void HandleTouchInteraction(TreeViewTouchGesture gesture, TreeViewItemInfoBase itemInfo, Point position, bool isHoldGesture)
        {
            var node = itemInfo?.Node;
            if (node == null)
            {
                return;
            }

            // A false result from the raised gesture event blocks selection.
            bool canProcess = gesture switch
            {
                TreeViewTouchGesture.Tap => this.treeView.RaiseItemTapped(node, position),
                TreeViewTouchGesture.DoubleTap => this.treeView.RaiseItemDoubleTapped(node, position),
                _ => this.treeView.RaiseItemLongPress(node, position),
            };

            if (canProcess && gesture == this.treeView.SelectionGesture)
            {
                // Outside Multiple mode a tap makes the node the only selection; in Multiple it
                // toggles the node and keeps the rest.
                this.ProcessSelection(node, this.treeView.SelectionMode != TreeViewSelectionMode.Multiple);
            }
        }

        internal void HandleKeyInteraction(KeyboardKey key, bool canClearSelection)
        {
            var rows = this.treeView.View?.RootNode;
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            int current = rows.IndexOf(this.treeView.CurrentItem);
            var node = current >= 0 ? rows[current] : null;
            // One less than the visible line count, but at least 1; with 11 visible lines,
            // PageDown moves 10 rows.
            int pageSize = Math.Max(1, this.treeView.TreeNodeContainer.ScrollRows.GetVisibleLines().Count - 1);
            int target = key switch
            {
                KeyboardKey.Up => current - 1,
                KeyboardKey.Down or KeyboardKey.Tab => current + 1,
                KeyboardKey.PageUp => current - pageSize,
                KeyboardKey.PageDown => current + pageSize,
                KeyboardKey.Home => 0,
                KeyboardKey.End => rows.Count - 1,
                _ => current,
            };

            // A selects all rows and leaves the current item and scroll position unchanged.
            if (key == KeyboardKey.A)
            {
                this.SelectAll(rows);
                return;
            }

            // Right expands a collapsed parent, and Left collapses an expanded node or otherwise
            // moves to its parent; when a node expands or collapses, target stays at current.
            if (node != null && (key == KeyboardKey.Left || key == KeyboardKey.Right))
            {
                if (key == KeyboardKey.Right && !node.IsExpanded && node.HasChildNodes)
                {
                    this.treeView.ExpandNode(node);
                }
                else if (key == KeyboardKey.Left && node.IsExpanded)
                {
                    this.treeView.CollapseNode(node);
                }
                else if (key == KeyboardKey.Left && node.ParentNode != null)
                {
                    target = rows.IndexOf(node.ParentNode);
                }
            }

            // Keeps target on a row: Up from row 0 gives -1, which becomes 0, and PageDown past
            // the end lands on the last row.
            target = Math.Clamp(target, 0, rows.Count - 1);
            var targetNode = rows[target];
            // Navigation keys select only when canClearSelection is set, making the target the
            // only selection; Space in Multiple mode toggles the target instead.
            if (key == KeyboardKey.Space || canClearSelection)
            {
                this.ProcessSelection(targetNode, key != KeyboardKey.Space || this.treeView.SelectionMode != TreeViewSelectionMode.Multiple);
            }

            this.treeView.CurrentItem = this.GetItem(targetNode);
            this.treeView.BringIntoView(target);
        }

        /// <summary>
        /// Selects every shown row; only in multiple selection.
        /// </summary>
        internal void SelectAll(TopLevelNode rows)
        {
            if (this.treeView.SelectionMode != TreeViewSelectionMode.Multiple)
            {
                return;
            }

            // Only rows not yet selected are passed, so the events list just the additions; when
            // every row is already selected, nothing is raised.
            var added = rows.Select(this.GetItem).Where(item => !this.treeView.SelectedItems.Contains(item)).ToList();
            if (added.Count > 0 && this.treeView.RaiseSelectionChangingEvent(added, new List<object>()))
            {
                this.ApplySelection(added, new List<object>());
                this.treeView.RaiseSelectionChangedEvent(added, new List<object>());
            }
        }

        internal void ProcessCurrentItemChanged(object oldValue, object newValue)
        {
            this.treeView.LayoutManager?.UpdateFocusBorderItems();
            this.treeView.RefreshTreeNodeContainer();
        }

        internal void ProcessSelectedItemChanged(object oldValue, object newValue)
        {
            // Skips the SelectedItem writes that ApplySelection and the collection mirror make,
            // which would otherwise clear SelectedItems again.
            if (this.isInternalChange)
            {
                return;
            }

            this.isInternalChange = true;
            this.treeView.SelectedItems?.Clear();
            if (newValue != null)
            {
                this.treeView.SelectedItems?.Add(newValue);
            }

            this.isInternalChange = false;
            this.RefreshRows();
        }

        internal void ProcessSelectedItemsCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.isInternalChange)
            {
                return;
            }

            var selectedItems = this.treeView.SelectedItems;
            this.isInternalChange = true;
            // SelectedItem follows the first entry, so adding to a non-empty collection leaves it
            // unchanged, and emptying the collection sets it to null.
            this.treeView.SelectedItem = selectedItems != null && selectedItems.Count > 0 ? selectedItems[0] : null;
            this.isInternalChange = false;
            this.RefreshRows();
        }

        /// <summary>
        /// Selects a node, or deselects a selected one where the mode allows it.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="clearOthers">Whether the node becomes the only selected one.</param>
        private void ProcessSelection(TreeViewNode node, bool clearOthers)
        {
            var mode = this.treeView.SelectionMode;
            var selectedItems = this.treeView.SelectedItems;
            if (mode == TreeViewSelectionMode.None || selectedItems == null)
            {
                return;
            }

            var item = this.GetItem(node);
            var added = new List<object>();
            var removed = new List<object>();
            if (selectedItems.Contains(item))
            {
                // A selected node is deselected only in SingleDeselect, or in Multiple when others
                // are kept.
                if (mode != TreeViewSelectionMode.Single && !(mode == TreeViewSelectionMode.Multiple && clearOthers))
                {
                    removed.Add(item);
                }
            }
            else
            {
                added.Add(item);
            }

            // With A and B selected, a Single-mode tap on C removes A and B and adds C.
            if (clearOthers || mode != TreeViewSelectionMode.Multiple)
            {
                removed.AddRange(selectedItems.Where(selected => !Equals(selected, item)));
            }

            // A tap that changes nothing, such as retapping the only selected node in Single mode,
            // raises no events.
            if ((added.Count > 0 || removed.Count > 0) && this.treeView.RaiseSelectionChangingEvent(added, removed))
            {
                this.ApplySelection(added, removed);
                this.treeView.CurrentItem = item;
                this.treeView.RaiseSelectionChangedEvent(added, removed);
            }
        }

        private void ApplySelection(List<object> added, List<object> removed)
        {
            var selectedItems = this.treeView.SelectedItems;
            this.isInternalChange = true;
            foreach (var item in removed)
            {
                selectedItems.Remove(item);
            }

            foreach (var item in added)
            {
                selectedItems.Add(item);
            }

            // In Multiple mode the first entry stays SelectedItem: with A selected, adding B gives
            // [A, B] and SelectedItem stays A.
            this.treeView.SelectedItem = selectedItems.Count > 0 ? selectedItems[0] : null;
            this.isInternalChange = false;
            this.RefreshRows();
        }

        private object GetItem(TreeViewNode node)
        {
            return this.treeView.ItemsSource != null ? node.Content! : node;
        }

        /// <summary>
        /// Lays the rows out again so each shows whether it is selected.
        /// </summary>
        private void RefreshRows()
        {
            this.treeView.LayoutManager?.RefreshTreeViewItems();
            this.treeView.RefreshTreeNodeContainer();
        }
    }
}
