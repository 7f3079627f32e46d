/*
 * Exercises the Syncfusion SfTreeView without a device: each test gets a fresh tree bound to a
 * small Entry hierarchy (two folders and a file) and swaps in a dispatcher that runs work inline,
 * which Dispose swaps back out. Show sets the items source, gives the tree a page, and measures
 * and arranges it at 400 by 600 so its rows have frames. Rows then reads the visible row controls
 * in on-screen order, and Tap and Drag feed those rows the tap, pointer and long-press events the
 * platform would deliver. Assertions compare row names, selected and checked items, and the bound
 * collections, which drag and drop edit directly.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Data;
using Syncfusion.Maui.TreeView;
using Syncfusion.TreeView.Engine;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// The tree view as a page holds it: bound to folders and files, laid out, and driven by taps,
/// long presses and pointer moves on its rows as the platform hands them over.
/// </summary>
public class TreeViewTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor swaps the provider, so Dispose can put it back after each
    /// test.
    /// </summary>
    private readonly IDispatcherProvider previous = DispatcherProvider.Current;

    /// <summary>
    /// Drums holds kick.wav and snare.wav, Bass holds bass.wav, and notes.txt has no children;
    /// xUnit builds a new instance per test, so each test starts from this state.
    /// </summary>
    private readonly ObservableCollection<Entry> data = new()
    {
        new Entry("Drums", new Entry("kick.wav"), new Entry("snare.wav")),
        new Entry("Bass", new Entry("bass.wav")),
        new Entry("notes.txt"),
    };

    private readonly SfTreeView tree;

    /// <summary>
    /// ChildPropertyName points the tree at Entry.Items for child rows, and each row shows a Label
    /// bound to Name.
    /// </summary>
    public TreeViewTests()
    {
        // With this provider, work the tree dispatches runs at once on the test thread, so it has
        // finished before the next assertion.
        DispatcherProvider.SetCurrent(new SyncDispatcherProvider());
        this.tree = new SfTreeView
        {
            ChildPropertyName = nameof(Entry.Items),
            ItemTemplate = new DataTemplate(() =>
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, nameof(Entry.Name));
                return label;
            }),
        };
    }

    public void Dispose() => DispatcherProvider.SetCurrent(this.previous);

    [Fact]
    public void BoundTree_ExpandAndCollapseByExpanderTap()
    {
        this.Show();
        Assert.Equal(new[] { "Drums", "Bass", "notes.txt" }, this.Rows());

        // Tapping near the left of the content hits the expander; a second tap on the same row
        // collapses it again.
        this.Tap("Drums", onExpander: true);
        Assert.Equal(new[] { "Drums", "kick.wav", "snare.wav", "Bass", "notes.txt" }, this.Rows());

        this.Tap("Drums", onExpander: true);
        Assert.Equal(new[] { "Drums", "Bass", "notes.txt" }, this.Rows());
    }

    [Fact]
    public void Filter_ExpandsToMatchesAndClearingRestores()
    {
        this.Show();
        // With AutoExpandOnFilter the collapsed Drums is expanded to reach kick.wav, yet only the
        // matching row is shown and FilteredItems holds only that entry; clearing the text
        // collapses Drums again.
        this.tree.AutoExpandOnFilter = true;
        this.tree.FilterPath = nameof(Entry.Name);
        this.tree.FilterMode = TreeViewFilterMode.Contains;
        this.tree.FilterText = "kick";
        Assert.Equal(new[] { "kick.wav" }, this.Rows());
        Assert.True(this.tree.Nodes[0].IsExpanded);
        Assert.Equal(new object[] { this.data[0].Items[0] }, this.tree.FilteredItems);

        this.tree.FilterText = string.Empty;
        Assert.Equal(new[] { "Drums", "Bass", "notes.txt" }, this.Rows());
        Assert.False(this.tree.Nodes[0].IsExpanded);
    }

    [Fact]
    public void Filter_MatchUnderHiddenParentTakesParentsIndent()
    {
        this.Show();
        this.tree.ExpandAll();
        this.tree.FilterPath = nameof(Entry.Name);
        this.tree.FilterMode = TreeViewFilterMode.Contains;
        this.tree.FilterText = "snare";
        Assert.Equal(new[] { "snare.wav" }, this.Rows());
        // Its parent row is filtered out, so the match sits at X 0 like a top-level row instead of
        // one indent level in.
        Assert.Equal(0, this.Row("snare.wav").Content!.Frame.X);
    }

    [Fact]
    public void Sort_OrdersEachLevelAscendingThenDescending()
    {
        this.Show();
        this.tree.ExpandAll();
        this.tree.SortDescriptors.Add(new SortDescriptor { PropertyName = nameof(Entry.Name) });
        // Each level is sorted on its own: top-level Bass, Drums, notes.txt, with each folder's
        // sorted children right after it.
        Assert.Equal(new[] { "Bass", "bass.wav", "Drums", "kick.wav", "snare.wav", "notes.txt" }, this.Rows());

        this.tree.SortDescriptors.Clear();
        this.tree.SortDescriptors.Add(new SortDescriptor { PropertyName = nameof(Entry.Name), Direction = TreeViewSortDirection.Descending });
        Assert.Equal(new[] { "notes.txt", "Drums", "snare.wav", "kick.wav", "Bass", "bass.wav" }, this.Rows());
    }

    [Fact]
    public void Sort_ItemAddedToSourceTakesItsSortedPlace()
    {
        this.Show();
        this.tree.ExpandAll();
        this.tree.SortDescriptors.Add(new SortDescriptor { PropertyName = nameof(Entry.Name) });
        // Added to the source after sorting; clap.wav lands before kick.wav, not at the end of
        // Drums.
        this.data[0].Items.Add(new Entry("clap.wav"));
        Assert.Equal(new[] { "Bass", "bass.wav", "Drums", "clap.wav", "kick.wav", "snare.wav", "notes.txt" }, this.Rows());
    }

    [Fact]
    public void SourceMove_MovesTheNodeWithItsStateAndRows()
    {
        this.Show();
        // Bass is expanded first so the move can show its child row travels with it and it stays
        // expanded.
        this.tree.ExpandNode(this.tree.Nodes[1]);
        var bass = this.tree.Nodes[1];
        this.data.Move(1, 0);
        // The same node object is moved, not rebuilt.
        Assert.Same(bass, this.tree.Nodes[0]);
        Assert.Equal(new[] { "Bass", "bass.wav", "Drums", "notes.txt" }, this.Rows());

        this.data.Move(0, 2);
        Assert.Equal(new[] { "Drums", "notes.txt", "Bass", "bass.wav" }, this.Rows());
    }

    [Fact]
    public void Selection_SingleMultipleSelectAllAndCancel()
    {
        this.Show();
        this.tree.ExpandNode(this.tree.Nodes[0]);
        // In the default single mode the second tap replaces the first selection.
        this.Tap("kick.wav");
        this.Tap("Bass");
        Assert.Equal(new[] { "Bass" }, this.Selected());

        this.tree.SelectionMode = TreeViewSelectionMode.Multiple;
        this.Tap("kick.wav");
        Assert.Equal(new[] { "Bass", "kick.wav" }, this.Selected());

        bool cancel = true;
        // A cancelled SelectionChanging leaves the selection as it was; the flag is cleared before
        // SelectAll so that call is not blocked.
        this.tree.SelectionChanging += (s, e) => e.Cancel = cancel;
        this.Tap("notes.txt");
        Assert.Equal(new[] { "Bass", "kick.wav" }, this.Selected());

        cancel = false;
        this.tree.SelectAll();
        // Six entries exist; with Drums expanded and Bass collapsed, five rows are shown and five
        // items are expected.
        Assert.Equal(5, this.tree.SelectedItems.Count);
    }

    [Fact]
    public void CheckBoxes_RecursiveCheckReachesChildren()
    {
        // The mode is set before Show, so the tree is bound with recursive check boxes.
        this.tree.CheckBoxMode = TreeNodeCheckBoxMode.Recursive;
        this.Show();
        this.tree.Nodes[0].IsChecked = true;
        Assert.All(this.tree.Nodes[0].ChildNodes, child => Assert.True(child.IsChecked));
        // Three: Drums and its two children.
        Assert.Equal(3, this.tree.CheckedItems.Count);
    }

    [Fact]
    public void CheckBoxes_RecursiveParentOfUncheckedChildIsUndetermined()
    {
        this.tree.CheckBoxMode = TreeNodeCheckBoxMode.Recursive;
        this.Show();
        this.tree.Nodes[0].IsChecked = true;
        this.tree.Nodes[0].ChildNodes[0].IsChecked = false;
        // With one child checked and one not, the parent reads null, and only snare.wav is listed
        // as checked, not the undetermined parent.
        Assert.Null(this.tree.Nodes[0].IsChecked);
        Assert.Equal(new object[] { this.data[0].Items[1] }, this.tree.CheckedItems);
    }

    [Fact]
    public void CheckBoxes_WithoutCheckedItemsList_ReplacedNodeIsShown()
    {
        this.tree.CheckBoxMode = TreeNodeCheckBoxMode.Recursive;
        // With no CheckedItems list, replacing a top-level node must still show its row in place.
        this.tree.CheckedItems = null!;
        this.Show();
        this.tree.Nodes[1] = new TreeViewNode { Content = new Entry("Keys") };
        Assert.Equal(new[] { "Drums", "Keys", "notes.txt" }, this.Rows());
    }

    [Fact]
    public void DragAndDrop_MovesIntoAboveAndBelowInTheBoundCollections()
    {
        this.tree.AllowDragging = true;
        this.Show();
        this.tree.ExpandAll();

        // At 0.5 the drop lands mid-row on Drums and goes into it as its last child; 0.1 drops
        // above the target and 0.9 below it, at the target's level.
        this.Drag("notes.txt", "Drums", 0.5);
        Assert.Equal(new[] { "kick.wav", "snare.wav", "notes.txt" }, this.data[0].Items.Select(e => e.Name));
        Assert.Equal(2, this.data.Count);

        this.Drag("bass.wav", "kick.wav", 0.1);
        Assert.Equal(new[] { "bass.wav", "kick.wav", "snare.wav", "notes.txt" }, this.data[0].Items.Select(e => e.Name));
        // Moving bass.wav leaves Bass with no children.
        Assert.Empty(this.data[1].Items);

        this.Drag("notes.txt", "Bass", 0.9);
        Assert.Equal(new[] { "Drums", "Bass", "notes.txt" }, this.data.Select(e => e.Name));
        // Drums is still expanded, so its children show between Drums and Bass.
        Assert.Equal(new[] { "Drums", "bass.wav", "kick.wav", "snare.wav", "Bass", "notes.txt" }, this.Rows());
    }

    [Fact]
    public void LoadOnDemand_FillsChildrenWhenExpanded()
    {
        var folders = new ObservableCollection<Entry> { new Entry("Loops") };
        // The can-execute test lets the command fill only a root node with no children yet;
        // executing sets two entries as its ChildItemSource.
        this.tree.LoadOnDemandCommand = new Command<TreeViewNode>(
            node => node.ChildItemSource = new[] { new Entry("loop1.wav"), new Entry("loop2.wav") },
            node => node.ChildNodes.Count == 0 && node.ParentNode == null);
        this.Show(folders);
        Assert.Equal(new[] { "Loops" }, this.Rows());

        this.Tap("Loops", onExpander: true);
        Assert.Equal(new[] { "Loops", "loop1.wav", "loop2.wav" }, this.Rows());
    }

    [Fact]
    public void PropertyDescriptorExtensions_ReadAndWriteDottedIndexedPaths()
    {
        var properties = TypeDescriptor.GetProperties(this.data[0]);
        // Path segments can index into collections, as Items[1] does.
        Assert.Equal("snare.wav", properties.GetValue(this.data[0], "Items[1].Name"));
        // The setter takes the path already split at the dots and returns true once the value is
        // set.
        Assert.True(PropertyDescriptorExtensions.SetComplexPropertyValue("Items[0].Name".Split('.'), properties, this.data[0], "Kick.wav"));
        Assert.Equal("Kick.wav", this.data[0].Items[0].Name);
    }

    private void Show(ObservableCollection<Entry>? items = null)
    {
        this.tree.ItemsSource = items ?? this.data;
        // The page is created only to become the tree's parent; Measure and Arrange at 400 by 600
        // then lay out the rows so their frames can be read.
        _ = new ContentPage { Content = this.tree };
        ((IView)this.tree).Measure(400, 600);
        ((IView)this.tree).Arrange(new Rect(0, 0, 400, 600));
    }

    /// <summary>
    /// The rows live in an SfView inside the tree's first child, a ScrollView; hidden rows are
    /// dropped and the rest ordered by Y so the list matches what is on screen.
    /// </summary>
    private IEnumerable<TreeViewItem> Items() =>
        ((SfView)((ScrollView)this.tree.Children[0]).Content).Children.OfType<TreeViewItem>().Where(item => item.IsVisible).OrderBy(item => item.Frame.Y);

    private string[] Rows() => this.Items().Select(item => ((Entry)item.TreeViewItemInfo.Node.Content!).Name).ToArray();

    /// <summary>
    /// Throws when no visible row has that name; names are compared case-sensitively, so Bass and
    /// bass.wav differ.
    /// </summary>
    private TreeViewItem Row(string name) => this.Items().First(item => ((Entry)item.TreeViewItemInfo.Node.Content!).Name == name);

    private string[] Selected() => this.tree.SelectedItems.Cast<Entry>().Select(e => e.Name).ToArray();

    private void Tap(string name, bool onExpander = false)
    {
        var row = this.Row(name);
        // An expander tap lands 5 units right of the content's left edge, any other tap 5 units in
        // from the row's right end, both at Y 10.
        row.OnTap(new TapEventArgs(new Point(onExpander ? row.Content!.Frame.X + 5 : row.Width - 5, 10)));
    }

    private void Drag(string from, string to, double heightFraction)
    {
        var source = this.Row(from);
        var target = this.Row(to);
        var start = new Point(100, 10);
        // Points are in the source row's coordinates: the target's offset from the source plus a
        // fraction of its height. E.g. a source at Y 0 and a 40-high target at Y 80 with 0.1 gives
        // an end Y of 84, near the target's top.
        var end = new Point(100, target.Frame.Y - source.Frame.Y + (target.Frame.Height * heightFraction));
        // Press, then a long press to start the drag, then move and release, in the order the
        // platform delivers them.
        source.OnTouch(new Syncfusion.Maui.Core.Internals.PointerEventArgs(PointerActions.Pressed, start));
        source.OnLongPress(new LongPressEventArgs(start));
        source.OnTouch(new Syncfusion.Maui.Core.Internals.PointerEventArgs(PointerActions.Moved, end));
        source.OnTouch(new Syncfusion.Maui.Core.Internals.PointerEventArgs(PointerActions.Released, end));
    }

    /// <summary>
    /// Plain data item; Items is an ObservableCollection so additions, moves and removals reach the
    /// tree.
    /// </summary>
    public class Entry
    {
        public Entry(string name, params Entry[] items)
        {
            this.Name = name;
            this.Items = new ObservableCollection<Entry>(items);
        }

        public string Name { get; set; }

        public ObservableCollection<Entry> Items { get; set; }
    }

    /// <summary>
    /// Runs every dispatched action inline on the calling thread and reports that no dispatch is
    /// needed.
    /// </summary>
    private sealed class SyncDispatcherProvider : IDispatcherProvider, IDispatcher
    {
        public bool IsDispatchRequired => false;

        public IDispatcher GetForCurrentThread() => this;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        /// <summary>
        /// The delay is ignored and the action runs at once.
        /// </summary>
        public bool DispatchDelayed(TimeSpan delay, Action action) => this.Dispatch(action);

        public IDispatcherTimer CreateTimer() => new Timer();

        /// <summary>
        /// Start and Stop only flip IsRunning and Tick is never raised, so timers from this
        /// provider never fire.
        /// </summary>
        private sealed class Timer : IDispatcherTimer
        {
            public event EventHandler? Tick;

            public TimeSpan Interval { get; set; }

            public bool IsRepeating { get; set; }

            public bool IsRunning { get; private set; }

            public void Start() => this.IsRunning = true;

            public void Stop() => this.IsRunning = false;
        }
    }
}
