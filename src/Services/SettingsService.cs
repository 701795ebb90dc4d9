/*
 * Loads the application's settings once, at construction, from settings.json in a per-user config
 * folder, and writes them back on Save. Current exposes that single loaded AppSettings instance,
 * so callers change it in place and then call Save to persist the changes.
 */
namespace FD2GUI.Services;

using System;
using System.IO;
using System.Text.Json;

public sealed class SettingsService
{
    private readonly string settingsFilePath;
    private AppSettings settings;

    public SettingsService()
    {
        settingsFilePath = Path.Combine(GetConfigDirectory(), "settings.json");
        settings = LoadInternal();
    }

    public AppSettings Current => settings;

    public void Save()
    {
        var directory = Path.GetDirectoryName(settingsFilePath);
        // Save creates the folder when needed; unlike load errors, write errors propagate to the
        // caller.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(settingsFilePath, json);
    }

    private AppSettings LoadInternal()
    {
        try
        {
            // A missing file, a read failure, invalid JSON or a literal JSON null all produce
            // default settings.
            if (File.Exists(settingsFilePath))
            {
                var text = File.ReadAllText(settingsFilePath);
                var result = JsonSerializer.Deserialize<AppSettings>(text);
                if (result != null)
                    return result;
            }
        }
        catch
        {
            // If the settings file is corrupt, return default settings
        }

        return new AppSettings();
    }

    private static string GetConfigDirectory()
    {
        var appName = "FD2GUI";
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // When ApplicationData resolves to nothing, the folder falls back to .config under the
        // user profile, or under the current directory if there is no profile.
        if (string.IsNullOrWhiteSpace(baseDir))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(home))
            {
                home = ".";
            }
            baseDir = Path.Combine(home, ".config");
        }

        return Path.Combine(baseDir, appName);
    }
}
