/*
 * Boots the app through AppHost, asks a question through IDialogService or MainViewModel, and
 * answers it with host commands as a user would, then checks the value the question's Task
 * completes with. A question is always started before it is answered: its task stays pending until
 * the popup is tapped, so Answer first lets the UI settle so the popup is on screen, then runs the
 * commands in order and waits on the task. The tests cover two-button and one-button alerts,
 * action sheets, prompts, file and folder pickers and the BPM picker.
 */
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using RC600_Editor.Classes;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using RC600Editor.Host;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// The questions the app asks through DialogService, answered on the screen as a user would.
/// </summary>
[Collection("host")]
public class DialogTests
{
    /// <summary>
    /// Returns the host with the dialog service resolved from its container; the caller owns the
    /// host and disposes it with using.
    /// </summary>
    private static (AppHost host, IDialogService dialogs) Boot()
    {
        var host = TestApp.Boot();
        return (host, host.Services.GetRequiredService<IDialogService>());
    }

    /// <summary>
    /// WaitIdle must come first so the popup exists before a command taps it. The ten-second wait
    /// fails the test instead of blocking forever on Result.
    /// </summary>
    private static T Answer<T>(AppHost host, Task<T> question, params string[] commands)
    {
        host.WaitIdle();
        foreach (var command in commands)
            host.Run(command);
        Assert.True(question.Wait(TimeSpan.FromSeconds(10)));
        return question.Result;
    }

    [Fact]
    public void Alert_AcceptGivesTrue_CancelGivesFalse_OneButtonAlertCloses()
    {
        var (host, dialogs) = Boot();
        using (host)
        {
            Assert.True(Answer(host, dialogs.DisplayAlert("Save?", "Save memory 1?", "yes", "no"), "tap PopupAccept"));
            Assert.False(Answer(host, dialogs.DisplayAlert("Save?", "Save memory 1?", "yes", "no"), "tap PopupDecline"));
            // Not passed to Answer, so the screen can be checked while this one-button alert is
            // still open.
            var single = dialogs.DisplayAlert("Done", "Saved", "OK");
            host.WaitIdle();
            // An alert given only an accept text shows no decline button.
            Assert.DoesNotContain("PopupDecline", host.Screen());
            host.Run("tap PopupAccept");
            Assert.True(single.Wait(TimeSpan.FromSeconds(10)));
            Assert.DoesNotContain("\"Saved\"", host.Screen());
        }
    }

    [Fact]
    public void ActionSheet_GivesTheChosenButton_OrTheCancelText()
    {
        var (host, dialogs) = Boot();
        using (host)
        {
            // The task gives the tapped button's text; tapping Cancel gives the cancel text passed
            // in, here "cancel".
            Assert.Equal("Track 2", Answer(host, dialogs.DisplayActionSheet("Track", "Pick one", "cancel", "Track 1", "Track 2"), "tap Track 2"));
            Assert.Equal("cancel", Answer(host, dialogs.DisplayActionSheet("Track", "Pick one", "cancel", "Track 1", "Track 2"), "tap Cancel"));
        }
    }

    [Fact]
    public void Prompt_GivesTheTypedText_OrNullWhenCancelled()
    {
        var (host, dialogs) = Boot();
        using (host)
        {
            Assert.Equal("GROOVE", Answer(host, dialogs.DisplayPromptAsync("Name", "Track name"), "type PromptEntry GROOVE", "tap PopupAccept"));
            // Declining gives null even after text has been typed.
            Assert.Null(Answer(host, dialogs.DisplayPromptAsync("Name", "Track name"), "type PromptEntry X", "tap PopupDecline"));
        }
    }

    [Fact]
    public void Pickers_GiveThePickedPath_OrNullWhenCancelled()
    {
        var (host, dialogs) = Boot();
        using (host)
        {
            var wav = Path.Combine(host.Home, "tone.wav");
            // An empty file is enough, because the picker only returns the picked path.
            File.WriteAllBytes(wav, []);
            Assert.Equal(wav, Answer(host, dialogs.ShowWavFilePickerAsync(), "pick " + wav));
            // "pick" with no path cancels, which gives null.
            Assert.Null(Answer(host, dialogs.ShowRc0FilePickerAsync(), "pick"));
            Assert.Equal(host.Home, Answer(host, dialogs.ShowFolderPickerAsync(), "pick " + host.Home));
        }
    }

    [Fact]
    public void BpmPicker_OffersTheWavsSuggestions_AndTakesAChosenOrTypedBpmWithin40To300()
    {
        var (host, _) = Boot();
        using (host)
        {
            // Two seconds: one bar of 4/4 at 120 BPM.
            var wav = Path.Combine(host.Home, "loop.wav");
            // 44,100 samples a second × 2 bytes × 2 channels is 176,400 bytes a second, so 44100 *
            // 4 * 2 = 352,800 bytes of silence is two seconds.
            using (var writer = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2)))
                writer.Write(new byte[44100 * 4 * 2], 0, 44100 * 4 * 2);
            var vm = host.Services.GetRequiredService<MainViewModel>();

            // GetBpmInfo runs on the UI thread through Invoke and returns a task that the popup
            // completes.
            var chosen = host.Invoke(() => vm.GetBpmInfo(new WavInfo(wav), "Import loop.wav", 120, 4));
            host.WaitIdle();
            // The suggested tempo 120 is offered as its own button.
            Assert.Contains("\"120\"", host.Screen());
            Assert.Equal(120, Answer(host, chosen, "tap 120", "tap PopupAccept")!.Bpm);

            var typed = host.Invoke(() => vm.GetBpmInfo(new WavInfo(wav), "Import loop.wav", 120, 4));
            Assert.Equal(133, Answer(host, typed, "type BpmEntry 133", "tap PopupAccept")!.Bpm);

            var refused = host.Invoke(() => vm.GetBpmInfo(new WavInfo(wav), "Import loop.wav", 120, 4));
            host.WaitIdle();
            // 39 is below the 40 minimum, so the two commands' output together shows the accept
            // button as disabled.
            Assert.Contains("disabled", host.Run("type BpmEntry 39") + host.Run("tap PopupAccept"));
            // The popup is still open after the refused accept; declining then gives null.
            Assert.Null(Answer(host, refused, "tap PopupDecline"));
        }
    }
}
