using System.Reflection;
using RC600_Editor.Services;

namespace RC600_Editor.Classes;

public static class TaskExtensions
{
    /// <summary>
    /// Runs the task without awaiting it; a failure goes to the handler instead of being lost.
    /// </summary>
    public static async void FireAndForgetSafeAsync(this Task task, Action<Exception>? onException = null)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            if (onException != null)
                onException(ex);
            else
                CommonObjectService.LogError("Unobserved task failure", ex);
        }
    }
}

public static class AssemblyExtensions
{
    /// <summary>
    /// Opens an embedded resource by its logical name.
    /// </summary>
    public static Stream ReadResourceStream(this Assembly assembly, string name)
        => assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException($"Embedded resource '{name}' not found", name);

    public static async Task<string> ReadResourceAsync(this Assembly assembly, string name)
    {
        using var reader = new StreamReader(assembly.ReadResourceStream(name));
        return await reader.ReadToEndAsync();
    }
}

public static class AppVersionInfo
{
    public static string CurrentVersion { get; } =
        typeof(AppVersionInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

/// <summary>
/// The licence server's answer to a verification request.
/// </summary>
public class VerifyLicenseResponse
{
    public string? LicenseKey { get; set; }
    public string? BuyerEmail { get; set; }
    public bool Enabled { get; set; }
}
