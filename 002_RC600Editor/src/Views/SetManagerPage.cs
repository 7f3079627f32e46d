/*
 * Handles dragging memories onto set lists, plus each list's buttons. A drag stores the memory in
 * the drag data under the key nameof(IRcFile). A drop on an entry or on the list reads it back and
 * passes it to the set list, with that entry as the target or null to add it. Button handlers take
 * their set list or entry from the sender's binding context.
 */
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// The Set List Manager screen: the set lists beside the connected drive's memories. A memory
/// dragged onto a set-list entry replaces it; dropped below the entries, it is added.
/// </summary>
public partial class SetManagerPage : ContentView
{
    private readonly MainViewModel _mainViewModel;

    public SetManagerPage(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        BindingContext = _mainViewModel;
    }

    /// <summary>
    /// Null when the sender is not a BindableObject or its binding context is not of type T.
    /// </summary>
    private static T Context<T>(object? sender) where T : class => (sender as BindableObject)?.BindingContext as T;

    private void Memory_DragStarting(object? sender, DragStartingEventArgs e) => e.Data.Properties[nameof(IRcFile)] = Context<IRcFile>(sender);

    private async void Entry_Drop(object? sender, DropEventArgs e)
    {
        if (Context<RcSetListEntry>(sender) is { } target)
            await Drop(target.SetList, e, target);
    }

    private async void SetList_Drop(object? sender, DropEventArgs e)
    {
        if (Context<RcSetList>(sender) is { } setList)
            await Drop(setList, e, null);
    }

    private static async Task Drop(RcSetList setList, DropEventArgs e, IRcFile target)
    {
        // Set before any check, so the drop counts as handled even when it carries no memory.
        e.Handled = true;
        if (!e.Data.Properties.TryGetValue(nameof(IRcFile), out var value) || value is not IRcFile dropped)
            return;
        // A set list with no location first asks for a folder and then returns, so the dropped
        // memory is not placed by this drop.
        if (!setList.HasLocation)
        {
            await setList.PickFolder(true);
            return;
        }
        await setList.DoDrop(dropped, target);
    }

    private async void EntryName_Completed(object? sender, EventArgs e) => await Context<RcSetListEntry>(sender)!.Save();

    private async void Up_Clicked(object? sender, EventArgs e) => await MoveUpDown(sender, -1);

    private async void Down_Clicked(object? sender, EventArgs e) => await MoveUpDown(sender, 1);

    /// <summary>
    /// When the sender's context is not an entry, this returns an already completed task and
    /// nothing moves.
    /// </summary>
    private static Task MoveUpDown(object? sender, int offset) =>
        Context<RcSetListEntry>(sender) is { } entry ? entry.SetList.MoveUpDown(entry, offset) : Task.CompletedTask;

    private async void Paste_Clicked(object? sender, EventArgs e) =>
        await Context<RcSetList>(sender)!.PasteLocations(null, await Clipboard.Default.GetTextAsync());

    private void Copy_Clicked(object? sender, EventArgs e) => Context<RcSetList>(sender)!.CopySelected();

    private async void DeleteSelected_Clicked(object? sender, EventArgs e) => await Context<RcSetList>(sender)!.DeleteSelected();

    private async void DeleteAll_Clicked(object? sender, EventArgs e)
    {
        var setList = Context<RcSetList>(sender)!;
        // DeleteAll runs only when the alert returns true for the "delete" choice.
        if (await _mainViewModel.DisplayAlert("Delete all?", $"Delete every memory of the set list '{setList.Name}'?", "delete", "cancel"))
            await setList.DeleteAll();
    }

    private async void Sort_Clicked(object? sender, EventArgs e) => await Context<RcSetList>(sender)!.ReIndexList();
}
