/*
 * Checks that a fresh SettingsService reads back the saved paths, and that an unparsable settings
 * file yields empty paths rather than an exception.
 */
using System.IO;
using FD2GUI.Services;
using Xunit;

namespace FD2GUI.Tests;

public class SettingsServiceTests
{
    [Fact]
    public void SavedPathsAreReadBackAndACorruptFileGivesTheDefaults()
    {
        string folder = TestSetup.UseNewConfigFolder("/opt/fd2/fd2service", "/opt/fd2/Configuration/ConfigTool");

        var settings = new SettingsService();
        Assert.Equal("/opt/fd2/fd2service", settings.Current.Fd2Path);
        Assert.Equal("/opt/fd2/Configuration/ConfigTool", settings.Current.ConfigToolPath);

        // Truncated JSON written over the saved file inside the FD2GUI subfolder of the config
        // folder.
        File.WriteAllText(Path.Combine(folder, "FD2GUI", "settings.json"), "{ \"fd2Path\": ");
        settings = new SettingsService();
        Assert.Equal(string.Empty, settings.Current.Fd2Path);
        Assert.Equal(string.Empty, settings.Current.ConfigToolPath);
    }
}
