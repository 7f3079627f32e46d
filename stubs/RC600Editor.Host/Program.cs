// Stand-in for the platform MAUI runs on: the console program that runs the app and reads a user's actions,
// one a line, from standard input or from a script (--script FILE). See AppHost.Run for the commands.
// --web [DIR] starts the stand-in of the app's web site (serving DIR, else its own site folder) and points the app at it.
using RC600Editor.Host;

int at = Array.IndexOf(args, "--script");
TextReader input = at >= 0 && at + 1 < args.Length ? new StreamReader(args[at + 1]) : Console.In;
int web = Array.IndexOf(args, "--web");
using var site = web < 0 ? null : new RC600Editor.WebSite.SiteServer(web + 1 < args.Length && !args[web + 1].StartsWith("--") ? args[web + 1] : null);
if (site is not null)
{
    Environment.SetEnvironmentVariable("RC600_WEB_URL", site.Url);
    Console.WriteLine($"(the web site runs at {site.Url}, serving {site.Folder})");
}
using var host = new AppHost();
Console.WriteLine(host.Start());
while (!host.IsClosed && input.ReadLine() is { } line)
{
    if (line.Trim() is "" || line.TrimStart().StartsWith('#')) continue;
    if (at >= 0) Console.WriteLine("> " + line);
    Console.WriteLine(host.Run(line));
}
