/*
 * Wires the buttons on each track row to the memory that the connected drive has selected, and
 * shows the audio help popup. Import, export and delete each find their track from the clicked
 * element's binding context. They do nothing when there is no drive, no selected memory or no
 * track.
 */
using RC600_Editor.Classes;
using RC600_Editor.Dialogs;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Views;

/// <summary>
/// The audio manager: the selected memory's tracks with their WAVs, to import, export, delete and
/// play.
/// </summary>
public partial class AudioPage : ContentView
{
    private readonly MainViewModel _mainViewModel;

    public AudioPage(MainViewModel mainViewModel)
    {
        InitializeComponent();
        BindingContext = _mainViewModel = mainViewModel;
    }

    private RcFile? Memory => _mainViewModel.ConnectedDrive?.SelectedMemoryLocation;

    /// <summary>
    /// Null when the sender is not an element or its binding context is not a WavFile, so a row
    /// bound to anything else is ignored.
    /// </summary>
    private static WavFile? Track(object? sender) => (sender as Element)?.BindingContext as WavFile;

    private async void Import_Clicked(object? sender, EventArgs e)
    {
        if (Memory is { } memory && Track(sender) is { } wavFile) await memory.ImportWav(wavFile);
    }

    private async void Export_Clicked(object? sender, EventArgs e)
    {
        if (Memory is { } memory && Track(sender) is { } wavFile) await memory.ExportWav(wavFile);
    }

    private void Delete_Clicked(object? sender, EventArgs e)
    {
        if (Memory is { } memory && Track(sender) is { } wavFile) memory.DeleteWav(wavFile);
    }

    private async void Help_Clicked(object? sender, EventArgs e) =>
        await DialogService.ShowPopupAsync(new ContentDialog
        {
            HeaderTitle = "Audio Manager",
            DialogContent = new AudioManagerHelpContent(),
            ShowAcceptButton = false,
            DeclineButtonText = "Close"
        });
}
