using System.Text;
using System.Text.RegularExpressions;
using RC600Editor.Host;
using Xunit;

namespace RC600Editor.Tests;

/// <summary>
/// Makes a looper card folder (ROLAND/DATA, ROLAND/WAVE) from the app's factory templates, as the
/// device writes it: an A and a B copy of each memory, the newer with the higher count.
/// </summary>
public static class LooperFolder
{
    public static string Template(string name)
    {
        using var reader = new StreamReader(typeof(RC600_Editor.App).Assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }

    public static string Create(int memories = 3, string hardware = "600", string prefix = "card")
    {
        var root = Directory.CreateTempSubdirectory(prefix).FullName;
        var data = Directory.CreateDirectory(Path.Combine(root, "ROLAND", "DATA")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "ROLAND", "WAVE"));
        var template = Template(hardware + "MEMORY.RC0");
        for (var n = 1; n <= memories; n++)
        {
            var xml = WithName(template.Replace(" id=\"0\"", $" id=\"{n - 1}\""), $"MEM {n}");
            WriteMemory(Path.Combine(data, $"MEMORY{n:D3}A.RC0"), xml, 1);
            WriteMemory(Path.Combine(data, $"MEMORY{n:D3}B.RC0"), WithName(xml, $"SONG {n}"), 2);
        }
        var system = Template(hardware + "SYSTEM.RC0");
        File.WriteAllText(Path.Combine(data, "SYSTEM1.RC0"), system);
        File.WriteAllText(Path.Combine(data, "SYSTEM2.RC0"), system);
        return root;
    }

    /// <summary>
    /// Writes a memory copy with its count, padded to the device's file size.
    /// </summary>
    public static void WriteMemory(string path, string xml, int count)
    {
        xml = Regex.Replace(xml, "<count>[0-9A-F]+</count>", $"<count>{count:X4}</count>");
        File.WriteAllText(path, xml.PadRight(262_144), Encoding.ASCII);
    }

    /// <summary>
    /// Sets the twelve NAME character codes.
    /// </summary>
    public static string WithName(string xml, string name)
    {
        name = name.PadRight(12);
        var letter = 'A';
        foreach (var c in name[..12])
        {
            xml = Regex.Replace(xml, $"(<NAME>(?:(?!</NAME>).)*?<{letter}>)\\d+(</{letter}>)", $"${{1}}{(int)c}$2", RegexOptions.Singleline);
            letter++;
        }
        return xml;
    }
}

/// <summary>
/// The app started through the platform host, as a user starts it.
/// </summary>
public static class TestApp
{
    public static AppHost Boot(string? home = null)
    {
        var host = new AppHost(home ?? Directory.CreateTempSubdirectory("rc600").FullName);
        // The start-up alert (the web site is out of reach here) is modal: the user closes it first.
        if (host.Start().StartsWith("== popup")) host.Run("tap PopupAccept");
        return host;
    }

    /// <summary>
    /// Started, with the card connected from the home page.
    /// </summary>
    public static AppHost Connect(string card)
    {
        var host = Boot();
        host.Run("type LocationPathEntry " + card);
        host.Run("tap ConnectButton");
        return host;
    }

    /// <summary>
    /// Waits, up to 15 s, for work the app runs in the background.
    /// </summary>
    public static void Until(AppHost host, Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(15); !done(); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, host.Screen());
    }
}
