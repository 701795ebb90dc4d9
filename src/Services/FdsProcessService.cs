/*
 * Launches an external program on Windows, macOS or Linux, reports whether it is still alive
 * shortly afterwards, and later stops it. StartIfNeededAsync picks how to launch from the
 * operating system and the file extension. It records the started Process and its path in the
 * launched and launchedPath fields, then waits one second to check whether it exited. StopAll
 * reads those same fields to kill the process tree, then falls back to taskkill or pkill by name
 * or path, and clears both fields. Failures are swallowed throughout and surface only as a false
 * return with a message in LastError.
 */
namespace FD2GUI.Services;

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

public sealed class FdsProcessService
{
    /// <summary>
    /// Bare process names with no extension. IsRunning checks them, and StopAll kills them when no
    /// launched path is recorded. They have no extension because GetProcessesByName expects bare
    /// names and the taskkill call appends ".exe" itself.
    /// </summary>
    private static readonly string[] DefaultNames =
    {
        "FDSharp",
        "FD2",
        "FuelDirect2",
        "FuelDirect",
        "dispenserfds",
        "fd2service",
    };

    /// <summary>
    /// Holds the most recently started process. StopAll kills it, disposes it and resets it to
    /// null.
    /// </summary>
    private Process? launched;
    /// <summary>
    /// Path used by StopAll's fallback kills. It is the given path itself on Windows and for a
    /// macOS .app bundle, and the resolved file on macOS and Linux otherwise.
    /// </summary>
    private string? launchedPath;
    /// <summary>
    /// Reset to empty at the start of each StartIfNeededAsync call and set only on its failure
    /// paths, so it describes just the latest attempt.
    /// </summary>
    public string LastError { get; private set; } = string.Empty;
    public bool IsRunning() => IsRunningByNames(DefaultNames);
    public bool IsRunningByNames(string[] names)
    {
        // A null or empty array falls back to DefaultNames. The loop returns true at the first
        // name with at least one matching process. An exception for one name only moves on to the
        // next.
        var list = (names == null || names.Length == 0) ? DefaultNames : names;
        for (int i = 0; i < list.Length; i++)
        {
            try
            {
                if (Process.GetProcessesByName(list[i]).Length > 0)
                    return true;
            }
            catch
            {
                // Ignore and continue to other checks
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true when a default-named process is already running, or when a newly started
    /// process is still alive after one second. Otherwise it returns false with LastError set.
    /// Cancelling ct during the wait throws inside the try, so it also ends as false with the
    /// cancellation message.
    /// </summary>
    public async Task<bool> StartIfNeededAsync(string fullPath, bool requireAdminWindows, CancellationToken ct)
    {
        LastError = string.Empty;

        // Reuse if already running
        if (IsRunning() && !fullPath.Contains("Configuration"))
        {
            // A path containing the text "Configuration" (matched case-sensitively) skips this
            // shortcut and always starts a new process, even when a default-named one is already
            // running.
            return true;
        }

        if (string.IsNullOrWhiteSpace(fullPath))
        {
            LastError = "No FD2 path configured.";
            return false;
        }

        // For a macOS .app bundle the working directory is the bundle itself; otherwise it is the
        // file's parent folder.
        var workDir = WorkingDirFor(fullPath);
        // Lower-cased so the comparisons below ignore case; for example "Run.PS1" becomes ".ps1",
        // and a path without an extension gives an empty string.
        var ext = SafeLower(Path.GetExtension(fullPath));

        try
        {
            if (IsWindows())
            {
                // These extensions take the shell-execute branch below, except .ps1, which is
                // tested first and goes to powershell.exe instead.
                var scriptByExt =
                    ext == ".bat" || ext == ".cmd" || ext == ".lnk" || ext == ".ps1";

                ProcessStartInfo psi;
                if (ext == ".ps1")
                {
                    // Runs the script hidden through powershell.exe with the execution policy
                    // bypassed for this invocation only. The path is wrapped in double quotes so
                    // that spaces survive.
                    psi = new ProcessStartInfo("powershell.exe", "-ExecutionPolicy Bypass -File \"" + fullPath + "\"")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = workDir,
                        CreateNoWindow = true
                    };
                }
                else if (scriptByExt || requireAdminWindows)
                {
                    // Shell execution is needed here because Verb only takes effect when
                    // UseShellExecute is true.
                    psi = new ProcessStartInfo(fullPath)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = workDir
                    };

                    // Asks for elevation only when the current process is not already an
                    // administrator; an elevated process starts the child with its own rights. If
                    // the user declines the prompt, Process.Start throws and the outer catch
                    // stores the message.
                    if (requireAdminWindows && !IsWindowsAdmin())
                    {
                        psi.Verb = "runas";
                    }
                }
                else
                {
                    // Plain executables start directly and hidden, so launched refers to the
                    // program itself rather than a shell.
                    psi = new ProcessStartInfo(fullPath)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = workDir,
                        CreateNoWindow = true
                    };
                }

                launched = Process.Start(psi);
                launchedPath = fullPath;
            }
            else if (IsMac())
            {
                // The check uses the lower-cased extension, so ".APP" also matches. A .app path
                // that is not an existing directory falls through to the file branch and is
                // reported as not found.
                if (Directory.Exists(fullPath) && ext == ".app")
                {
                    // A .app bundle is a directory. -n asks open for a new instance even if one is
                    // already running, and -W keeps open running until that instance quits, so the
                    // exit check below sees the app and not the helper.
                    var psiApp = new ProcessStartInfo("/usr/bin/open", "-n -W \"" + fullPath + "\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = fullPath
                    };

                    launched = Process.Start(psiApp);
                    launchedPath = fullPath;
                }
                else
                {
                    // ResolveExecutable returns the path only if it is an existing file, so a
                    // missing file or a directory produces the error below.
                    var exe = ResolveExecutable(fullPath);
                    if (string.IsNullOrWhiteSpace(exe))
                    {
                        LastError = "Executable not found.";
                        return false;
                    }

                    if (!exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // Removes the quarantine attribute recursively and sets the execute bit
                        // before launching. Each helper gets at most 1.5 seconds and its failure
                        // is ignored, so the launch is attempted either way.
                        TryStartWait("/usr/bin/xattr", "-dr com.apple.quarantine \"" + exe + "\"");
                        TryStartWait("/bin/chmod", "+x \"" + exe + "\"");
                    }

                    if (exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        // A .dll is run through the dotnet host, which must be on PATH; launched
                        // then refers to that host process.
                        var psiDll = new ProcessStartInfo("dotnet", "\"" + exe + "\"")
                        {
                            UseShellExecute = false,
                            WorkingDirectory = workDir,
                            CreateNoWindow = true
                        };
                        launched = Process.Start(psiDll);
                    }
                    else
                    {
                        var psiExe = new ProcessStartInfo(exe)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = workDir,
                            CreateNoWindow = true
                        };
                        launched = Process.Start(psiExe);
                    }

                    launchedPath = exe;
                }
            }
            else
            {
                // Linux path
                var exe = ResolveExecutable(fullPath);
                // Same steps as the macOS file branch, minus the quarantine removal and the bundle
                // handling.
                if (string.IsNullOrWhiteSpace(exe))
                {
                    LastError = "Executable not found.";
                    return false;
                }

                if (!exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    TryStartWait("/bin/chmod", "+x \"" + exe + "\"");
                }

                if (exe.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    var psiDll = new ProcessStartInfo("dotnet", "\"" + exe + "\"")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = workDir,
                        CreateNoWindow = true
                    };
                    launched = Process.Start(psiDll);
                }
                else
                {
                    var psiExe = new ProcessStartInfo(exe)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = workDir,
                        CreateNoWindow = true
                    };
                    launched = Process.Start(psiExe);
                }

                launchedPath = exe;
            }

            // Process.Start can return null when shell execution starts no new process; this
            // counts as a failure.
            if (launched == null)
            {
                LastError = "Process.Start returned null.";
                return false;
            }

            // The one-second grace period catches programs that fail during startup. A process
            // that dies later still counts as started.
            await Task.Delay(1000, ct).ConfigureAwait(false);

            try
            {
                // Refresh drops cached process information so that HasExited reflects the current
                // state.
                launched.Refresh();
            }
            catch { /* ignore */ }

            if (launched.HasExited)
            {
                // ExitCode is read only after HasExited is true, which is when it becomes
                // available.
                LastError = "Process exited immediately with code " + launched.ExitCode + ".";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Each step is wrapped so that one failure does not stop the next. Called when nothing has
    /// been started, it goes straight to killing every default name.
    /// </summary>
    public void StopAll()
    {
        // 1) Try killing the process tree we started (best-effort)
        try
        {
            if (launched != null && !launched.HasExited)
            {
                try
                {
                    // Kill(true) ends the whole process tree; if that throws, a plain Kill still
                    // tries to stop the root process.
                    launched.Kill(true);
                }
                catch
                {
                    try
                    {
                        launched.Kill();
                    }
                    catch { /* ignore */ }
                }

                try
                {
                    // The two-second cap keeps StopAll from hanging on a process that is slow to
                    // exit.
                    launched.WaitForExit(2000);
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }

        // 2) Fallback: kill by the path or default names
        //    - Windows: taskkill by executable image name (not the full path)
        //    - macOS/Linux: pkill -x (match by process name)
        if (!string.IsNullOrWhiteSpace(launchedPath))
        {
            if (IsWindows())
            {
                // Kill by image name with tree
                var imageName = SafeProcessNameFromPath(launchedPath);  // <- no quotes, no paths
                // taskkill /IM matches by image name, so every process with that name is ended,
                // not just the one started here. /T includes child processes and /F forces
                // termination. For example, C:\Apps\FD2.exe gives /IM "FD2.exe".
                TryStartWait("taskkill", "/IM \"" + imageName + ".exe\" /F /T");

                // Extra fallback: kill exact path lock
                TryKillExactPathWindows(launchedPath);
            }
            else
            {
                // pkill -f matches against the full command line, which also catches a dotnet host
                // whose arguments contain the .dll path. sh -c receives the quoted command, and
                // EscapeShell's single quotes keep spaces intact.
                TryStartWait("/bin/sh", "-c \"pkill -f " + EscapeShell(launchedPath) + "\"");

                // Name match any leftover (exact name)
                var nameOnly = SafeProcessNameFromPath(launchedPath);
                // pkill -x needs the process name to equal the file name without its extension;
                // for example /opt/fd/FD2.dll gives "FD2".
                TryStartWait("/bin/sh", "-c \"pkill -x " + EscapeShell(nameOnly) + "\"");
            }
        }
        else
        {
            // No explicit path known → kill all known process name variants
            if (IsWindows())
            {
                // With no recorded path, every default name is force-killed together with its
                // child processes.
                for (int i = 0; i < DefaultNames.Length; i++)
                {
                    TryStartWait("taskkill", "/IM \"" + DefaultNames[i] + ".exe\" /F /T");
                }
            }
            else
            {
                for (int i = 0; i < DefaultNames.Length; i++)
                {
                    TryStartWait("/bin/sh", "-c \"pkill -x " + EscapeShell(DefaultNames[i]) + "\"");
                }
            }
        }
        // Clean up handle
        try
        {
            if (launched != null)
                launched.Dispose();
        }
        catch { /* ignore */ }

        // Cleared after disposal so that a later StopAll without a new start takes the
        // default-name branch.
        launched = null;
        launchedPath = null;
    }

    /// <summary>
    /// Returns the path unchanged only when it names an existing file. Anything else, including an
    /// access error, returns an empty string, which callers treat as not found.
    /// </summary>
    private static string ResolveExecutable(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return path;
            }
        }
        catch { /* ignore */ }

        return string.Empty;
    }

    private static string WorkingDirFor(string path)
    {
        try
        {
            if (IsMac() && path.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            var directory = Path.GetDirectoryName(path);
            // A bare file name such as "FD2" has no directory part, so the current directory is
            // used; an invalid path also ends up there through the catch.
            return string.IsNullOrWhiteSpace(directory) ? Environment.CurrentDirectory : directory;
        }
        catch
        {
            return Environment.CurrentDirectory;
        }
    }

    /// <summary>
    /// Tolerates null input: null and empty strings both return an empty string.
    /// </summary>
    private static string SafeLower(string? s)
    {
        if (!string.IsNullOrEmpty(s))
        {
            return s.ToLowerInvariant();
        }

        return string.Empty;
    }

    /// <summary>
    /// Runs a helper command hidden and waits at most 1.5 seconds, ignoring start failures and exit
    /// codes. The handle is disposed, but a helper still running after the timeout is not killed.
    /// </summary>
    private static void TryStartWait(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            using var p = Process.Start(psi);
            if (p != null)
            {
                p.WaitForExit(1500);
            }
        }
        catch { /* ignore */ }
    }

    private static string SafeProcessNameFromPath(string path)
    {
        try
        {
            var nameOnly = Path.GetFileNameWithoutExtension(path);
            // Falls back to "FD2" when the path has no usable file name, for example a path ending
            // in a separator.
            return string.IsNullOrWhiteSpace(nameOnly) ? "FD2" : nameOnly;
        }
        catch
        {
            return "FD2";
        }
    }

    private static bool IsWindows() => OperatingSystem.IsWindows();
    private static bool IsMac() => OperatingSystem.IsMacOS();

    /// <summary>
    /// Checks whether the current Windows identity is in the built-in Administrators role; any
    /// exception counts as not being an administrator.
    /// </summary>
    private static bool IsWindowsAdmin()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps the input in single quotes for sh and turns each embedded quote into '\'' (close the
    /// quotes, add an escaped quote, reopen). For example, it's becomes 'it'\''s', and empty input
    /// becomes '' so pkill still receives an argument.
    /// </summary>
    private static string EscapeShell(string input)
    {
        if (string.IsNullOrEmpty(input))
            return "''";

        var escaped = input.Replace("'", "'\\''");
        return "'" + escaped + "'";
    }

    /// <summary>
    /// Kills only processes with the same name whose main module file equals fullPath, ignoring
    /// case. Processes whose module path cannot be read are skipped, and every Process object is
    /// disposed in finally.
    /// </summary>
    private static void TryKillExactPathWindows(string fullPath)
    {
        try
        {
            var procs = Process.GetProcessesByName(SafeProcessNameFromPath(fullPath));
            for (int i = 0; i < procs.Length; i++)
            {
                try
                {
                    var main = string.Empty;
                    try
                    {
                        main = procs[i].MainModule?.FileName ?? string.Empty;
                    }
                    catch { /* ignore */ }

                    if (!string.IsNullOrWhiteSpace(main)
                        && string.Equals(main, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            procs[i].Kill(true);
                        }
                        catch
                        {
                            try { procs[i].Kill(); } catch { /* ignore */ }
                        }

                        try { procs[i].WaitForExit(1500); } catch { /* ignore */ }
                    }
                }
                catch { /* ignore */ }
                finally
                {
                    try { procs[i].Dispose(); } catch { /* ignore */ }
                }
            }
        }
        catch { /* ignore */ }
    }
}
