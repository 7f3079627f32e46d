/*
 * Hosts the WAV studio view: once a hardware drive with valid directories is connected, it loads a
 * WavDirectory from the drive root into the shared MainViewModel, and it routes drag-and-drop
 * between the file tree, the palette list and the slot list. Each dragged element tags the drag
 * with its AutomationId as "source" and a bound object as "item". The drop handler pairs that
 * source with the target's AutomationId to pick an action. Tree entries become palette items
 * through AddPaletteItem, palette items are assigned to slots, and slots hand their contents to
 * other slots. DragOver turns away palette or slot drags onto the palette or the tree, and button
 * and tap handlers pass the bound PaletteItem or WavSlot to the session.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using RC600_Editor.Classes;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using Application = Microsoft.Maui.Controls.Application;

namespace RC600_Editor.Views;

public partial class WavStudioPage : ContentView, IHostedView
{
    /// <summary>
    /// Supplies the connection state and the connected drive whose root folder feeds the WAV
    /// directory.
    /// </summary>
    private readonly IHardwareConnectionService _hardwareConnectionService;
    /// <summary>
    /// Shared view model; it is also the binding context, and the WavStudio session it holds
    /// receives every drop and button action.
    /// </summary>
    private readonly MainViewModel _mainViewModel;

    /// <summary>
    /// Both dependencies are checked for null before InitializeComponent, and the binding context
    /// is set only after the XAML elements exist.
    /// </summary>
    public WavStudioPage(IHardwareConnectionService hardwareConnectionService, MainViewModel mainViewModel)
    {
        _hardwareConnectionService = hardwareConnectionService ?? throw new ArgumentNullException(nameof(hardwareConnectionService));
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        InitializeComponent();
        BindingContext = _mainViewModel;
        Loaded += WavStudioPage_Loaded;
    }


    /// <summary>
    /// Handles the first Loaded event only, so a page that is shown again does not reload through
    /// this path.
    /// </summary>
    private void WavStudioPage_Loaded(object? sender, EventArgs e)
    {
        Loaded -= WavStudioPage_Loaded; // Run once
        CheckAndRefresh();
    }


    /// <summary>
    /// Runs when the host activates this view, covering a connection made while the page was
    /// already loaded; the work is synchronous, so a completed task is returned.
    /// </summary>
    public Task OnActivatedAsync()
    {
        // If page is loaded and the connection happens while on this page, refresh too
        CheckAndRefresh();
        return Task.CompletedTask;
    }


    private void CheckAndRefresh()
    {
        // Refresh logic based on state
        var connected = _mainViewModel.IsConnected || _hardwareConnectionService.IsConnected;
        var drive = _hardwareConnectionService.ConnectedDrive;
        var validDirs = drive?.ValidDirectories ?? false;
        if (connected && validDirs)
            Refresh();
    }


    /// <summary>
    /// Rebuilds the directory model from the drive root on the UI thread. Errors are swallowed both
    /// outside and inside the dispatched callback, so a failed load leaves the previous directory
    /// state in place.
    /// </summary>
    void Refresh()
    {
        try
        {
            var rootPath = _hardwareConnectionService.ConnectedDrive?.RootFolderPath;
            // A null or empty root path ends the refresh before anything is dispatched.
            if (string.IsNullOrEmpty(rootPath))
                return;
            // When Application.Current is null, no work is queued.
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                try
                {
                    // Force creation/load of the directory model
                    _mainViewModel.WavStudio.CurrentWavDirectory = new WavDirectory(rootPath, true);
                    _mainViewModel.WavStudio.CurrentWavDirectory.Refresh();
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
        }
    }


    void DragGestureRecognizer_DragStarting(object? sender, DragStartingEventArgs e)
    {
        if (sender is not Element element)
            return;
        // An element with no AutomationId gets "unknown" written onto it. No drop branch matches
        // that source, but DragOver does not reject it either.
        var source = element.AutomationId ??= "unknown";
        e.Data.Properties[key: "source"] = source;
        // The parent's binding context is used when there is one, so a drag started on a child
        // control still carries the list row's item. Otherwise the element's own context is used.
        e.Data.Properties[key: "item"] = element.Parent?.BindingContext ?? element.BindingContext;
    }


    /// <summary>
    /// Picks the action from the (source, target) pair. Tree to palette adds the file or folder.
    /// Tree to slot adds it and assigns the result to that slot. Palette to slot assigns the
    /// dragged item. Slot to slot moves the contents. Any other pair does nothing.
    /// </summary>
    async void DropGestureRecognizer_Drop(object? sender, DropEventArgs e)
    {
        if (e.Data is null || !e.Data.Properties.ContainsKey("source") || sender is not Element)
            return;
        var senderElement = sender as Element;
        string targetName = senderElement.AutomationId ?? "nope";
        string source = e.Data.Properties["source"] as string ?? "nope";
        if ((targetName == "paletteListItem" || targetName == "paletteList") && source == "treeViewItem")
        {
            var tvi = (Syncfusion.TreeView.Engine.TreeViewNode)e.Data.Properties["item"];
            if (tvi != null)
            {
                if (tvi.Content is FileManager fManager)
                {
                    await AddPaletteItem(fManager);
                }
            }
            return;
        }
        if (targetName == "slotsListItem" && source == "treeViewItem")
        {
            var tvi = (Syncfusion.TreeView.Engine.TreeViewNode)e.Data.Properties["item"];
            if (tvi != null)
            {
                if (tvi.Content is FileManager fManager)
                {
                    var slot = (WavSlot)senderElement.BindingContext;
                    // The index is taken before the add starts, and the slot is read back by that
                    // position, so the assignment lands on whatever slot holds that index.
                    int index = _mainViewModel.WavStudio.Session.WavSlots.IndexOf(slot);
                    var pItemTask = AddPaletteItem(fManager);
                    slot = _mainViewModel.WavStudio.Session.WavSlots[index];
                    // The add is awaited here, so the UI thread stays free while it finishes.
                    slot.PaletteItem = await pItemTask;
                    _mainViewModel.WavStudio.Session.SelectedWavSlot = slot;
                    // The slot row is redrawn explicitly so the list shows the new palette item.
                    slotsList.RefreshItem(index, index, true);
                }
            }
            return;
        }
        if (source == "paletteListItem" && targetName == "slotsListItem")
        {
            var paletteItem = (PaletteItem)e.Data.Properties["item"];
            if (paletteItem == null)
                return;
            var slot = (WavSlot)senderElement.BindingContext;
            slot.PaletteItem = paletteItem;
            int index = _mainViewModel.WavStudio.Session.WavSlots.IndexOf(slot);
            _mainViewModel.WavStudio.Session.SelectedWavSlot = slot;
            // After assigning the palette item, the slot's play levels are reset through the
            // session's rule with a false argument.
            slot.SetPlayLevelsForward(false);
            slotsList.RefreshItem(index, index, true);
        }
        if (source == "slotsListItem" && targetName == "slotsListItem")
        {
            var sourceSlot = (WavSlot)e.Data.Properties["item"];
            if (sourceSlot == null)
                return;
            var targetslot = (WavSlot)senderElement.BindingContext;
            if (ReferenceEquals(sourceSlot, targetslot))
                return;
            // The palette item and enable flags are copied before the source is cleared. The start
            // and end values are read after the clear, but they still hold the source's values
            // because only the flags were reset.
            targetslot.PaletteItem = sourceSlot.PaletteItem;
            targetslot.PlayLevelStartEnabled = sourceSlot.PlayLevelStartEnabled;
            targetslot.PlayLevelEndEnabled = sourceSlot.PlayLevelEndEnabled;
            sourceSlot.PaletteItem = null;
            sourceSlot.PlayLevelStartEnabled = false;
            sourceSlot.PlayLevelEndEnabled = false;
            targetslot.PlayLevelStart = sourceSlot.PlayLevelStart;
            targetslot.PlayLevelEnd = sourceSlot.PlayLevelEnd;
            int index = _mainViewModel.WavStudio.Session.WavSlots.IndexOf(targetslot);
            slotsList.RefreshItem(index, index, true);
            // Both rows are redrawn, the target and then the emptied source.
            index = _mainViewModel.WavStudio.Session.WavSlots.IndexOf(sourceSlot);
            slotsList.RefreshItem(index, index, true);
            _mainViewModel.WavStudio.Session.SelectedWavSlot = targetslot;
        }
    }


    /// <summary>
    /// When the session has no palette items (null or empty), its tempo and bar count are taken
    /// from the file, so the first file added sets the session timing. A folder adds each sub-file
    /// using the folder's Bpm and then selects the first palette item. The return value is whatever
    /// the session reports as selected after the adds.
    /// </summary>
    async Task<PaletteItem> AddPaletteItem(FileManager fManager)
    {
        var session = _mainViewModel.WavStudio.Session;
        var bpm = fManager.Bpm;
        if (session.PaletteItems == null || session.PaletteItems.Count == 0)
        {
            session.Tempo = fManager.Bpm;
            session.Bars = fManager.MasterMeasures;
        }
        if (fManager.IsDirectory)
        {
            foreach (var subfManager in fManager.SubFiles)
            {
                await session.AddPaletteItem(subfManager.Path, fManager.Bpm);
            }
            if(session.HasPaletteItems)
            {
                session.SelectedPaletteItem = session.PaletteItems[0];
            }
        }
        else
        {
            await session.AddPaletteItem(fManager.Path, fManager.Bpm);
        }
        return session.SelectedPaletteItem;
    }


    /// <summary>
    /// Sets AcceptedOperation to None only for the rejected cases: missing drag data, a missing
    /// name on either side, and palette or slot items dragged onto the palette or the tree. All
    /// other pairs keep the operation the event already had. Errors are shown as notifications.
    /// </summary>
    void DropGestureRecognizer_DragOver(object? sender, DragEventArgs e)
    {
        try
        {
            if (e.Data is null || !e.Data.Properties.ContainsKey("source") || sender is not Element)
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }
            var targetElement = sender as Element;
            string target = targetElement.AutomationId ?? "nope";
            string source = e.Data.Properties["source"] as string ?? "nope";
            if (target == "nope" || source == "nope")
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }
            if ((target == "paletteListItem" || target == "paletteList") && (source == "paletteListItem" || source == "slotsListItem"))
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }
            if ((target == "treeViewItem" || target == "treeView") && (source == "paletteListItem" || source == "slotsListItem"))
            {
                e.AcceptedOperation = DataPackageOperation.None;
                return;
            }
        }
        catch (Exception ex)
        {
            _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Error, $"Error: {ex.Message}");
        }
    }


    /// <summary>
    /// A tap on a palette row selects its bound PaletteItem in the session; errors go only to the
    /// console.
    /// </summary>
    void Palette_SelectedIndexChanged(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is Element element && element.BindingContext is PaletteItem item)
            {
                _mainViewModel.WavStudio.Session.SelectedPaletteItem = item;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }


    /// <summary>
    /// A tap on a slot row selects its bound WavSlot in the session.
    /// </summary>
    void WavSlot_SelectedIndexChanged(object? sender, TappedEventArgs e)
    {
        try
        {
            if (sender is Element element && element.BindingContext is WavSlot item)
            {
                _mainViewModel.WavStudio.Session.SelectedWavSlot = item;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }


    void TreeView_Tapped(object? sender, TappedEventArgs e)
    {
    }


    void Palette_Tapped(object? sender, TappedEventArgs e)
    {

    }


    /// <summary>
    /// Acts only when the button's binding context is a PaletteItem; the session performs the
    /// normalization.
    /// </summary>
    void Normalize_Clicked(object? sender, EventArgs e)
    {
        if ((sender as Element)?.BindingContext is PaletteItem item)
            _mainViewModel.WavStudio.Session.NormalizeWav(item);
    }


    /// <summary>
    /// Acts only when the button's binding context is a PaletteItem; the session performs the time
    /// stretch.
    /// </summary>
    void TimeStretch_Clicked(object? sender, EventArgs e)
    {
        if ((sender as Element)?.BindingContext is PaletteItem item)
            _mainViewModel.WavStudio.Session.TimeStretchWav(item);
    }


    /// <summary>
    /// Takes the tree node bound to the button and adds its FileManager content through the same
    /// path as a tree-to-palette drop.
    /// </summary>
    async void AddWav_Clicked(object? sender, EventArgs e)
    {
        var tvi = (sender as Element).BindingContext as Syncfusion.TreeView.Engine.TreeViewNode;
        if (tvi.Content is FileManager fManager)
        {
            await AddPaletteItem(fManager);
        }
    }
}
