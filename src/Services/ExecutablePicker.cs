/*
 * Asks the user for a program to launch and returns its local path, or an empty string when
 * nothing usable was picked. On macOS a folder picker comes first so that a .app bundle directory
 * can be chosen. If that is cancelled or the folder does not end in .app, it falls back to the
 * file picker used on every platform.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace FD2GUI.Services;

public static class ExecutablePicker
{
    public static async Task<string> PickExecutableAsync(IStorageProvider storage, string title)
    {
        // macOS apps are directories; folder picker lets user choose .app
        if (IsMac())
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions
            {
                Title = title + " (.app bundle optional)",
                AllowMultiple = false
            };

            var folders = await storage.OpenFolderPickerAsync(options);
            if (folders != null && folders.Count > 0)
            {
                string? path = folders[0].TryGetLocalPath();
                // A folder not ending in .app, such as a plain directory, is not returned; control
                // drops through to the file picker.
                if (!string.IsNullOrWhiteSpace(path) && path.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    return path;
            }
        }

        FilePickerOpenOptions fileOptions = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("Executable")
                {
                    // Windows limits the first filter to .exe and .dll, while elsewhere any file
                    // is allowed, since executables there have no fixed extension.
                    Patterns = IsWindows() ? new[] { "*.exe", "*.dll" } : IsMac() ? new[] { "*.dll", "*" } : new[] { "*", "*.dll" },
                },
                new FilePickerFileType("All files") { Patterns = new[] { "*" } }
            }
        };

        IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(fileOptions);
        if (files != null && files.Count > 0)
        {
            // TryGetLocalPath yields null for items with no local path, which ends up as the
            // empty-string result.
            string? path = files[0].TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
                return path;
        }

        return string.Empty;
    }

    private static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    private static bool IsMac() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
}
