using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using FD2GUI.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(FD2GUI.Tests.TestSetup))]
// Every test points the user's config folder at its own temp folder through the environment, and
// the stand-ins are single processes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FD2GUI.Tests;

public static class TestSetup
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Points the user's config folder at a new temp folder, saves the given paths there as the
    /// program's settings, and returns the folder.
    /// </summary>
    public static string UseNewConfigFolder(string fd2Path = "", string configToolPath = "")
    {
        string folder = Directory.CreateTempSubdirectory("fd2gui-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        var settings = new SettingsService();
        settings.Current.Fd2Path = fd2Path;
        settings.Current.ConfigToolPath = configToolPath;
        settings.Save();
        return folder;
    }

    /// <summary>
    /// Writes the lines to a new positions file and points the server stand-in at it.
    /// </summary>
    public static string UsePositions(params string[] lines)
    {
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        Environment.SetEnvironmentVariable("FD2_POSITIONS", file);
        return file;
    }

    /// <summary>
    /// Lets the UI thread run until the condition holds, for at most five seconds.
    /// </summary>
    public static async Task<bool> WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        return condition();
    }
}
