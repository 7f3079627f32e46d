using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
#if MACCATALYST || IOS
using Foundation; // for NSProcessInfo
#endif
using MetroLog.Maui;
using MetroLog.MicrosoftExtensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using RC600_Editor.Classes;
using RC600_Editor.ViewModels;

namespace RC600_Editor.Services;

internal static class CommonObjectService
{
    private static IHardwareConnectionService _hardwareConnectionService;
    private static INotificationService _notificationService;
    private static IActivityIndicatorService _activityIndicatorService;
    private static ILicensingService _licensingService;
    private static IDialogService _dialogService;
    private static IServiceProvider _serviceProvider;
    internal static void Initialize(IServiceProvider serviceProvider, IHardwareConnectionService hardwareConnectionService, INotificationService notificationService, IActivityIndicatorService activityIndicatorService, ILicensingService licensingService, IDialogService dialogService)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _hardwareConnectionService = hardwareConnectionService ?? throw new ArgumentNullException(nameof(hardwareConnectionService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _activityIndicatorService = activityIndicatorService ?? throw new ArgumentNullException(nameof(activityIndicatorService));
        _licensingService = licensingService ?? throw new ArgumentNullException(nameof(licensingService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // The log stream's timer runs on the dispatcher of the app being initialised.
        _logStreamTimer?.Stop();
        _logStreamTimer = null;
    }

    private static ILoggerFactory CreateLogger() => LoggerFactory.Create(builder =>
    {
        builder.AddStreamingFileLogger(options =>
        {
            // File retention days
            options.RetainDays = 2;
            // Full path to directory where logs should be written
            options.FolderPath = LogFolderPath;
        });

        builder.AddInMemoryLogger(options =>
        {
            // Maximum number of lines to store
            options.MaxLines = 1024;
            // Min max log levels
            options.MinLevel = LogLevel.Debug;
            options.MaxLevel = LogLevel.Critical;
        });
    });

    private static string _hardwareName = "RC-600";
    /// <summary>
    /// Runs during static initialisation, so the first factory writes to the default LogFolderPath
    /// under the app cache directory.
    /// </summary>
    private static ILoggerFactory _loggerFactory = CreateLogger();
    private static readonly LogController _logController = new();
    public static Dictionary<string, int> FactoryDefaultsCache = [];

    private static XDocument _factoryMemoryDocument;
    private static XDocument _factorySystemDocument;

    // Cache for the parsed RcValueDef dictionary loaded from embedded MAUI asset
    private static Dictionary<string, RcValueDef> _rcValueDefs;

    /// <summary>
    /// Compared ignoring case, and checked by file or folder name only. The cleanup methods never
    /// delete these entries.
    /// </summary>
    static readonly HashSet<string> MacOsProtectedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".Trash",
        ".Trashes",
        ".Spotlight-V100",
        ".fseventsd",
        ".DocumentRevisions-V100",
        ".TemporaryItems",
        ".DS_Store",
        ".vol",
        ".hotfiles.btree"
    };

    private static Brush _backgroundBrush;
    private static Color _backgroundColor;
    private static Color _backgroundColorDarker05;
    private static Color _backgroundColorDarker10;
    private static Color _backgroundColorDarker20;
    private static Color _backgroundColorDarker30;
    private static Color _backgroundColorDarker40;
    private static Color _backgroundColorDarker50;
    private static Color _backgroundBrushColor1;
    private static Color _backgroundBrushColor2;
    private static Color _backgroundBrushColor3;
    private static Color _primaryHighlightColor;
    private static Color _labelTextColor;

    /// <summary>
    /// Setting the brush also pushes it to the view model when one exists and differs, so the UI
    /// updates. The colour properties below only store their values.
    /// </summary>
    internal static Brush BackgroundBrush
    {
        get => _backgroundBrush;
        set
        {
            _backgroundBrush = value;
            if (ViewModel != null && ViewModel.BackgroundBrush != _backgroundBrush)
            {
                ViewModel.BackgroundBrush = value;
            }
        }
    }
    public static Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            if (_backgroundColor != value)
            {
                _backgroundColor = value;
            }
        }
    }
    public static Color BackgroundColorDarker05
    {
        get => _backgroundColorDarker05;
        set
        {
            if (_backgroundColorDarker05 != value)
            {
                _backgroundColorDarker05 = value;
            }
        }
    }
    public static Color BackgroundColorDarker10
    {
        get => _backgroundColorDarker10;
        set
        {
            if (_backgroundColorDarker10 != value)
            {
                _backgroundColorDarker10 = value;
            }
        }
    }
    public static Color BackgroundColorDarker20
    {
        get => _backgroundColorDarker20;
        set
        {
            if (_backgroundColorDarker20 != value)
            {
                _backgroundColorDarker20 = value;
            }
        }
    }
    public static Color BackgroundColorDarker30
    {
        get => _backgroundColorDarker30;
        set
        {
            if (_backgroundColorDarker30 != value)
            {
                _backgroundColorDarker30 = value;
            }
        }
    }
    public static Color BackgroundColorDarker40
    {
        get => _backgroundColorDarker40;
        set
        {
            if (_backgroundColorDarker40 != value)
            {
                _backgroundColorDarker40 = value;
            }
        }
    }
    public static Color BackgroundColorDarker50
    {
        get => _backgroundColorDarker50;
        set
        {
            if (_backgroundColorDarker50 != value)
            {
                _backgroundColorDarker50 = value;
            }
        }
    }
    public static Color BackgroundBrushColor1
    {
        get => _backgroundBrushColor1;
        set
        {
            if (_backgroundBrushColor1 != value)
                _backgroundBrushColor1 = value;
        }
    }
    public static Color BackgroundBrushColor2
    {
        get => _backgroundBrushColor2;
        set
        {
            if (_backgroundBrushColor2 != value)
                _backgroundBrushColor2 = value;
        }
    }
    public static Color BackgroundBrushColor3
    {
        get => _backgroundBrushColor3;
        set
        {
            if (_backgroundBrushColor3 != value)
                _backgroundBrushColor3 = value;
        }
    }
    public static Color PrimaryHighlightColor
    {
        get => _primaryHighlightColor;
        set
        {
            if (_primaryHighlightColor != value)
                _primaryHighlightColor = value;
        }
    }
    public static Color LabelTextColor
    {
        get => _labelTextColor;
        set
        {
            if (_labelTextColor != value)
                _labelTextColor = value;
        }
    }

    /// <summary>
    /// Polls because a freshly mounted or just-written volume may not be visible yet. The defaults
    /// give 6 checks with 5 sleeps between them, so a missing path blocks the calling thread for
    /// about 2.5 s. A null or empty path returns false without waiting.
    /// </summary>
    public static bool DirectoryExistsWithRetry(string path, int maxRetries = 6, int delayMs = 500)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        for (int i = 0; i < maxRetries; i++)
        {
            if (Directory.Exists(path))
                return true;
            // The last attempt skips the sleep, so the total wait is (maxRetries - 1) * delayMs.
            if (i < maxRetries - 1)
                Thread.Sleep(delayMs);
        }
        return false;
    }

    /// <summary>
    /// Same polling rule as DirectoryExistsWithRetry: the defaults block for up to 2.5 s on the
    /// calling thread before returning false.
    /// </summary>
    public static bool FileExistsWithRetry(string path, int maxRetries = 6, int delayMs = 500)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        for (int i = 0; i < maxRetries; i++)
        {
            if (File.Exists(path))
                return true;
            if (i < maxRetries - 1)
                Thread.Sleep(delayMs);
        }
        return false;
    }

    /// <summary>
    /// Null until Initialize has supplied the hardware service.
    /// </summary>
    internal static RcDrive ConnectedDrive => _hardwareConnectionService?.ConnectedDrive;

    internal static string GetOsVersion()
    {
#if MACCATALYST || IOS
        var v = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
        return $"{v.Major}.{v.Minor}.{v.PatchVersion}";
#else
        return Environment.OSVersion.Version.ToString(3);
#endif
    }

    /// <summary>
    /// Changing the hardware name always drops the reset XML and node definition caches, so the
    /// next reads load the resources for the new prefix. The factory defaults cache and documents
    /// are cleared only when the new value differs from the current hardware name, including on
    /// the first set.
    /// </summary>
    internal static string HardwareName
    {
        get => _hardwareName;
        set
        {
            if (_hardwareName != value)
            {
                // Hardware changed - our cache is definitively invalid, clear immediately
                FactoryDefaultsCache.Clear();
                _factoryMemoryDocument = null;
                _factorySystemDocument = null;
            }
            // With the same hardware the cache is kept, for performance.
            _hardwareName = value;
            _memoryResetXml = null;
            _systemResetXml = null;
            _nodeValueDefinitionsRc0 = null;
            _systemNodeValueDefinitionsRc0 = null;
        }
    }

    /// <summary>
    /// Returns the RcValueDef lookup dictionary, parsing it once from the embedded MAUI asset.
    /// Key: RcValueDef.Name — eliminates repeated XML file I/O and XElement.Parse calls.
    /// </summary>
    internal static Dictionary<string, RcValueDef> RcValueDefs
    {
        get
        {
            if (_rcValueDefs != null)
                return _rcValueDefs;

            // The dictionary is assigned before loading, and again on failure. After any failure,
            // later calls return the empty dictionary without retrying.
            _rcValueDefs = new Dictionary<string, RcValueDef>();
            try
            {
                // Wait caps the first wait at 5 s, but GetResult below still blocks until the read
                // finishes. This getter therefore blocks its caller and must complete before the
                // dictionary is usable.
                var t = Assembly.GetExecutingAssembly().ReadResourceAsync("ValueDefinitions.xml");
                t.Wait(TimeSpan.FromSeconds(5));
                var rcValueDefsXml = t.ConfigureAwait(false).GetAwaiter().GetResult();
                var rcValueDefsRoot = XElement.Parse(rcValueDefsXml);

                _rcValueDefs.Clear();
                foreach (var rcValueEl in rcValueDefsRoot.Elements())
                {
                    var rcValueDef = new RcValueDef(rcValueEl);
                    // Add throws on a duplicate Name. The catch then replaces everything with an
                    // empty dictionary, so one duplicate definition empties the whole lookup.
                    _rcValueDefs.Add(rcValueDef.Name, rcValueDef);
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to load RcValueDefs", ex);
                _rcValueDefs = new Dictionary<string, RcValueDef>();
            }
            return _rcValueDefs;
        }
    }

    internal static MainViewModel ViewModel { get; set; }

    /// <summary>
    /// The subfolder list is read before the destination is created. This way a destination inside
    /// the source is not copied into itself. Without deleteDestinationFiles, CopyTo throws if a
    /// target file already exists.
    /// </summary>
    internal static void CopyDirectory(string sourceDir,
                             string destinationDir,
                             bool recursive,
                             bool deleteDestinationFiles)
    {
        var dir = new DirectoryInfo(sourceDir);

        if (!dir.Exists)
            throw new DirectoryNotFoundException("Source directory not found: "
                + dir.FullName);

        var dirs = dir.GetDirectories();

        if (deleteDestinationFiles)
        {
            var destDir = new DirectoryInfo(destinationDir);
            if (destDir.Exists)
            {
                // Removes the whole existing destination tree even when recursive is false.
                destDir.Delete(recursive: true);
            }
        }

        Directory.CreateDirectory(destinationDir);

        foreach (var file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destinationDir, file.Name);
            file.CopyTo(targetFilePath);
        }

        if (recursive)
        {
            foreach (var subDir in dirs)
            {
                string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestinationDir, true, deleteDestinationFiles);
            }
        }
    }

    private static string _editorFileXml;

    /// <summary>
    /// Cached for the process lifetime; the HardwareName setter does not clear it.
    /// </summary>
    internal static async Task<string> EditorFileXml()
    {
        if (_editorFileXml != null) return _editorFileXml;
        _editorFileXml = await Assembly.GetExecutingAssembly().ReadResourceAsync("EDITOR.RCE");
        return _editorFileXml;
    }

    static Microsoft.Maui.Dispatching.IDispatcherTimer _logStreamTimer;

    /// <summary>
    /// Returns the cached node definitions for a system or memory file.
    /// </summary>
    public static Task<XElement> GetNodeDefinitions(bool isSystemFile)
    {
        if (isSystemFile)
            return SystemNodeValueDefinitionsRc0();
        return NodeValueDefinitionsRc0();
    }

    /// <summary>
    /// Parses a target list such as "5-3; 1 |1" into sorted unique ints: [1, 3, 4, 5]. Spaces, '|'
    /// and ';' act as commas. A null or blank input gives an empty list.
    /// </summary>
    internal static List<int> GetTargets(string actionTargets)
    {
        List<int> targetList = [];
        List<int> tempList = [];

        if (!string.IsNullOrWhiteSpace(actionTargets))
        {
            // Dots are removed rather than split on, so "1.5" becomes 15.
            actionTargets = actionTargets.
              Replace(" ", ",").
              Replace("|", ",").
              Replace(";", ",").
              Replace(".", "");
            // Collapsing repeated commas and then joining commas around '-' turns "1 - 3" (which
            // became "1,-,3") into "1-3".
            while (actionTargets.IndexOf(",,", StringComparison.Ordinal) > -1)
                actionTargets = actionTargets.Replace(",,", ",");
            actionTargets = actionTargets.Replace(",-", "-").Replace("-,", "-");

            foreach (string targ in actionTargets.Split(','))
            {
                if (string.IsNullOrWhiteSpace(targ)) continue;
                // This is treated as a range only when '-' is neither first nor last. "-3"
                // therefore parses as the single value -3. Text after a second '-' is ignored:
                // "1-3-9" gives 1..3.
                if (targ.Contains("-") && targ.IndexOf("-", StringComparison.Ordinal) > 0 &&
                  targ.IndexOf("-", StringComparison.Ordinal) < (targ.Length - 1))
                {
                    // Convert.ToInt16 throws on non-numeric text or values outside -32768..32767.
                    // This method does not catch it, so the exception reaches the caller.
                    var rangeStart = Convert.ToInt16(targ.Split('-')[0]);
                    var rangeEnd = Convert.ToInt16(targ.Split('-')[1]);
                    // Reversed ranges are allowed: "5-3" yields 3, 4, 5.
                    var min = Math.Min(rangeStart, rangeEnd);
                    var max = Math.Max(rangeStart, rangeEnd);
                    for (int j = min; j <= max; j++)
                        if (!tempList.Contains(j)) tempList.Add(j);
                }
                else
                {
                    var tempVal = Convert.ToInt16(targ);
                    if (!tempList.Contains(tempVal))
                        tempList.Add(tempVal);
                }
            }

            foreach (int i in tempList.OrderBy(i => i))
                targetList.Add(i);
        }

        return targetList;
    }

    private static string _logFolderPath;
    /// <summary>
    /// Setting the folder rebuilds the logger factory and the common logger so that new file output
    /// goes to the new folder. Loggers obtained earlier through Logger() keep the old factory.
    /// </summary>
    internal static string LogFolderPath
    {
        get
        {
            if (_logFolderPath == null)
                _logFolderPath = Path.Combine(FileSystem.CacheDirectory, "RcEditorLogs");
            return _logFolderPath;
        }
        set
        {
            _logFolderPath = value;
            _loggerFactory = CreateLogger();
            _commonLogger = Logger("CommonLogger");
        }
    }

    internal static ILogger Logger(string categoryName) => _loggerFactory.CreateLogger(categoryName);

    private static ILogger _commonLogger;
    internal static ILogger CommonLogger
    {
        get
        {
            if (_commonLogger == null)
                _commonLogger = Logger("CommonLogger");
            return _commonLogger;
        }
    }

    public static void LogError(string message, Exception ex = null)
    {
        try
        {
            LogMessage(NotifyMessageLevel.Error, message, ex);
        }
        catch (Exception)
        {
            // Logging must never throw to the caller
        }
    }

    public static void LogWarning(string message, Exception ex = null)
    {
        try
        {
            LogMessage(NotifyMessageLevel.Warning, message, ex);
        }
        catch (Exception)
        {
            // Logging must never throw to the caller
        }
    }

    public static void LogInformation(string message, Exception ex = null)
    {
        try
        {
            LogMessage(NotifyMessageLevel.Information, message, ex);
        }
        catch (Exception)
        {
            // Logging must never throw to the caller
        }
    }

    /// <summary>
    /// Nothing is written, not even to the file, while ViewModel is null or LoggingEnabled is
    /// false. Messages logged before the view model exists are lost.
    /// </summary>
    public static void LogMessage(NotifyMessageLevel messageLevel, string message, Exception error = null)
    {

        var viewModel = ViewModel;
        if (viewModel == null || !viewModel.LoggingEnabled)
        {
            // Early returns to stop log spam if logging is disabled
            return;
        }
        else if (viewModel.LoggingEnabled is true)
        {
            switch (messageLevel)
            {
                case NotifyMessageLevel.Information:
                    CommonLogger.LogInformation(message);
                    break;
                case NotifyMessageLevel.Warning:
                    CommonLogger.LogWarning(message);
                    break;
                case NotifyMessageLevel.Error:
                    // Only the Error level passes the exception through. For Information and
                    // Warning the exception argument is dropped.
                    CommonLogger.LogError(error, message);
                    break;
            }

            // Create the timer lazily once an application is available.
            if (_logStreamTimer == null)
            {
                // The timer is created only once an Application exists. Before that, messages go
                // to the loggers only and the UI stream is not refreshed.
                if (Application.Current != null)
                    _logStreamTimer = Application.Current.Dispatcher.CreateTimer();

                // If there is still no timer — just log to file, skip timer
                if (_logStreamTimer != null)
                {
                    _logStreamTimer.Interval = TimeSpan.FromSeconds(1);
                    _logStreamTimer.Tick += LogStreamTimerOnTick;
                    // Fills the log view at once on first creation instead of waiting a full
                    // interval.
                    LogStreamTimerOnTick(null, null);
                }
            }

            if (_logStreamTimer != null)
            {
                // Stop then Start restarts the 1 s interval on every message. During a burst of
                // logging, the UI refresh happens one second after the last message rather than on
                // each message.
                _logStreamTimer.Stop();
                _logStreamTimer.Start();
            }
        }
    }

    /// <summary>
    /// The tick stops the timer first, so each Start produces exactly one refresh. It is async
    /// void, so every failure must be caught here; the catch writes to the console instead of the
    /// logger to avoid re-entering LogMessage.
    /// </summary>
    private static async void LogStreamTimerOnTick(object sender, EventArgs e)
    {
        _logStreamTimer.Stop();
        try
        {
            if (_logController.CanGetLogsString)
            {
                var logList = await _logController.GetLogList();
                // The list is reversed before display.
                logList.Reverse();
                ViewModel.LogStreamText = string.Join(Environment.NewLine, logList);
            }
            else
            {
                ViewModel.LogStreamText = "You need to add a MemoryTarget to the configuration or use AddInMemoryLogger on the maui app builder to retrieved logs as a string...";
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"CommonObjectService.LogStreamTimerOnTick|ERROR while displaying logs: {ex}");
        }
    }

    private static string _memoryResetXml;

    /// <summary>
    /// An override naming a different hardware reads the resource on every call and never touches
    /// the cache. The cache holds only the current HardwareName's file. Any name other than
    /// "RC-505MK2" maps to the 600 prefix.
    /// </summary>
    internal static async Task<string> MemoryResetXml(string hardwareNameOverride = null)
    {
        var hardwareName = hardwareNameOverride ?? HardwareName;

        if (hardwareNameOverride != null && hardwareNameOverride != HardwareName)
        {
            string prefix = hardwareNameOverride == "RC-505MK2" ? "505" : "600";
            return await Assembly.GetExecutingAssembly().
                ReadResourceAsync($"{prefix}MEMORY.RC0");
        }

        if (_memoryResetXml != null) return _memoryResetXml;

        string hardwarePrefix = hardwareName == "RC-505MK2" ? "505" : "600";

        _memoryResetXml = await Assembly.GetExecutingAssembly().
            ReadResourceAsync($"{hardwarePrefix}MEMORY.RC0");

        return _memoryResetXml;
    }

    private static XElement _nodeValueDefinitionsRc0;
    private static XElement _systemNodeValueDefinitionsRc0;

    /// <summary>
    /// Cached until HardwareName is set again. The prefix is "505" only for exactly "RC-505MK2";
    /// everything else loads the 600 definitions.
    /// </summary>
    internal static async Task<XElement> NodeValueDefinitionsRc0()
    {
        if (_nodeValueDefinitionsRc0 != null) return _nodeValueDefinitionsRc0;
        var hardwarePrefix = "600";
        if (HardwareName == "RC-505MK2") hardwarePrefix = "505";
        var xmlFrag = await Assembly.GetExecutingAssembly().
            ReadResourceAsync($"{hardwarePrefix}NodeValueDefinitions.RC0");
        _nodeValueDefinitionsRc0 = XElement.Parse(xmlFrag);
        return _nodeValueDefinitionsRc0;
    }

    internal static async Task<XElement> SystemNodeValueDefinitionsRc0()
    {
        if (_systemNodeValueDefinitionsRc0 != null) return _systemNodeValueDefinitionsRc0;
        var hardwarePrefix = "600";
        if (HardwareName == "RC-505MK2") hardwarePrefix = "505";
        var xmlFrag = await Assembly.GetExecutingAssembly().
            ReadResourceAsync($"{hardwarePrefix}SystemNodeValueDefinitions.RC0");
        _systemNodeValueDefinitionsRc0 = XElement.Parse(xmlFrag);
        return _systemNodeValueDefinitionsRc0;
    }

    private static string _systemResetXml;

    /// <summary>
    /// Cached like the node definitions and cleared by the HardwareName setter.
    /// </summary>
    internal static async Task<string> SystemResetXml()
    {
        if (_systemResetXml != null) return _systemResetXml;
        var hardwarePrefix = "600";
        if (HardwareName == "RC-505MK2") hardwarePrefix = "505";
        _systemResetXml = await Assembly.GetExecutingAssembly().
            ReadResourceAsync($"{hardwarePrefix}SYSTEM.RC0");
        return _systemResetXml;
    }

    /// <summary>
    /// Key example: ("mem", "X", "Y") caches under "mem|X|Y". Only integer results are cached. A
    /// missing node or a non-integer value returns null and repeats the document lookup on every
    /// call. Any exception, including a null rootNodeName, is logged and yields null.
    /// </summary>
    internal static async Task<int?> GetFactoryDefaultValue(string rootNodeName, string parentNodeName, string name)
    {
        try
        {
            // Create a unique key for caching this default value
            var defaultKey = $"{rootNodeName}|{parentNodeName}|{name}";

            // Check cache first
            if (FactoryDefaultsCache.TryGetValue(defaultKey, out var cachedValue))
            {
                return cachedValue;
            }

            // Load and cache the appropriate factory XML document
            XDocument document;

            // Only "sys" (in any case) uses the system document. Every other root name uses the
            // memory document, and TryGetValueFromDocument returns null for names it does not
            // recognise.
            if (rootNodeName.Equals("sys", StringComparison.OrdinalIgnoreCase))
            {
                if (_factorySystemDocument == null)
                {
                    // WHY Wrap in <root> that we blow away in TryGetValueFromDocument? It mimics a physical RC-600 .RC0 file layout:
                    // physical RC-600 .RC0 files have TWO root elements (memory frag > rootNode named "mem" followed by system frag > rootNode named "sys");
                    // We can't parse TWICE so we wrap it in <root> once; then inside TryGetValueFromDocument we strip that false outer element off then proceed with looking
                    // for our fragments within it. We need it only parsed by TryGetValueFromDocument once even though multiple calls are made later.
                    // It keeps the parser happy while mimicking the physical RC-600 file layout.
                    var systemXml = await SystemResetXml();
                    var polishedXml = RcFile.TurdPolish(systemXml, true);
                    // The declaration must go before wrapping, because a declaration inside <root>
                    // would make XDocument.Parse throw.
                    var contentOnly = RemoveXmlDeclaration(polishedXml);
                    var wrappedXml = "<root>" + contentOnly + "</root>";
                    _factorySystemDocument = XDocument.Parse(wrappedXml);
                }
                document = _factorySystemDocument;
            }
            else
            {
                // For memory-based lookups (mem, ifx, tFx) use memory factory XML
                if (_factoryMemoryDocument == null)
                {
                    // WHY Wrap in <root> that we blow away in TryGetValueFromDocument? It mimics a physical RC-600 .RC0 file layout:
                    // physical RC-600 .RC0 files have TWO root elements (memory frag > rootNode named "mem" followed by system frag > rootNode named "sys");
                    // We can't parse TWICE so we wrap it in <root> once; then inside TryGetValueFromDocument we strip that false outer element off then proceed with looking
                    // for our fragments within it. We need it only parsed by TryGetValueFromDocument once even though multiple calls are made later.
                    // It keeps the parser happy while mimicking the physical RC-600 file layout.
                    var memoryXml = await MemoryResetXml();
                    var polishedXml = RcFile.TurdPolish(memoryXml, true);
                    var contentOnly = RemoveXmlDeclaration(polishedXml);
                    var wrappedXml = "<root>" + contentOnly + "</root>";
                    _factoryMemoryDocument = XDocument.Parse(wrappedXml);
                }
                document = _factoryMemoryDocument;
            }

            // Find the default value in the cached document
            var result = TryGetValueFromDocument(document, rootNodeName, parentNodeName, name);
            if (result.HasValue)
            {
                // Add to cache if not already there
                if (!FactoryDefaultsCache.ContainsKey(defaultKey))
                    FactoryDefaultsCache[defaultKey] = result.Value;
                return result.Value;
            }
        }
        catch (Exception ex)
        {
            LogError($"Failed to get factory default for {rootNodeName}|{parentNodeName}|{name}", ex);
        }

        return null;
    }

    /// <summary>
    /// The document must be the &lt;root&gt;-wrapped form built by GetFactoryDefaultValue, holding
    /// database/&lt;rootNodeName&gt;/&lt;parentNodeName&gt;/&lt;name&gt;. Any other shape returns
    /// null.
    /// </summary>
    private static int? TryGetValueFromDocument(XDocument document, string rootNodeName, string parentNodeName, string name)
    {
        try
        {
            if (document?.Root == null)
            {
                return null;
            }
            // Also Strip the dummy <root> wrapper and find the actual tag the caller requested (e.g., <mem> or <sys>)
            if (document.Root.Name != "root")
            {
                return null;
            }
            var database = document.Root
                      .Element("database");
            if (database == null)
            {
                return null;
            }
            XElement rootNode;
            if (rootNodeName.Equals("mem", StringComparison.OrdinalIgnoreCase)
                || rootNodeName.Equals("ifx", StringComparison.OrdinalIgnoreCase)
                || rootNodeName.Equals("tFx", StringComparison.OrdinalIgnoreCase))
            {
                // The check above ignores case, but Element matches names exactly. So "MEM" passes
                // the check and then finds no node, returning null.
                rootNode = document.Root?.Element("database")?.Element(rootNodeName);
            }
            else if (rootNodeName.Equals("sys", StringComparison.OrdinalIgnoreCase))
            {
                rootNode = document.Root?.Element("database")?.Element("sys");
            }
            else
            {
                return null;
            }

            if (rootNode == null)
            {
                return null;
            }

            var parentNode = rootNode.Element(parentNodeName);
            if (parentNode == null)
            {
                return null;
            }

            var defaultNode = parentNode.Element(name);
            if (defaultNode == null)
            {
                return null;
            }

            // Only values that parse as int count. Empty or non-numeric text returns null.
            if (int.TryParse(defaultNode.Value, out var defaultValue))
            {
                return defaultValue;
            }
        }
        catch
        {
            // best-effort
        }

        return null;
    }

    /// <summary>
    /// Removes XML declaration from XML string since documents are placed in nested elements.
    /// </summary>
    /// <param name="xml">XML string with potential declaration</param>
    /// <returns>XML without declaration</returns>
    private static string RemoveXmlDeclaration(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return xml;

        var startIndex = xml.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
        if (startIndex >= 0)  // Use >= to handle if <?xml is at index 0
        {
            var endIndex = xml.IndexOf("?>", startIndex);
            if (endIndex >= 0)
            {
                var startContent = endIndex + 2;
                // Skip whitespace after ?> to avoid extra new lines
                while (startContent < xml.Length && char.IsWhiteSpace(xml[startContent]))
                {
                    startContent++;
                }
                return xml.Substring(startContent);
            }
        }
        return xml;
    }

    /// <summary>
    /// Searches all subfolders. The returned list holds every matched path, including files that
    /// failed to delete. Each failure is stored in LastException, which also logs it, and deletion
    /// continues with the remaining files.
    /// </summary>
    internal static List<string> DeleteFiles(string path, string searchPattern)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return [];
        }

        var filesToDelete = Directory.GetFiles(path, searchPattern, SearchOption.AllDirectories);
        foreach (var file in filesToDelete)
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException ex) // Catches access or in-use errors
            {
                // Typically due to file being locked.
                // Record it, but continue deleting remaining files
                LastException = ex;
            }
            catch (Exception exFull)
            {
                // Could be hidden file, read-only, or other permission issue
                LastException = exFull;
            }
        }

        return [.. filesToDelete];
    }

    /// <summary>
    /// Returns true if the item at <paramref name="path"/> (file or directory) is
    /// a macOS protected system folder and must never be deleted or moved.
    /// </summary>
    private static bool IsMacOsProtectedPath(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        return MacOsProtectedFolders.Contains(name);
    }

    /// <summary>
    /// Deletes all hidden sub-folders inside a given parent folder, excluding
    /// macOS system-protected folders (e.g. .Trashes, .Spotlight-V100, .fseventsd)
    /// that are hidden by design and managed exclusively by the OS.
    /// </summary>
    internal static List<string> DeleteHiddenFolders(string parentFolderPath, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
    {
        if (string.IsNullOrWhiteSpace(parentFolderPath) || !Directory.Exists(parentFolderPath))
        {
            return [];
        }

        try
        {
            // If any attribute read or enumeration throws, the outer catch returns an empty list
            // and nothing after that point is deleted.
            var foldersToDelete = Directory
                                    .GetDirectories(parentFolderPath, searchPattern, searchOption)
                                    .Where(folderPath => (File.GetAttributes(folderPath) & FileAttributes.Hidden) != 0)
                                    .ToList();

            // A nested hidden folder also appears in this list after its parent has been deleted
            // recursively. Its own Delete then throws and is swallowed here.
            foreach (var folder in foldersToDelete)
            {
                // NEVER remove macOS filesystem-protected hidden folders.
                // .Trashes, .Spotlight-V100, .fseventsd etc. are hidden AND protected.
                if (IsMacOsProtectedPath(folder)) continue;

                try
                {
                    Directory.Delete(folder, true);
                }
                catch (IOException)
                {
                    // Skip locked or in-use directories.
                }
                catch (Exception)
                {
                    // Catch other potential issues, e.g., permissions
                }
            }

            // The returned list includes protected folders that were skipped and folders whose
            // delete failed.
            return foldersToDelete;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Deletes all hidden files at any depth inside a given folder,
    /// mirroring the behaviour of <see cref="DeleteHiddenFolders"/>.
    /// macOS-protected filesystem files are skipped.
    /// </summary>
    internal static List<string> DeleteHiddenFiles(string path, string searchPattern, SearchOption searchOption = SearchOption.AllDirectories)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return [];
        }

        try
        {
            var hiddenFiles = Directory
                                .GetFiles(path, searchPattern, searchOption)
                                .Where(filePath => (File.GetAttributes(filePath) & FileAttributes.Hidden) != 0)
                                .ToList();

            foreach (var file in hiddenFiles)
            {
                try
                {
                    // NEVER remove macOS filesystem-level protected files (the same rule 
                    // applied to protected folders). Only remove non-protected hidden files.
                    if (IsMacOsProtectedPath(file)) continue;

                    File.Delete(file);
                }
                catch (IOException)
                {
                    // ignore locked/in-use files
                }
                catch (Exception)
                {
                    // ignore permission issues
                }
            }

            // As with folders, skipped protected files and failed deletes are still in the
            // returned list.
            return hiddenFiles;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Copies any corrupt source files into a persistent quarantine folder under LogFolderPath/CorruptFiles/
    /// with a per-conversion unique sub-folder so multiple failures are never overwritten.
    /// </summary>
    public static string QuarantineCorruptFiles(string sourceDirectory, params string[] corruptFiles)
    {
        try
        {
            // string.GetHashCode is randomised per process in .NET, so the same source directory
            // gets a different prefix on each run. Uniqueness comes from the GUID.
            var dirHash = sourceDirectory.GetHashCode().ToString("X8");
            var uniqueId = Guid.NewGuid().ToString("N");
            var quarantineDir = Path.Combine(LogFolderPath, "CorruptFiles", $"{dirHash}_{uniqueId}");
            Directory.CreateDirectory(quarantineDir);

            // Record where the files came from and when.
            File.WriteAllText(Path.Combine(quarantineDir, "source.txt"),
                                            $"Source directory: {sourceDirectory}{Environment.NewLine}Captured: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            // Blank and non-existent paths are skipped. Two inputs with the same file name from
            // different folders overwrite each other here.
            foreach (var f in corruptFiles.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)))
            {
                var dest = Path.Combine(quarantineDir, Path.GetFileName(f));
                File.Copy(f, dest, overwrite: true);

                LogMessage(NotifyMessageLevel.Information,
                    "Corrupt file saved to quarantine: " + dest);
            }

            return quarantineDir;
        }
        catch (Exception ex)
        {
            // A null sourceDirectory fails at GetHashCode and ends up here, returning null.
            LogMessage(NotifyMessageLevel.Error,
                "Failed to quarantine corrupt files from '" + sourceDirectory + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Extracts the memory ID from an RcFile filename: the three digits that follow
    /// the six-character prefix (e.g. MEMORY004A.RC0 returns 3), expressed 0-based.
    /// Returns 0 if the id cannot be parsed.
    /// </summary>
    public static int GetMemoryIdFromFileName(string fileName)
    {
        try
        {
            var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            var segment = nameWithoutExt.Length >= 9
                ? nameWithoutExt.Substring(6, 3)
                : null;
            if (segment != null && int.TryParse(segment, out var id))
                return id-1;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Patches the id attribute on a MemSettings or WavSettings fragment to match
    /// the expected memory slot derived from the target filename. This prevents
    /// hardware project-switch rejection caused by id mismatches in source files.
    /// </summary>
    internal static string PatchFragmentId(string xmlFrag, string targetFileName, string fragmentName)
    {
        try
        {
            int expectedId = GetMemoryIdFromFileName(targetFileName);
            // Only -1 (from "000") is rejected here. Unparseable names come back as 0 and are
            // patched to id 0.
            if (expectedId < 0) return xmlFrag;

            var frag = XElement.Parse(xmlFrag);
            var currentId = frag.Attribute("id")?.Value;

            if (currentId == expectedId.ToString())
                return xmlFrag; // already correct, no change needed

            frag.SetAttributeValue("id", expectedId);
            LogMessage(NotifyMessageLevel.Information,
                $"PatchFragmentId: corrected <{fragmentName}> id from '{currentId}' to '{expectedId}' for '{Path.GetFileName(targetFileName)}'.");

            // The rewritten fragment is reserialised by XElement and may differ in formatting from
            // the input. When the id already matches, the original text is returned untouched.
            return frag.ToString();
        }
        catch (Exception ex)
        {
            LogMessage(NotifyMessageLevel.Error,
                $"PatchFragmentId failed for <{fragmentName}> in '{targetFileName}': {ex.Message}");
            return xmlFrag; // return original on failure, don't corrupt
        }
    }

    /// <summary>
    /// Extracts the hardware name from the name attribute of the database root element.
    /// </summary>
    internal static string GetHardwareNameFromXml(string xml)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            var dbFrag = XmlHelper.GetFragment(xml, "<database", ">", null);
            if (string.IsNullOrWhiteSpace(dbFrag)) return null;
            // Only the opening tag is extracted, so it is made self-closing to parse on its own.
            // For example, "<database name=\"RC-600\">" becomes "<database name=\"RC-600\"/>".
            var dbEl = XElement.Parse(dbFrag.TrimEnd('>') + "/>");
            return dbEl.Attribute("name")?.Value;
        }
        catch { return null; }
    }

    private static Exception _lastException;

    /// <summary>
    /// Setting a non-null exception also logs it as an error, subject to the same LoggingEnabled
    /// gate as all logging.
    /// </summary>
    public static Exception LastException
    {
        get => _lastException;
        set
        {
            _lastException = value;

            if (value != null)
            {
                LogError("LastException: " + value.Message, value);
            }
        }
    }

    /// <summary>
    /// Blank text is ignored. Otherwise ViewModel must already be set.
    /// </summary>
    public static void SetHoverTooltip(string tooltip)
    {
        if (!string.IsNullOrWhiteSpace(tooltip)) ViewModel.NotificationMessage = tooltip;
    }

    /// <summary>
    /// Runs the UI action asynchronously if we aren't on the main thread.
    /// </summary>
    public static async Task RunOnUiAsync(Action action)
    {
        if (MainThread.IsMainThread)
        {
            action();
            return;
        }

        try
        {
            await MainThread.InvokeOnMainThreadAsync(action);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Unable to find main thread"))
        {
            action();
        }
    }

    /// <summary>
    /// Throws rather than returning null, both when the service is missing and when Initialize has
    /// not run yet.
    /// </summary>
    public static T GetService<T>() where T : class
    {
        var services = _serviceProvider;
        var service = services?.GetService<T>();
        if (service == null)
        {
            throw new InvalidOperationException($"Service {typeof(T).Name} not registered");
        }
        return service;
    }

    /// <summary>
    /// Cancellations, aborted sockets (error 995) and TLS authentication failures count as benign.
    /// Aggregate, HttpRequest and IO wrappers are unwrapped recursively so the innermost cause
    /// decides. A wrapper without an inner exception is judged as itself.
    /// </summary>
    public static bool IsBenignNetworkException(Exception ex)
    {
        // -------------------------------------------------------------
        // Unwrap AggregateExceptions
        // -------------------------------------------------------------
        while (ex is AggregateException agg && agg.InnerException != null)
        {
            ex = agg.InnerException;
        }

        if (ex is OperationCanceledException || ex is TaskCanceledException)
            return true;

        // -------------------------------------------------------------
        // Unwrap HttpRequestException & IOException transport failures
        // -------------------------------------------------------------
        if (ex is HttpRequestException httpEx && httpEx.InnerException != null)
            return IsBenignNetworkException(httpEx.InnerException);

        if (ex is IOException ioEx && ioEx.InnerException != null)
            return IsBenignNetworkException(ioEx.InnerException);

        // Aborted socket operation (error 995).
        if (ex is SocketException sockEx)
        {
            if (sockEx.ErrorCode == 995)
                return true;
        }

        // TLS / SSL handshake failures on weak network or dropped connections.
        if (ex is AuthenticationException)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes the looper temp file WAVE/TEMP/__TEMPSP.BIN below the given root folder.
    /// </summary>
    /// <param name="rootFolderPath"></param>
    internal static void DeleteTempSpDotBin(string rootFolderPath)
    {
        try
        {
            var waveTempFolder = Path.Combine(rootFolderPath, "WAVE", "TEMP");
            var tempSpDotBin = Path.Combine(waveTempFolder, "__TEMPSP.BIN");

            if (File.Exists(tempSpDotBin))
            {
                File.Delete(tempSpDotBin);

                var deletedMsg = $"deleted looper temp file:{tempSpDotBin}";
                CommonObjectService.LogMessage(NotifyMessageLevel.Information, deletedMsg);
            }
        }
        catch
        {
            // best-effort cleanup; ignore any errors
        }
    }
}
