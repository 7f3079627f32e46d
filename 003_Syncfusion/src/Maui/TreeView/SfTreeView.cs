namespace Syncfusion.Maui.TreeView
{
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;
    using Microsoft.Maui.Handlers;
    using Syncfusion.Licensing;
    using Syncfusion.Maui.Core;
    using Syncfusion.Maui.Core.Internals;
    using Syncfusion.Maui.Themes;
    using Syncfusion.TreeView.Engine;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Platform;
    using Microsoft.Maui.Controls.PlatformConfiguration;
    using Microsoft.Maui.ApplicationModel;

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Input;
#if IOS
    using UIKit;
#endif
    using Syncfusion.Maui.GridCommon.ScrollAxis;
    using System.Collections.Specialized;
    using Syncfusion.Maui.GridCommon.Utility;
    using System.Globalization;

    /// <summary>
    /// Represents the structure of the tree, which contains a collection of nodes.
    /// </summary>
    /// <example>
    /// <code>
    ///    public class MainPage : ContentPage
    ///    {
    ///        SfTreeView treeView;
    ///        public MainPage()
    ///        {
    ///            treeView = new SfTreeView();
    ///            //Create an object of ViewModel
    ///            ViewModel viewModel = new ViewModel();
    ///            //Set it as binding context
    ///            treeView.BindingContext = viewModel;
    ///            //Bind the ItemsSource
    ///            treeView.ItemsSource = viewModel.Employees;
    ///            //Set the binding path to get child nodes
    ///            treeView.ChildPropertyName = "Subordinates";
    ///            //Set the ItemTemplate
    ///            treeView.ItemTemplate = new DataTemplate(() =>
    ///            {
    ///                Label label = new Label();
    ///                label.HorizontalOptions = LayoutOptions.Start;
    ///                label.VerticalOptions = LayoutOptions.Center;
    ///                label.FontSize = 14;
    ///                label.Padding = new Thickness(5, 0, 0, 0);
    ///                label.SetBinding(Label.TextProperty, "Name");
    ///                return label;
    ///            });
    ///            this.Content = treeView;
    ///        }
    ///    }
    /// </code>
    /// </example>
    [DesignTimeVisible(true)]
    public class SfTreeView : SfView, ITreeCollectionView, IKeyboardListener, IParentThemeElement
    {
        #region Fields

        /// <summary>
        /// Set in MeasureContent to the width constraint after any unconstrained width is replaced
        /// by the screen width.
        /// </summary>
        internal double AvailableWidth;

        /// <summary>
        /// Set in MeasureContent to the height constraint after any unconstrained height is
        /// replaced by the screen height.
        /// </summary>
        internal double AvailableHeight;

        /// <summary>
        /// Identifies the <see cref="AutoExpandMode"/> bindable property.
        /// </summary>
        public static readonly BindableProperty AutoExpandModeProperty =
            BindableProperty.Create(nameof(AutoExpandMode), typeof(TreeViewAutoExpandMode), typeof(SfTreeView), TreeViewAutoExpandMode.None);

        /// <summary>
        /// Identifies the <see cref="NodePopulationModeProperty"/> bindable property.
        /// </summary>
        public static readonly BindableProperty NodePopulationModeProperty = BindableProperty.Create(nameof(NodePopulationMode), typeof(TreeNodePopulationMode), typeof(SfTreeView), TreeNodePopulationMode.OnDemand);

        /// <summary>
        /// Identifies the <see cref="NotificationSubscriptionMode"/> bindable property.
        /// </summary>
        public static readonly BindableProperty NotificationSubscriptionModeProperty = BindableProperty.Create(nameof(NotificationSubscriptionMode), typeof(TreeViewNotificationSubscriptionMode), typeof(SfTreeView), TreeViewNotificationSubscriptionMode.None);

        /// <summary>
        /// Identifies the <see cref="ExpanderPosition"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ExpanderPositionProperty =
            BindableProperty.Create(nameof(ExpanderPosition), typeof(TreeViewExpanderPosition), typeof(SfTreeView), TreeViewExpanderPosition.Start, propertyChanged: OnExpanderPositionchanged);

        /// <summary>
        /// Identifies the <see cref="ItemTemplate"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfTreeView), null, propertyChanged: OnItemTemplateChanged);

        /// <summary>
        /// Identifies the <see cref="ExpanderTemplate"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ExpanderTemplateProperty =
            BindableProperty.Create(nameof(ExpanderTemplate), typeof(DataTemplate), typeof(SfTreeView), null, propertyChanged: OnExpanderTemplateChanged);

        /// <summary>
        /// Identifies the <see cref="ItemsSource"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfTreeView), null, propertyChanged: OnItemsSourceChanged);

        /// <summary>
        /// Identifies the <see cref="Indentation"/> bindable property.
        /// </summary>
        public static readonly BindableProperty IndentationProperty =
            BindableProperty.Create(nameof(Indentation), typeof(double), typeof(SfTreeView), 30d, propertyChanged: OnIndentationChanged);

        /// <summary>
        /// Identifies the <see cref="ExpanderWidth"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ExpanderWidthProperty =
            BindableProperty.Create(nameof(ExpanderWidth), typeof(double), typeof(SfTreeView), 32.0, propertyChanged: OnExpanderWidthChanged);

        /// <summary>
        /// Identifies the <see cref="ItemHeight"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ItemHeightProperty =
            BindableProperty.Create(nameof(ItemHeight), typeof(double), typeof(SfTreeView), 48d, propertyChanged: OnItemHeightPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="ChildPropertyName"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ChildPropertyNameProperty =
            BindableProperty.Create(nameof(ChildPropertyName), typeof(string), typeof(SfTreeView), string.Empty, propertyChanged: OnChildPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="HierarchyPropertyDescriptors"/> bindable property.
        /// </summary>
        public static readonly BindableProperty HierarchyPropertyDescriptorsProperty =
            BindableProperty.Create(nameof(HierarchyPropertyDescriptors), typeof(HierarchyPropertyDescriptors), typeof(SfTreeView), null, propertyChanged: OnHierarchyPropertyDescriptorsChanged);

        /// <summary>
        /// Identifies the <see cref="Nodes"/> bindable property.
        /// </summary>
        public static readonly BindableProperty NodesProperty =
            BindableProperty.Create(nameof(Nodes), typeof(TreeViewNodeCollection), typeof(SfTreeView), null, propertyChanged: OnNodesChanged, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Identifies the <see cref="FullRowSelect"/> bindable property.
        /// </summary>
        public static readonly BindableProperty FullRowSelectProperty =
            BindableProperty.Create(nameof(FullRowSelect), typeof(bool), typeof(SfTreeView), false, propertyChanged: OnFullRowSelectChanged);

        /// <summary>
        /// Identifies the <see cref="SelectionMode"/> bindable property.
        /// </summary>
        public static readonly BindableProperty SelectionModeProperty =
            BindableProperty.Create(nameof(SelectionMode), typeof(TreeViewSelectionMode), typeof(SfTreeView), TreeViewSelectionMode.Single, propertyChanged: OnSelectionModeChanged);

        /// <summary>
        /// Identifies the <see cref="SelectedItems"/> bindable property.
        /// </summary>
        public static readonly BindableProperty SelectedItemsProperty =
            BindableProperty.Create(nameof(SelectedItems), typeof(ObservableCollection<object>), typeof(SfTreeView), null, propertyChanged: OnSelectedItemsChanged, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Identifies the <see cref="CurrentItem"/> bindable property.
        /// </summary>
        public static readonly BindableProperty CurrentItemProperty =
            BindableProperty.Create(nameof(CurrentItem), typeof(object), typeof(SfTreeView), null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnCurrentItemChanged);

        /// <summary>
        /// Identifies the <see cref="SelectedItem"/> bindable property.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfTreeView), null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);

        /// <summary>
        /// Identifies the <see cref="SelectionBackground"/> bindable property.
        /// </summary>
        public static readonly BindableProperty SelectionBackgroundProperty =
            BindableProperty.Create(nameof(SelectionBackground), typeof(Brush), typeof(SfTreeView), new SolidColorBrush(Color.FromArgb("#EADDFF")), propertyChanged: OnSelectionBackgroundChanged);

        /// <summary>
        /// Identifies the <see cref="SelectionForeground"/> bindable property.
        /// </summary>
        public static readonly BindableProperty SelectionForegroundProperty =
            BindableProperty.Create(nameof(SelectionForeground), typeof(Color), typeof(SfTreeView), Color.FromArgb("#1C1B1F"), propertyChanged: OnSelectionForegroundChanged);

        /// <summary>
        /// Identifies the <see cref="ItemTemplateContextType"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ItemTemplateContextTypeProperty =
            BindableProperty.Create(nameof(ItemTemplateContextType), typeof(ItemTemplateContextType), typeof(SfTreeView), ItemTemplateContextType.Item, propertyChanged: OnItemTemplateContextTypeChanged);

        /// <summary>
        /// Identifies the <see cref="VerticalScrollBarVisibility"/> bindable property.
        /// </summary>
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty =
          BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(SfTreeView), ScrollBarVisibility.Default, propertyChanged: OnVerticalScrollBarVisibilityChanged);

        /// <summary>
        /// Identifies the <see cref="HorizontalScrollBarVisibility"/> bindable property.
        /// </summary>
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty =
            BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(SfTreeView), ScrollBarVisibility.Default, propertyChanged: OnHorizontalScrollBarVisibilityChanged);

        /// <summary>
        /// Identifies the <see cref="ExpandActionTarget"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ExpandActionTargetProperty =
            BindableProperty.Create(nameof(ExpandActionTarget), typeof(TreeViewExpandActionTarget), typeof(SfTreeView), TreeViewExpandActionTarget.Expander);

        /// <summary>
        /// Identifies the <see cref="LongPressCommand"/> bindable property.
        /// </summary>
        public static readonly BindableProperty LongPressCommandProperty =
            BindableProperty.Create(nameof(LongPressCommand), typeof(ICommand), typeof(SfTreeView), null, BindingMode.OneWay);

        /// <summary>
        /// Identifies the <see cref="TapCommand"/> bindable property.
        /// </summary>
        public static readonly BindableProperty TapCommandProperty =
            BindableProperty.Create(nameof(TapCommand), typeof(ICommand), typeof(SfTreeView), null, BindingMode.OneWay);

        /// <summary>
        /// Identifies the <see cref="RightTapCommand"/> bindable property.
        /// </summary>
        public static readonly BindableProperty RightTapCommandProperty =
            BindableProperty.Create(nameof(RightTapCommand), typeof(ICommand), typeof(SfTreeView), null, BindingMode.OneWay);

        /// <summary>
        /// Identifies the <see cref="ExpandCommand"/> bindable property.
        /// </summary>
        public static readonly BindableProperty ExpandCommandProperty =
            BindableProperty.Create(nameof(ExpandCommand), typeof(ICommand), typeof(SfTreeView), null, BindingMode.OneWay);

        /// <summary>
        /// Identifies the <see cref="CollapseCommand"/> bindable property.
        /// </summary>
        public static readonly BindableProperty CollapseCommandProperty =
            BindableProperty.Create(nameof(CollapseCommand), typeof(ICommand), typeof(SfTreeView), null, BindingMode.OneWay);

        /// <summary>
        /// Identifies the <see cref="IsAnimationEnabled"/> bindable property.
        /// </summary>
        public static readonly BindableProperty IsAnimationEnabledProperty =
            BindableProperty.Create(nameof(IsAnimationEnabled), typeof(bool), typeof(SfTreeView), false);

        /// <summary>
        /// Identifies the <see cref="CheckedItems"/> bindable property.
        /// </summary>
        public static readonly BindableProperty CheckedItemsProperty =
            BindableProperty.Create(nameof(CheckedItems), typeof(ObservableCollection<object>), typeof(SfTreeView), null, BindingMode.OneWay);

        /// <summary>
        /// Identifies the <see cref="CheckBoxMode"/> bindable property.
        /// </summary>
        public static readonly BindableProperty CheckBoxModeProperty =
            BindableProperty.Create(nameof(CheckBoxMode), typeof(TreeNodeCheckBoxMode), typeof(SfTreeView), TreeNodeCheckBoxMode.Individual);

        /// <summary>
        /// Identifies the <see cref="LoadOnDemandCommand"/> bindable property.
        /// </summary>
        public static readonly BindableProperty LoadOnDemandCommandProperty =
            BindableProperty.Create(nameof(LoadOnDemandCommand), typeof(ICommand), typeof(SfTreeView), null, BindingMode.OneWay, propertyChanged: OnLoadOnDemandCommandChanged);

        /// <summary>
        /// Identifies the <see cref="EnableHorizontalScrolling"/> bindable property.
        /// </summary>
        public static readonly BindableProperty EnableHorizontalScrollingProperty =
            BindableProperty.Create(nameof(EnableHorizontalScrolling), typeof(bool), typeof(SfTreeView), false, propertyChanged: OnEnableHorizontalScrollingChanged);

        /// <summary>
        /// Identifies the <see cref="NodeSizeMode"/> bindable property.
        /// </summary>
        public static readonly BindableProperty NodeSizeModeProperty =
            BindableProperty.Create(nameof(NodeSizeMode), typeof(TreeViewNodeSizeMode), typeof(SfTreeView), TreeViewNodeSizeMode.None, propertyChanged: OnNodeSizeModeChanged);

        /// <summary>
        /// Identifies the <see cref="AllowDragging"/> bindable property.
        /// </summary>
        public static readonly BindableProperty AllowDraggingProperty =
            BindableProperty.Create(nameof(AllowDragging), typeof(bool), typeof(SfTreeView), false, BindingMode.TwoWay);

        /// <summary>
        /// Identifies the <see cref="DragItemTemplate"/> bindable property.
        /// </summary>
        public static readonly BindableProperty DragItemTemplateProperty =
            BindableProperty.Create(nameof(DragItemTemplate), typeof(DataTemplate), typeof(SfTreeView), null);

        /// <summary>
        /// Identifies the <see cref="EmptyView"/> bindable property.
        /// </summary>
        public static readonly BindableProperty EmptyViewProperty =
            BindableProperty.Create(nameof(EmptyView), typeof(object), typeof(SfTreeView), null, propertyChanged: OnEmptyViewChanged);

        /// <summary>
        /// Identifies the <see cref="EmptyViewTemplate"/> bindable property.
        /// </summary>
        public static readonly BindableProperty EmptyViewTemplateProperty =
            BindableProperty.Create(nameof(EmptyViewTemplate), typeof(DataTemplate), typeof(SfTreeView), null, propertyChanged: OnEmptyViewTemplateChanged);

        /// <summary>
        /// Identifies the <see cref="SortDescriptors"/> bindable property.
        /// </summary>
        public static readonly BindableProperty SortDescriptorsProperty =
            BindableProperty.Create(nameof(SortDescriptors), typeof(ObservableCollection<SortDescriptor>), typeof(SfTreeView), null, propertyChanged: OnSortDescriptorsPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="EnableLiquidGlassEffect"/> bindable property.
        /// </summary>
        public static readonly BindableProperty EnableLiquidGlassEffectProperty =
            BindableProperty.Create(nameof(EnableLiquidGlassEffect), typeof(bool), typeof(SfTreeView), false, BindingMode.OneWay, propertyChanged: OnEnableLiquidGlassEffectChanged);

        /// <summary>
        /// Identifies the <see cref="FilterText"/> bindable property.
        /// </summary>
        public static readonly BindableProperty FilterTextProperty =
            BindableProperty.Create(nameof(FilterText), typeof(string), typeof(SfTreeView), string.Empty, propertyChanged: OnFilterPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="FilterMode"/> bindable property.
        /// </summary>
        public static readonly BindableProperty FilterModeProperty =
            BindableProperty.Create(nameof(FilterMode), typeof(TreeViewFilterMode), typeof(SfTreeView), TreeViewFilterMode.None, propertyChanged: OnFilterPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="FilterPath"/> bindable property.
        /// </summary>
        public static readonly BindableProperty FilterPathProperty =
            BindableProperty.Create(nameof(FilterPath), typeof(string), typeof(SfTreeView), string.Empty, propertyChanged: OnFilterPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="FilterPaths"/> bindable property.
        /// </summary>
        public static readonly BindableProperty FilterPathsProperty =
            BindableProperty.Create(nameof(FilterPaths), typeof(List<string>), typeof(SfTreeView), null, propertyChanged: OnFilterPropertyChanged);

        /// <summary>
        /// Identifies the <see cref="FilterPredicate"/> bindable property.
        /// </summary>
        public static readonly BindableProperty FilterPredicateProperty =
            BindableProperty.Create(nameof(FilterPredicate), typeof(Predicate<object>), typeof(SfTreeView), null);

        /// <summary>
        /// Identifies the <see cref="AutoExpandOnFilter"/> bindable property.
        /// </summary>
        public static readonly BindableProperty AutoExpandOnFilterProperty =
            BindableProperty.Create(nameof(AutoExpandOnFilter), typeof(bool), typeof(SfTreeView), false);

        /// <summary>
        /// Identifies the <see cref="SelectionGesture"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty SelectionGestureProperty =
            BindableProperty.Create(nameof(SelectionGesture), typeof(TreeViewTouchGesture), typeof(SfTreeView), TreeViewTouchGesture.Tap);

        /// <summary>
        /// Identifies the <see cref="RippleColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty RippleColorProperty =
            BindableProperty.Create(nameof(RippleColor), typeof(Brush), typeof(SfTreeView), new SolidColorBrush(Color.FromRgba("#49454F1F")));

        /// <summary>
        /// Identifies the <see cref="PointOverColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty PointOverColorProperty =
            BindableProperty.Create(nameof(PointOverColor), typeof(Brush), typeof(SfTreeView), new SolidColorBrush(Color.FromRgba("#49454F14")));

        /// <summary>
        /// Identifies the <see cref="FocusBorderColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty FocusBorderColorProperty =
            BindableProperty.Create(nameof(FocusBorderColor), typeof(Color), typeof(SfTreeView), Color.FromArgb("#000000"), propertyChanged: OnFocusBorderColorChanged);

        /// <summary>
        /// Identifies the <see cref="FocusBorderThickness"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty FocusBorderThicknessProperty =
            BindableProperty.Create(nameof(FocusBorderThickness), typeof(double), typeof(SfTreeView), 1.2d, propertyChanged: OnFocusBorderThicknessChanged);

        /// <summary>
        /// Identifies the <see cref="ProgressIndicatorColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty ProgressIndicatorColorProperty =
            BindableProperty.Create(nameof(ProgressIndicatorColor), typeof(Color), typeof(SfTreeView), Color.FromArgb("#6750A4"));

        /// <summary>
        /// Identifies the <see cref="RippleAnimationDuration"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty RippleAnimationDurationProperty =
            BindableProperty.Create(nameof(RippleAnimationDuration), typeof(double), typeof(SfTreeView), 200.0);

        /// <summary>
        /// Identifies the <see cref="DrawLineColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty DrawLineColorProperty =
            BindableProperty.Create(nameof(DrawLineColor), typeof(Color), typeof(SfTreeView), Color.FromArgb("#6750A4"));

        /// <summary>
        /// Identifies the <see cref="TargetNodeBackgroundColor"/> bindable property.
        /// </summary>
        internal static readonly BindableProperty TargetNodeBackgroundProperty =
            BindableProperty.Create(nameof(TargetNodeBackgroundColor), typeof(Brush), typeof(SfTreeView), new SolidColorBrush(Color.FromArgb("#F7F2FB")));

        /// <summary>
        /// Holds the semantic description of the tree.
        /// </summary>
        private string semanticDescription;

        /// <summary>
        /// Specifies whether the treeview content is loaded or not.
        /// </summary>
        internal bool IsViewLoaded = false;

        /// <summary>
        /// Specifies whether the native scroll view content is loaded or not.
        /// </summary>
        internal bool IsNativeScrollViewLoaded = false;

        /// <summary>Specifies whether the property changed is internal or not.</summary>
        internal bool IsInternalPropertyChanged = false;

        /// <summary>
        /// Indicates whether the flow direction determined horizontal scrolling.
        /// </summary>
        internal bool IsRTL = false;

        /// <summary>
        /// Stores the auto scroller to auto scrolling while dragging an item.
        /// </summary>
        private AutoScroller autoScroller;

        private DragAndDropController dragDropController;

        /// <summary>
        /// Once a sort has been applied, further sorting is skipped until the view is loaded.
        /// </summary>
        private bool isSortApplied;

        /// <summary>
        /// True means that the next filter pass with AutoExpandOnFilter records the expansion state
        /// before expanding anything. It is set back to true when the filter is cleared or the
        /// source changes.
        /// </summary>
        private bool isNeedToRestoreExpandedStates = true;

        /// <summary>
        /// Created on the first filter pass.
        /// </summary>
        private AutoExpandManager autoExpandManager;
        /// <summary>
        /// Created on the first filter pass with room for 10000 entries, and emptied when the
        /// filter is cleared.
        /// </summary>
        private NodeTextCache nodeTextCache;
        /// <summary>
        /// Created the first time a filter result is applied to the nodes.
        /// </summary>
        private FilterVisibilityManager filterVisibilityManager;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SfTreeView"/> class.
        /// </summary>
        public SfTreeView()
        {
            // The license check runs before any property is set.
            this.ValidateLicense(false);
            // SortDescriptors, FilterPaths and FilteredItems are created before Nodes. Assigning
            // Nodes may sort, and property callbacks may filter, and both read these collections.
            SortDescriptors = new ObservableCollection<SortDescriptor>();
            // Setting FilterPaths fires OnFilterPropertyChanged. ApplyFilter returns early because
            // the view is not loaded yet.
            FilterPaths = new List<string>();
            FilteredItems = new ObservableCollection<object>();

            // Assigning Nodes fires OnNodesChanged, which builds the unbound view while
            // LayoutManager and TreeNodeContainer are still null.
            this.Nodes = new TreeViewNodeCollection(null);
            this.HierarchyPropertyDescriptors = new HierarchyPropertyDescriptors();
            // Assigning SelectedItems subscribes to its changes. Until InitializeTreeView creates
            // the SelectionController, those changes are ignored.
            this.SelectedItems = new ObservableCollection<object>();
            // CheckedItems has no change callback. It is read when a bound view is created.
            this.CheckedItems = new ObservableCollection<object>();
            this.AddKeyboardListener(this);
            // Builds the layout manager, the controllers and the scroll view container. It must
            // run after the collections above and before the theme resources are applied.
            this.InitializeTreeView();
            // The dynamic resources replace the default values of these internal properties once
            // the theme dictionary provides the keys.
            this.SetDynamicResource(SfTreeView.FocusBorderColorProperty, "SfTreeViewFocusedTreeViewItemStroke");
            this.SetDynamicResource(SfTreeView.FocusBorderThicknessProperty, "SfTreeViewFocusedTreeViewItemStrokeThickness");
            this.SetDynamicResource(SfTreeView.PointOverColorProperty, "SfTreeViewHoverTreeViewItemBackground");
            this.SetDynamicResource(SfTreeView.RippleColorProperty, "SfTreeViewRippleBackground");
            this.SetDynamicResource(SfTreeView.RippleAnimationDurationProperty, "SfTreeViewRippleDuration");
            this.SetDynamicResource(SfTreeView.ProgressIndicatorColorProperty, "SfTreeViewNormalLoadMoreIndicatorColor");

            /* Initialize the tree view themes.*/
            ThemeElement.InitializeThemeResources(this, "SfTreeViewTheme");
            this.IsLayoutControl = true;
        }

        #endregion

        #region Events

        /// <summary>
        /// This event occurs after loading the tree.
        /// </summary>
        public event EventHandler<TreeViewLoadedEventArgs> Loaded;

        /// <summary>
        /// Occurs when the node in a tree view is collapsing.
        /// </summary>
        public event EventHandler<NodeExpandingCollapsingEventArgs> NodeCollapsing;

        /// <summary>
        /// Occurs when the node in a tree view is expanding.
        /// </summary>
        public event EventHandler<NodeExpandingCollapsingEventArgs> NodeExpanding;

        /// <summary>
        /// Occurs after the node is collapsed.
        /// </summary>
        public event EventHandler<NodeExpandedCollapsedEventArgs> NodeCollapsed;

        /// <summary>
        /// Occurs after the node is expanded.
        /// </summary>
        public event EventHandler<NodeExpandedCollapsedEventArgs> NodeExpanded;

        /// <summary>
        /// This event occurs while changing the selected item.
        /// </summary>
        public event EventHandler<ItemSelectionChangingEventArgs> SelectionChanging;

        /// <summary>
        /// This event occurs after changing the selected item.
        /// </summary>
        public event EventHandler<ItemSelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// This event is raised when SfTreeView Item was touched.
        /// </summary>
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        /// <summary>
        /// This event is raised when SfTreeView Item was right clicked.
        /// </summary>
        public event EventHandler<ItemRightTappedEventArgs> ItemRightTapped;

        /// <summary>
        /// This event is raised when SfTreeView Item was touched in two times.
        /// </summary>
        public event EventHandler<ItemDoubleTappedEventArgs> ItemDoubleTapped;

        /// <summary>
        /// This event is raised when event is raised when SfTreeView Item was long pressed.
        /// </summary>
        public event EventHandler<ItemLongPressEventArgs> ItemLongPress;

        /// <summary>
        /// This event is raised for each item and occurs when trying to get their bound datas.
        /// </summary>
        public event EventHandler<QueryNodeSizeEventArgs> QueryNodeSize;

        /// <summary>
        /// This event occurs after node checked changed.
        /// </summary>
        public event EventHandler<NodeCheckedEventArgs> NodeChecked;

        /// <summary>
        /// This event is raised when key is down.
        /// </summary>
        public event EventHandler<KeyPressEventArgs> KeyDown;

        /// <summary>
        /// This event is raised when the item is dragging.
        /// </summary>
        public event EventHandler<ItemDraggingEventArgs> ItemDragging;

        /// <summary>
        /// Occurs when the filter is being applied, allowing cancellation of filtering.
        /// </summary>
        public event EventHandler<FilteringEventArgs> Filtering;

        /// <summary>
        /// Occurs after items have been filtered or the filter has been removed.
        /// </summary>
        public event EventHandler<FilteredEventArgs> Filtered;
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the long press command.
        /// </summary>
        /// <remarks>
        /// Supported parameter is <see cref="TreeViewNode"/>. 
        /// </remarks>
        public ICommand LongPressCommand
        {
            get { return (ICommand)GetValue(LongPressCommandProperty); }
            set { SetValue(LongPressCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the tap command.
        /// </summary>
        /// <remarks>
        /// Supported parameter is <see cref="TreeViewNode"/>.
        /// </remarks> 
        public ICommand TapCommand
        {
            get { return (ICommand)GetValue(TapCommandProperty); }
            set { SetValue(TapCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the right tap command.
        /// </summary>
        /// <remarks>
        /// Supported parameter is <see cref="TreeViewNode"/>.
        /// </remarks> 
        public ICommand RightTapCommand
        {
            get { return (ICommand)GetValue(RightTapCommandProperty); }
            set { SetValue(RightTapCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the expand command.
        /// </summary>
        /// <remarks>
        /// Supported parameter is <see cref="TreeViewNode"/>.
        /// </remarks> 
        public ICommand ExpandCommand
        {
            get { return (ICommand)GetValue(ExpandCommandProperty); }
            set { SetValue(ExpandCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the collapse command.
        /// </summary>
        /// <remarks>
        /// Supported parameter is <see cref="TreeViewNode"/>.
        /// </remarks> 
        public ICommand CollapseCommand
        {
            get { return (ICommand)GetValue(CollapseCommandProperty); }
            set { SetValue(CollapseCommandProperty, value); }
        }

        /// <summary>
        /// Gets or sets the load on demand command.
        /// </summary>
        /// <remarks>
        /// Supported parameter is <see cref="TreeViewNode"/>.
        /// </remarks> 
        public ICommand LoadOnDemandCommand
        {
            get { return (ICommand)GetValue(LoadOnDemandCommandProperty); }
            set { SetValue(LoadOnDemandCommandProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets a value of auto expand mode.
        /// </summary>
        /// <value>This is the <see cref="TreeViewAutoExpandMode"/> field.</value>
        public TreeViewAutoExpandMode AutoExpandMode
        {
            get { return (TreeViewAutoExpandMode)GetValue(AutoExpandModeProperty); }
            set { SetValue(AutoExpandModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the property change notification subscription mode of treeview. 
        /// This property allows you to specify whether Node's notifications are to be subscribed or not.
        /// </summary>
        /// <value>This is the <see cref="TreeViewNotificationSubscriptionMode"/> field.</value>
        public TreeViewNotificationSubscriptionMode NotificationSubscriptionMode
        {
            get { return (TreeViewNotificationSubscriptionMode)GetValue(NotificationSubscriptionModeProperty); }
            set { SetValue(NotificationSubscriptionModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the position of an expanding icon.
        /// </summary>
        /// <value>
        /// The position type that can be set to any of the <see cref="TreeViewExpanderPosition"/> value.
        /// </value>
        /// <remarks>
        /// Possible values,
        /// 
        /// Start - This is used to set the TextAlignment within the tree view item.
        /// 
        /// End - This is used to set the TextAlignment within the tree view item.
        /// </remarks>
        public TreeViewExpanderPosition ExpanderPosition
        {
            get { return (TreeViewExpanderPosition)GetValue(ExpanderPositionProperty); }
            set { SetValue(ExpanderPositionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the data template for item elements.
        /// </summary>
        /// <value>The template that describes what an item looks like in the tree view.</value>
        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the data template for the expander node.
        /// </summary>
        /// <value>The template that describes what an item looks like in the tree view expander node.</value>
        public DataTemplate ExpanderTemplate
        {
            get { return (DataTemplate)GetValue(ExpanderTemplateProperty); }
            set { SetValue(ExpanderTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets a collection that is used to generate the tree view.
        /// </summary>
        /// <value>A collection of objects that are used to generate item elements.</value>
        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating indentation space between child nodes.
        /// </summary>
        /// <value>A number of pixels to be indented.</value>
        public double Indentation
        {
            get { return (double)GetValue(IndentationProperty); }
            set { SetValue(IndentationProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating amount of space to be displayed to the left of a single level tree view node.
        /// </summary>
        /// <value>A number of pixels to be displayed to the left of and node.</value>
        public double ExpanderWidth
        {
            get { return (double)GetValue(ExpanderWidthProperty); }
            set { SetValue(ExpanderWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating height of tree view node.
        /// </summary>
        /// <value>A number of pixels to be displayed as node height.</value>
        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets the binding path to the child property.
        /// </summary>
        /// <value>The binding path to the child property.</value>
        /// <remarks>
        /// Supported binding path formats are,
        /// 
        /// Single level binding in collection - YourItemsSourcePropertyName.
        /// 
        /// Nested level binding in collection - YourItemsSourcePropertyName[Index].YourDescendantsPropertyName.
        /// 
        /// Single level commond + Multiple level binding in collection - YourItemsSourcePropertyName[CommonProperty = CommonName].YourDescendantsPropertyName.
        /// 
        /// Multiple level common + Multiple level binding in collection - YourItemsSourcePropertyName[CommonProperty = CommonName].YourDescendantsPropertyName[CommonProeprty = CommonName].YourDecendantsProperyName.
        /// </remarks>
        public string ChildPropertyName
        {
            get { return (string)GetValue(ChildPropertyNameProperty); }
            set { SetValue(ChildPropertyNameProperty, value); }
        }

        /// <summary>
        /// Gets or sets the collection instance that holds the CommonPropertyName-PropertyDescriptor paired collection.
        /// </summary>
        /// <value>The collection holding the CommonPropertyName-PropertyDescriptor to get the child.</value>
        /// <remarks>
        /// This property is mutually exclusive with the <see cref="SfTreeView.ChildPropertyName"/> property.
        /// </remarks>
        public HierarchyPropertyDescriptors HierarchyPropertyDescriptors
        {
            get { return (HierarchyPropertyDescriptors)GetValue(HierarchyPropertyDescriptorsProperty); }
            set { SetValue(HierarchyPropertyDescriptorsProperty, value); }
        }

        /// <summary>
        /// Gets a value indicating nodes in a tree view.
        /// </summary>
        /// <value>A collection of node items.</value>
        public TreeViewNodeCollection Nodes
        {
            get { return (TreeViewNodeCollection)GetValue(NodesProperty); }
            set { SetValue(NodesProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value to indicate whether node selection should occur when a touch interaction occurs on any part of the node item.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if node selection should occur when a touch interaction occurs on any part of the node item, 
        /// otherwise <see langword="false"/>.
        /// </value>
        public bool FullRowSelect
        {
            get { return (bool)GetValue(FullRowSelectProperty); }
            set { SetValue(FullRowSelectProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether nodes can be selected.
        /// </summary>
        /// <value>It specifies whether nodes can be selected.</value>
        public TreeViewSelectionMode SelectionMode
        {
            get { return (TreeViewSelectionMode)GetValue(SelectionModeProperty); }
            set { SetValue(SelectionModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating collection of selected node items.
        /// </summary>
        /// <value>The collection of selected nodes.</value>
        public ObservableCollection<object> SelectedItems
        {
            get { return (ObservableCollection<object>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the current item.
        /// </summary>
        /// <value>
        /// This is a <see cref="TreeViewNode"/> field.
        /// </value>
        public object CurrentItem
        {
            get { return GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating the selected node item.
        /// </summary>
        /// <value>This is a <see cref="TreeViewNode"/> field.</value>
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>
        /// Gets or sets the background for the selected tree view node.
        /// </summary>
        /// <value>The <see cref="Brush"/> that specifies the background.</value>
        public Brush SelectionBackground
        {
            get { return (Brush)GetValue(SelectionBackgroundProperty); }
            set { SetValue(SelectionBackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the foreground for the selected tree view node.
        /// </summary>
        /// <value>The <see cref="Color"/> that specifies the foreground.</value>
        public Color SelectionForeground
        {
            get { return (Color)GetValue(SelectionForegroundProperty); }
            set { SetValue(SelectionForegroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating the data context type to the item template.
        /// </summary>
        /// <value>The <see cref="ItemTemplateContextType"/>.</value>
        public ItemTemplateContextType ItemTemplateContextType
        {
            get { return (ItemTemplateContextType)GetValue(ItemTemplateContextTypeProperty); }
            set { SetValue(ItemTemplateContextTypeProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating the visibility of the vertical scrollbar.
        /// </summary>
        /// <value>A value of the <see cref="ScrollBarVisibility"/> enumeration that specifies when to display the vertical scrollbar.</value>
        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating the visibility of the horizontal scrollbar.
        /// </summary>
        /// <value>A value of the <see cref="ScrollBarVisibility"/> enumeration that specifies when to display the horizontal scrollbar.</value>
        public ScrollBarVisibility HorizontalScrollBarVisibility 
        {
            get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); }
            set { SetValue(HorizontalScrollBarVisibilityProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether to expand the nodes when the expander or entire item is clicked.
        /// </summary>
        /// <value>This is the <see cref="TreeViewExpandActionTarget"/> field.</value>
        public TreeViewExpandActionTarget ExpandActionTarget
        {
            get { return (TreeViewExpandActionTarget)GetValue(ExpandActionTargetProperty); }
            set { SetValue(ExpandActionTargetProperty, value); }
        }

        /// <summary>
        /// Gets or sets the node population.
        /// </summary>
        /// <value>
        /// This is a <see cref="TreeNodePopulationMode"/> type field.
        /// </value>
        public TreeNodePopulationMode NodePopulationMode
        {
            get { return (TreeNodePopulationMode)GetValue(NodePopulationModeProperty); }
            set { SetValue(NodePopulationModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the sort descriptors.
        /// </summary>
        /// <value>
        /// This is a <see cref="ObservableCollection{SortDescriptor}"/> type field.
        /// </value>
        public ObservableCollection<SortDescriptor> SortDescriptors
        {
            get { return (ObservableCollection<SortDescriptor>)GetValue(SortDescriptorsProperty); }
            internal set { SetValue(SortDescriptorsProperty, value); }
        }

        /// <summary>
        /// Gets or sets the filter text used for filtering.
        /// </summary>
        public string FilterText
        {
            get => (string)GetValue(FilterTextProperty);
            set => SetValue(FilterTextProperty, value);
        }

        /// <summary>
        /// Gets or sets the filter mode for filtering.
        /// </summary>
        public TreeViewFilterMode FilterMode
        {
            get => (TreeViewFilterMode)GetValue(FilterModeProperty);
            set => SetValue(FilterModeProperty, value);
        }

        /// <summary>
        /// Gets or sets the filter path for filtering.
        /// </summary>
        public string FilterPath
        {
            get => (string)GetValue(FilterPathProperty);
            set => SetValue(FilterPathProperty, value);
        }

        /// <summary>
        /// Gets or sets the filter paths for filtering.
        /// </summary>
        public List<string> FilterPaths
        {
            get => (List<string>)GetValue(FilterPathsProperty);
            set => SetValue(FilterPathsProperty, value);
        }

        /// <summary>
        /// Gets or sets the filter predicate for filtering.
        /// </summary>
        public Predicate<object> FilterPredicate
        {
            get => (Predicate<object>)GetValue(FilterPredicateProperty);
            set => SetValue(FilterPredicateProperty, value);
        }

        /// <summary>
        /// Gets the collection of filtered items.
        /// </summary>
        public ObservableCollection<object> FilteredItems { get; internal set; }

        /// <summary>
        /// Gets or sets whether children nodes are expanded as when the parent node matches the filter criteria.
        /// </summary>
        public bool AutoExpandOnFilter
        {
            get => (bool)GetValue(AutoExpandOnFilterProperty);
            set => SetValue(AutoExpandOnFilterProperty, value);
        }

        /// <summary>
        /// Gets a value indicating whether the tree view can become the first responder for keyboard input.
        /// </summary>
        bool IKeyboardListener.CanBecomeFirstResponder
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the load on demand command for the collection view.
        /// </summary>
        ICommand ITreeCollectionView.LoadOnDemandCommand
        {
            get { return this.LoadOnDemandCommand; }
        }

        /// <summary>
        /// Gets the ripple animation duration.
        /// </summary>
        /// <value>
        /// This is a <see cref="double"/> type field.
        /// </value>
        internal double RippleAnimationDuration
        {
            get { return (double)GetValue(RippleAnimationDurationProperty); }
        }

        /// <summary>
        /// Gets the touch gesture type for node selection.
        /// </summary>
        /// <value>This is the <see cref="TreeViewTouchGesture"/> field.</value>
        internal TreeViewTouchGesture SelectionGesture
        {
            get { return (TreeViewTouchGesture)GetValue(SelectionGestureProperty); }
        }

        /// <summary>
        /// Gets the ripple color.
        /// </summary>
        /// <value>
        /// This is a <see cref="Brush"/> type field.
        /// </value>
        internal Brush RippleColor
        {
            get { return (Brush)GetValue(RippleColorProperty); }
        }

        /// <summary>
        /// Gets the point over color.
        /// </summary>
        /// <value>
        /// This is a <see cref="Brush"/> type field.
        /// </value>
        internal Brush PointOverColor
        {
            get { return (Brush)GetValue(PointOverColorProperty); }
        }

        /// <summary>
        /// Gets the focus border color.
        /// </summary>
        /// <value>
        /// This is a <see cref="Color"/> type field.
        /// </value>
        internal Color FocusBorderColor
        {
            get { return (Color)GetValue(FocusBorderColorProperty); }
        }

        /// <summary>
        /// Gets the focus border thickness.
        /// </summary>
        /// <value>
        /// This is a <see cref="double"/> type field.
        /// </value>
        internal double FocusBorderThickness
        {
            get { return (double)GetValue(FocusBorderThicknessProperty); }
        }

        /// <summary>
        /// Gets the progress indicator color.
        /// </summary>
        /// <value>
        /// This is a <see cref="Color"/> type field.
        /// </value>
        internal Color ProgressIndicatorColor
        {
            get { return (Color)GetValue(ProgressIndicatorColorProperty); }
        }

        internal LayoutBase LayoutManager
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the collection view.
        /// </summary>
        /// <value>
        /// This is a <see cref="TreeCollectionView"/> type field.
        /// </value> 
        internal TreeCollectionView View
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the item generator.
        /// </summary>
        /// <value>
        /// This is a <see cref="ItemGenerator"/> type field.
        /// </value> 
        internal ItemGenerator ItemGenerator
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the scroll viewer.
        /// </summary>
        /// <value>
        /// This is a <see cref="ScrollView"/> type field.
        /// </value> 
        internal TreeViewScrollView ExtendedScrollView
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the content.
        /// </summary>
        /// <value>
        /// This is a <see cref="TreeNodeContainer"/> type field.
        /// </value> 
        internal TreeNodeContainer TreeNodeContainer
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the selection controller.
        /// </summary>
        /// <value>
        /// This is a <see cref="SelectionController"/> type field.
        /// </value> 
        internal SelectionController SelectionController
        {
            get;
            set;
        }

        internal TreeViewItemInfoBase EmptyViewItem
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets a value indicating whether the shift key is pressed.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the shift key is pressed; otherwise, <see langword="false"/>.
        /// </value>
        internal bool IsShiftKeyPressed
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the ctrl key is pressed.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the ctrl key is pressed; otherwise, <see langword="false"/>.
        /// </value>
        internal bool IsCtrlKeyPressed
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the Automation AccessibilityControl.Content value of the TreeView.
        /// </summary>
        internal string SemanticDescription
        {
            get
            {
                // The description is read once and then cached. An empty or null value is read
                // again on the next access. A change made after the first non-empty read is not
                // picked up.
                if (string.IsNullOrEmpty(this.semanticDescription))
                {
                    this.semanticDescription = SemanticProperties.GetDescription(this);
                }

                return this.semanticDescription;
            }
        }

        /// <summary>
        /// Gets the line color while dragging an item.
        /// </summary>
        internal Color DrawLineColor
        {
            get { return (Color)this.GetValue(DrawLineColorProperty); }
        }

        /// <summary>
        /// Gets the target node background color while dragging an item.
        /// </summary>
        internal Brush TargetNodeBackgroundColor
        {
            get { return (Brush)this.GetValue(TargetNodeBackgroundProperty); }
        }

        /// <summary>
        /// Gets or sets whether to enable the node checkbox or not and specifies its behavior.
        /// </summary>
        /// <value>
        /// This is a <see cref="TreeNodeCheckBoxMode"/> type field.
        /// </value>
        public TreeNodeCheckBoxMode CheckBoxMode
        {
            get { return (TreeNodeCheckBoxMode)GetValue(CheckBoxModeProperty); }
            set { SetValue(CheckBoxModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the expander icon animation must be enabled or not.
        /// </summary>
        /// <value>
        /// To enable the animation, set IsAnimationEnabled to true.
        /// </value>
        public bool IsAnimationEnabled
        {
            get { return (bool)GetValue(IsAnimationEnabledProperty); }
            set { SetValue(IsAnimationEnabledProperty, value); }
        }

        /// <summary>
        /// Gets or sets the collection of the checked nodes.
        /// </summary>
        /// <value>
        /// This is an <see cref="ObservableCollection{object}"/> type field.
        /// </value>
        public ObservableCollection<object> CheckedItems
        {
            get { return (ObservableCollection<object>)GetValue(CheckedItemsProperty); }
            set { SetValue(CheckedItemsProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the horizontal scrolling is enabled or not.
        /// </summary>
        /// <value>
        /// This is a <see cref="bool"/> type field.
        /// </value>
        public bool EnableHorizontalScrolling
        {
            get { return (bool)GetValue(EnableHorizontalScrollingProperty); }
            set { SetValue(EnableHorizontalScrollingProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating how the size of the nodes is determined.
        /// </summary>
        /// <value>
        /// This is a <see cref="TreeViewNodeSizeMode"/> type field.
        /// </value>
        public TreeViewNodeSizeMode NodeSizeMode
        {
            get { return (TreeViewNodeSizeMode)GetValue(NodeSizeModeProperty); }
            set { SetValue(NodeSizeModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the item can be dragged or not.
        /// </summary>
        /// <value>
        /// This is a <see cref="bool"/> type field.
        /// </value>
        public bool AllowDragging
        {
            get { return (bool)GetValue(AllowDraggingProperty); }
            set { SetValue(AllowDraggingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the template for the drag item.
        /// </summary>
        /// <value>
        /// This is a <see cref="DataTemplate"/> type field.
        /// </value>
        public DataTemplate DragItemTemplate
        {
            get { return (DataTemplate)GetValue(DragItemTemplateProperty); }
            set { SetValue(DragItemTemplateProperty, value); }
        }

        /// <summary>
        /// Gets a value indicating the instance that automatically scrolls the TreeView while dragging an item.
        /// </summary>
        /// <value>
        /// This is a <see cref="AutoScroller"/> type field.
        /// </value>
        public AutoScroller AutoScroller
        {
            get 
            { 
                return this.autoScroller; 
            }
        }

        /// <summary>
        /// Gets or sets the drag and drop controller for drag and drop operations.
        /// </summary>
        /// <value>
        /// This is a <see cref="DragAndDropController"/> type field.
        /// </value>
        public DragAndDropController DragAndDropController
        {
            get
            {
                return this.dragDropController;
            }

            set
            {
                this.dragDropController = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable the empty view or not.
        /// </summary>
        /// <value>
        /// This is the <see cref="object"/> field.
        /// </value>
        public object EmptyView
        {
            get { return (object)GetValue(EmptyViewProperty); }
            set { SetValue(EmptyViewProperty, value); }
        }

        /// <summary>
        /// Gets or sets the empty view template.
        /// </summary>
        /// <value>
        /// This is <see cref="DataTemplate"/> type field.
        /// </value>
        /// <remarks>
        /// Its collection items are <see cref="TreeViewItemInfo"/>.
        /// </remarks>
        public DataTemplate EmptyViewTemplate
        {
            get { return (DataTemplate)GetValue(EmptyViewTemplateProperty); }
            set { SetValue(EmptyViewTemplateProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the liquid glass effect is enabled or not.
        /// </summary>
        /// <value>
        /// This is a <see cref="Boolean"/> type field.
        /// </value>
        public bool EnableLiquidGlassEffect
        {
            get => (bool)GetValue(EnableLiquidGlassEffectProperty);
            set => SetValue(EnableLiquidGlassEffectProperty, value);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void RefreshView(bool canResetNodeView = false)
        {
            this.RefreshTreeView(true, canResetNodeView);
        }

        /// <summary>
        /// Expands a node.
        /// </summary>
        /// <param name="item">The item.</param>
        public void ExpandNode(TreeViewNode item)
        {
            if (item != null)
            {
                // The flag marks the IsExpanded change as coming from this method.
                // Node_PropertyChanged then skips it instead of routing it back into ExpandNode.
                this.IsInternalPropertyChanged = true;
                this.View?.ExpandNode(item, item.Level);
                this.IsInternalPropertyChanged = false;
                this.View?.RootNode?.SetDirty();
                this.View.RootNode.ResetCache = true;
                // The node is handed to the layout for animation only when IsAnimationEnabled is
                // true.
                if (IsAnimationEnabled)
                  LayoutManager.NodeInAnimation = item;
                // A transform or fade animation still running from an earlier expand or collapse
                // is stopped before the rows are rebuilt.
                AbortTreeViewAnimation();
                // Row heights are kept. Only the row count and the realized items are refreshed.
                this.RefreshTreeView(false, false);
            }
        }

        /// <summary>
        /// Collapses a node.
        /// </summary>
        /// <param name="item">The item.</param>
        public void CollapseNode(TreeViewNode item)
        {
            if (item != null)
            {
                this.IsInternalPropertyChanged = true;
                this.View?.CollapseNode(item, item.Level);
                this.IsInternalPropertyChanged = false;
                this.View?.RootNode?.SetDirty();
                if (IsAnimationEnabled)
                  LayoutManager.NodeInAnimation = item;
                AbortTreeViewAnimation();
                this.RefreshTreeView(false, false);
            }
        }

        /// <summary>
        /// Collapses the nodes.
        /// </summary>
        /// <param name="level">The level.</param>
        public void CollapseNodes(int level = -1)
        {
            this.IsInternalPropertyChanged = true;
            this.View?.CollapseNodes(level);
            this.IsInternalPropertyChanged = false;
            this.View?.RootNode?.SetDirty();
            this.RefreshTreeView(false, false);
        }

        /// <summary>
        /// Expands the nodes.
        /// </summary>
        /// <param name="level">The level.</param>
        public void ExpandNodes(int level = -1)
        {
            this.IsInternalPropertyChanged = true;
            this.View?.ExpandNodes(level);
            this.IsInternalPropertyChanged = false;
            this.View?.RootNode?.SetDirty();
            this.RefreshTreeView(false, false);
        }


        /// <summary>
        /// Expands all nodes.
        /// </summary>
        public void ExpandAll()
        {
            // ExpandAll and CollapseAll pass a level of -1.
            this.ExpandNodes(level: -1);
        }

        /// <summary>
        /// Collapses all nodes.
        /// </summary>
        public void CollapseAll()
        {
            this.CollapseNodes(-1);
        }

        /// <summary>
        /// Selects all nodes in the SfTreeView.
        /// </summary>
        public void SelectAll()
        {
            // Selecting all needs at least one visible row and a selection controller.
            if (this.View != null && this.View.RootNode != null && 
                this.View.RootNode.Count > 0 && this.SelectionController != null)
            {
                this.SelectionController.SelectAll(this.View.RootNode);
            }
        }

        /// <summary>
        /// Refreshes the filter operation on the tree view.
        /// </summary>
        public void RefreshFilter()
        {
            // With FilterMode None, nothing is done.
            if (this.FilterMode != TreeViewFilterMode.None)
            {
                this.ApplyFilter();
            }
        }
        
        /// <summary>
        /// Brings the node into view.
        /// </summary>
        /// <param name="node">Node that has to be in view.</param>
        /// <param name="disableAnimation">To enable or disable the animation while brining into view.</param>
        /// <param name="canExpand">Define to expand the parent node of the specified node to bring it into view.</param>
        /// <param name="scrollToPosition">Specify the index position to bring the node to that defined position in the TreeView.</param>
        public void BringIntoView(TreeViewNode node, bool disableAnimation = false, bool canExpand = false, ScrollToPosition scrollToPosition = ScrollToPosition.Start)
        {
            if (this.View != null && this.View.RootNode != null && node != null)
            {
                // IndexOf returns -1 when the node has no visible row, for example under a
                // collapsed parent.
                int rowPosition = this.View.RootNode.IndexOf(node);
                // With canExpand set, every collapsed ancestor is expanded first so that the node
                // gets a row.
                if (canExpand && rowPosition == -1)
                    this.ValidateCollapsedNode(this.Nodes, node.Content);

                // The index is read again after any expansion. If it is still -1, the row-index
                // overload clamps it to row 0.
                rowPosition = this.View.RootNode.IndexOf(node);
                this.BringIntoView(rowPosition, scrollToPosition, disableAnimation);
            }
        }

        /// <summary>
        /// Brings the node into view.
        /// </summary>
        /// <param name="dataObject">Node that has to be in view.</param>
        /// <param name="disableAnimation">To enable or disable the animation while brining into view.</param>
        /// <param name="canExpand">Define to expand the parent node of the specified node to bring it into view.</param>
        /// <param name="scrollToPosition">Specify the index position to bring the node to that defined position in the TreeView.</param>
        public void BringIntoView(object dataObject, bool disableAnimation = false, bool canExpand = false, ScrollToPosition scrollToPosition = ScrollToPosition.Start)
        {
            if (this.View != null && this.View.RootNode != null && dataObject != null)
            {
                int rowPosition = this.View.RootNode.IndexOf(dataObject);
                if (canExpand && rowPosition == -1)
                    this.ValidateCollapsedNode(this.Nodes, dataObject);

                rowPosition = this.View.RootNode.IndexOf(dataObject);
                this.BringIntoView(rowPosition, scrollToPosition, disableAnimation);
            }
        }

        /// <summary>
        /// Refreshes all treeview items and node container. RefreshView method does only affect visible items.
        /// </summary>
        /// <param name="dataObject">The node data object</param>
        public void ResetTreeViewItems(object dataObject = null)
        {
            // Before the first arrange, nothing is reset.
            if (this.IsViewLoaded)
            {
                if (dataObject != null)
                {
                    var item = this.LayoutManager.GetItemInfo(dataObject);
                    if (item != null)
                    {
                        // A reset index and the dirty flag make the item lay out again. An item
                        // that is not realized gets only a container invalidate.
                        item.ItemIndex = -1;
                        item.IsDirty = true;
                    }
                }
                else
                {
                    this.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node);
                }

                this.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        /// <inheritdoc/>
        public void OnKeyDown(KeyEventArgs e)
        {
            // If a KeyDown handler sets Handled, it takes the key over completely and the
            // selection controller is not consulted.
            if (!RaiseDownkeyPressed(e))
            {
                if (this.SelectionController is not null)
                {
                    bool canClearSelection = true;

                    switch (e.Key)
                    {
                        case KeyboardKey.Tab:
                            // Tab is acted on only without modifiers, because
                            // CheckActualVirtualKey returns false for any modified Tab.
                            if (CheckActualVirtualKey(e, out canClearSelection))
                            {
                                this.SelectionController.HandleKeyInteraction(e.Key, canClearSelection);
                                e.Handled = true;
                            }
                            break;

                        case KeyboardKey.Left:
                        case KeyboardKey.Right:
                        case KeyboardKey.Up:
                        case KeyboardKey.Down:
                        case KeyboardKey.PageUp:
                        case KeyboardKey.PageDown:
                        case KeyboardKey.Home:
                        case KeyboardKey.End:
                        case KeyboardKey.Space:
                        case KeyboardKey.A:
                            if (CheckActualVirtualKey(e, out canClearSelection))
                            {
                                // In multiple selection, PageUp, PageDown, Home and End never
                                // clear the selection, even when pressed with no modifier.
                                if (e.Key == KeyboardKey.PageDown || e.Key == KeyboardKey.PageUp || e.Key == KeyboardKey.Home || e.Key == KeyboardKey.End)
                                {
                                    canClearSelection = this.SelectionMode == TreeViewSelectionMode.Multiple ? false : canClearSelection;
                                }
                                this.SelectionController.HandleKeyInteraction(e.Key, canClearSelection);
                                e.Handled = true;
                            }
                            break;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void OnKeyUp(KeyEventArgs e)
        {
            // Modifier flags are only cleared here, on release of the key. They are set in
            // CheckActualVirtualKey when a key goes down.
            if (e.Key == KeyboardKey.Shift && !e.IsShiftKeyPressed)
            {
                this.IsShiftKeyPressed = e.IsShiftKeyPressed;
            }

            if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                if (e.Key == KeyboardKey.Ctrl && !e.IsCtrlKeyPressed)
                {
                    this.IsCtrlKeyPressed = e.IsCtrlKeyPressed;
                }
            }
            else if (DeviceInfo.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Platform == DevicePlatform.iOS)
            {
                if (e.Key == KeyboardKey.Command && !e.IsCommandKeyPressed)
                {
                    this.IsCtrlKeyPressed = e.IsCommandKeyPressed;
                }
            }
        }

        #endregion

        #region ITreeCollectionView Implementation 

        void ITreeCollectionView.Node_PropertyChanged(TreeViewNode item, PropertyChangeNotificationSource source, PropertyChangedEventArgs args)
        {
            // Node notifications that arrive before the first arrange are ignored. The rows are
            // built from the current node state once the view loads.
            if (!this.IsViewLoaded)
                return;
            // These properties change what the expander or the item shows, so the expander view is
            // marked for reload and the item is laid out again.
            if (args.PropertyName == "ShowExpanderAnimation" ||
                args.PropertyName == "Content" || args.PropertyName == "HasChildNodes")
            {
                var itemInfo = this.LayoutManager?.GetItemInfo(item);
                if (itemInfo != null)
                {
                    // The expander is reloaded along with the item.
                    itemInfo.NeedToReloadExpanderView = true;
                    itemInfo.IsDirty = true;
                    this.TreeNodeContainer?.InvalidateForceLayout();
                }
            }
            else if (args.PropertyName == "IsExpanded")
            {
                // Only changes made on the node itself get past this check, for example
                // node.IsExpanded set from app code or by ExpandParent. Changes made inside
                // ExpandNode, CollapseNode, ExpandNodes or CollapseNodes have the flag set and are
                // skipped.
                if (!this.IsInternalPropertyChanged)

                {
                    // An outside change is carried out through ExpandNode or CollapseNode, so the
                    // visible rows follow the node's state.
                    if (item.IsExpanded)
                    {
                        this.ExpandNode(item);
                    }
                    else
                    {
                        this.CollapseNode(item);
                    }
                    this.View?.RootNode?.SetDirty();
                    this.RefreshTreeView(false, false);
                }
            }
        }

        void ITreeCollectionView.Node_CollectionChanged(TreeViewNode item, int updatedCount, NotifyCollectionChangedEventArgs e)
        {
            if (!this.IsViewLoaded)
                return;
            if (this.TreeNodeContainer != null)
            {
                // Only the first entry of NewItems or OldItems is read. The line update therefore
                // covers one changed node, and the count comes from that node's GetYAmountCache.
                var newItem = e.NewItems != null ? e.NewItems[0] as TreeViewNode : null;
                var oldItem = e.OldItems != null ? e.OldItems[0] as TreeViewNode : null;
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    this.UpdateLineIndex(e.Action, e.NewStartingIndex, newItem.GetYAmountCache());
                }
                else if (e.Action == NotifyCollectionChangedAction.Move)
                {
                    this.UpdateLineIndex(NotifyCollectionChangedAction.Remove, e.OldStartingIndex, oldItem.GetYAmountCache());

                    this.UpdateLineIndex(NotifyCollectionChangedAction.Add, e.NewStartingIndex, oldItem.GetYAmountCache());
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    this.UpdateLineIndex(e.Action, e.OldStartingIndex, oldItem.GetYAmountCache());

                    // After a remove, the row count and the realized items are rebuilt as well, so
                    // rows past the removed block are laid out again.
                    this.LayoutManager.UpdateRowCount();

                    this.LayoutManager.ResetTreeViewItems();
                }
                else if (e.Action == NotifyCollectionChangedAction.Replace)
                {
                    int startIndex = this.View.RootNode.IndexOf(newItem);
                    int oldHeight = oldItem.GetYAmountCache();
                    int newHeight = newItem.GetYAmountCache();
                    // A replace keeps the row of the new node and swaps the line count. An old
                    // node spanning 1 line, replaced at row 5 by one spanning 4, removes 1 line at
                    // row 5 and then inserts 4 lines at row 5.
                    this.UpdateLineIndex(NotifyCollectionChangedAction.Remove, startIndex, oldHeight);
                    this.UpdateLineIndex(NotifyCollectionChangedAction.Add, startIndex, newHeight);
                }
                else if(e.Action == NotifyCollectionChangedAction.Reset)
                {
                    // The lines removed start just below the parent row. For a parent at row 4 and
                    // an updatedCount of 3, rows 5 to 7 go. A null item stands for the top level,
                    // so removal starts at row 0.
                    int index = (item == null) ? 0 : (this.View.RootNode.IndexOf(item) + 1);
                    //need to update line index for removed nodes
                    this.UpdateLineIndex(NotifyCollectionChangedAction.Remove, index, updatedCount);
                }
                this.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        void ITreeCollectionView.ChildItemsSourceChanged(TreeViewNode node, int removedCount, int updatedCount, PropertyChangedEventArgs args)
        {
            // The old children's lines are dropped and the new children's lines inserted just
            // below the node row. For a node at row 2 with 3 lines removed and 5 updated, 3 lines
            // go at row 3 and then 5 are inserted at row 3.
            var rowIndex = this.View.RootNode.IndexOf(node) + 1;
            this.UpdateLineIndex(NotifyCollectionChangedAction.Remove, rowIndex, removedCount);
            this.UpdateLineIndex(NotifyCollectionChangedAction.Add, rowIndex, updatedCount);
        }

        void ITreeCollectionView.RaiseNodeCheckedEvent(TreeViewNode item)
        {
            this.RaiseNodeCheckedEvent(item);
        }
        #endregion

        #region IParentThemeElement Implementation

        ResourceDictionary IParentThemeElement.GetThemeDictionary()
        {
            return new SfTreeViewStyles();
        }

        #endregion

        #region IThemeElement Implementation

        void IThemeElement.OnControlThemeChanged(string oldValue, string newValue)
        {
        }

        void IThemeElement.OnCommonThemeChanged(string oldValue, string newValue)
        {
        }

        #endregion

        #region Despite methods implementation

        /// <summary>
        /// Gets the checked tree view nodes.
        /// </summary>
        public ObservableCollection<TreeViewNode> GetCheckedNodes()
        {
            var collection = new ObservableCollection<TreeViewNode>();
            {
                // With check boxes off, an empty collection is returned.
                if (this.CheckBoxMode == TreeNodeCheckBoxMode.None)
                    return collection;
            }

            // Nodes are collected depth first, each parent before its children.
            for (int i = 0; i < this.Nodes.Count; i++)
            {
                // An undetermined state (null) counts as unchecked.
                if (this.Nodes[i].IsChecked.GetValueOrDefault())
                {
                    collection.Add(this.Nodes[i]);
                }

                this.GetCheckedNodes(this.Nodes[i], collection);
            }
            return collection;
        }

        #endregion

        #region Internal methods 

        #region Public Internal

        /// <summary>
        /// Brings the node to the defined row index in the TreeView to bring it into view.
        /// </summary>
        /// <param name="rowIndex">Specified row index.</param>
        /// <param name="scrollToPosition">Specify the index position to bring the node to that defined position in the TreeView.</param>
        /// <param name="disableAnimation">To enable or disable the animation while brining into view.</param>
        /// <param name="isRefreshTreeview">Define whether to refresh the tree view or not.</param>
        internal void BringIntoView(int rowIndex, ScrollToPosition scrollToPosition = ScrollToPosition.MakeVisible, bool disableAnimation = false, bool isRefreshTreeview = false)
        {
            // Nothing scrolls when the container shows no lines or when the node collection is
            // empty.
            if (this.TreeNodeContainer?.ScrollRows?.GetVisibleLines().Count <= 0 || (this.Nodes != null && !(this.Nodes.Count > 0)))
                return;

            // The index is clamped into the row range. With a RowCount of 10, a request for row 15
            // becomes row 9 and a request for -1 becomes row 0.
            if (rowIndex < 0)
                rowIndex = 0;
            else if (rowIndex >= this.TreeNodeContainer.RowCount - 1)
                rowIndex = this.TreeNodeContainer.RowCount - 1;

            // The offset is the top of the target row. With a RowCount of 0, the clamp yields -1,
            // so the current scroll offset is used instead.
            double offset = rowIndex >= 0 ? this.TreeNodeContainer.GetCumulativeDistance(rowIndex) : this.TreeNodeContainer.ScrollOffset;
            if (!isRefreshTreeview)
            {
                // For the last row, when it lies below the current scroll value, its height is
                // added so that the bottom of that row is taken into account.
                if (offset > this.TreeNodeContainer.ScrollBar.Value && rowIndex == this.TreeNodeContainer.RowCount - 1)
                    offset += this.TreeNodeContainer.RowHeights[rowIndex];
            }

            // With QueryNodeSize handled or with dynamic node sizes, row heights can change once
            // items are measured. The target index and position are therefore kept on the layout
            // manager.
            if (this.CanQueryNodeSize() || this.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
            {
                this.LayoutManager.ScrollIndex = rowIndex;
                this.LayoutManager.ScrollToPosition = scrollToPosition;
            }

            double processOffset = this.ProcessPositionToScroll(offset, scrollToPosition, rowIndex);
            this.UpdateScrollPosition(processOffset, disableAnimation);
        }

        internal void UpdateScrollPosition(double scrollingOffset, bool disableAnimation, bool updateOnlyLayoutScrollOffset = false)
        {
            double calculatedScrollingOffset = scrollingOffset;
            // The offset is capped so that the viewport never runs past the content end. For a
            // TotalExtent of 1000, a height of 400 and a request of 800, the offset becomes 600.
            if(calculatedScrollingOffset + this.ExtendedScrollView.Height > this.TreeNodeContainer.TotalExtent)
            {
                calculatedScrollingOffset = (int)this.TreeNodeContainer.TotalExtent - this.ExtendedScrollView.Height;
            }

            // When the content is shorter than the viewport, the capped value is negative. For
            // example, a TotalExtent of 300 and a height of 400 give -100, which becomes 0 here.
            scrollingOffset = Math.Max(0, calculatedScrollingOffset);
            // With updateOnlyLayoutScrollOffset set, the offset is only computed and nothing
            // scrolls.
            if (!updateOnlyLayoutScrollOffset)
            {
                // The scroll is started without awaiting it. It is animated unless
                // disableAnimation is true.
                this.ExtendedScrollView.ScrollToAsync(0, scrollingOffset, !disableAnimation);
            }

        }

        /// <summary>
        /// Processes method to process the scroll position value while bring into view the specified TreeViewNode.
        /// </summary>
        /// <param name="offset">The specified TreeViewNode scrolling offset value processed while bring into view.</param>
        /// <param name="scrollToPosition">The specified scrollToPosition enum value to bring to specified position during the BringIntoView.</param>
        /// <param name="rowIndex">The row index of the node to be bring into view and to get the row height.</param>
        /// <returns>Returns the double value of process scroll position.</returns>
        internal double ProcessPositionToScroll(double offset, ScrollToPosition scrollToPosition, int rowIndex)
        {
            // bottomRowbounds.End is used as the visible height, measured up to the end of the
            // last visible body line.
            var visibleLines = this.TreeNodeContainer.ScrollRows.GetVisibleLines();
            var bottomRowIndex = visibleLines[visibleLines.LastBodyVisibleIndex].LineIndex;
            DoubleSpan bottomRowbounds = this.TreeNodeContainer.ScrollRows.GetVisibleLinesClipPoints((int)bottomRowIndex, (int)bottomRowIndex);
            var rowHeight = this.TreeNodeContainer.RowHeights[rowIndex];
            switch (scrollToPosition)
            {
                // MakeVisible scrolls only when the row is not wholly visible. For an offset of
                // 500, a row height of 48, a ScrollY of 100 and an End of 400, the visible span is
                // 100 to 500. The row ends at 548, so the result is 500 + 48 - 400 = 148, which
                // puts the row at the bottom.
                case ScrollToPosition.MakeVisible:
                    var nextRowHeight = offset + rowHeight;
                    var visiableRowsStartPos = ((ScrollView)(this.TreeNodeContainer.ScrollOwner)).ScrollY;
                    var visibleRowsEndPos = visiableRowsStartPos + bottomRowbounds.End;
                    if (offset >= visiableRowsStartPos && nextRowHeight <= visibleRowsEndPos)
                        return visiableRowsStartPos;    // Node is currently visible
                    else if (nextRowHeight > visibleRowsEndPos)
                        return offset + rowHeight - bottomRowbounds.End;
                    else
                        return offset;  // Node position is before the container position
                // Centers the row's middle. With the same numbers, the result is 500 + 24 - 200 =
                // 324.
                case ScrollToPosition.Center:
                    return offset + (rowHeight / 2) - (bottomRowbounds.End / 2);

                // Places the row's bottom at the bottom of the view. With the same numbers, the
                // result is 148.
                case ScrollToPosition.End:
                    return offset + rowHeight - bottomRowbounds.End;
            }

            // Start, and any other position, scrolls the top of the row to the top of the view.
            return offset;
        }

        #endregion

        internal void RaiseTreeViewLoadedEvent()
        {
            this.SetUpKeyListenerRequirements();
            this.IsNativeScrollViewLoaded = true;
            // Loaded is raised only once. The handlers are dropped after they run.
            if (this.Loaded != null)
            {
                this.Loaded(this, new TreeViewLoadedEventArgs());
                this.Loaded = null;
            }
        }

        internal bool RaiseNodeExpandingEvent(TreeViewNode node)
        {
            // A NodeExpanding handler takes precedence over the command. ExpandCommand.CanExecute
            // is asked only when no handler is attached. A false result stops the expansion.
            if (this.NodeExpanding != null)
            {
                var args = new NodeExpandingCollapsingEventArgs
                {
                    Node = node
                };
                this.NodeExpanding(this, args);
                return !args.Cancel;
            }
            else if (ExpandCommand != null)
            {
                return ExpandCommand.CanExecute(node);
            }

            return true;
        }

        internal void RaiseNodeExpandedEvent(TreeViewNode node)
        {
            if (this.NodeExpanded != null)
            {
                var args = new NodeExpandedCollapsedEventArgs
                {
                    Node = node
                };
                this.NodeExpanded(this, args);
            }

            // ExpandCommand runs after the NodeExpanded event, whether or not a handler is
            // attached.
            if (ExpandCommand != null)
            {
                ExpandCommand.Execute(node);
            }
        }

        internal bool RaiseNodeCollapsingEvent(TreeViewNode node)
        {
            // A NodeCollapsing handler takes precedence over CollapseCommand.CanExecute. A false
            // result stops the collapse.
            if (this.NodeCollapsing != null)
            {
                var args = new NodeExpandingCollapsingEventArgs
                {
                    Node = node
                };
                this.NodeCollapsing(this, args);
                return !args.Cancel;
            }
            else if (this.CollapseCommand != null)
            {
                return this.CollapseCommand.CanExecute(node);
            }

            return true;
        }

        internal void RaiseNodeCollapsedEvent(TreeViewNode node)
        {
            if (this.NodeCollapsed != null)
            {
                var args = new NodeExpandedCollapsedEventArgs
                {
                    Node = node
                };
                this.NodeCollapsed(this, args);
            }

            if (CollapseCommand != null)
            {
                CollapseCommand.Execute(node);
            }
        }

        internal bool RaiseSelectionChangingEvent(IList<object> addedItems, IList<object> removedItems)
        {
            if (this.SelectionChanging != null)
            {
                var args = new ItemSelectionChangingEventArgs
                {
                    AddedItems = addedItems,
                    RemovedItems = removedItems
                };
                this.SelectionChanging(this, args);

                // A false result cancels the selection change.
                return !args.Cancel;
            }

            return true;
        }

        internal void RaiseSelectionChangedEvent(IList<object> addedItems, IList<object> removedItems)
        {
            if (this.SelectionChanged != null)
            {
                var args = new ItemSelectionChangedEventArgs
                {
                    AddedItems = addedItems,
                    RemovedItems = removedItems
                };
                this.SelectionChanged(this, args);
            }
        }

        internal void RaiseNodeCheckedEvent(TreeViewNode node)
        {
            if (this.NodeChecked != null)
            {
                var args = new NodeCheckedEventArgs
                {
                    Node = node
                };

                this.NodeChecked(this, args);
            }
        }

        internal bool RaiseItemTapped(TreeViewNode node, Point position)
        {
            bool isHandled = true;
            if (this.ItemTapped != null)
            {
                var args = new ItemTappedEventArgs
                {
                    Node = node,
                    Position = position
                };

                this.ItemTapped(this, args);

                // The result is true when the tap should still be processed, which means no
                // handler is attached or the handler left Handled false. TapCommand runs in either
                // case.
                isHandled = !args.Handled;
            }

            if (this.TapCommand != null && this.TapCommand.CanExecute(node))
            {
                this.TapCommand.Execute(node);
            }

            return isHandled;
        }

        internal void RaiseItemRightTapped(TreeViewNode node, Point position)
        {
            if (this.ItemRightTapped != null)
            {
                var args = new ItemRightTappedEventArgs
                {
                    Node = node,
                    Position = position
                };

                this.ItemRightTapped(this, args);
            }

            if (this.RightTapCommand != null && this.RightTapCommand.CanExecute(node))
            {
                this.RightTapCommand.Execute(node);
            }
        }

        internal bool RaiseItemDoubleTapped(TreeViewNode node, Point position)
        {
            if (this.ItemDoubleTapped != null)
            {
                var args = new ItemDoubleTappedEventArgs
                {
                    Node = node,
                    Position = position
                };

                this.ItemDoubleTapped(this, args);

                // The result is true when the double tap should still be processed. There is no
                // command for double taps.
                return !args.Handled;
            }

            return true;
        }

        internal bool RaiseItemLongPress(TreeViewNode node, Point position)
        {
            bool isHandled = true;
            if (this.ItemLongPress != null)
            {
                var args = new ItemLongPressEventArgs
                {
                    Node = node,
                    Position = position
                };

                this.ItemLongPress(this, args);

                // The result is true when the long press should still be processed.
                // LongPressCommand runs in either case.
                isHandled = !args.Handled;
            }

            if (this.LongPressCommand != null && this.LongPressCommand.CanExecute(node))
            {
                this.LongPressCommand.Execute(node);
            }

            return isHandled;
        }

        internal void RaiseQueryNodeSize(QueryNodeSizeEventArgs args)
        {
            if (this.QueryNodeSize != null)
            {
                this.QueryNodeSize(this, args);
            }
        }

        internal bool RaiseDownkeyPressed(KeyEventArgs e)
        {
            // Without a KeyDown handler, the incoming Handled value is returned unchanged.
            bool handled = e.Handled;
            if (this.KeyDown != null)
            {
                var args = new KeyPressEventArgs(e.Key, e.IsShiftKeyPressed, e.IsCtrlKeyPressed, e.IsAltKeyPressed, e.IsCommandKeyPressed);

                this.KeyDown(this, args);
                // The handler's Handled value is written back to the key event, so OnKeyDown sees
                // it.
                handled = e.Handled = args.Handled;
            }

            return handled;
        }

        internal bool CanQueryNodeSize()
        {
            return this.QueryNodeSize != null;
        }

        internal void RaiseItemDraggingEvent(ItemDraggingEventArgs args)
        {
            if (this.ItemDragging != null)
            {
                this.ItemDragging(this, args);
            }
        }

        internal bool RaiseFilteringEvent(TreeViewFilterMode filterMode, string filterText, string filterPath, IList<string> filterPaths)
        {
            if (this.Filtering != null)
            {
                var args = new FilteringEventArgs
                {
                    FilterMode = filterMode,
                    FilterText = filterText,
                    FilterPath = filterPath,
                    FilterPaths = filterPaths
                };

                this.Filtering(this, args);
                // A false result means the filter pass is cancelled.
                return !args.Cancel;
            }

            return true;
        }

        internal void RaiseFilteredEvent(TreeViewFilterMode filterMode, string filterText, int matchCount)
        {
            if (this.Filtered != null)
            {
                var args = new FilteredEventArgs
                {
                    FilterMode = filterMode,
                    FilterText = filterText,
                    MatchCount = matchCount
                };

                this.Filtered(this, args);
            }
        }

        /// <summary>
        /// Marks the expander view for reloading when its content does not match the node's expander animation state.
        /// </summary>
        /// <param name="itemInfo">The item info of the node.</param>
        internal void ValidateExpanderView(TreeViewItemInfoBase itemInfo)
        {
            if (itemInfo.TreeNodeView != null)
            {
                bool showExpanderAnimation = itemInfo.Node.ShowExpanderAnimation;
                var progressIndicator = itemInfo.TreeNodeView.ExpanderView.Content as ProgressIndicator;
                // The expander is marked for reload when its content disagrees with the node.
                // Either the animation is on but no progress indicator is shown, or the animation
                // is off but a progress indicator is still shown.
                if ((showExpanderAnimation && progressIndicator == null) ||
                    (!showExpanderAnimation && progressIndicator != null && !itemInfo.NeedToReloadExpanderView))
                {
                    itemInfo.NeedToReloadExpanderView = true;
                }
            }
        }

        /// <summary>
        /// Gets the template for the expander or the content view and marks the view for reloading when its template changed.
        /// </summary>
        /// <param name="itemInfo">The item info of the node.</param>
        /// <param name="isExpander">Whether the expander template is requested.</param>
        /// <returns>The template to apply, or null when the item has no node view.</returns>
        internal DataTemplate ValidateExpanderAndContentViewToRefresh(TreeViewItemInfoBase itemInfo, bool isExpander)
        {
            // The template is resolved before the null check on the node view, so a selector is
            // called even for items without a view.
            DataTemplate template = this.GetDataTemplate(itemInfo, isExpander);
            TreeNodeView treeNodeView = itemInfo.TreeNodeView;
            if (treeNodeView == null)
            {
                return null;
            }

            // Templates are compared by reference. A selector that returns another instance marks
            // the view for reload.
            if (isExpander && treeNodeView.ExpanderTemplate != template && !itemInfo.NeedToReloadExpanderView)
            {
                itemInfo.NeedToReloadExpanderView = true;
            }
            else if (!isExpander && treeNodeView.ContentViewTemplate != template && !itemInfo.NeedToReloadContentView)
            {
                itemInfo.NeedToReloadContentView = true;
            }

            return template;
        }

        /// <summary>
        /// Gets the expander or item template for the node, resolving a template selector when set.
        /// </summary>
        /// <param name="itemInfo">The item info of the node.</param>
        /// <param name="isExpander">Whether the expander template is requested.</param>
        /// <returns>The resolved template.</returns>
        internal DataTemplate GetDataTemplate(TreeViewItemInfoBase itemInfo, bool isExpander)
        {
            DataTemplate template = isExpander ? this.ExpanderTemplate : this.ItemTemplate;
            if (template is DataTemplateSelector templateSelector)
            {
                // The selector receives the node and the tree view as its container. A null
                // template is returned as is.
                template = templateSelector.SelectTemplate(itemInfo.Node, this);
            }

            return template;
        }

        internal void CreateTreeCollectionView(object sourceList)
        {
            // A null source, or a source with neither a ChildPropertyName nor descriptors, gives
            // an empty node collection. The constructor sets a non-null descriptor collection, so
            // this branch is taken only when no source is given or the descriptors are set to
            // null.
            if (sourceList == null
                || (string.IsNullOrEmpty(this.ChildPropertyName) && this.HierarchyPropertyDescriptors == null))
            {
                // Assigning Nodes fires OnNodesChanged. When ItemsSource is null, that builds an
                // unbound view over the empty collection.
                this.Nodes = new TreeViewNodeCollection(null);
            }
            else
            {
                View = new TreeNestedCollectionView(this.GetSourceList(sourceList), this);
                // Checked items are handed over before the nodes are built.
                View.SetCheckedItems(this.CheckedItems);
                // The root node is created over the current Nodes. RootNodes is then pointed at
                // the collection generated by the view.
                View.RootNode = new TopLevelNode(this.Nodes);
                View.RootNode.ResetCache = true;

                // With ItemsSource set, the OnNodesChanged callback fired by this assignment does
                // nothing, so the bound view stays in place.
                this.Nodes = View.Nodes;
                View.RootNode.RootNodes = View.Nodes;
                // Only in recursive check mode with instant population are the IsChecked states
                // synced with CheckedItems up front.
                if (this.CheckBoxMode == TreeNodeCheckBoxMode.Recursive &&
                    this.NodePopulationMode == TreeNodePopulationMode.Instant)
                {
                    View.UpdateIsCheckedBasedOnCheckedItems(null, this.Nodes, true);
                }

                View.RootNode.SetDirty();
                if (this.TreeNodeContainer != null)
                {
                    this.TreeNodeContainer.InvalidateForceLayout();
                }
            }
        }

        internal void CreateTreeUnboundCollectionView()
        {
            // The unbound view is built over the current Nodes. In the constructor, LayoutManager
            // and TreeNodeContainer do not exist yet, so only the view is created.
            View = new TreeUnboundCollectionView(this.Nodes, this);
            View.RootNode = new TopLevelNode(this.Nodes);
            View.RootNode.SetDirty();
            View.RootNode.RootNodes = View.Nodes;
            View.RootNode.ResetCache = true;

            if (this.LayoutManager != null)
            {
                this.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node, true);
            }

            if (this.TreeNodeContainer != null)
            {
                // The row count follows the top-level node count immediately, so the container can
                // lay out without waiting for another refresh.
                this.TreeNodeContainer.RowCount = View.RootNode.Count;
                this.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        internal IEnumerable GetSourceList(object val)
        {
            IEnumerable sourceList = null;
            if (val != null)
            {
                // A value that does not implement IEnumerable gives null.
                sourceList = val as IEnumerable;
            }

            return sourceList;
        }

        /// <summary>
        /// Invalidates the layout of the node container once the view is loaded.
        /// </summary>
        internal void RefreshTreeNodeContainer()
        {
            if (this.IsViewLoaded)
            {
                this.TreeNodeContainer?.InvalidateForceLayout();
            }
        }

        /// <summary>
        /// Refreshes the row count, the row heights and the tree view items.
        /// </summary>
        /// <param name="canResetRowHeights">Whether the row heights are reset.</param>
        /// <param name="canResetNodeView">Whether the node views are reset as well.</param>
        internal void RefreshTreeView(bool canResetRowHeights, bool canResetNodeView = false)
        {
            // Before the first arrange, there is nothing to refresh.
            if (!this.IsViewLoaded)
                return;

            this.LayoutManager?.UpdateRowCount();
            if (canResetRowHeights)
            {
                this.TreeNodeContainer?.ResetRowHeights();
            }

            if (canResetNodeView)
            {
                // True rebuilds node views as well as realized items.
                this.LayoutManager?.ResetTreeViewItems(TreeViewItemType.Node, true);
            }
            else
            {
                this.LayoutManager?.ResetTreeViewItems();
            }

            this.TreeNodeContainer?.InvalidateForceLayout();
        }

        /// <summary>
        /// Applies the theme resources used for the drop target while dragging an item.
        /// </summary>
        internal void SetTargetNodeStyle()
        {
            this.SetDynamicResource(DrawLineColorProperty, "SfTreeViewDragIndicatorLineColor");
            this.SetDynamicResource(TargetNodeBackgroundProperty, "SfTreeViewNormalDragOverNodeBackground");
        }

        /// <summary>
        /// Applies the sorting on the TreeView nodes.
        /// </summary>
        internal void ApplySortingForChildNodes(TreeViewNode node)
        {
            if (this.SortDescriptors == null || this.SortDescriptors.Count == 0)
            {
                return;
            }

            if (node != null && node.ChildNodes != null)
            {
                // Sorting here ignores custom sorting.
                SortingHelper.Sort(node.ChildNodes, this.SortDescriptors, this.View, ignoreCustomSorting: true);
            }
        }

        /// <summary>
        /// Applies the sorting on the visible nodes
        /// </summary>
        /// <param name="rootNode"></param>
        internal void ApplySortingFoVisibleNodes(TopLevelNode rootNode)
        {
            if (this.SortDescriptors == null || this.SortDescriptors.Count == 0)
            {
                return;
            }

            if (rootNode != null && rootNode.Count > 0)
            {
                SortingHelper.Sort(rootNode.RootNodes, this.SortDescriptors, this.View, ignoreCustomSorting: true);
            }
        }

        internal void ApplySorting()
        {
            if(this.SortDescriptors == null || this.SortDescriptors.Count == 0)
            {
                return;
            }
            // Before the view loads, only the first sort is applied.
            if (!this.IsViewLoaded && isSortApplied)
                return;

            if (this.View != null && this.View.RootNode != null)
            {
                // With a bound source, every level is sorted. Unbound nodes are sorted only at the
                // top level.
                if (this.ItemsSource != null)
                {
                    this.ApplySortingForBoundMode();
                    this.isSortApplied = true;
                }
                else if (this.Nodes != null && this.Nodes.Count > 0)
                {
                    SortingHelper.Sort(this.Nodes, this.SortDescriptors, this.View, ignoreCustomSorting: true);
                    this.isSortApplied = true;
                }
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Measures the content.
        /// </summary>
        /// <param name="widthConstraint">The width constraint.</param>
        /// <param name="heightConstraint">The height constraint.</param>
        /// <returns>This is the <see cref="Size"/> field.</returns>
        protected override Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            // Force layout refresh for new TreeCollectionView when MAUI dispatcher is delayed.
            if (this.TreeNodeContainer != null && !this.TreeNodeContainer.InLayout && !this.IsViewLoaded)
            {
                this.RefreshLayoutandView();
            }

            try
            {
                // An unconstrained side is replaced by a screen dimension: the shorter side for
                // the width and the longer side for the height. A 1080 x 1920 screen gives a width
                // of 1080 and a height of 1920 in either orientation.
                var size = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo.GetScaledScreenSize();
                var measureWidth = Math.Min(size.Width, size.Height);
                var measureHeight = Math.Max(size.Width, size.Height);
                var prefferedSize = new Size(measureWidth, measureHeight);
                // Negative and NaN constraints are treated like infinity.
                bool isWidthUnconstrained = double.IsInfinity(widthConstraint) || widthConstraint < 0 || double.IsNaN(widthConstraint);
                bool isHeightUnconstrained = double.IsInfinity(heightConstraint) || heightConstraint < 0 || double.IsNaN(heightConstraint);

                if (isWidthUnconstrained && isHeightUnconstrained)
                {
                    widthConstraint = prefferedSize.Width;
                    heightConstraint = prefferedSize.Height;
                }
                else if (isWidthUnconstrained)
                {
                    widthConstraint = prefferedSize.Width;
                }
                else if (isHeightUnconstrained)
                {
                    heightConstraint = prefferedSize.Height;
                }

                this.AvailableWidth = widthConstraint;
                this.AvailableHeight = heightConstraint;
                this.MeasureChildren(widthConstraint, heightConstraint);
                return new Size(widthConstraint, heightConstraint);
            }
            catch (Exception)
            {
                // Any failure during measuring yields a zero size instead of an exception.
                return default(Size);
            }
        }

        /// <summary>
        /// Arranges the content.
        /// </summary>
        /// <param name="bounds">The rect bounds.</param>
        /// <returns>This is the <see cref="Size"/> field.</returns>
        protected override Size ArrangeContent(Rect bounds)
        {
            // From here on, property callbacks and node notifications act on the layout instead of
            // returning early.
            this.IsViewLoaded = true;
            var width = bounds.Width;
            var height = bounds.Height;
            var originX = bounds.X;
            var originY = bounds.Y;

            // Force layout refresh for new TreeCollectionView when MAUI dispatcher is delayed.
            if (this.TreeNodeContainer != null && !this.TreeNodeContainer.InLayout && !this.IsViewLoaded)
            {
                this.RefreshLayoutandView();
            }

            double shiftedX = originX;
            double shiftedY = originY;
            double shiftedWidth = width;
            double shiftedHeight = height;
            ((IView)this.ExtendedScrollView).Arrange(new Rect(shiftedX, shiftedY, shiftedWidth, shiftedHeight));

            // Raise load event once content of TreeView has loaded.
            if (!this.IsNativeScrollViewLoaded && this.IsViewLoaded)
                this.RaiseTreeViewLoadedEvent();
            
            return new Size(bounds.Width, bounds.Height);
        }

        /// <inheritdoc/>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            // Both a new parent and a new FlowDirection can change the effective flow direction,
            // so IsRTL is recomputed for either.
            if (propertyName == "Parent")
            {
                this.SetRTL();
            }
            else if (propertyName == "FlowDirection")
            {
                this.SetRTL();

                // Node views are rebuilt so that they pick up the new direction.
                if (this.LayoutManager != null)
                {
                    this.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node);
                }
            }
            base.OnPropertyChanged(propertyName);
        }

        #endregion

        #region Private methods

        private static void OnItemHeightPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            // Before load, ItemHeight is applied later by RefreshLayoutandView.
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.TreeNodeContainer.SetDefaultLineSize((double)newValue);
                treeView.LayoutManager.UpdateSelectedItems();
                treeView.LayoutManager.UpdateFocusBorderItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnNodeSizeModeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = (SfTreeView)bindable;
            if (!treeView.IsViewLoaded || treeView.LayoutManager == null || treeView.TreeNodeContainer == null)
                return;
            treeView.TreeNodeContainer?.ResetRowHeights();
            treeView.LayoutManager.ResetTreeViewItems();
            // Measure invalidation is listened to only with dynamic node sizes.
            if (treeView.NodeSizeMode == TreeViewNodeSizeMode.Dynamic)
            {
                treeView.LayoutManager.WireMeasureInvalidateEvent();
            }
            else
            {
                treeView.LayoutManager.UnWireMeasureInvalidateEvent();
            }
            treeView.TreeNodeContainer.InvalidateForceLayout();
        }

        private static void OnNodesChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = (SfTreeView)bindable;
            // Only unbound nodes rebuild the view here. With ItemsSource set, Nodes is filled by
            // the bound view.
            if (tree.ItemsSource == null)
            {
                tree.CreateTreeUnboundCollectionView();
                if (tree.Nodes != null && tree.Nodes.Count > 0)
                {
                    tree.ApplySorting();
                    // A new node collection needs its expansion state recorded again before any
                    // auto-expansion.
                    tree.isNeedToRestoreExpandedStates = true;
                    tree.ApplyFilter();
                }
            }
        }

        private static void OnHierarchyPropertyDescriptorsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = (SfTreeView)bindable;
            // The descriptors matter only with a bound source.
            if (tree.ItemsSource != null)
                tree.CreateTreeCollectionView(tree.ItemsSource);
        }

        private static void OnItemTemplateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetContentViewItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnExpanderTemplateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node, true);
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnItemTemplateContextTypeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node, true);
                treeView.LayoutManager.UpdateSelectedItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnExpanderWidthChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node, true);
                treeView.LayoutManager.UpdateSelectedItems();
                treeView.LayoutManager.UpdateFocusBorderItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnExpanderPositionchanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node, true);
                treeView.LayoutManager.UpdateSelectedItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnIndentationChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node, true);
                treeView.LayoutManager.UpdateSelectedItems();
                treeView.LayoutManager.UpdateFocusBorderItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            tree?.CreateTreeCollectionView(tree.ItemsSource);
            // Only the top level is sorted after a new source is set.
            tree?.ApplySortingForRootNodes();
            if (tree != null)
            {
                // The new tree needs its expansion state recorded again before filtering.
                tree.isNeedToRestoreExpandedStates = true;
                tree.ApplyFilter();
            }
        }

        private static void OnChildPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (tree != null && tree.ItemsSource != null)
            {
                // The bound tree is rebuilt with the new child path.
                if (oldValue != newValue)
                    tree?.CreateTreeCollectionView(tree.ItemsSource);
            }

            tree?.LayoutManager?.ResetTreeViewItems(TreeViewItemType.Node, true);
            tree?.TreeNodeContainer?.InvalidateForceLayout();
        }

        private static void OnLoadOnDemandCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (tree != null && tree.ItemsSource != null)
            {
                // The bound tree is rebuilt when the command changes.
                if (oldValue != newValue)
                    tree?.CreateTreeCollectionView(tree.ItemsSource);
            }

            tree?.LayoutManager?.ResetTreeViewItems(TreeViewItemType.Node, true);
            tree?.TreeNodeContainer?.InvalidateForceLayout();
        }

		private static void OnVerticalScrollBarVisibilityChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (tree != null && tree.ExtendedScrollView != null)
            {
                tree.ExtendedScrollView.SetVerticalScrollBarVisibility(tree.VerticalScrollBarVisibility);
            }
           
        }


        private static void OnHorizontalScrollBarVisibilityChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            // Horizontal scroll bar visibility applies only with two-way scrolling. Turning on
            // EnableHorizontalScrolling applies it later.
            if (tree != null && tree.ExtendedScrollView != null && tree.ExtendedScrollView.Orientation == ScrollOrientation.Both)
            {
                tree.ExtendedScrollView.SetHorizontalScrollBarVisibility(tree.HorizontalScrollBarVisibility);
            }
            
        }

        private static void OnEnableHorizontalScrollingChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;

            // When EnableHorizontalScrolling is true, we need to setup horizontal scrolling for initial loading.
            if (tree.ExtendedScrollView != null)
            {
                if ((bool)newValue == true)
                {
                    tree.ExtendedScrollView.Orientation = ScrollOrientation.Both;
                    tree.ExtendedScrollView.SetHorizontalScrollBarVisibility(tree.HorizontalScrollBarVisibility);
                }
                else
                {
                    tree.ExtendedScrollView.Orientation = ScrollOrientation.Vertical;
                }
            }

            // The row heights and the node views depend on the scroll orientation, so both are
            // rebuilt.
            tree.RefreshTreeView(true, true);
            tree.InvalidateMeasure();
        }

        private static void OnSelectionBackgroundChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node);
                if (treeView.SelectedItems != null && treeView.Nodes.Count > 0 && treeView.SelectedItems.Count > 0)
                {
                    treeView.LayoutManager.UpdateSelectedItems();
                    treeView.TreeNodeContainer.InvalidateForceLayout();
                }
            }
        }

        private static void OnSelectionForegroundChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node);
                if (treeView.Nodes.Count > 0 && treeView.SelectedItems != null && treeView.SelectedItems.Count > 0 && treeView.ItemsSource == null)
                {
                    treeView.LayoutManager.UpdateSelectedItems();
                    treeView.TreeNodeContainer.InvalidateForceLayout();
                }
            }
        }

        private static void OnFullRowSelectChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                if (treeView.SelectedItems != null && treeView.SelectedItems.Count > 0)
                {
                    treeView.LayoutManager.ResetTreeViewItems(TreeViewItemType.Node);
                    treeView.LayoutManager.UpdateSelectedItems();
                    treeView.TreeNodeContainer.InvalidateForceLayout();
                }
            }
        }

        private static void OnCurrentItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (tree?.SelectionController != null)
            {
                tree.SelectionController.ProcessCurrentItemChanged(oldValue, newValue);
            }
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (tree.SelectionController != null)
            {
                tree.SelectionController.ProcessSelectedItemChanged(oldValue, newValue);
            }
        }

        private static void OnSelectionModeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            // Switching to Single or SingleDeselect keeps only the last selected item. A selection
            // of a, b and c becomes c.
            if (tree == null || tree.SelectionMode == TreeViewSelectionMode.Single || tree.SelectionMode == TreeViewSelectionMode.SingleDeselect)
            {
                if (tree != null && tree.SelectedItems?.Count > 1)
                {
                    var item = tree.SelectedItems[tree.SelectedItems.Count - 1];
                    tree.SelectedItems.Clear();
                    tree.SelectedItems.Add(item);
                }
            }

            // Switching to None empties the selection.
            if (tree?.SelectedItems != null && tree.SelectionMode == TreeViewSelectionMode.None && tree.SelectedItems.Count > 0)
            {
                tree.SelectedItems.Clear();
            }
        }

        private static void OnSelectedItemsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (oldValue != null)
            {
                var incc = oldValue as INotifyCollectionChanged;
                // The handler moves from the old collection to the new one, so only the current
                // collection drives selection.
                incc.CollectionChanged -= tree.SelectedItemsCollectionChanged;
            }

            if (newValue != null)
            {
                var incc = newValue as INotifyCollectionChanged;
                incc.CollectionChanged += tree.SelectedItemsCollectionChanged;
                if (tree.SelectedItems != null && tree.SelectedItems.Count > 0)
                {
                    // Items already in the new collection are applied as a reset.
                    tree.SelectedItemsCollectionChanged(tree, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }

        private static void OnFocusBorderThicknessChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                if (treeView.Nodes != null && treeView.Nodes.Count > 0)
                {
                    treeView.LayoutManager?.UpdateFocusBorderItems();
                    treeView.TreeNodeContainer?.InvalidateForceLayout();
                }
            }
        }

        private static void OnFocusBorderColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            if (treeView != null && treeView.IsViewLoaded)
            {
                treeView.LayoutManager.UpdateFocusBorderItems();
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
        }

        private static void OnSortDescriptorsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView tree = bindable as SfTreeView;
            if (tree != null)
            {
                var descriptors = oldValue as ObservableCollection<SortDescriptor>;
                if (descriptors != null)
                {
                    descriptors.CollectionChanged -= tree.OnSortDescriptorCollectionChanged;
                }

                var newDescriptors = newValue as ObservableCollection<SortDescriptor>;
                if (newDescriptors != null)
                {
                    // Subscribing does not sort. Sorting starts with the next change to the
                    // collection.
                    newDescriptors.CollectionChanged += tree.OnSortDescriptorCollectionChanged;
                }
            }
        }

        private static void OnEmptyViewChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView emptyView = bindable as SfTreeView;
            emptyView?.ResetEmptyViewItem();
        }

        private static void OnEmptyViewTemplateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView emptyViewTemplate = bindable as SfTreeView;
            emptyViewTemplate?.ResetEmptyViewItem();
        }

        private static void OnEnableLiquidGlassEffectChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTreeView treeView = bindable as SfTreeView;
            // The glass effect is applied only on system version 26 and later.
#if IOS
            if (treeView != null && UIDevice.CurrentDevice.CheckSystemVersion(26, 0))
            {
                if (treeView.SelectedItems != null && treeView.Nodes.Count > 0 && treeView.SelectedItems.Count > 0 && treeView.LayoutManager != null)
                {
                    treeView.LayoutManager.UpdateSelectedItems();
                }

                // Enabling the effect swaps the hover and selection brushes for the glass theme
                // keys.
                if ((bool)newValue == true)
                {
                    treeView.SetDynamicResource(PointOverColorProperty, "SfTreeViewGlassHoverTreeViewItemBackground");
                    treeView.SetDynamicResource(SelectionBackgroundProperty, "SfTreeViewGlassFocusedTreeViewItemBackground");
                }
                
                treeView.TreeNodeContainer.InvalidateForceLayout();
            }
#endif
        }

        private static void OnFilterPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // FilterText, FilterMode, FilterPath and FilterPaths reapply the filter.
            // FilterPredicate and AutoExpandOnFilter have no callback and take effect on the next
            // ApplyFilter, for example through RefreshFilter.
            SfTreeView treeView = (SfTreeView)bindable;
            treeView.ApplyFilter();
        }

        private void ResetEmptyViewItem()
        {
            // The empty view is reset only after load, and only when an empty view item exists.
            if (!this.IsViewLoaded || this.TreeNodeContainer == null)
                return;
            if (this.EmptyViewItem != null && this.LayoutManager != null)
            {
                this.LayoutManager.ResetTreeViewItems(TreeViewItemType.EmptyView, true);
            }
            this.TreeNodeContainer.InvalidateForceLayout();
        }

        void SelectedItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.SelectionController != null)
            {
                if (Application.Current != null)
                {
                    // A change raised off the UI thread is dispatched back to it, provided an
                    // Application exists.
                    if (Dispatcher.IsDispatchRequired)
                    {
                        this.Dispatcher.Dispatch(() => { this.SelectedItemsCollectionChanged(sender, e); });
                        return;
                    }
                }
                this.SelectionController?.ProcessSelectedItemsCollectionChanged(e);
            }
        }

        private void MeasureChildren(double xConstraint, double yConstraint)
        {
            var children = this.Children;
            foreach (var child in children)
            {
                // Only the scroll view is measured. It hosts the node container.
                if (child == this.ExtendedScrollView)
                {
                    child.Measure(xConstraint, yConstraint);
                }
            }
        }

        private void RefreshLayoutandView()
        {
            if (this.TreeNodeContainer != null)
            {
                if (this.LayoutManager != null)
                {
                    // The container is reattached to this layout manager, and the default line
                    // size is set from ItemHeight.
                    this.TreeNodeContainer.TreeViewLayoutManager = this.LayoutManager;
                    this.TreeNodeContainer.TreeViewLayoutManager.TreeView = this;
                }

                if (this.TreeNodeContainer.TreeViewLayoutManager != null)
                    this.TreeNodeContainer.TreeViewLayoutManager.ResetTreeViewItems();
                this.TreeNodeContainer.SetDefaultLineSize(this.ItemHeight);
            }
        }

        private void AbortTreeViewAnimation()
        {
            // These are the animation names checked and aborted on the tree view.
            if (this.AnimationIsRunning("TransformAnimation"))
                this.AbortAnimation("TransformAnimation");
            
            if (this.AnimationIsRunning("FadeAnimation"))
                this.AbortAnimation("FadeAnimation");
        }

        private void InitializeTreeView()
        {
            // The layout manager must exist before InitializeContainer, which hands it to the node
            // container.
            this.ItemGenerator = new ItemGenerator(this);
            this.LayoutManager = new LinearLayout();
            this.LayoutManager.TreeView = this;
            this.SelectionController = new SelectionController(this);
            this.DragAndDropController = new DragAndDropController(this);
            this.autoScroller = new AutoScroller(this);
            this.InitializeContainer();
            this.WireEvents();
        }

        private void InitializeContainer()
        {
            if (this.TreeNodeContainer == null)
            {
                this.TreeNodeContainer = new TreeNodeContainer();
            }

            if (this.ExtendedScrollView == null)
            {
                // The scroll view takes the EnableHorizontalScrolling value at construction. Later
                // changes go through OnEnableHorizontalScrollingChanged.
                this.ExtendedScrollView = new TreeViewScrollView(this.EnableHorizontalScrolling);
            }

            this.TreeNodeContainer.ScrollOwner = this.ExtendedScrollView;
            this.TreeNodeContainer.TreeViewLayoutManager = this.LayoutManager;
            this.TreeNodeContainer.TreeViewLayoutManager.TreeView = this;

            this.ExtendedScrollView.Content = this.TreeNodeContainer;

            // The scroll view is added as a child only once.
            if (this.ExtendedScrollView != null && !this.Children.Contains(this.ExtendedScrollView))
            {
                this.Children.Add(this.ExtendedScrollView);
            }
        }

        private void WireEvents()
        {
            this.TreeNodeContainer?.WireEvents();
        }

        /// <summary>
        /// Validates the collapsed node.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="dataObject">The data object of the node to expand to.</param>
        private void ValidateCollapsedNode(TreeViewNodeCollection collection, object dataObject)
        {
            // Content is compared with ==, which for object is reference equality. The break ends
            // only the current collection, so a matching node found in a later branch also has its
            // parents expanded.
            foreach (var node in collection)
            {
                if(dataObject == node.Content)
                {
                    this.ExpandParent(node);
                    break;
                }
                else if (node.HasChildNodes)
                {
                    this.ValidateCollapsedNode(node.ChildNodes, dataObject);
                }
            }
        }

        /// <summary>
        /// Walks from the node up to the top level and expands each collapsed ancestor that has
        /// children. Setting IsExpanded goes through Node_PropertyChanged, which calls ExpandNode.
        /// </summary>
        private void ExpandParent(TreeViewNode childNode)
        {
            if (childNode.ParentNode == null)
                return;
            if (childNode.ParentNode.HasChildNodes && !childNode.ParentNode.IsExpanded)
            {
                childNode.ParentNode.IsExpanded = true;
            }
            this.ExpandParent(childNode.ParentNode);
        }

        private void UpdateLineIndex(NotifyCollectionChangedAction action, int index, int count)
        {
            var renderLineSizes = this.TreeNodeContainer?.RowHeights;
            renderLineSizes?.SuspendUpdates();
            if (action == NotifyCollectionChangedAction.Add)
            {
                renderLineSizes?.InsertLines(index, count);
            }
            else if (renderLineSizes?.LineCount > 0)
            {
                renderLineSizes.RemoveLines(index, count);
            }
            renderLineSizes?.ResumeUpdates();
            this.LayoutManager?.ProcessCollectionChanged(action, index, count);
        }

        private void SetRTL()
        {
            // EffectiveFlowDirection is a flag set, so the right-to-left bit is tested on its own.
            if ((((IVisualElementController)this).EffectiveFlowDirection & EffectiveFlowDirection.RightToLeft) == EffectiveFlowDirection.RightToLeft)
            {
                this.IsRTL = true;
                return;
            }

            this.IsRTL = false;
        }

        private void SetUpKeyListenerRequirements()
        {
        }

        /// <summary>
        /// Records the modifier state, then decides whether the key is acted on and whether it may
        /// clear the selection. Down with no modifier returns true with clearing allowed, and so do
        /// Up or Down with any modifier. Ctrl+A and Ctrl+Space return true without clearing. Shift
        /// or Ctrl with Left, Right, Home, End, PageUp or PageDown also return true without
        /// clearing. Any other modified key, such as Alt+Left, Shift+Space or Shift+Tab, returns
        /// false and is left unhandled.
        /// </summary>
        private bool CheckActualVirtualKey(KeyEventArgs e, out bool canClearSelection)
        {
            canClearSelection = true;

            this.IsShiftKeyPressed = e.IsShiftKeyPressed;

            // On Mac Catalyst and iOS the Command key is stored in IsCtrlKeyPressed. The tests
            // further down read the event's own flags instead.
            if (DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                this.IsCtrlKeyPressed = e.IsCtrlKeyPressed;
            }
            else if (DeviceInfo.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Platform == DevicePlatform.iOS)
            {
                this.IsCtrlKeyPressed = e.IsCommandKeyPressed;
            }

            if (!(e.IsShiftKeyPressed || e.IsCtrlKeyPressed || e.IsAltKeyPressed) || e.Key == KeyboardKey.Up || e.Key == KeyboardKey.Down)
            {
                return true;
            }
            else if ((e.Key == KeyboardKey.A && e.IsCtrlKeyPressed) || ((e.Key == KeyboardKey.Left || e.Key == KeyboardKey.Right) && (e.IsShiftKeyPressed || e.IsCtrlKeyPressed)) ||
                (e.Key == KeyboardKey.Space && e.IsCtrlKeyPressed) ||
                ((e.Key == KeyboardKey.End || e.Key == KeyboardKey.Home || e.Key == KeyboardKey.PageUp || e.Key == KeyboardKey.PageDown) && (e.IsShiftKeyPressed || e.IsCtrlKeyPressed)))
            {
                canClearSelection = false;
                return true;
            }

            return false;
        }

        private ObservableCollection<TreeViewNode> GetCheckedNodes(TreeViewNode node, ObservableCollection<TreeViewNode> collection)
        {
            // A null ChildNodes makes the comparison false, so the loop is skipped.
            for (int i = 0; i < node.ChildNodes?.Count; i++)
            {
                var childNode = node.ChildNodes[i];
                if (childNode.IsChecked.GetValueOrDefault())
                {
                    collection.Add(childNode);
                }

                if (childNode.HasChildNodes)
                    this.GetCheckedNodes(childNode, collection);
            }

            return collection;
        }

        private void OnSortDescriptorCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection changes before load are ignored once a sort has been applied.
            if (!this.IsViewLoaded && this.isSortApplied) return;
            // Adding or removing descriptors sorts again. A reset clears the sort. A replace or
            // move only refreshes the view.
            if ((e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null) ||
                (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null && e.OldItems.Count > 0))
            {
                this.ApplySorting();
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                SortingHelper.ClearSort(this.Nodes, TreeViewSortDirection.Ascending, true);
            }
            
            // Row heights and node views are rebuilt after every descriptor change.
            this.RefreshView(true);
        }

        private void ApplySortingForBoundMode()
        {
            if (this.View?.Nodes != null)
            {
                this.ApplySortingForNodes(this.View.Nodes);
            }
        }

        private void ApplySortingForNodes(TreeViewNodeCollection nodes)
        {
            // Only children that are already populated are sorted.
            if (this.SortDescriptors.Count == 0 || nodes == null || nodes.Count == 0)
            {
                return;
            }

            SortingHelper.Sort(nodes, this.SortDescriptors, this.View, false);
            foreach (TreeViewNode node in nodes)
            {
                if (node.ChildNodes != null && node.ChildNodes.Count > 0)
                {
                    this.ApplySortingForNodes(node.ChildNodes);
                }
            }
        }

        private void ApplySortingForRootNodes()
        {
            if (this.SortDescriptors.Count == 0 || this.Nodes == null || this.Nodes.Count == 0)
            {
                return;
            }

            // Only the top level is sorted here.
            SortingHelper.Sort(this.Nodes, this.SortDescriptors, this.View, false);
        }

        private void ApplyFilter()
        {
            // No filtering happens before the view loads.
            if (!IsViewLoaded)
                return;

            // With FilterMode None, any earlier filter state is cleared.
            if (this.FilterMode == TreeViewFilterMode.None)
            {
                ClearFilter();
                return;
            }

            // Blank or whitespace text clears the filter, except in Custom mode, where the
            // predicate can match without text.
            if (string.IsNullOrWhiteSpace(FilterText) && FilterMode != TreeViewFilterMode.Custom)
            {
                ClearFilter();
                return;
            }

            if (autoExpandManager == null)
                autoExpandManager = new AutoExpandManager(this.AutoExpandOnFilter);

            // The expansion state is recorded once, before the first auto-expansion, so that
            // clearing the filter can restore it.
            if (this.AutoExpandOnFilter && this.Nodes != null && this.Nodes.Count > 0 && this.isNeedToRestoreExpandedStates)
            {
                this.autoExpandManager.CaptureExpansionState(this.Nodes);
                this.isNeedToRestoreExpandedStates = false;
            }

            // The Filtering handler can cancel the pass after the expansion state has been
            // recorded.
            var filterArgs = this.RaiseFilteringEvent(this.FilterMode, this.FilterText, this.FilterPath, this.FilterPaths);
            if (!filterArgs)
                return;

            if (nodeTextCache == null)
                nodeTextCache = new NodeTextCache(maxCacheSize: 10000);

            // In unbound mode with FilterPath "Content", the filter reads the node content itself.
            var isUnboundContentFilter = this.ItemsSource == null && this.FilterPath == "Content";
            // Text matching follows the current culture.
            var filterEngine = new FilterEngine(this.FilterMode, this.FilterText, this.FilterPath, this.FilterPaths, this.FilterPredicate, isUnboundContentFilter, nodeTextCache, System.Globalization.CultureInfo.CurrentCulture);
            FilterResult filterResult = null;

            if (this.Nodes != null && this.Nodes.Count > 0)
            {
                filterResult = filterEngine.EvaluateNodes(this.Nodes);
            }

            if (filterResult != null && this.Nodes != null && this.Nodes.Count > 0)
            {
                if (filterVisibilityManager == null)
                    filterVisibilityManager = new FilterVisibilityManager();

                // Visibility is applied only when there are nodes to filter.
                filterVisibilityManager.ApplyVisibility(filterResult, this.Nodes);
            }

            if (filterResult != null && this.autoExpandManager?.IsAutoExpandEnabled == true)
            {
                var nodesToExpand = this.autoExpandManager.GetNodesToExpand(filterResult);

                // Each expansion goes through ExpandNode, so every expanded node refreshes the
                // rows.
                foreach (var nodeToExpand in nodesToExpand)
                {
                    if (nodeToExpand != null && !nodeToExpand.IsExpanded)
                    {
                        this.ExpandNode(nodeToExpand);
                    }
                }

            }

            var matchCount = filterResult?.MatchCount ?? 0;
            // FilteredItems is refilled from scratch with the matched items of this pass.
            if (this.FilteredItems != null && filterResult != null)
            {
                this.FilteredItems.Clear();
                foreach (var item in filterResult.MatchedItems)
                {
                    this.FilteredItems.Add(item);
                }
            }

            if (this.View?.RootNode != null)
            {
                this.View.RootNode.SetDirty();
                this.View.RootNode.ResetCache = true;
            }

            // Row heights and node views are rebuilt after filtering.
            this.RefreshView(true);

            // With no nodes, the match count reported is 0.
            this.RaiseFilteredEvent(this.FilterMode, this.FilterText, matchCount);
        }

        private void ClearFilter()
        {
            // The expansion state recorded before filtering is restored node by node, and then
            // forgotten.
            if (this.autoExpandManager != null && this.autoExpandManager.IsAutoExpandEnabled &&
                this.Nodes != null && this.Nodes.Count > 0)
            {
                Dictionary<TreeViewNode, bool> nodesToRestore = this.autoExpandManager.GetRestorationState(this.Nodes);

                foreach (var kvp in nodesToRestore)
                {
                    TreeViewNode node = kvp.Key;
                    bool wasExpanded = kvp.Value;

                    if (node != null)
                    {
                        if (wasExpanded && !node.IsExpanded)
                        {
                            this.ExpandNode(node);
                        }
                        else if (!wasExpanded && node.IsExpanded)
                        {
                            this.CollapseNode(node);
                        }
                    }
                }

                this.autoExpandManager.ClearState();
                // The next filter pass records the expansion state again.
                this.isNeedToRestoreExpandedStates = true;
            }

            // Cached node text is dropped, so the next filter reads current values.
            this.nodeTextCache?.Clear();

            if (this.filterVisibilityManager != null && this.Nodes != null && this.Nodes.Count > 0)
            {
                this.filterVisibilityManager.ClearVisibility(this.Nodes);
            }

            if (this.FilteredItems != null)
            {
                this.FilteredItems.Clear();
            }

            if (this.View?.RootNode != null)
            {
                this.View.RootNode.SetDirty();
                this.View.RootNode.ResetCache = true;
            }

            // Node views are reset only when FilterText is null or empty. Whitespace-only text
            // keeps them.
            this.RefreshView(string.IsNullOrEmpty(this.FilterText));
        }
        #endregion
    }
}
