/*
 * Supplies child items for a tree whose data is nested. Root items come from the tree view's
 * ItemsSource. An item's children are read from a property named either by a hierarchy descriptor
 * matching the item's type or by the tree view's ChildPropertyName. RequestTreeItems decides
 * whether a parent node may be filled, sets its HasChildNodes, and hands the items to
 * PopulateTreeNodes of the base view; GetChildSource performs the property read.
 */
using Syncfusion.Maui.TreeView;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Syncfusion.TreeView.Engine
{
    internal class TreeNestedCollectionView : TreeQueryableCollectionView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TreeNestedCollectionView" /> class.
        /// </summary>
        /// <param name="data">The data to be stored in view.</param>
        /// <param name="treeView">Inner TreeView</param>
        public TreeNestedCollectionView(IEnumerable data, ITreeCollectionView treeView)
            : base(data, treeView)
        {
        }

        #region Internal Methods

        /// <summary>
        /// Requests the tree items.
        /// </summary>
        /// <param name="args">The args.</param>
        internal override void RequestTreeItems(TreeViewRequestTreeItemsEventArgs args)
        {
            // True for a root request with no parent node, or for a parent node without child
            // nodes, so a node that already holds children is never refilled.
            bool canPopulate = !(args.ParentNode == null || args.ParentNode.ChildNodes.Any()) || args.ParentNode == null;
            if (!canPopulate)
            {
                return;
            }

            HierarchyPropertyDescriptor? hd = null;
            if (args.ParentItem == null)
            {
                args.ChildItems = this.treeView?.ItemsSource as IEnumerable;
            }
            else
            {
                if (args.ParentNode != null && this.treeView?.LoadOnDemandCommand != null)
                {
                    // When the load-on-demand command can execute for the parent, the node is only
                    // marked as having children and the method returns without reading or creating
                    // any. Otherwise HasChildNodes follows whether the node already has children.
                    var exp = this.treeView.LoadOnDemandCommand.CanExecute(args.ParentNode);
                    if (exp)
                    {
                        args.ParentNode.HasChildNodes = exp;
                        return;
                    }
                    else
                    {
                        if (args.ParentNode.ChildNodes.Any())
                        {
                            args.ParentNode.HasChildNodes = true;
                        }
                        else
                        {
                            args.ParentNode.HasChildNodes = false;
                        }
                    }
                }
                if (args.ParentNode != null && args.ParentNode.HasChildNodes == false)
                {                   
                    // Descriptors match on exact runtime type equality, so a subclass of
                    // TargetType does not match. The first matching descriptor wins, and its
                    // ChildPropertyName is read.
                    if (this.treeView?.HierarchyPropertyDescriptors != null)
                    {
                        foreach (var hdRelation in this.treeView.HierarchyPropertyDescriptors)
                        {
                            if (hdRelation.TargetType == args.ParentItem.GetType())
                            {
                                args.ChildItems = this.GetChildSource(args.ParentItem, hdRelation.ChildPropertyName);
                                hd = hdRelation;
                                break;
                            }
                        }
                    }
                    // Without a matching descriptor, the tree view's ChildPropertyName is used for
                    // every item type.
                    if (hd == null)
                    {
                        args.ChildItems = this.GetChildSource(args.ParentItem, this.treeView?.ChildPropertyName!);
                    }

                    // HasChildNodes becomes true only when the child collection raises change
                    // notifications, even if it is empty. A plain array or list leaves it false
                    // until PopulateNodes creates child nodes from it.
                    if (args.ChildItems is INotifyCollectionChanged)
                    {
                        args.ParentNode.HasChildNodes = true;
                    }
                    else
                    {
                        args.ParentNode.HasChildNodes = false;
                    }
                }
            }
            if (args.CanAddChildNode)
            {
                this.PopulateTreeNodes(args);
                // In Instant population mode, freshly created children are requested at once, so
                // deeper levels fill immediately instead of later.
                if (this.treeView != null && this.treeView.NodePopulationMode == TreeNodePopulationMode.Instant && args.ParentNode != null
                    && args.ParentNode.ChildNodes.Any())
                {
                    this.RequestTreeItems(args.ParentNode.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Gets the child source.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="node">The node.</param>
        /// <param name="isSourceNeedsToSet">if set to <c>true</c> [is source needs to set].</param>
        /// <returns>IEnumerable</returns>
        internal IEnumerable GetChildSource(object item, string propertyName, TreeViewNode node, bool isSourceNeedsToSet = false)
        {
            IEnumerable? result = null;

            // Returns the same result as the two-argument overload.
            result = this.GetChildSource(item, propertyName);
            return result;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets the child source.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>IEnumerable</returns>
        private IEnumerable? GetChildSource(object item, string propertyName)
        {
            // A null value, or one that is not IEnumerable, comes back as null because of the as
            // cast.
            return TreeViewCollectionHelper.GetValue(item, propertyName) as IEnumerable;
        }
        #endregion
    }
}
