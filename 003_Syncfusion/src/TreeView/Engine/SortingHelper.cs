/*
 * Reorders TreeViewNode collections in place. The comparer overload copies the nodes into a list,
 * sorts that list and refills the same collection in the new order, optionally recursing into
 * every level of child nodes. ClearSort and the descriptor overload build TreeViewNodeComparerBase
 * instances and pass them to it.
 */
using Syncfusion.Maui.TreeView;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Syncfusion.TreeView.Engine
{
    internal static class SortingHelper
    {
        /// <summary>
        /// Sorts the specified comparer.
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        /// <param name="comparer">The comparer.</param>
        internal static void Sort(this TreeViewNodeCollection nodes, IComparer<TreeViewNode> comparer, bool isMultilevelSorting = false)
        {
            if (nodes == null || nodes.Count == 0 || comparer == null)
            {
                return;
            }

            // Sorting a copy and then clearing and re-adding keeps the same collection instance,
            // so holders of nodes see the new order. List<T>.Sort is not stable, so nodes that
            // compare equal may swap places.
            var sortedList = nodes.ToList();
            sortedList.Sort(comparer);
            // Clear and re-add run between Suspend and Resume, which must stay paired. Child
            // collections are sorted inside this window, each with its own Suspend and Resume
            // pair.
            nodes.Suspend();
            nodes.Clear();
            foreach (var item in sortedList)
            {
                nodes.Add(item);
                if (isMultilevelSorting && item.ChildNodes != null && item.ChildNodes.Count > 0)
                {
                    Sort(item.ChildNodes, comparer, isMultilevelSorting);
                }
            }

            nodes.Resume();
        }

        /// <summary>
        /// Clears the sort.
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        /// <param name="direction">The direction.</param>
        internal static void ClearSort(this TreeViewNodeCollection nodes, TreeViewSortDirection direction = TreeViewSortDirection.Ascending, bool isMultiLevelSorting = true)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return;
            }

            // Orders nodes by their property named "Order" in the requested direction, by default
            // through every level.
            var descriptor = new SortDescriptor() { PropertyName = "Order", Direction = direction };

            nodes.Sort(new TreeViewNodeComparerBase(descriptor), isMultiLevelSorting);
        }

        /// <summary>
        /// Sorts with the specified sorts descriptors.
        /// </summary>
        /// <param name="nodes">The nodes.</param>
        /// <param name="sortDescriptors">The sort descriptors.</param>
        /// <param name="view">The view.</param>
        internal static void Sort(this TreeViewNodeCollection nodes, ObservableCollection<SortDescriptor> sortDescriptors, TreeCollectionView view, bool isMultiLevelSorting = false, bool ignoreCustomSorting = false)
        {
            if (nodes == null || !(nodes.Count > 0))
            {
                return;
            }

            // Every descriptor triggers a full sort of the collection in turn, so with two
            // descriptors the second one's comparer determines the final order.
            foreach (var descriptor in sortDescriptors)
            {
                // The second comparer argument is false only for TreeUnboundCollectionView and
                // true for every other view.
                if (view is TreeUnboundCollectionView)
                {
                    nodes.Sort(new TreeViewNodeComparerBase(descriptor, false, ignoreCustomSorting), isMultiLevelSorting);
                }
                else
                {
                    nodes.Sort(new TreeViewNodeComparerBase(descriptor, true, ignoreCustomSorting), isMultiLevelSorting);
                }
            }
        }
    }
}
