/*
 * Builds the app shell entirely in code: a menu bar with a screens menu and a help menu, custom
 * flyout templates, three groups of page entries and a quit entry. Menu items navigate by passing
 * their route to the NavigateCommand binding, and each label binds through a translation key. Page
 * entries resolve their view from the app's service container when first shown.
 */
namespace RC600_Editor;

using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Xaml;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;
using RC600_Editor.Views; // this makes our life easier for visit the pages

public partial class AppShell : Shell
{
    /// <summary>
    /// Sets shellMain before building anything else, then adds the menus, templates and flyout
    /// groups.
    /// </summary>
    private void InitializeComponent()
    {
        shellMain = this;

        FlyoutBehavior = FlyoutBehavior.Flyout;
        FlyoutHeaderBehavior = FlyoutHeaderBehavior.Fixed;
        FlyoutWidth = 200d;
        SetBinding(FlyoutBackgroundProperty, new Binding(nameof(MainViewModel.BackgroundBrush))
        {
            FallbackValue = new Microsoft.Maui.Controls.Internals.DynamicResource("RedPanel")
        });
        Shell.SetTabBarIsVisible(this, true);

        // Screens menu
        var screensMenu = new MenuBarItem();
        screensMenu.SetBinding(MenuBarItem.TextProperty, Translate("MENU_SCREENS"));
        screensMenu.Add(CreateNavigationItem("PAGENAME_HOME", "HomePage", "UIKeyInputF2"));
        screensMenu.Add(new MenuFlyoutSeparator());
        screensMenu.Add(CreateNavigationItem("PAGENAME_MEMORY_EDITOR", "MemoryPage", "UIKeyInputF3"));
        screensMenu.Add(CreateNavigationItem("PAGENAME_SYSTEM_EDITOR", "SystemPage", "UIKeyInputF4"));
        screensMenu.Add(CreateNavigationItem("PAGENAME_MEMORY_MANAGER", "MemoryManagerPage", "UIKeyInputF5"));
        screensMenu.Add(CreateNavigationItem("PAGENAME_SETLIST_MANAGER", "SetManagerPage", "UIKeyInputF6"));
        screensMenu.Add(new MenuFlyoutSeparator());

        var otherScreensMenu = new MenuFlyoutSubItem();
        otherScreensMenu.SetBinding(MenuItem.TextProperty, Translate("MENU_OTHER_SCREENS"));
        otherScreensMenu.Add(CreateNavigationItem("PAGENAME_AUDIO_MANAGER", "AudioPage", "UIKeyInputF7"));
        var drumPadItem = CreateNavigationItem("PAGENAME_DRUMPAD", "DrumPadPage", "UIKeyInputF8");
        drumPadItem.SetBinding(MenuItem.IsEnabledProperty, new Binding(nameof(MainViewModel.ShowRhythmEditor)));
        otherScreensMenu.Add(drumPadItem);
        otherScreensMenu.Add(CreateNavigationItem("PAGENAME_WAV_STUDIO", "WavStudioPage", "UIKeyInputF9"));
        otherScreensMenu.Add(CreateNavigationItem("PAGENAME_COMMUNITY", "CommunityPage", "UIKeyInputF10"));
        screensMenu.Add(otherScreensMenu);
        screensMenu.Add(new MenuFlyoutSeparator());

        var quitMenuItem = new MenuFlyoutItem();
        quitMenuItem.SetBinding(MenuItem.TextProperty, Translate("MENU_QUIT"));
        quitMenuItem.SetBinding(MenuItem.CommandProperty, new Binding(nameof(MainViewModel.QuitCommand)));
        quitMenuItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Modifiers = KeyboardAcceleratorModifiers.Cmd,
            Key = "Q"
        });
        screensMenu.Add(quitMenuItem);
        MenuBarItems.Add(screensMenu);

        // Help menu
        var helpMenu = new MenuBarItem();
        helpMenu.SetBinding(MenuBarItem.TextProperty, Translate("PAGENAME_HELP"));
        helpMenu.Add(CreateNavigationItem("PAGENAME_SETTINGS", "SettingsPage", "UIKeyInputF11"));
        helpMenu.Add(CreateNavigationItem("PAGENAME_WHATSNEW", "WhatsNew"));
        helpMenu.Add(CreateNavigationItem("PAGENAME_VIDEO", "Video"));
        helpMenu.Add(CreateNavigationItem("PAGENAME_ABOUT", "AboutPage"));
        helpMenu.Add(new MenuFlyoutSeparator());
        helpMenu.Add(CreateNavigationItem("PAGENAME_HELP", "Help", "UIKeyInputF1"));
        MenuBarItems.Add(helpMenu);

        // Templates
        var footerTemplate = new DataTemplate();
        var footerLoader = new FlyoutFooterTemplateLoader { root = this };
        footerLoader.parentValues = new object[] { footerTemplate, this };
        footerTemplate.LoadTemplate = footerLoader.LoadDataTemplate;
        FlyoutFooterTemplate = footerTemplate;

        var itemTemplate = new DataTemplate();
        var itemLoader = new FlyoutItemTemplateLoader { root = this };
        itemLoader.parentValues = new object[] { itemTemplate, this };
        itemTemplate.LoadTemplate = itemLoader.LoadDataTemplate;
        ItemTemplate = itemTemplate;

        var menuItemTemplate = new DataTemplate();
        var menuItemLoader = new MenuItemTemplateLoader { root = this };
        menuItemLoader.parentValues = new object[] { menuItemTemplate, this };
        menuItemTemplate.LoadTemplate = menuItemLoader.LoadDataTemplate;
        MenuItemTemplate = menuItemTemplate;

        // Core screens
        var coreScreens = new FlyoutItem
        {
            FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems,
            Title = "Core Screens"
        };
        coreScreens.Items.Add(CreateShellContent("PAGENAME_HOME", "homeIconFlyout", typeof(HomePage), "HomePage"));
        coreScreens.Items.Add(CreateShellContent("PAGENAME_MEMORY_EDITOR", "memoryEditorIconFlyout", typeof(MemoryPage), "MemoryPage"));
        coreScreens.Items.Add(CreateShellContent("PAGENAME_SYSTEM_EDITOR", "systemEditorIconFlyout", typeof(SystemPage), "SystemPage"));
        coreScreens.Items.Add(CreateShellContent("PAGENAME_MEMORY_MANAGER", "memoryManagerIconFlyout", typeof(MemoryManagerPage), "MemoryManagerPage"));
        coreScreens.Items.Add(CreateShellContent("PAGENAME_SETLIST_MANAGER", "setlistManagerIconFlyout", typeof(SetManagerPage), "SetManagerPage"));
        var hiddenAudioContent = CreateShellContent("PAGENAME_AUDIO_MANAGER", "audioManagerIconFlyout", typeof(AudioPage), "AudioPage");
        hiddenAudioContent.IsVisible = false;
        coreScreens.Items.Add(hiddenAudioContent);
        Items.Add(coreScreens);

        // Extra screens
        var extraScreens = new FlyoutItem
        {
            FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems,
            Title = "Extra Screens"
        };
        var audioContent = CreateShellContent("PAGENAME_AUDIO_MANAGER", "audioManagerIconFlyout", typeof(AudioPage), "AudioPage");
        audioContent.IsVisible = true;
        extraScreens.Items.Add(audioContent);
        var drumPadContent = CreateShellContent("PAGENAME_DRUMPAD", "rhythmEditorIconFlyout", typeof(RC600_Editor.RCDrummer.Views.DrumPadPage), "DrumPadPage");
        drumPadContent.SetBinding(BaseShellItem.IsVisibleProperty, new Binding(nameof(MainViewModel.ShowRhythmEditor)));
        extraScreens.Items.Add(drumPadContent);
        extraScreens.Items.Add(CreateShellContent("PAGENAME_WAV_STUDIO", "wavStudioIconFlyout", typeof(WavStudioPage), "WavStudioPage"));
        extraScreens.Items.Add(CreateShellContent("PAGENAME_COMMUNITY", "communityIconFlyout", typeof(Community), "CommunityPage"));
        Items.Add(extraScreens);

        // Help screens
        var helpScreens = new FlyoutItem
        {
            FlyoutDisplayOptions = FlyoutDisplayOptions.AsMultipleItems,
            Title = "Help Screens"
        };
        helpScreens.Items.Add(CreateShellContent("PAGENAME_SETTINGS", "settingsIconFlyout", typeof(SettingsPage), "SettingsPage"));
        helpScreens.Items.Add(CreateShellContent("PAGENAME_WHATSNEW", "whatsnewIconFlyout", typeof(WhatsNew), "WhatsNew"));
        helpScreens.Items.Add(CreateShellContent("PAGENAME_VIDEO", "youtubeIconFlyout", typeof(VideoPage), "Video"));
        helpScreens.Items.Add(CreateShellContent("PAGENAME_ABOUT", "aboutIconFlyout", typeof(AboutPage), "AboutPage"));
        helpScreens.Items.Add(CreateShellContent("PAGENAME_HELP", "helpIconFlyout", typeof(Help), "Help"));
        Items.Add(helpScreens);

        // Quit entry in the flyout
        var quitFlyoutItem = new MenuItem();
        quitFlyoutItem.SetBinding(MenuItem.TextProperty, Translate("MENU_QUIT"));
        quitFlyoutItem.SetDynamicResource(MenuItem.IconImageSourceProperty, "quitIconFlyout");
        quitFlyoutItem.SetBinding(MenuItem.CommandProperty, new Binding(nameof(MainViewModel.QuitCommand)));
        Items.Add(quitFlyoutItem);
    }

    private static BindingBase Translate(string name)
    {
        var extension = new TranslateExtension { Name = name };
        // Calls the extension's ProvideValue directly with no service provider to get a binding
        // for the key.
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(null);
    }

    private static MenuFlyoutItem CreateNavigationItem(string textKey, string route, string? acceleratorKey = null)
    {
        var item = new MenuFlyoutItem();
        item.SetBinding(MenuItem.TextProperty, Translate(textKey));
        Routing.SetRoute(item, route);
        item.SetBinding(MenuItem.CommandProperty, new Binding(nameof(MainViewModel.NavigateCommand)));
        // The route is also the command parameter, so NavigateCommand receives a string such as
        // "MemoryPage".
        item.CommandParameter = route;
        // Items given no key, such as WhatsNew, get no shortcut.
        if (acceleratorKey != null)
        {
            item.KeyboardAccelerators.Add(new KeyboardAccelerator
            {
                Modifiers = KeyboardAcceleratorModifiers.None,
                Key = acceleratorKey
            });
        }
        return item;
    }

    private static ShellContent CreateShellContent(string titleKey, string iconKey, Type pageType, string route)
    {
        var content = new ShellContent();
        content.SetBinding(BaseShellItem.TitleProperty, Translate(titleKey));
        content.SetDynamicResource(BaseShellItem.IconProperty, iconKey);
        // Pages are views resolved lazily when first shown: the same instance NavigationService gives.
        content.ContentTemplate = new DataTemplate(() => new ContentPage
        {
            Content = (View)IPlatformApplication.Current!.Services.GetRequiredService(pageType)
        });
        content.Route = route;
        return content;
    }
}
