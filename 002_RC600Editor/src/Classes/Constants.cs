/*
 * Holds fixed values shared across the app: hardware and drive volume names for the 505 and 600
 * models, the folder names and file search patterns used on their storage, and web addresses.
 * SiteUrl can send any address that begins with WebUrl to another base named by the RC600_WEB_URL
 * environment variable.
 */
namespace RC600_Editor.Classes;

class Constants
{
    /// <summary>
    /// Each model's hardware name and drive volume name hold the same text but are kept as separate
    /// constants.
    /// </summary>
    public const string HardwareName505 = "RC-505MK2";
    public const string HardwareName600 = "RC-600";
    public const string DriveVolumeName505 = "RC-505MK2";
    public const string DriveVolumeName600 = "RC-600";
    public const string RootFolderName = "ROLAND";
    public const string DataFolderName = "DATA";
    public const string WaveFolderName = "WAVE";
    public const string MemoryExtension = "RC0";
    /// <summary>
    /// Wildcard patterns for file searches, where '*' matches any run of characters, so this
    /// matches every file whose name starts with MEMORY and ends with .RC0.
    /// </summary>
    public const string MemorySearchPattern = "MEMORY*.RC0";
    public const string SystemSearchPattern = "SYST*.RC0";
    /// <summary>
    /// These two patterns have no wildcard, so each one matches a single exact file name.
    /// </summary>
    public const string EditorSearchPattern = "EDITOR.RCE";
    public const string RhythmSearchPattern = "RHYTHM.RC0";
    public const string WavSearchPattern = "*.WAV";
    /// <summary>
    /// Both system file names also match SystemSearchPattern.
    /// </summary>
    public const string SystemFile1 = "SYSTEM1.RC0";
    public const string SystemFile2 = "SYSTEM2.RC0";

    public const string NodeValueStruct =
        "YOUR_NODE_VALUE_KEY";

    public const string PurchaseProvider = "PayHip.com";

    /// <summary>
    /// SiteUrl drops the first WebUrl.Length characters of whatever address it is given and does
    /// not check that the address actually starts with WebUrl. For example, with the setting
    /// "base/" and the address WebUrl + "help.html", the trailing slash is trimmed and exactly one
    /// slash is added, which gives "base/help.html".
    /// </summary>
    public const string WebUrl = "https://looptool.example/";

    /// <summary>
    /// A web site address as the app fetches it: where the RC600_WEB_URL setting names another
    /// base (a run on this machine), the address's path is asked of that base instead.
    /// </summary>
    public static string SiteUrl(string url) =>
        Environment.GetEnvironmentVariable("RC600_WEB_URL") is { Length: > 0 } site ? site.TrimEnd('/') + "/" + url[WebUrl.Length..] : url;

    public const string FaceBookUrl = "https://www.facebook.com/groups/looptool-community";
    public const string HelpUrl = "https://looptool.example/help.html";

    /// <summary>
    /// These addresses share one redirect endpoint and differ only in the value of the m query
    /// parameter.
    /// </summary>
    public const string PurchaseUrl = "https://looptool.example/redirect.php?m=pu";
    public const string VersionCheckUrl = "https://looptool.example/redirect.php?m=vc";
    public const string DownloadUrl = "https://looptool.example/redirect.php?m=dl";
    public const string BugReportUrl = "https://www.looptool.example/index.html";
    public const string CommunityMembersUrl = "https://looptool.example/community.php?mode=cm";
    public const string CommunityResourcesUrl = "https://looptool.example/community.php?mode=cr";
    public const string CommunityDownloadCountsUrl = "https://looptool.example/community.php?mode=dc";
    public const string CommunityUpdateDownloadCountsUrl = "https://looptool.example/community_download_counts.php";
    public const string LogUrl = "https://looptool.example/redirect.php?m=lg";

    /// <summary>
    /// There is one restore archive per model, and its 505 or 600 suffix pairs it with the hardware
    /// names above.
    /// </summary>
    public const string SystemRestoreUrl505 = "https://looptool.example/files/RC-505MK2_RESTORE.zip";
    public const string SystemRestoreUrl600 = "https://looptool.example/files/RC-600_RESTORE.zip";
}
