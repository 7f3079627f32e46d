/*
 * Dialog contract: alerts, a text prompt, file and folder pickers and an action sheet, all
 * asynchronous, with the prompt and pickers yielding nullable strings; MainViewModel's
 * DisplayAlert overloads pass straight through, the two-button alert returning the choice as a
 * bool.
 */
namespace RC600_Editor.Services;

public interface IDialogService
{
    Exception? LastException { get; }
    Task DisplayAlert(string title, string message, string cancel = "OK");
    Task<bool> DisplayAlert(string title, string message, string accept, string cancel);
    Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "");
    Task<string?> ShowWavFilePickerAsync();
    Task<string?> ShowRc0FilePickerAsync();
    Task<string?> ShowMidiFilePickerAsync();
    Task<string?> ShowFolderPickerAsync();
    Task<string?> PickFolder();
    Task<string?> DisplayActionSheet(string title, string message, string cancel, params string[] buttons);
}
