/*
 * Code-behind for a view that shows memory management controls bound to the shared MainViewModel.
 * Row buttons and drag-and-drop find the RcFile or RcValue behind the tapped element through its
 * BindingContext. They pass it to the connected drive or to the view model. A drag start stores
 * the dragged memory in a field that the later drop reads, so a drop depends on an earlier drag
 * start in this view.
 */
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

public partial class MemoryManagerPage : ContentView, IHostedView
{
    private readonly MainViewModel _mainViewModel;
    
    /// <summary>
    /// InitializeComponent has to run first, because the bindings and the PedalAssignmentSection
    /// element it sets up only exist after the XAML is loaded; the binding context is assigned
    /// last.
    /// </summary>
    public MemoryManagerPage(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        
        InitializeComponent();
        SetMemoryManagerSettingsBindings();
        PedalAssignmentSection.Content = BuildPedalAssignmentSection();
        BindingContext = _mainViewModel;
    }
    
    /// <summary>
    /// Forces a new layout measure when the view is shown, then yields so the caller resumes after
    /// the current dispatch.
    /// </summary>
    public async Task OnActivatedAsync()
    {
        InvalidateMeasure();
        await Task.Yield();
    }

    /// <summary>
    /// Tapping the text toggles the first CheckBox found among the label parent's descendants, so
    /// the label acts like part of the checkbox; if there is no CheckBox, nothing happens.
    /// </summary>
    private void Label_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is Label label)
        {
            // Find the CheckBox within the tapped Grid
            var checkBox = label.Parent.GetVisualTreeDescendants()
                .Where(d => d is CheckBox).FirstOrDefault() as CheckBox;
            if (checkBox != null)
            {
                // Toggle the IsChecked property
                checkBox.IsChecked = !checkBox.IsChecked;
            }
        }
    }

    private void OnRemoveFromBasketClicked(object sender, EventArgs e)
    {
        // Exceptions from the basket call are caught and reported as an error notification instead
        // of escaping the event handler.
        try
        {
            if (sender is ImageButton imageButton)
            {
                if (imageButton.BindingContext is RcBasketValue bindedItem)
                {
                    _mainViewModel.AddBasketValue(bindedItem.RcValue);
                }
            }
        }
        catch (Exception ex)
        {
            _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Error, "Memory basket operation failed", ex);
        }
    }

    /// <summary>
    /// Read on each access, so every handler acts on whichever drive is connected when it runs.
    /// </summary>
    private RcDrive Drive => _mainViewModel.ConnectedDrive;

    /// <summary>
    /// The memory of the list row the tapped button (or dragged row) belongs to.
    /// </summary>
    private static RcFile MemoryOf(object sender) => (sender as BindableObject)?.BindingContext as RcFile;

    /// <summary>
    /// Set when a drag starts and read on drop; it is not cleared afterwards.
    /// </summary>
    private RcFile _draggedMemory;

    private void OnMemoryDragStarting(object sender, DragStartingEventArgs e) => _draggedMemory = MemoryOf(sender);

    /// <summary>
    /// The stored dragged memory is the source and the row under the drop is the target.
    /// </summary>
    private async void OnMemoryDrop(object sender, DropEventArgs e) => await Drive.ReorderMemoryLocations(_draggedMemory, MemoryOf(sender));

    /// <summary>
    /// Offset -1 moves the memory one place up; the handler below passes +1 to move it down.
    /// </summary>
    private async void OnMoveUpClicked(object sender, EventArgs e) => await Drive.ReorderMemoryLocation(MemoryOf(sender), -1);

    private async void OnMoveDownClicked(object sender, EventArgs e) => await Drive.ReorderMemoryLocation(MemoryOf(sender), 1);

    /// <summary>
    /// The clipboard holds RC0 file paths, one a line; they replace this memory and the ones after it.
    /// </summary>
    private async void OnPasteClicked(object sender, EventArgs e) => await Drive.PasteLocations(MemoryOf(sender), await Clipboard.Default.GetTextAsync());

    private async void OnResetClicked(object sender, EventArgs e) => await Drive.ResetMemoryLocation(MemoryOf(sender));

    private void OnCompareAddClicked(object sender, EventArgs e) => Drive.CompareAdd(MemoryOf(sender));

    private void OnCompareSetFirstClicked(object sender, EventArgs e) => Drive.CompareSetFirst(MemoryOf(sender));

    private void OnCompareRemoveClicked(object sender, EventArgs e) => Drive.CompareRemove(MemoryOf(sender));

    private void OnCompareClearClicked(object sender, EventArgs e) => Drive?.CompareClear();

    private void OnCompareRunClicked(object sender, EventArgs e) => Drive?.CompareRun();

    private async void OnDocumentClicked(object sender, EventArgs e) => await _mainViewModel.GenerateDocumentAsync();

    /// <summary>
    /// The tapped row's memory is the target for the copied basket values.
    /// </summary>
    private async void OnCopyBasketClicked(object sender, EventArgs e) => await _mainViewModel.CopyBasketValuesAsync(MemoryOf(sender));

    /// <summary>
    /// Senders whose context is not an RcValue are ignored.
    /// </summary>
    private void OnAddToBasketClicked(object sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is RcValue rcValue)
            _mainViewModel.AddBasketValue(rcValue);
    }
}
