// Stand-in for the platform MAUI runs on: the console program that runs the app and reads a user's actions,
// one a line, from standard input or from a script (--script FILE). See AppHost.Run for the commands.
using RC600Editor.Host;

int at = Array.IndexOf(args, "--script");
TextReader input = at >= 0 && at + 1 < args.Length ? new StreamReader(args[at + 1]) : Console.In;
using var host = new AppHost();
Console.WriteLine(host.Start());
while (!host.IsClosed && input.ReadLine() is { } line)
{
    if (line.Trim() is "" || line.TrimStart().StartsWith('#')) continue;
    if (at >= 0) Console.WriteLine("> " + line);
    Console.WriteLine(host.Run(line));
}
