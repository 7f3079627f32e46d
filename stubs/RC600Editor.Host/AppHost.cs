// Stand-in for the platform MAUI runs on: boots the app's MauiProgram on a UI thread of its own, opens the App's
// window, shows the shown page (and an open popup) as text, and plays a user's actions given as command lines.
using System.Reflection;
using AudioOutput;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.Dispatching;
using NAudio.Wave;
using RC600Editor.MidiOutput;

namespace RC600Editor.Host;

public sealed class AppHost : IDisposable
{
    const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic;
    readonly UiThread ui;
    readonly TextScreen screen = new();
    readonly HostPickers pickers = new();
    readonly List<string> notes = [];
    MauiApp? mauiApp;
    volatile Page? topModal;
    int asyncBaseline;
    HashSet<object> playersBefore = [];
    // What the stand-in devices received that was already shown: messages per MIDI port, sounds playing.
    readonly Dictionary<MidiOutputDevice, int> midiShown = [];
    readonly HashSet<AudioOutputDevice> audioSeen = [], audioPlaying = [];

    /// <param name="home">The folder for the app's data, preferences and cache; default: $RC600_HOME, else ~/.rc600editor.</param>
    public AppHost(string? home = null)
    {
        var env = Environment.GetEnvironmentVariable("RC600_HOME");
        Home = Path.GetFullPath(home ?? (string.IsNullOrEmpty(env) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rc600editor") : env));
        ui = new UiThread(e => Note(Error(e)));
    }

    public string Home { get; }
    /// <summary>The longest a command waits for the app to settle; default 15 s, or $RC600_HOST_WAIT seconds.</summary>
    public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("RC600_HOST_WAIT"), out int s) ? s : 15);
    public IServiceProvider Services => mauiApp?.Services ?? throw new InvalidOperationException("Start the host first.");
    public Application? App { get; private set; }
    public Window? Window { get; private set; }
    public Shell? Shell => Window?.Page as Shell;
    /// <summary>True once the user quit or the app closed itself.</summary>
    public bool IsClosed { get; private set; }
    /// <summary>What the app asked the launcher to open.</summary>
    public List<string> Opened { get; } = [];
    /// <summary>The picker waiting for `pick`, if any.</summary>
    public string? WaitingPicker => pickers.Waiting;

    /// <summary>Installs the platform services, boots the app, opens its window and returns the first screen.</summary>
    public string Start()
    {
        Directory.CreateDirectory(Home);
        // What the devices received before this start (an earlier host in this process) is not shown.
        Devices();
        lock (notes) notes.Clear();
        // The app's web site is out of reach: unless a run names one (the stand-in), its address is a port nobody
        // listens on here, so each call fails at once.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RC600_WEB_URL")))
            Environment.SetEnvironmentVariable("RC600_WEB_URL", "http://127.0.0.1:9/");
        // This machine has no way out: a web request to any other host goes to a proxy nobody listens on, and fails at
        // once (the licence server among them).
        HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:9") { BypassProxyOnLocal = true };
        var store = (string file) => new JsonStore(Path.Combine(Home, file));
        Install(typeof(Preferences), "SetDefault", new HostPreferences(store("preferences.json")));
        Install(typeof(SecureStorage), "SetDefault", new HostSecureStorage());
        Install(typeof(FileSystem), "SetCurrent", new HostFileSystem(Home));
        Install(typeof(FilePicker), "SetDefault", pickers);
        Install(typeof(Clipboard), "SetDefault", new HostClipboard());
        Install(typeof(Launcher), "SetDefault", new HostLauncher(s => { lock (Opened) Opened.Add(s); Note("> opened " + s); }));
        Install(typeof(AppInfo), "SetCurrent", new HostAppInfo(typeof(RC600_Editor.MauiProgram).Assembly));
        Install(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Install(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
        typeof(MainThread).GetMethod("SetCustomImplementation", Internal)!.Invoke(null, [() => ui.IsCurrent, (Action<Action>)(a => ui.Enqueue(a, counts: ui.IsCurrent || Players().Count == 0))]);
        FolderPicker.SetDefault(pickers);
        DispatcherProvider.SetCurrent(HostDispatcherProvider.Instance);
        return Act(() =>
        {
            mauiApp = RC600_Editor.MauiProgram.CreateMauiApp();
            IPlatformApplication.Current = new PlatformApplication(mauiApp.Services);
            App = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            App.Handler = new ApplicationHandler(this);
            Window = (Window)((IApplication)App).CreateWindow(null);
            Window.ModalPushed += (_, _) => topModal = Window.Navigation.ModalStack.LastOrDefault();
            Window.ModalPopped += (_, _) => topModal = Window.Navigation.ModalStack.LastOrDefault();
            ((IWindow)Window).Created();
            ((IWindow)Window).Activated();
            if (Shell is { } shell) shell.Navigated += (_, _) => ShowCurrentPage();
            ShowCurrentPage();
            return null;
        });
    }

    static void Install(Type type, string setter, object implementation) => type.GetMethod(setter, Internal)!.Invoke(null, [implementation]);

    /// <summary>Runs one user action (go, tap, type, check, drag, pick, clip, screen, quit) and returns what it said and the screen after it.</summary>
    public string Run(string commandLine)
    {
        var line = commandLine.Trim();
        int space = line.IndexOf(' ');
        var (command, arg) = space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim());
        if (IsClosed) return "(the app is closed)";
        switch (command)
        {
            case "" or "screen": return Act(() => null);
            case "quit": Invoke(() => { Close(); return 0; }); return "(the app is closed)";
            case "pick": return Act(() => pickers.Answer(arg) ? null : "! no picker is waiting");
            // What the user copied elsewhere (a file manager's path, say): "\n" parts a line.
            case "clip": return Act(() => { Clipboard.Default.SetTextAsync(arg.Replace("\\n", "\n")); return null; });
            case "go": return Act(() => Go(arg));
            case "tap":
                // "tap ID at X,Y" touches the view at that point (in the view's own coordinates).
                var at = System.Text.RegularExpressions.Regex.Match(arg, @"^(.+) at (\d+(?:\.\d+)?),(\d+(?:\.\d+)?)$");
                Point? point = at.Success ? new Point(double.Parse(at.Groups[2].Value), double.Parse(at.Groups[3].Value)) : null;
                return Act(() => Find(at.Success ? at.Groups[1].Value : arg, out var n) is { } error ? error : n!.Kind == "menu" ? Click(n.View) : Tap(n, point));
            case "check": return Act(() => Find(arg, out var n, v => v is CheckBox or Switch) is { } error ? error : Check(n!));
            case "type":
                int split = arg.IndexOf(' ');
                var (target, text) = split < 0 ? (arg, "") : (arg[..split], arg[(split + 1)..]);
                return Act(() => Find(target, out var n, v => v is InputView or Picker) is { } error ? error : TypeText(n!, text));
            case "drag":
                int onto = arg.IndexOf(" onto ", StringComparison.Ordinal);
                if (onto < 0) return "! drag FROM onto TO";
                return Act(() => Find(arg[..onto], out var from) ?? Find(arg[(onto + 6)..], out var to) ?? Drag(from!, to!));
            case "scroll":
                var by = System.Text.RegularExpressions.Regex.Match(arg, @"^(\S+) (-?\d+(?:\.\d+)?)$");
                if (!by.Success) return "! scroll ID DY";
                return Act(() => Find(by.Groups[1].Value, out var n) ?? Scroll(n!.View, double.Parse(by.Groups[2].Value)));
            default: return $"! unknown command '{command}' (go ROUTE, tap TEXT-or-ID [at X,Y], type ID TEXT, check ID, drag FROM onto TO, scroll ID DY, pick [PATH], clip TEXT, screen, quit)";
        }
    }

    /// <summary>The screen as text: a waiting picker, the top popup (modal page), then the shown page.</summary>
    public string Screen() => IsClosed ? "(the app is closed)" : Invoke(() =>
    {
        ShowCurrentPage();
        var lines = new List<string>();
        if (pickers.Waiting is { } picker) lines.Add($"? {picker} is waiting: pick PATH, or pick to cancel");
        if (Window!.Navigation.ModalStack.LastOrDefault() is { } modal)
        {
            lines.Add(string.IsNullOrEmpty(modal.Title) ? "== popup ==" : $"== popup: {modal.Title} ==");
            lines.Add(TextScreen.Print(screen.Walk(modal)));
        }
        lines.AddRange(MenuLines());
        var page = ShownPage();
        var title = string.IsNullOrEmpty(page?.Title) ? ((page as ContentPage)?.Content ?? (Element?)page)?.GetType().Name : page.Title;
        lines.Add($"== {title} ({Shell?.CurrentItem?.CurrentItem?.CurrentItem?.Route ?? page?.GetType().Name}) ==");
        if (page is not null) lines.Add(TextScreen.Print(screen.Walk(page)));
        return string.Join("\n", lines.Where(l => l != ""));
    });

    /// <summary>Runs code on the UI thread (for tests that look at or drive the app's objects) and waits for it.</summary>
    public T Invoke<T>(Func<T> work) => ui.Invoke(work, MaxWait);

    /// <summary>Waits until the UI thread is idle: no work queued or due soon, and the work the last action started is done
    /// (or waits for the user: a picker waits, or a new popup opened). Bounded by MaxWait.</summary>
    public void WaitIdle() => WaitIdle(null);

    void WaitIdle(Page? popupBefore)
    {
        var end = DateTime.UtcNow + MaxWait;
        while (!IsClosed)
        {
            long quiet = ui.QuietMs;
            Devices();
            // Playing the action started goes on after it: what the player posts doesn't count (see Start), nor does the task playing.
            bool waitingForUser = pickers.Waiting is not null || (topModal is { } top && top != popupBefore) || !Players().IsSubsetOf(playersBefore);
            if (quiet >= 30 && ui.PendingDelays == 0 && ThreadPool.PendingWorkItemCount == 0
                && (ui.AsyncOps <= asyncBaseline || waitingForUser)) break;
            if (DateTime.UtcNow > end) { Note($"! still busy after {MaxWait.TotalSeconds:0}s"); break; }
            Thread.Sleep(10);
        }
        asyncBaseline = ui.AsyncOps;
    }

    string Act(Func<string?> action)
    {
        asyncBaseline = ui.AsyncOps;
        playersBefore = Players();
        string? said;
        var popupBefore = topModal;
        try { said = Invoke(action); }
        catch (Exception e) { said = Error(e); }
        WaitIdle(popupBefore);
        // A page the action navigated to is made now, as a platform shows it; wait for the work its Loaded starts.
        Invoke(() => { ShowCurrentPage(); return 0; });
        WaitIdle(popupBefore);
        Devices();
        string shown = Screen();
        lock (notes)
        {
            var output = string.Join("\n", notes.Append(said).Append(shown).Where(s => !string.IsNullOrEmpty(s)));
            notes.Clear();
            return output;
        }
    }

    /// <summary>What plays now: the audio devices playing, and the app's MIDI player (its playback's token) while it runs.</summary>
    static HashSet<object> Players()
    {
        var players = AudioOutputDevice.Open.Where(d => d.PlaybackState == PlaybackState.Playing).ToHashSet<object>();
        if (typeof(RC600_Editor.Classes.MidiHelper).GetField("_playback", Internal)?.GetValue(null) is CancellationTokenSource { IsCancellationRequested: false } midi) players.Add(midi);
        return players;
    }

    /// <summary>Notes what the stand-in devices received since last time: a line for each MIDI message, and for each sound started and stopped.</summary>
    void Devices()
    {
        var ports = (Dictionary<int, MidiOutputDevice>)typeof(MidiOutputDevice).GetField("_ports", Internal)!.GetValue(null)!;
        lock (ports)
            foreach (var port in ports.Values)
            {
                var received = port.Received;
                foreach (var m in received.Skip(midiShown.GetValueOrDefault(port))) Note($"midi {m.Time.TotalSeconds:0.000}s: " + Midi(m));
                midiShown[port] = received.Count;
            }
        foreach (var device in AudioOutputDevice.Open)
        {
            lock (audioPlaying)
            {
                if (audioSeen.Add(device)) device.PlaybackStopped += (_, _) =>
                {
                    lock (audioPlaying) if (!audioPlaying.Remove(device)) Note("audio started " + Sound(device));
                    Note($"audio stopped {Sound(device)} after {device.GetPosition() / device.OutputWaveFormat.BlockAlign} frames");
                };
                if (device.PlaybackState == PlaybackState.Playing && audioPlaying.Add(device)) Note("audio started " + Sound(device));
            }
        }
    }

    static string Midi(MidiMessageReceived m)
    {
        int channel = (m.Message & 0x0F) + 1;
        return m.Status switch
        {
            0x90 when m.Data2 > 0 => $"note on ch {channel} note {m.Data1} velocity {m.Data2}",
            0x80 or 0x90 => $"note off ch {channel} note {m.Data1} velocity {m.Data2}",
            0xB0 => $"controller ch {channel} #{m.Data1} value {m.Data2}" + (m.Data1 == 123 ? " (All Notes Off)" : ""),
            _ => $"message {m.Message & 0xFFFFFF:X6}",
        };
    }

    /// <summary>The sound a device plays: the file its wave provider reads, with its rate and channels.</summary>
    static string Sound(AudioOutputDevice device)
    {
        static string? File(object? o, int depth) => o switch
        {
            FileStream f => f.Name,
            null or string or Delegate or Thread => null,
            _ when depth > 6 || o.GetType().IsValueType => null,
            _ => o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Select(f => File(f.GetValue(o), depth + 1)).FirstOrDefault(n => n is not null),
        };
        var format = device.OutputWaveFormat;
        var source = typeof(AudioOutputDevice).GetField("_source", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(device);
        return $"{File(source, 0) ?? "(a stream)"} ({format.SampleRate} Hz, {format.Channels} ch)";
    }

    static string Error(Exception e) => e is TargetInvocationException { InnerException: { } inner } ? Error(inner) : $"! {e.GetType().Name}: {e.Message}";

    void Note(string text) { lock (notes) notes.Add(text); }

    /// <summary>Shell makes no page without a platform: make the current content's page, as a platform's shell view does.</summary>
    void ShowCurrentPage()
    {
        if (Shell?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content) content.GetOrCreateContent();
    }

    /// <summary>The page under the popups: the top of the shell section's stack, else its content's page.</summary>
    Page? ShownPage() => Shell?.CurrentItem?.CurrentItem is { } section
        ? section.Stack.LastOrDefault() ?? ((IShellContentController?)section.CurrentItem)?.Page
        : Window?.Page;

    /// <summary>As the menu does: runs the menu item whose CommandParameter is the route, or the menu's navigation
    /// command with the route; else navigates to //ROUTE.</summary>
    string? Go(string route)
    {
        if (Shell is not { } shell) return "! the window's page is not a Shell";
        // A route is the shell's, or one the app's navigation shows on a page of its own (LogView).
        var routes = Services.GetRequiredService<RC600_Editor.Services.INavigationService>();
        if (!shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items).Any(c => c.Route == route)
            && !routes.GetRoutesInSection(routes.GetSectionForRoute(route)).Contains(route))
            return $"! no screen has the route '{route}'";
        var menu = MenuNodes().Where(n => n.Kind == "menu" && n.Extra is null).Select(n => (MenuFlyoutItem)n.View).ToList();
        if (menu.FirstOrDefault(i => i.CommandParameter?.ToString() == route) is { } item)
            ((IMenuItemController)item).Activate();
        // A route with no menu item of its own goes through the menu's navigation command.
        else if (menu.FirstOrDefault(i => i.CommandParameter is string && i.Command != null) is { } navigation)
            navigation.Command.Execute(route);
        else
            shell.GoToAsync("//" + route).ContinueWith(t => Note("! " + t.Exception!.InnerException!.Message), TaskContinuationOptions.OnlyOnFaulted);
        return null;
    }

    /// <summary>Finds the named element: in the top popup alone while one is open (it is modal), else on the page, then
    /// in the menus; where it is not of the kind wanted (a label beside a check box or an entry), the next element of
    /// that kind after it.</summary>
    string? Find(string spec, out Node? node, Func<Element, bool>? wanted = null)
    {
        var modal = Window!.Navigation.ModalStack.LastOrDefault();
        var window = (ShownPage() is { } page ? screen.Walk(page) : []).Concat(MenuNodes().Where(n => n.Kind == "menu")).ToList();
        var nodes = modal is null ? window : screen.Walk(modal);
        node = TextScreen.Find(nodes, spec, out var error);
        if (node is null && modal is not null && TextScreen.Find(window, spec, out _) is not null)
            error = $"'{spec}' is under the open popup";
        if (node is not null && wanted is not null && !wanted(node.View))
            node = nodes.Skip(nodes.IndexOf(node)).FirstOrDefault(n => wanted(n.View));
        return node is null ? "! " + (error ?? $"nothing to set at '{spec}'") : null;
    }

    /// <summary>The menu bar's items, then the flyout's entries (as the flyout shows them), each as a node named by its text.</summary>
    List<Node> MenuNodes()
    {
        if (Shell is not { } shell) return [];
        IEnumerable<Node> Items(IEnumerable<IMenuElement> items, int depth) => items.OfType<MenuFlyoutItem>().Where(i => i is not MenuFlyoutSeparator).SelectMany(i =>
            i is MenuFlyoutSubItem sub ? Items(sub, depth + 1).Prepend(new Node(i, "submenu", i.Text, depth, null)) : [new Node(i, "menu", i.Text, depth, null)]);
        var bar = shell.MenuBarItems.SelectMany(m => Items(m, 1).Prepend(new Node(m, "menubar", m.Text, 0, null)));
        var flyout = ((IShellController)shell).GenerateFlyoutGrouping().SelectMany((group, g) => group.Select(e =>
            new Node(e, "menu", (e as BaseShellItem)?.Title ?? (e as MenuItem)?.Text, g, null) { Extra = "flyout" }));
        return bar.Concat(flyout).ToList();
    }

    /// <summary>The menus as a short block: a line for each menu of the menu bar, and one for the flyout.</summary>
    IEnumerable<string> MenuLines()
    {
        var nodes = MenuNodes();
        string Entry(Node n) => n.Text + (n.View is MenuItem { IsEnabled: false } ? " (disabled)" : "") + (n.Kind == "submenu" ? ":" : "");
        foreach (var menu in nodes.Where(n => n.Kind == "menubar"))
            yield return $"menu {menu.Text}: " + string.Join(" | ", nodes.SkipWhile(n => n != menu).Skip(1).TakeWhile(n => n.Extra is null && n.Kind != "menubar").Select(Entry));
        var flyout = nodes.Where(n => n.Extra == "flyout").ToList();
        if (flyout.Count > 0) yield return "flyout: " + string.Join(" ; ", flyout.GroupBy(n => n.Depth).Select(g => string.Join(" | ", g.Select(Entry))));
    }

    /// <summary>A click on a menu item runs its Command with its CommandParameter; on a flyout entry, shows it as the flyout does.</summary>
    string? Click(Element item)
    {
        if (item is MenuItem { IsEnabled: false } disabled) return $"! '{disabled.Text}' is disabled";
        if (item is MenuFlyoutItem menu) ((IMenuItemController)menu).Activate();
        else ((IShellController)Shell!).OnFlyoutItemSelected(item);
        return null;
    }

    /// <summary>Scrolls the scroll view at or inside the element by DY, as a user's wheel or swipe does.</summary>
    static string? Scroll(Element view, double dy)
    {
        var scroller = view as ScrollView ?? ((IVisualTreeElement)view).GetVisualTreeDescendants().OfType<ScrollView>().FirstOrDefault();
        if (scroller?.Content is not { } content) return $"! '{view.AutomationId}' does not scroll";
        ((IScrollViewController)scroller).SetScrolledPosition(scroller.ScrollX, Math.Clamp(scroller.ScrollY + dy, 0, Math.Max(0, content.Height - scroller.Height)));
        return null;
    }

    /// <summary>A tap hits the innermost tappable thing: a button, a tap gesture (at the point, if given), a check box, a tree row
    /// (at the point, else the middle of the innermost laid out view, in the row's coordinates), else the list row it is in.</summary>
    static string? Tap(Node node, Point? point = null)
    {
        if (node.View is VisualElement { IsEnabled: false }) return $"! '{node.Id ?? node.Text}' is disabled";
        var at = point;
        for (Element? e = node.View; e is not null && e is not Page; e = e.Parent)
        {
            at ??= e is View { Width: > 0 } shown ? new Point(shown.Width / 2, shown.Height / 2) : null;
            if (e is IButtonController button) { button.SendClicked(); return null; }
            if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tap, [v, point is { } p ? (Func<IElement?, Point?>)(_ => p) : null]);
                return null;
            }
            if (e is CheckBox or Switch) return Check(node);
            if (e is Syncfusion.Maui.TreeView.TreeViewItem treeRow) { treeRow.OnTap(new(at ?? Point.Zero)); return null; }
            if (node.Row is { } row && e == row.Content) return Select(row);
            if (e is View placed) at = at?.Offset(placed.Frame.X, placed.Frame.Y);
        }
        return $"! nothing to tap at '{node.Id ?? node.Text}'";
    }

    /// <summary>Drags the view with a drag gesture at FROM (or above it) onto the view with a drop gesture at TO, as a platform's drag and drop does.</summary>
    static string? Drag(Node from, Node to)
    {
        static (View, T)? Gesture<T>(Element? e) where T : GestureRecognizer
        {
            for (; e is not null and not Page; e = e.Parent)
                if (e is View v && v.GestureRecognizers.OfType<T>().FirstOrDefault() is { } g) return (v, g);
            return null;
        }
        if (Gesture<DragGestureRecognizer>(from.View) is not var (source, drag)) return $"! '{from.Id ?? from.Text}' cannot be dragged";
        if (Gesture<DropGestureRecognizer>(to.View) is not var (_, drop)) return $"! '{to.Id ?? to.Text}' takes no drop";
        object? Send(object target, string name, params object?[] args) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);
        var started = (DragStartingEventArgs)Send(drag, "SendDragStarting", source, null, null)!;
        if (started.Cancel) return "! the drag was cancelled";
        var over = new DragEventArgs(started.Data);
        drop.SendDragOver(over);
        if (over.AcceptedOperation == DataPackageOperation.None) return $"! '{to.Id ?? to.Text}' refuses the drop";
        Send(drop, "SendDrop", new DropEventArgs(started.Data.View));
        Send(drag, "SendDropCompleted", new DropCompletedEventArgs());
        return null;
    }

    static string? Select(Row row)
    {
        switch (row.List)
        {
            case SelectableItemsView { SelectionMode: SelectionMode.Single } list: list.SelectedItem = row.Item; return null;
            case SelectableItemsView { SelectionMode: SelectionMode.Multiple } list:
                if (!list.SelectedItems.Remove(row.Item!)) list.SelectedItems.Add(row.Item!);
                return null;
            default: return $"! row {row.Index} has nothing to tap";
        }
    }

    static string? Check(Node node)
    {
        if (node.View is VisualElement { IsEnabled: false }) return $"! '{node.Id}' is disabled";
        switch (node.View)
        {
            case CheckBox c: c.IsChecked = !c.IsChecked; return null;
            case Switch s: s.IsToggled = !s.IsToggled; return null;
            default: return $"! '{node.Id ?? node.Text}' is not a check box or switch";
        }
    }

    /// <summary>Types into an entry or editor (focus, text, completed, unfocus); picks a picker's option by its text.</summary>
    static string? TypeText(Node node, string text)
    {
        if (node.View is VisualElement { IsEnabled: false }) return $"! '{node.Id}' is disabled";
        if (node.View is Picker picker)
        {
            int index = picker.Items.IndexOf(text);
            if (index < 0) return $"! '{text}' is not an option of '{node.Id}'";
            picker.SelectedIndex = index;
            return null;
        }
        if (node.View is not InputView input) return $"! '{node.Id ?? node.Text}' takes no text";
        ((IView)input).IsFocused = true;
        input.Text = text;
        switch (input)
        {
            case Entry entry: ((IEntryController)entry).SendCompleted(); break;
            case Editor editor: ((IEditorController)editor).SendCompleted(); break;
        }
        ((IView)input).IsFocused = false;
        return null;
    }

    /// <summary>Closes the window as a platform does when the user or the app closes it.</summary>
    void Close()
    {
        if (IsClosed) return;
        IsClosed = true;
        if (Window is IWindow w)
        {
            try
            {
                if (Window.IsActivated) w.Deactivated();
                w.Stopped();
                w.Destroying();
            }
            catch (Exception e) { Note("! closing: " + e.Message); }
        }
        pickers.Answer(null);
    }

    /// <summary>Closes the app if it is open, stops the UI thread and clears the statics MAUI keeps, so another host can start.</summary>
    public void Dispose()
    {
        try
        {
            ui.Invoke(() =>
            {
                Close();
                (mauiApp as IDisposable)?.Dispose();
                return 0;
            }, MaxWait);
        }
        catch (Exception e) { Console.Error.WriteLine("! disposing: " + e.Message); }
        ui.Stop();
        if (Application.Current == App) Application.Current = null;
        IPlatformApplication.Current = null;
        typeof(Routing).GetMethod("Clear", Internal)?.Invoke(null, null);
        typeof(MainThread).GetMethod("ClearCustomImplementation", Internal)?.Invoke(null, null);
    }

    sealed class PlatformApplication(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services => services;
        public IApplication Application => services.GetRequiredService<IApplication>();
    }

    /// <summary>The application's platform side: hears the app quit or close its window.</summary>
    sealed class ApplicationHandler(AppHost host) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext => null;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;
        public void Invoke(string command, object? args = null)
        {
            if (command == "Terminate" || (command == "CloseWindow" && args == host.Window)) host.Close();
        }
    }
}
