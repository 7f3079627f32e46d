using RC600_Editor.Classes;
using System.IO.Compression;
using RC600_Editor.ViewModels;
#if IOS
using Foundation;
#endif
using static System.Net.Mime.MediaTypeNames;

#if ANDROID
using RC600_Editor.Platforms.Android;
using RC600_Editor.Platforms.Android.Services;
using Syncfusion.Maui.Picker;
using Syncfusion.Maui.Inputs;
#endif // ANDROID
#if IOS
using UIKit;
using Microsoft.Maui.Platform;
using RC600_Editor.Platforms.iOS;
#endif // IOS
#if MACCATALYST && !IOS
using AppKit;
using RC600_Editor.Platforms.macOS;
#endif // MACCATALYST && !IOS
#if IOS || ANDROID
using Plugin.Maui.Audio;
#endif // IOS || ANDROID

namespace RC600_Editor.Views;

/// <summary>
/// The home page.
/// </summary>
public partial class HomePage : ContentView
{
    private readonly MainViewModel _mainViewModel;
    private bool pageLoaded;

    public HomePage(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        InitializeComponent();
        BindingContext = _mainViewModel;
        LocationPathEntry.Text = Preferences.Default.Get(nameof(LocationPathEntry), string.Empty);
        Loaded += HomePage_Loaded;
    }

    /// <summary>
    /// Reports what went wrong before the page could show: the last failure the app kept.
    /// </summary>
    private async Task ShowStartupErrors()
    {
        if (_mainViewModel.LastException is { } ex)
            await _mainViewModel.DisplayAlert("Startup error", ex.Message, "OK");
    }

    /// <summary>
    /// Connects to the folder typed into the location entry, and keeps it for the next start.
    /// </summary>
    private async void ConnectButton_Clicked(object? sender, EventArgs e)
    {
        var location = LocationPathEntry.Text?.Trim();
        if (string.IsNullOrEmpty(location))
            return;
        Preferences.Default.Set(nameof(LocationPathEntry), location);
        await _mainViewModel.ConnectAsync(location);
    }

    /// <summary>
    /// Makes sure a community session exists and fetches the community resources.
    /// </summary>
    private void TryConnectToRc()
    {
        // Create the session if there is none yet.
        if (_mainViewModel.CommunitySession == null)
            _mainViewModel.CommunitySession = new CommunitySession();

        // Only fetch the community resources if there are no community members loaded - yet.
        if (!_mainViewModel.CommunitySession.HasCommunityMembers())
        {
            _mainViewModel.CommunitySession.FetchCommunityResources()
                .FireAndForgetSafeAsync(exception =>
                {
                    _mainViewModel.SendNotificationMessage(NotifyMessageLevel.Error, exception.Message, exception);
                });
        }
    }

    /// <summary>
    /// Checks for updates.
    /// </summary>
    private void CheckForUpdates()
    {
        _mainViewModel.CheckForUpdatesAsync(true);
    }

#if IOS

    #region Positing of file drag to any location activated by long mouse down

    internal static async Task<LoadInPlaceResult?> FindValidTypeIdentifier(NSItemProvider itemProvider, List<string> typeIdentifiers)
    {
        // If we found all identifiers without finding a valid one, return null.
        if (typeIdentifiers == null || typeIdentifiers.Count == 0)
        {
            return null;
        }
        else
        {
            // Pull the first type from the list of identifiers into a variable.
            string typeIdent = typeIdentifiers.First();

            // If the item provider has the conforming type available, return it.
            if (itemProvider.HasItemConformingTo(typeIdent))
            {
                return await itemProvider.LoadInPlaceFileRepresentationAsync(typeIdent);
            }
            else
            {
                // Remove the current identifier and try again.
                typeIdentifiers.Remove(typeIdent);
                
                return await FindValidTypeIdentifier(itemProvider, typeIdentifiers);
            }
        }
    }

    #endregion
#endif // IOS
}
