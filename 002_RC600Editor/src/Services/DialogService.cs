/*
 * Shows the app's own popup dialogs and the platform file and folder pickers, and gives each one
 * back as an awaitable task. Every static method builds a not-yet-started Task whose body only
 * reads a captured local, shows the dialog on the UI thread, and calls Start once the popup's
 * Closed event fires or the picker returns. Awaiting callers therefore resume only after the
 * dialog is gone, and then read the value written just before Start. Failures are stored in the
 * shared LastException rather than surfaced, and DialogServiceImpl adapts these static calls to
 * IDialogService.
 */
using CommunityToolkit.Maui.Storage;

using Microsoft.VisualBasic;
using RC600_Editor.Classes;
using RC600_Editor.Dialogs;

using Syncfusion.Maui.Popup;


using System.Collections;
using System.Globalization;

using ActionSheet = RC600_Editor.Dialogs.ActionSheet;

namespace RC600_Editor.Services;

/// <summary>
/// Static helpers that turn callback-style popups into tasks; each method owns its own captured
/// result and cold task, so several dialogs can be pending at once.
/// </summary>
static class DialogService
{
    /// <summary>
    /// Holds the most recently caught exception from any dialog or picker here or in
    /// DialogServiceImpl; each failure overwrites it and no shown code resets it.
    /// </summary>
    public static Exception? LastException { get; set; }

    // Define the allowed picker file types for each platform.
    private static readonly Dictionary<DevicePlatform, IEnumerable<string>> WavFileType =
        new()
        {
            { DevicePlatform.MacCatalyst, new[] { "wav", "mp3", "m4a", "aac" } },
            { DevicePlatform.WinUI, new[] { ".wav", ".mp3", ".m4a", ".wma", ".aac" } }
        };
    
    /// <summary>
    /// RC0 extensions in the same per-platform shape, dotless on MacCatalyst and dotted on WinUI.
    /// </summary>
    private static readonly Dictionary<DevicePlatform, IEnumerable<string>> Rc0FileType =
        new()
        {
            { DevicePlatform.MacCatalyst, new[] { "rc0" } },
            { DevicePlatform.WinUI, new[] { ".RC0" } }
        };

    /// <summary>
    /// MIDI extensions used by PickMidiFileAsync; WinUI entries carry the leading dot, MacCatalyst
    /// ones do not.
    /// </summary>
    private static readonly Dictionary<DevicePlatform, IEnumerable<string>> MidiFileType =
        new()
        {
            { DevicePlatform.MacCatalyst, new[] { "mid", "midi" } },
            { DevicePlatform.WinUI, new[] { ".MID", ".midi" } }
        };

    /// <summary>
    /// Resolves to the text of the button the user picked, or to the exact cancel string the caller
    /// passed when the decline button was chosen.
    /// </summary>
    internal static Task<string?> DisplayActionSheet(string title, string message, string? cancel, params string[] buttons)
    {
        string? result = null;

        // The task is created unstarted, so awaiting it blocks until Start is called from Closed
        // or the catch, and it then returns whatever result holds at that moment.
        Task<string?> task = new(() =>
        {
            return result;
        });

        try
        {
            // Minimum height grows 44 per button from a base of 180, so three buttons give 180 +
            // 132 = 312.
            var baseHeight = 180;
            baseHeight += buttons.Length * 44;

            // The catch below covers what Dispatch throws while scheduling; the popup itself is
            // built and shown later on the UI thread.
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                var alert = new ActionSheet()
                {
                    HeaderTitle = title,
                    Message = message,
                    ShowFooter = !string.IsNullOrWhiteSpace(cancel),
                    ShowHeader = !string.IsNullOrWhiteSpace(title),
                    ShowMessage = !string.IsNullOrWhiteSpace(message),
                    BackgroundBrush = CommonObjectService.BackgroundBrush,
                    MinimumHeightRequest = baseHeight
                };

                if (!string.IsNullOrWhiteSpace(cancel))
                {
                    // Title-casing changes the displayed text, e.g. "cancel" shows as "Cancel",
                    // which is why Closed maps the result back below.
                    alert.DeclineButtonText = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cancel!);
                }

                foreach (var i in buttons)
                {
                    alert.Buttons.Add(i);
                }

                // Height is capped at 160 plus 52 per button, e.g. 3 buttons give 316, unless the
                // current HeightRequest is smaller.
                alert.HeightRequest = Math.Min(160 + (alert.Buttons.Count * 52), alert.HeightRequest);

                alert.Closed += (_, _) =>
                {
                    // With cancel "cancel", a returned "Cancel" matches ignoring case and is
                    // replaced by "cancel", so callers can compare against the string they passed
                    // in.
                    result = alert.Result;

                    // Allow for capitalization to be different
                    if (result != null && cancel != null && result.Equals(cancel, StringComparison.OrdinalIgnoreCase))
                        result = cancel;

                    // Start must come after result is set, because the task body reads result when
                    // it runs.
                    task.Start();
                };

                // Action sheets are always shown non-fullscreen.
                alert.Show(false);
            });
        }

        catch (Exception e)
        {
            // Starting the task here keeps callers from waiting forever; result is still null, so
            // they get null.
            LastException = e;
            task.Start();
        }

        return task;
    }




    /// <summary>
    /// One-button alert that completes when closed and carries no value.
    /// </summary>
    static internal Task DisplayAlert(string title, string message, string accept = "OK", bool isFullScreen = false)
    {
        Task task = new(() => { });

        try
        {
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                // Localization runs inside the dispatched lambda, so the button text is resolved
                // on the UI thread just before display.
                accept = GetLocalizedResourceValue(accept); 

                var alert = new Alert()
                {
                    HeaderTitle = title,
                    Message = message,
                    BackgroundBrush = CommonObjectService.BackgroundBrush,
                    MinimumHeightRequest = -1,
                };

                alert.Closed += (_, _) =>
                {
                    task.Start();
                };

                alert.ShowHeader = true;
                alert.ShowFooter = true;

                // SetFullScreen must run before Show so its style and size changes apply to the
                // shown popup.
                if (isFullScreen)
                    DialogService.SetFullScreen(alert);

                // Hiding decline leaves only the accept button, making the alert a plain
                // acknowledgement.
                alert.ShowDeclineButton = false;
                alert.AcceptButtonIsDefault = true;

                // Accept text is always upper-cased in the invariant culture, e.g. "ok" localized
                // then shown as "OK".
                alert.AcceptButtonText = accept.ToUpperInvariant();


                // The same flag chooses fullscreen display in the Syncfusion Show call.
                alert.Show(isFullScreen);
            });
        }

        catch (Exception e)
        {
            LastException = e;
            task.Start();
        }

        return task;
    }

    /// <summary>
    /// Two-button confirmation that resolves to alert.Result, with false as the starting value if
    /// the task is started before any close.
    /// </summary>
    static internal Task<bool> DisplayAlert(string title, string message, string accept, string cancel, bool isFullScreen = false, bool acceptButtonIsDefault = true)
    {
        // Titles are trimmed and title-cased, so " delete loop " becomes "Delete Loop"; blank
        // titles are left untouched.
        if (!string.IsNullOrWhiteSpace(title))
            title = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(title.Trim());

        bool result = false;

        Task<bool> task = new(() =>
        {
            return result;
        });

        try
        {
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                var alert = new Alert();

                alert.HeaderTitle = title;
                alert.Message = message;
                alert.ShowFooter = true;
                alert.ShowHeader = true;
                alert.BackgroundBrush = CommonObjectService.BackgroundBrush;

                alert.MinimumHeightRequest = -1;

                if (isFullScreen)
                    DialogService.SetFullScreen(alert);

                // Both button texts go through the same six-word localization lookup before their
                // casing is applied.
                accept = GetLocalizedResourceValue(accept); 
                cancel = GetLocalizedResourceValue(cancel); 

                alert.AcceptButtonText = accept.ToUpperInvariant();
                // Decline text is title-cased while accept is upper-cased, giving the two buttons
                // different visual weight.
                alert.DeclineButtonText = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cancel);

                // Lets callers make decline the default button by passing false.
                alert.AcceptButtonIsDefault = acceptButtonIsDefault;

                alert.Closed += (_, _) =>
                {
                    // Read inside Closed so the value reflects the button actually pressed.
                    result = alert.Result;
                    task.Start();
                };

                alert.Show(isFullScreen);
            });
        }

        catch (Exception e)
        {
            LastException = e;
            task.Start();
        }

        return task;
    }

    /// <summary>
    /// Maps the words ok, yes, no, cancel, close and update, matched ignoring case, to their
    /// localized resource strings; any other text is returned unchanged.
    /// </summary>
    private static string GetLocalizedResourceValue(string dialogString)
    {
        // Null, empty or whitespace input comes back as given, so callers never hit ToLower on
        // null.
        if (string.IsNullOrWhiteSpace(dialogString))
            return dialogString;

        // "Yes", "YES" and "yes" all lower to "yes" and take the ALERT_BUTTON_YES entry.
        if (dialogString.ToLower() == "ok")
        {
            dialogString = LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_OK");
        }
        else if (dialogString.ToLower() == "yes")
        {
            dialogString = LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_YES");
        }
        else if (dialogString.ToLower() == "no")
        {
            dialogString = LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_NO");
        }
        else if (dialogString.ToLower() == "cancel")
        {
            dialogString = LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_CANCEL");
        }
        else if (dialogString.ToLower() == "close")
        {
            dialogString = LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_CLOSE");
        }
        else if (dialogString.ToLower() == "update")
        {
            dialogString = LocalizationResourceManager.Instance.GetString("ALERT_BUTTON_UPDATE");
        }

        return dialogString;
    }

    /// <summary>
    /// Text prompt that resolves to the prompt's Result when closed, or null when showing it
    /// failed.
    /// </summary>
    static internal Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "cancel", string initialValue = "", string? placeholder = null, bool isFullScreen = false, int maxLength = -1)
    {
        string? result = null;

        Task<string?> task = new(() =>
        {
            return result;
        });

        try
        {
            Application.Current?.Dispatcher.Dispatch(() =>
            {
                var alert = new Prompt()
                {
                    HeaderTitle = title,
                    Message = message,
                    ShowFooter = true,
                    ShowHeader = true,
                    BackgroundBrush = CommonObjectService.BackgroundBrush,
                    MinimumHeightRequest = -1,
                };

                if (isFullScreen)
                    DialogService.SetFullScreen(alert);

                alert.Placeholder = placeholder;
                alert.InitialValue = initialValue;
                // Result is seeded with the initial value so the value read on Closed starts from
                // it rather than from empty.
                alert.Result = initialValue;
                // maxLength is forwarded as given; the default is -1.
                alert.MaxLength = maxLength;

                // Unlike DisplayAlert, accept and cancel are used as given, only re-cased.
                alert.AcceptButtonText = accept.ToUpperInvariant();
                alert.DeclineButtonText = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(cancel);



                alert.Closed += (_, _) =>
                {
                    result = alert.Result;

                    task.Start();
                };


                alert.Show(isFullScreen);
            });
        }

        catch (Exception e)
        {
            LastException = e;
            task.Start();
        }


        return task;
    }

    internal static Task<string?> PickFolder(string? initialPath = null)
    {
        // A default token has no source behind it, so the picker runs without any cancellation.
        CancellationToken ct = default;

        string? folderName = null;

        Task<string?> task = new(() =>
        {
            return folderName;
        });

        try
        {
            // The returned task is not awaited; completion is signalled only through task.Start
            // inside the lambda.
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Launch the folder picker dialog
                FolderPickerResult folderPickerResult = await FolderPicker.Default.PickAsync(ct);


                // Folder is null when the user dismisses the picker, which leaves folderName null.
                if (folderPickerResult.Folder is not null)
                {
                    folderName = folderPickerResult.Folder.Path;

                    // Strip the URL encoding, and related.
                    folderName = folderName.Replace("file://", "").Replace("%20", " ");
                }

                task.Start();
            });
        }
        
        catch (Exception e)
        {
            LastException = e;
            task.Start();
        }

        return task;
    }

    /// <summary>
    /// Picks an RC0 file and resolves to its path, or null on dismissal or error; a blank prompt
    /// falls back to the default title.
    /// </summary>
    static public Task<string?> PickRc0FileAsync(string? prompt = null)
    {
        string? fileName = null;

        Task<string?> task = new(() =>
        {
            return fileName;
        });

        if (string.IsNullOrWhiteSpace(prompt))
            prompt = "Please select an RC0 file";

        // Built locally: MacCatalyst filters by a type identifier rather than an extension, and
        // WinUI lists both casings.
        Dictionary<DevicePlatform, IEnumerable<string>> fileTypes = new()
        {
            { DevicePlatform.MacCatalyst, new[] { "com.rc600editor.rc0" } },
            { DevicePlatform.WinUI, new[] { "rc0", "RC0" } }
        };

        FilePickerFileType customFileType = new(fileTypes);

        // Set up the picker options.
        var options = new PickOptions
        {
            PickerTitle = prompt,
            FileTypes = customFileType
        };

        // Invoke the file picker on the main thread and wait until the user picks a file.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // The try sits inside the main-thread lambda, so picker failures are caught here and
            // recorded.
            try
            {
                FileResult? result = await FilePicker.Default.PickAsync(options);

                if (result is not null)
                {
                    fileName = result.FullPath;

                    // Strip the URL encoding, and related.
                    if (!string.IsNullOrWhiteSpace(fileName) && fileName.StartsWith("file://"))
                        fileName = fileName.Replace("file://", "").Replace("%20", " ");
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
            finally
            {
                // Starting in finally guarantees the awaiting caller resumes on success, dismissal
                // and failure alike.
                task.Start();
            }
        });

        return task;
    }

    /// <summary>
    /// Same flow as PickRc0FileAsync, filtered by the shared MIDI extension table.
    /// </summary>
    static public Task<string?> PickMidiFileAsync(string? prompt = null)
    {
        string? fileName = null;

        Task<string?> task = new(() =>
        {
            return fileName;
        });

        if (string.IsNullOrWhiteSpace(prompt))
            prompt = "Please select a midi file";

        // Wraps the static MidiFileType map; a new FilePickerFileType is created on every call.
        FilePickerFileType customFileType = new(MidiFileType);

        // Set up the picker options.
        var options = new PickOptions
        {
            PickerTitle = prompt,
            FileTypes = customFileType
        };

        // Invoke the file picker on the main thread and wait until the user picks a file.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                FileResult? result = await FilePicker.Default.PickAsync(options);

                if (result is not null)
                {
                    fileName = result.FullPath;

                    // Strip the URL encoding, and related.
                    if (!string.IsNullOrWhiteSpace(fileName) && fileName.StartsWith("file://"))
                        fileName = fileName.Replace("file://", "").Replace("%20", " ");
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
            finally
            {
                task.Start();
            }
        });

        return task;
    }

    /// <summary>
    /// Same flow as PickRc0FileAsync for audio files; the filter also admits mp3, m4a and aac, plus
    /// wma on WinUI.
    /// </summary>
    static public Task<string?> PickWavFileAsync(string? prompt = null)
    {
        string? fileName = null;

        Task<string?> task = new(() =>
        {
            return fileName;
        });

        if (string.IsNullOrWhiteSpace(prompt))
            prompt = "Please select a wav/audio file";

        FilePickerFileType customFileType = new(WavFileType);

        // Set up the picker options.
        var options = new PickOptions
        {
            PickerTitle = prompt,
            FileTypes = customFileType
        };

        // Invoke the file picker on the main thread and wait until the user picks a file.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                FileResult? result = await FilePicker.Default.PickAsync(options);

                if (result is not null)
                {
                    fileName = result.FullPath;

                    // Strip the URL encoding, and related.
                    if (!string.IsNullOrWhiteSpace(fileName) && fileName.StartsWith("file://"))
                        fileName = fileName.Replace("file://", "").Replace("%20", " ");
                }
            }
            catch (Exception ex)
            {
                LastException = ex;
            }
            finally
            {
                task.Start();
            }
        });

        return task;
    }

    /// <summary>
    /// Restyles a popup for fullscreen use; callers apply it before calling Show.
    /// </summary>
    private static void SetFullScreen(SfPopup popup)
    {

        // The close button is the way out when the popup fills the screen.
        popup.ShowCloseButton = true;
        popup.MinimumHeightRequest = -1;
        popup.MinimumWidthRequest = -1;
        // Shadow, rounded corners and border are removed so the popup reads as a full page.
        popup.PopupStyle = new PopupStyle() { HasShadow = false, CornerRadius = 0, StrokeThickness = 0 };
    }

    /// <summary>
    /// Shows any caller-built popup and completes when it closes; the popup's own properties carry
    /// any result.
    /// </summary>
    static internal Task ShowPopupAsync(SfPopup popup)
    {
        Task task = new(() => { });
        // The Closed handler is attached before dispatching Show, so a close right after display
        // cannot be missed.
        popup.Closed += (_, _) =>
        {
            task.Start();
        };

        try
        {
            // Always shown non-fullscreen; a popup prepared with SetFullScreen keeps only its
            // style and close button.
            Application.Current?.Dispatcher.Dispatch(() =>
            {
            popup.Show(false);
            });
        }
        catch (Exception e)
        {
            LastException = e;
            task.Start();
        }


        return task;
    }
}

/// <summary>
/// IDialogService adapter: dialog methods forward to DialogService, while the file pickers here
/// call FilePicker directly on the calling thread.
/// </summary>
public class DialogServiceImpl : IDialogService
{
    /// <summary>
    /// Reads the shared static slot, so it reflects failures from any caller, not only this
    /// instance.
    /// </summary>
    public Exception? LastException => DialogService.LastException;


    /// <summary>
    /// Records the exception and rethrows it, so callers see the failure as well as LastException.
    /// </summary>
    public async Task DisplayAlert(string title, string message, string cancel = "OK")
    {
        try
        {
            await DialogService.DisplayAlert(title, message, cancel);
        }

        catch (Exception ex)
        {
            DialogService.LastException = ex;
            throw;
        }
    }

    public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
    {
        try
        {
            return await DialogService.DisplayAlert(title, message, accept, cancel);
        }
        catch (Exception ex)
        {
            DialogService.LastException = ex;
            throw;
        }
    }

    /// <summary>
    /// Forwards to the static prompt in argument order initialValue, placeholder, fullscreen off,
    /// maxLength.
    /// </summary>
    public async Task<string?> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
    {
        try
        {
            return await DialogService.DisplayPromptAsync(title, message, accept, cancel, initialValue, placeholder, false, maxLength);
        }

        catch (Exception ex)
        {
            DialogService.LastException = ex;
            throw;
        }
    }

    // Called when your ShowWavFilePickerAsync method is invoked.
    public async Task<string?> ShowWavFilePickerAsync()
    {
        try
        {
            // This local map also carries a macOS entry alongside WinUI and MacCatalyst.
            Dictionary<DevicePlatform, IEnumerable<string>> d = new()
            {
                { DevicePlatform.WinUI, new[] { ".wav", ".mp3", ".m4a", ".wma", ".aac" } },
                { DevicePlatform.macOS, new[] { "wav", "mp3", "m4a", "wma", "aac" } },
		        { DevicePlatform.MacCatalyst, new[] { "wav", "mp3", "m4a", "wma", "aac" } }
            };


            // Define the allowed picker file types for each platform.
            var customFileType = new FilePickerFileType(d);

            // Set up the picker options.
            var options = new PickOptions
            {
                PickerTitle = "Select WAV/Audio File",
                FileTypes = customFileType
            };

            // Awaited on the caller's context rather than marshalled to the main thread as the
            // static pickers are.
            var result = await FilePicker.Default.PickAsync(options);

            return result?.FullPath;
        }

        catch (Exception ex)
        {
            // Errors are swallowed into LastException and reported as null, the same value a
            // dismissal gives.
            DialogService.LastException = ex;
            return null;
        }
    }

    public async Task<string?> ShowRc0FilePickerAsync()
    {
        try
        {
            // RC0 filter listing only the upper-case extension for each platform.
            Dictionary<DevicePlatform, IEnumerable<string>> d = new()
            {
                { DevicePlatform.WinUI, new[] { ".RC0" } },
                { DevicePlatform.MacCatalyst, new[] { "RC0" } }
            };


            // Define the allowed picker file types for each platform.
            var customFileType = new FilePickerFileType(d);

            // Set up the picker options.
            var options = new PickOptions
            {
                PickerTitle = "Select RC0 File",
                FileTypes = customFileType
            };

            var result = await FilePicker.Default.PickAsync(options);

            return result?.FullPath;
        }

        catch (Exception ex)
        {
            DialogService.LastException = ex;
            return null;
        }
    }

    public async Task<string?> ShowMidiFilePickerAsync()
    {
        try
        {
            // MIDI filter listing both upper- and lower-case "mid" on each platform, with no
            // "midi".
            Dictionary<DevicePlatform, IEnumerable<string>> d = new()
            {
                { DevicePlatform.WinUI, new[] { ".MID", ".mid" } },
                { DevicePlatform.MacCatalyst, new[] { "MID", "mid" } }
            };


            // Define the allowed picker file types for each platform.
            var customFileType = new FilePickerFileType(d);

            // Set up the picker options.
            var options = new PickOptions
            {
                PickerTitle = "Select MIDI File",
                FileTypes = customFileType
            };

            var result = await FilePicker.Default.PickAsync(options);

            return result?.FullPath;
        }

        catch (Exception ex)
        {
            DialogService.LastException = ex;
            return null;
        }

    }

    /// <summary>
    /// Same result as PickFolder below; both forward to the static folder picker.
    /// </summary>
    public async Task<string?> ShowFolderPickerAsync()
    {
            return await DialogService.PickFolder();
    }

    public async Task<string?> PickFolder()
    {
            return await DialogService.PickFolder();
    }

    /// <summary>
    /// Unlike DisplayAlert, a failure here is not rethrown; it is recorded and turned into null.
    /// </summary>
    public async Task<string?> DisplayActionSheet(string title, string message, string cancel, params string[] buttons)
    {
        try
        {
            return await DialogService.DisplayActionSheet(title, message, cancel, buttons);
        }
        catch (Exception ex)
        {
            DialogService.LastException = ex;
            // Callers cannot tell this null from one returned when the sheet closes without a
            // result.
            return null;
        }
    }
}
