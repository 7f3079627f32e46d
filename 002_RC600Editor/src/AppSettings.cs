/*
 * Loads, saves and applies user settings kept in settings.json inside the config folder. Load does
 * not throw: a missing file, a null result or any read or parse error yields a default
 * SettingsModel. ApplyAtStartup copies the loaded model into static flags on other classes and
 * sets the thread culture. Flags read before it runs keep their earlier values.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using RC600_Editor.Models;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using Syncfusion.Licensing;
using Syncfusion.Maui.ListView;

namespace RC600_Editor;

public static class AppSettings
{
    public static SettingsModel Load()
    {
        try
        {
            var folder = GetConfigFolder();
            Debug.WriteLine($"Settings folder: {folder}");
            // Load and Save build the same path, so they read and write one file.
            var settingsFile = Path.Combine(GetConfigFolder(), "settings.json");
            // With no file present, defaults are returned and nothing is created on disk.
            if (!File.Exists(settingsFile))
            {
                Debug.WriteLine("Settings file not found, returning defaults.");
                return new SettingsModel();
            }

            var json = File.ReadAllText(settingsFile);
            // Property names match case-insensitively, and trailing commas and JSON comments are
            // accepted, so hand-edited files still parse.
            var model = JsonSerializer.Deserialize<SettingsModel>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip
            });

            // Deserialize yields null when the file holds the JSON literal null; defaults are used
            // then.
            return model ?? new SettingsModel();
        }
        catch (Exception ex)
        {
            // Any I/O or JSON error falls back to defaults instead of reaching the caller.
            Debug.WriteLine($"Settings load failed: {ex.Message}");
            return new SettingsModel();
        }
    }

    public static void Save(SettingsModel model)
    {
        var settingsFile = Path.Combine(GetConfigFolder(), "settings.json");
        // Unlike Load, errors here are not caught and reach the caller.
        File.WriteAllText(settingsFile, JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void ApplyAtStartup(SettingsModel model)
    {
        // Each setting is copied into a static flag elsewhere; later changes to the model are not
        // seen unless this runs again.
        SetCulture(model.Language);
        RC600_EditorSettings.ExtractTarGzRecursive = model.RecursiveUnpacking;
        RC600_EditorSettings.EnableMobileControls = model.EnableMobileControls;
        BackupStorage.EnableBackups = model.EnableBackups;
        Data.RCTemplate.CreateDefaultOnly = model.CreateTemplateOnlyWithDefaultSetups;
        SyncfusionLicenseProvider.RegisterLicense("Your !!!");

    }

    /// <summary>
    /// Any value other than "de" or "auto", including null or empty, takes the last branch; for
    /// example "fr" gives en-US.
    /// </summary>
    public static void SetCulture(string language)
    {
        if (language == "de")
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
        }
        else if (language == "auto")
        {
            // The prior cultures are kept so a failed assignment can restore them.
            var current = CultureInfo.CurrentCulture;
            var currentUi = CultureInfo.CurrentUICulture;

            try
            {
                CultureInfo.CurrentCulture = CultureInfo.InstalledUICulture;
                CultureInfo.CurrentUICulture = CultureInfo.InstalledUICulture;
            }
            catch
            {
                CultureInfo.CurrentCulture = current;
                CultureInfo.CurrentUICulture = currentUi;
            }
        }
        else
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        }
    }
}
