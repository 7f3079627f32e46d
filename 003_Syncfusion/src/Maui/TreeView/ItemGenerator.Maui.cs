/*
 * Builds and refreshes the visual rows of the tree view. CreateNodeItem and CreateEmptyViewItem
 * wrap a new TreeViewItem in a TreeViewItemInfo, link the two, and pass it to UpdateNodeItem or
 * UpdateEmptyViewItem. Those two methods are also called on their own to reuse an existing item
 * for another node or index. A node row is a TreeNodeView whose children are an expander view and
 * then a content view, each built from a default label or from the tree view's templates. They are
 * rebuilt in place when the reload flags on the item info are set, then filled with node state
 * through UpdateView. Expander visibility depends on whether a node has children, or, while a
 * filter is active and no load-on-demand command is set, on whether any descendant passed the
 * filter.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.TreeView.Engine;
using Colors = Microsoft.Maui.Graphics.Colors;


namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents item generator class for Sf TreeView.
    /// </summary>
    internal class ItemGenerator
    {
        /// <summary>
		/// The tree view that owns the generator.
        /// </summary>
		private SfTreeView TreeView;

        /// <summary>
		/// Initializes a new instance of the <see cref="ItemGenerator"/> class.
        /// </summary>
        /// <param name="sfTreeView">The tree view.</param>
		public ItemGenerator(SfTreeView sfTreeView)
        {
            this.TreeView = sfTreeView;
        }

        /// <summary>
        /// Creates the node view for the specified item.
        /// </summary>
        /// <param name="item">The tree view item.</param>
		public virtual TreeNodeView CreateView(TreeViewItem item)
        {
            // Always builds a new TreeNodeView on the item's info, replacing any earlier one, and
            // returns that same instance. UpdateNodeItem then attaches it to the element.
            var itemInfo = item.TreeViewItemInfo;

            CreateTreeNodeView(itemInfo);
            return itemInfo.TreeNodeView;
        }

        /// <summary>
        ///  Update view.
        /// </summary>
		public virtual void UpdateView(TreeNodeView view, int index)
        {
            var treeNodeView = view;

            // The node found at index only acts as a null check. The refresh itself reads the node
            // from the view's own TreeViewItemInfo.
            if (this.TreeView.View.RootNode != null)
            {
                UpdateTreeNodeView(this.TreeView.View.RootNode[index], treeNodeView);
            }
        }

        /// <summary>
        /// Shown in place of the expander while the node's ShowExpanderAnimation is set. It starts
        /// already in progress.
        /// </summary>
        internal static View CreateProgressIndicatorView(TreeViewItemInfoBase itemInfo)
        {
            var progressBar = new ProgressIndicator(itemInfo.TreeView);
            progressBar.InProgress = true;
            return progressBar;
        }


        internal static void UpdateExpanderVisibility(View sfExpanderView, TreeViewNode treeNode, SfTreeView treeView)
        {
            var isVisible = false;

            // With a load-on-demand command, or with no filter text and no filter predicate,
            // visibility is just HasChildNodes. Otherwise the children are scanned. For example,
            // under an active filter a node whose only child is filtered out, but whose grandchild
            // passed, still shows its expander.
            if (treeView != null && (treeView.LoadOnDemandCommand != null || (string.IsNullOrEmpty(treeView.FilterText) && treeView.FilterPredicate == null)))
            {
                isVisible = treeNode.HasChildNodes;
            }

            else if (treeNode.ChildNodes != null)
            {
                foreach (var childNode in treeNode.ChildNodes)
                {
                    if (!childNode.IsFilteredOut)
                    {
                        isVisible = true;
                        break;
                    }

                    // A filtered-out child can still keep the expander visible if one of its own
                    // descendants passed the filter. The loop stops at the first such child.
                    if (IsExpanderViewVisibility(childNode))
                    {
                        isVisible = true;
                        break;
                    }
                }
            }

            // Under an active filter, a node with null ChildNodes keeps the expander hidden.
            sfExpanderView.IsVisible = isVisible;
        }

        internal TreeViewItemInfo CreateNodeItem(int index, TreeViewNode node)
        {
            // The element is created and linked back to the info before the update, because
            // UpdateNodeItem reads itemInfo.Element and its content.
            var itemInfo = new TreeViewItemInfo();
            itemInfo.Element = OnCreateTreeViewItem(TreeViewItemType.Node);
            itemInfo.ItemType = TreeViewItemType.Node;
            itemInfo.TreeView = this.TreeView;
            itemInfo.Element.TreeViewItemInfo = itemInfo;
            // If the tree view has no node container yet, the element is not added, but it is
            // still updated below.
            this.TreeView?.TreeNodeContainer?.AddChild(itemInfo.Element);
            UpdateNodeItem(itemInfo, index, node);
            return itemInfo;
        }

        internal TreeViewItemInfo CreateEmptyViewItem(int index)
        {
            // Unlike node items, the element is not added here. UpdateEmptyViewItem adds it to the
            // container when index is not -1. The result is stored afterwards as the tree view's
            // EmptyViewItem.
            var itemInfo = new TreeViewItemInfo();
            itemInfo.ItemType = TreeViewItemType.EmptyView;
            itemInfo.Element = OnCreateTreeViewItem(TreeViewItemType.EmptyView);
            itemInfo.TreeView = this.TreeView;
            itemInfo.Element.TreeViewItemInfo = itemInfo;
            UpdateEmptyViewItem(itemInfo, index);
            this.TreeView.EmptyViewItem = itemInfo;
            return itemInfo;
        }

        internal void UpdateNodeItem(TreeViewItemInfoBase itemInfo, int index, TreeViewNode node)
        {
            itemInfo.Node = node;
            this.TreeView.ValidateExpanderView(itemInfo);
            DataTemplate expanderTemplate = null;
            DataTemplate contentViewTemplate = null;

            // Template lookups run only when an existing node view is being reused and no progress
            // indicator is showing. Otherwise both templates stay null.
            if (itemInfo.TreeNodeView != null && !itemInfo.NeedToReloadNodeView && !itemInfo.Node.ShowExpanderAnimation)
            {
                expanderTemplate = this.TreeView.ValidateExpanderAndContentViewToRefresh(itemInfo, true);
                contentViewTemplate = this.TreeView.ValidateExpanderAndContentViewToRefresh(itemInfo, false);
            }

            // A full rebuild replaces the whole node view. When only the expander or the content
            // flag is set, just those children are swapped.
            if (itemInfo.NeedToReloadNodeView || itemInfo.TreeNodeView == null)
            {
                itemInfo.TreeNodeView = CreateView(itemInfo.Element);

                if (this.TreeView.ItemTemplate != null)
                {
                    // With no ItemTemplate the element keeps its existing binding context, and the
                    // default label is filled later by UpdateContentView.
                    itemInfo.Element.BindingContext = GetViewBindingContext(itemInfo);
                }

                itemInfo.Element.AddChild(itemInfo.TreeNodeView);
            }
            else if (itemInfo.NeedToReloadExpanderView || itemInfo.NeedToReloadContentView)
            {
                RefreshExpanderAndContentView(itemInfo, this.TreeView, expanderTemplate, contentViewTemplate);
            }

            // All reload flags are cleared whichever branch ran, so the next update reuses the
            // view unless something sets them again.
            itemInfo.NeedToReloadNodeView = false;
            itemInfo.NeedToReloadContentView = false;
            itemInfo.NeedToReloadExpanderView = false;

            // SelectedItems may hold either the node or its data item, so both are checked.
            bool isSelectedItem = this.TreeView.SelectedItems != null && (this.TreeView.SelectedItems.Contains(node) || this.TreeView.SelectedItems.Contains(node.Content));
            itemInfo.IsSelectedItem = isSelectedItem;
            // UpdateView fills expander visibility, expander glyph and content only when the
            // element already has content.
            if (itemInfo?.Element?.Content != null)
            {
                UpdateView(itemInfo.TreeNodeView, index);
            }

            //if newly inserted item index lies b/w start and end index then set the type as faded in. Otherwise transform them if needed
            if (this.TreeView?.View?.RootNode?.IndexOf(this.TreeView?.LayoutManager?.NodeInAnimation) != -1 && this.TreeView?.LayoutManager?.GetItemInfo(node.ParentNode) is TreeViewItemInfoBase itemInfo1 && (itemInfo1.AnimationType == AnimationType.FadeIn || itemInfo1.ItemIndex == this.TreeView?.View?.RootNode?.IndexOf(this.TreeView?.LayoutManager?.NodeInAnimation)))
            {
                // Example: if the node in animation sits at root index 4, an item whose parent's
                // info has ItemIndex 4 fades in. Deeper items whose parent's info is already
                // FadeIn fade in too.
                itemInfo.AnimationType = AnimationType.FadeIn;
            }

            // Rows below the animating node that are not fading in are marked to move instead. If
            // RootNode is null the comparison is false and nothing changes.
            if (index > this.TreeView?.View?.RootNode?.IndexOf(this.TreeView?.LayoutManager?.NodeInAnimation) && itemInfo.AnimationType != AnimationType.FadeIn)
            {
                itemInfo.AnimationType = AnimationType.Transform;
            }

            itemInfo?.Element?.SetItemVisibility(true);
            itemInfo.ItemIndex = index;
            itemInfo.IsDirty = false;
            itemInfo.NeedToReloadNodeView = false;
            // IsEnsured is what lets TreeNodeView react to content measure changes, so it is set
            // only after the view is fully populated.
            itemInfo.IsEnsured = true;
        }

        internal void UpdateEmptyViewItem(TreeViewItemInfoBase itemInfo, int index)
        {
            if (itemInfo != null && itemInfo.Element != null)
            {
                var view = this.TreeView.EmptyView;

                // An index of -1 updates the item without attaching it to the node container.
                if (index != -1 && this.TreeView.TreeNodeContainer != null)
                {
                    this.TreeView.TreeNodeContainer.AddChild(itemInfo.Element);
                }

                // A plain EmptyView object is used directly when no empty-view template is shown.
                // In both branches the content is rebuilt only when NeedToReloadNodeView is set.
                if (SfTreeViewHelper.HasEmptyView(this.TreeView) && !SfTreeViewHelper.ShowEmptyViewTemplate(this.TreeView) && itemInfo.NeedToReloadNodeView)
                {
                    CreateEmptyViewUI(view, itemInfo);
                }
                else if (SfTreeViewHelper.ShowEmptyViewTemplate(this.TreeView) && itemInfo.NeedToReloadNodeView)
                {


                    // If the template's content is not a View, the element's content becomes null.
                    object content = this.TreeView.EmptyViewTemplate.CreateContent();
                    View? createdView = null;
                    createdView = content as View;
                    itemInfo.Element.Content = createdView;
                }

                // The empty view inherits the tree view's binding context, while the element
                // itself is bound to the empty view object.
                if (view is View emptyView)
                {
                    emptyView.BindingContext = this.TreeView.BindingContext;
                }

                itemInfo.Element.BindingContext = view;
                itemInfo.ItemIndex = index;
                itemInfo.IsEnsured = true;
                // Unlike node items, the empty view item is left marked dirty after updating.
                itemInfo.IsDirty = true;
                itemInfo.NeedToReloadNodeView = false;
                itemInfo.Element.SetItemVisibility(true);
            }
        }

        internal object GetViewBindingContext(TreeViewItemInfoBase itemInfo)
        {
            var treeView = itemInfo.TreeView;

            if (treeView.ItemsSource != null)
            {
                // With an ItemsSource, ItemTemplateContextType picks between the node and its data
                // item. Without one, templates always bind to the node.
                return treeView.ItemTemplateContextType == ItemTemplateContextType.Node ? itemInfo.Node : itemInfo.Node.Content;
            }
            else
            {
                return itemInfo.Node;
            }
        }
   
        internal virtual void RefreshExpanderAndContentView(TreeViewItemInfoBase itemInfo, SfTreeView treeView, DataTemplate expanderTemplate, DataTemplate contentViewTemplate)
        {
            var treeNodeView = itemInfo.TreeNodeView;

            if (treeNodeView == null)
                return;

            var expanderWidth = (int)treeView.ExpanderWidth;
            var height = (int)treeView.ItemHeight;
            var width = treeView.Width;

            if (itemInfo.NeedToReloadExpanderView)
            {
                // The old child's position is kept so the replacement goes back into the same
                // slot, preserving the expander-then-content order.
                var expanderIndex = treeNodeView.Children.IndexOf(treeNodeView.ExpanderView);

                treeNodeView.Children.RemoveAt(expanderIndex);

                var expanderContent = CreateExpanderView(itemInfo);

                // The new expander is measured and arranged at once at ExpanderWidth by
                // ItemHeight, outside a normal layout pass.
                treeNodeView.ExpanderView = new ExpanderView(treeNodeView);
                treeNodeView.ExpanderView.Content = expanderContent;
                (treeNodeView.ExpanderView as IView).Measure(expanderWidth, height);
                (treeNodeView.ExpanderView as IView).Arrange(new Rect(0, 0, expanderWidth, height));
                treeNodeView.Children.Insert(expanderIndex, treeNodeView.ExpanderView);
                itemInfo.NeedToReloadExpanderView = false;
            }

            // The content is swapped only when its template changed. contentViewTemplate is null
            // when UpdateNodeItem skipped the lookup, so any templated content then counts as
            // changed.
            if (itemInfo.NeedToReloadContentView && treeNodeView.ContentViewTemplate != contentViewTemplate)
            {
                // The measure handler is removed from the old content before it goes and is added
                // to the new content afterwards. Otherwise the discarded view would keep driving
                // row resizes in Dynamic size mode.
                treeNodeView.UnWireMeasureInvalidateEvent();
                var contentviewIndex = treeNodeView.Children.IndexOf(treeNodeView.ContentView);

                treeNodeView.Children.RemoveAt(contentviewIndex);

                var contentView = CreateContentView(itemInfo);

                treeNodeView.ContentView = new ContentView(treeNodeView);
                treeNodeView.ContentView.Content = contentView;

                // Example: width 300, expander 40, level 2 and indentation 20 give 300 - (40 + 40)
                // = 220. Math.Abs keeps the width non-negative when the tree view is narrower than
                // the indent.
                var contentWidth = Math.Abs(width - (expanderWidth + (itemInfo.Node.Level * treeView.Indentation)));

                (treeNodeView.ContentView as IView).Arrange(new Rect(expanderWidth, 0, contentWidth, height));
                treeNodeView.Children.Insert(contentviewIndex, treeNodeView.ContentView);
                treeNodeView.WireMeasureInvalidateEvent();
                itemInfo.NeedToReloadContentView = false;
            }
        }

        internal virtual void CreateTreeNodeView(TreeViewItemInfoBase itemInfo)
        {
            // The info's TreeNodeView is set first, because CreateExpanderView and
            // CreateContentView store their chosen templates on it.
            itemInfo.TreeNodeView = new TreeNodeView();
            var treeNodeView = itemInfo.TreeNodeView;
            treeNodeView.TreeViewItemInfo = itemInfo;
            var expanderContent = itemInfo.Node.ShowExpanderAnimation ? CreateProgressIndicatorView(itemInfo) : CreateExpanderView(itemInfo);
            treeNodeView.ExpanderView = new ExpanderView(treeNodeView);
            treeNodeView.ExpanderView.Content = expanderContent;
            var contentView = CreateContentView(itemInfo);
            treeNodeView.ContentView = new ContentView(treeNodeView);
            treeNodeView.ContentView.Content = contentView;
            // Children are added as expander then content. RefreshExpanderAndContentView relies on
            // finding both views in this collection.
            treeNodeView.Children.Add(treeNodeView.ExpanderView);
            treeNodeView.Children.Add(treeNodeView.ContentView);
        }

        internal static bool IsExpanderViewVisibility(TreeViewNode? treeNode)
        {
            // The search goes depth first and returns true as soon as any descendant is not
            // filtered out.
            var isVisible = false;

            if (treeNode.ChildNodes != null)
            {
                foreach (var node in treeNode.ChildNodes)
                {
                    if (!node.IsFilteredOut)
                    {
                        isVisible = true;
                        break;
                    }

                    // Recursion is skipped for leaf children. The search stops at the first match,
                    // as in UpdateExpanderVisibility.
                    if (node.ChildNodes != null && node.ChildNodes.Count > 0 && IsExpanderViewVisibility(node))
                    {
                        isVisible = true;
                        break;
                    }
                }
            }

            return isVisible;
        }

        protected virtual TreeViewItem OnCreateTreeViewItem(TreeViewItemType itemType)
        {
            // Overridable factory. Empty-view items get their own item type so they can be told
            // apart from node rows.
            if (itemType == TreeViewItemType.EmptyView)
            {
                return new TreeViewEmptyViewItem();
            }
            else
            {
                return new TreeViewItem();
            }

        }


        /// <summary>
        /// Updates the expander view.
        /// </summary>
        /// <param name="view">View.</param>
        /// <param name="itemInfo">Item information.</param>
        protected virtual void UpdateExpanderView(View view, TreeViewItemInfoBase itemInfo)
        {
            // Templated expanders are bound to the node only when it has children. Leaf expanders
            // keep their previous binding context.
            if (this.TreeView.ExpanderTemplate != null && itemInfo.Node.HasChildNodes)
            {
                view.BindingContext = itemInfo.Node;
            }

            var expanderView = view as SfExpanderViewLabel;
            var expanderpos = this.TreeView.ExpanderPosition;

            if (expanderView != null)
            {
                if (itemInfo.Node.HasChildNodes)
                {
                    bool isRightToLeft = itemInfo.TreeView.IsRTL;
                    if (isRightToLeft)
                    {
                        // In right-to-left layout the configured position is mirrored before a
                        // glyph is chosen, so only the collapsed glyph depends on the side.
                        expanderpos = expanderpos == TreeViewExpanderPosition.End
                            ? TreeViewExpanderPosition.Start : TreeViewExpanderPosition.End;
                    }
                    if (expanderpos == TreeViewExpanderPosition.End)
                    {
                        expanderView.Text = itemInfo.Node.IsExpanded ? "\xe705" : "\xe707";
                    }
                    else
                    {
                        expanderView.Text = itemInfo.Node.IsExpanded ? "\xe705" : "\xe706";
                    }
                }

                // The colour is reapplied on every update, including leaf nodes whose text is left
                // unchanged.
                expanderView.TextColor = expanderView.ExpanderColor;
            }
        }

        /// <summary>
        /// Updates the content view.
        /// </summary>
        /// <param name="view">View.</param>
        /// <param name="itemInfo">Item information.</param>
        protected virtual void UpdateContentView(View view, TreeViewItemInfoBase itemInfo)
        {
            var treeView = itemInfo.TreeView;

            if (treeView.ItemTemplate != null)
            {
                view.BindingContext = GetViewBindingContext(itemInfo);
            }


            // The default label's text and colour are set only without an ItemsSource. With an
            // ItemsSource, the content depends on the template and its binding context.
            if (treeView.ItemsSource == null)
            {
                var labelView = view as SfTreeViewItemLabel;

                if (labelView != null)
                {
                    labelView.Text = itemInfo?.Node?.Content?.ToString();

                    if (itemInfo != null)
                    {
                        // Selected rows use the tree view's SelectionForeground. Others fall back
                        // to the label's own ContentForegroundColor.
                        labelView.TextColor = itemInfo.IsSelectedItem ? this.TreeView.SelectionForeground : labelView.ContentForegroundColor;
                    }
                }
            }
        }

        protected virtual View CreateExpanderView(TreeViewItemInfoBase itemInfo)
        {
            View? view = null;
            var expanderpos = itemInfo.TreeView.ExpanderPosition;

            // Checked before the templates, so a loading node always shows the progress indicator,
            // even when an ExpanderTemplate is set.
            if (itemInfo.Node.ShowExpanderAnimation)
            {
                return CreateProgressIndicatorView(itemInfo);
            }
            if (this.TreeView.ExpanderTemplate == null)
            {
                // The default expander is a fixed 32 by 32 glyph label. Its initial glyph follows
                // ExpanderPosition only, and UpdateExpanderView later sets the final glyph for
                // right-to-left layout and expansion state.
                view = new SfExpanderViewLabel
                {
                    Text = expanderpos == TreeViewExpanderPosition.End ? "\xE707" : "\xE706",

                    FontFamily = "MauiMaterialAssets",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 32,
                    WidthRequest = 32,
                    Margin = new Thickness(0, 8)
                };
            }
            else
            {
                var template = this.TreeView.GetDataTemplate(itemInfo, true);
                // The template is recorded on the node view even when it is null, so a later
                // comparison in RefreshExpanderAndContentView sees the real current template.
                itemInfo.TreeNodeView.ExpanderTemplate = template;

                if (template == null)
                {
                    // A null template leaves the expander view with no content.
                    return null;
                }

                object content = template.CreateContent();
                view = content as View;
            }

            return view;
        }

        protected virtual View CreateContentView(TreeViewItemInfoBase itemInfo)
        {
            View? view = null;

            if (this.TreeView.ItemTemplate == null)
            {
                // The default content is a vertically centred label, filled later with the node
                // content's ToString text by UpdateContentView.
                view = new SfTreeViewItemLabel()
                {

                    VerticalOptions = LayoutOptions.Center,
                    LineHeight = 1.2,
                    CharacterSpacing = 0.15,
                };

                view.Margin = new Thickness(5, 0, 0, 0);
            }
            else
            {
                var template = this.TreeView.GetDataTemplate(itemInfo, false);
                // Recorded, even when null, for the template comparison in
                // RefreshExpanderAndContentView before the content view is swapped.
                itemInfo.TreeNodeView.ContentViewTemplate = template;

                if (template == null)
                {
                    return null;
                }

                object content = template.CreateContent();
                view = content as View;
            }

            return view;
        }

        private void UpdateTreeNodeView(TreeViewNode node, TreeNodeView nodeView)
        {
            if (node != null)
            {
                // Visibility, expander glyph and content are refreshed from the node held by the
                // view's own item info.
                UpdateExpanderVisibility(nodeView.ExpanderView, nodeView.TreeViewItemInfo.Node, this.TreeView);
                UpdateExpanderView(nodeView.ExpanderView.Content, nodeView.TreeViewItemInfo);
                UpdateContentView(nodeView.ContentView.Content, nodeView.TreeViewItemInfo);
            }
        }

        private void CreateEmptyViewUI(object view, TreeViewItemInfoBase itemInfo)
        {
            if (view != null && itemInfo.Element != null)
            {
                var content = view as View;

                if (content != null)
                {
                    // A View that is already hosted by another TreeViewItem is detached first, so
                    // the same empty view can move to this element.
                    if (content != null && content.Parent != null && content.Parent is TreeViewItem element && element != null)
                    {
                        element.Remove(content);
                    }

                    itemInfo.Element.Content = content;
                }
                else
                {
                    // Any non-View empty view is shown as text through its ToString result in a
                    // styled label.
                    var viewLabel = new EmptyViewLabel(itemInfo.Element) { Style = new Style(typeof(EmptyViewLabel)), Text = view.ToString() };
                    itemInfo.Element.Content = viewLabel;
                    viewLabel = null;
                }
            }
        }
    }
}
