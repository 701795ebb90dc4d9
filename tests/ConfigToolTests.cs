/*
 * Checks that opening the configuration tool starts the executable saved in settings and reports
 * it in the status text, then kills the started processes so none outlives the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using FD2GUI.ViewModels;
using Xunit;

namespace FD2GUI.Tests;

public class ConfigToolTests
{
    /// <summary>
    /// Resolved from the test output folder up to the repository's stubs folder, where ConfigTool
    /// is built.
    /// </summary>
    private static readonly string ConfigTool =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Configuration/ConfigTool"));

    [AvaloniaFact]
    public async Task OpenConfigToolLaunchesTheSavedTool()
    {
        TestSetup.UseNewConfigFolder(configToolPath: ConfigTool);
        var vm = new MainWindowViewModel();

        await vm.OpenConfigToolAsync(new Window());

        // Looked up by name, so any other running ConfigTool is also counted and then killed.
        Process[] tools = Process.GetProcessesByName("ConfigTool");
        try
        {
            Assert.Equal("Config Tool running", vm.StatusText);
            Assert.NotEmpty(tools);
        }
        finally
        {
            foreach (Process tool in tools)
                tool.Kill();
        }
    }
}
