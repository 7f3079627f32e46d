// Stand-in for the app's web site (the addresses in the app's Constants): a plain HTTP server on 127.0.0.1 that
// serves what the app reads from the site, the community lists and the latest version, from the files of a folder.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;

namespace RC600Editor.WebSite;

public sealed class SiteServer : IDisposable
{
    readonly HttpListener listener = new();

    /// <param name="folder">The site's files: version.txt, members.json, resources.json, downloadcounts.json;
    /// default: the site folder beside this program.</param>
    public SiteServer(string? folder = null)
    {
        Folder = Path.GetFullPath(folder ?? Path.Combine(AppContext.BaseDirectory, "site"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Serve();
    }

    public string Folder { get; }
    /// <summary>The site's base address, for the app's RC600_WEB_URL setting.</summary>
    public string Url { get; }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            try { await Answer(context); }
            catch (HttpListenerException) { } // the app hung up
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var file = FileOf(context.Request.Url!.AbsolutePath.Trim('/'), context.Request.QueryString);
        if (file is null || !File.Exists(file = Path.Combine(Folder, file)))
        {
            response.StatusCode = 404;
            return;
        }
        response.ContentType = file.EndsWith(".json") ? "application/json" : "text/plain";
        await response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
    }

    /// <summary>The site's pages that the app reads: redirect.php?m=vc, the latest version; community.php?mode=cm, cr
    /// and dc, the members, their shared resources and the download tallies.</summary>
    static string? FileOf(string page, NameValueCollection query) => page switch
    {
        "redirect.php" when query["m"] == "vc" => "version.txt",
        "community.php" => query["mode"] switch { "cm" => "members.json", "cr" => "resources.json", "dc" => "downloadcounts.json", _ => null },
        _ => null
    };

    public void Dispose() => listener.Close();
}
