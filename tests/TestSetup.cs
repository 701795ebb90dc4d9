using System;
using System.IO;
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
}
