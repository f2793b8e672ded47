/*
 * Installs, repairs and uninstalls a desktop application and its Windows service on 64-bit
 * Windows, and every entry point first demands an administrator token. Install stops the running
 * pieces, unpacks a zip embedded as a manifest resource into a fixed Program Files folder, and
 * makes sure a .NET 8 Windows Desktop runtime is present. It then recreates and starts the service
 * through sc.exe, writes shortcuts, copies the running installer into the folder and registers an
 * Add/Remove Programs entry that points back at that copy. A 64-bit HKLM key holds the icon
 * choices that repair reads back. Uninstall reverses these steps and leaves deleting the folder to
 * a detached script that waits for this process to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace pl.elmetix.MyDeskViewerOffline;

internal static class InstallerEngine
{
    /// <summary>
    /// Every path the engine writes or removes resolves against this folder, including the
    /// extraction bounds check, the bundled runtime installer and the scheduled directory removal.
    /// </summary>
    public const string InstallDirectory = @"C:\Program Files\elmetix.pl\eView";
    private const string ServiceName = "MyDeskViewerSvc";
    private const string AppExeName = "MyDeskViewer.exe";
    private const string ServiceExeName = "MyDeskViewerSvc.exe";
    /// <summary>
    /// The running installer is copied in under this name, and the uninstall and repair command
    /// lines registered later launch this copy.
    /// </summary>
    private const string StoredInstallerName = "MyDeskViewerOffline.exe";
    private const string InstallRegistrySubKey = @"SOFTWARE\elmetix.pl\eView";
    private const string UninstallRegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MyDeskViewer";
    private const string NotifyIconSettingsSubKey = @"Control Panel\NotifyIconSettings";
    private const string PayloadResourceName = "MyDeskViewerOffline.Payload.zip";
    /// <summary>
    /// Relative to InstallDirectory, so the payload must carry the runtime installer at this spot;
    /// it is deleted after the runtime check whatever the outcome.
    /// </summary>
    private const string RuntimeInstallerRelativePath = @"_Prerequisites\windowsdesktop-runtime-8-win-x64.exe";

    /// <summary>
    /// Only the presence of the uninstall key counts, read through the 64-bit registry view so a
    /// 32-bit process sees the same key RegisterApplication writes; any registry error reads as not
    /// installed.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(UninstallRegistrySubKey, false);
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fresh installs turn all three options on; a repair reads the stored choices instead, so it
    /// keeps what the user picked earlier, and any missing value stays true.
    /// </summary>
    public static Task InstallOrRepairAsync(bool repair, IProgress<InstallProgress> progress)
    {
        var createDesktopIcon = true;
        var createStartMenuIcon = true;
        var promoteTrayIcon = true;
        if (repair)
            ReadInstallOptions(out createDesktopIcon, out createStartMenuIcon, out promoteTrayIcon);

        return InstallOrRepairAsync(repair, progress, createDesktopIcon, createStartMenuIcon, promoteTrayIcon);
    }

    /// <summary>
    /// The order matters: the service and processes are stopped before extraction so their
    /// executables can be overwritten, and the payload is checked before the runtime or service are
    /// touched. Any exception propagates to the caller with the earlier steps left in place.
    /// </summary>
    public static async Task InstallOrRepairAsync(bool repair, IProgress<InstallProgress> progress, bool createDesktopIcon, bool createStartMenuIcon, bool promoteTrayIcon)
    {
        EnsureAdministrator();
        progress.Report(new InstallProgress(5, repair ? InstallerLocalization.T("PreparingRepair") : InstallerLocalization.T("PreparingInstallation")));

        // The stop comes before KillProcess so the service gets a chance to end through the
        // service manager first.
        await StopServiceAsync();
        KillProcess("MyDeskViewer");
        KillProcess(ServiceName);

        Directory.CreateDirectory(InstallDirectory);
        progress.Report(new InstallProgress(15, InstallerLocalization.T("Extracting")));
        // Extraction reports progress between 15 and 73, filling the gap before the 74 report
        // below.
        ExtractPayload(progress);

        var appPath = Path.Combine(InstallDirectory, AppExeName);
        var servicePath = Path.Combine(InstallDirectory, ServiceExeName);
        // The payload content is not checked anywhere else, so these checks are what turn an
        // incomplete archive into a clear error before the service is registered.
        if (!File.Exists(appPath))
            throw new FileNotFoundException("The offline payload does not contain MyDeskViewer.exe.", appPath);
        if (!File.Exists(servicePath))
            throw new FileNotFoundException("The offline payload does not contain MyDeskViewerSvc.exe.", servicePath);

        progress.Report(new InstallProgress(74, "Checking Microsoft .NET 8 Desktop Runtime..."));
        await EnsureWindowsDesktopRuntime8Async(progress);

        progress.Report(new InstallProgress(78, InstallerLocalization.T("InstallingService")));
        await InstallServiceAsync(servicePath);

        progress.Report(new InstallProgress(86, InstallerLocalization.T("CreatingShortcuts")));
        ApplyShortcuts(appPath, createStartMenuIcon, createDesktopIcon);

        progress.Report(new InstallProgress(92, InstallerLocalization.T("Registering")));
        // The copy must exist before RegisterApplication, whose uninstall strings embed its path
        // and whose size estimate is taken after it lands in the folder.
        var storedInstaller = StoreInstallerCopy();
        RegisterApplication(appPath, storedInstaller, createDesktopIcon, createStartMenuIcon, promoteTrayIcon);
        // Runs against HKCU of the elevated user and only changes an entry Windows has already
        // created for the app's executable; the boolean result is ignored.
        TrySetNotifyIconPromoted(appPath, promoteTrayIcon);
        // Removes a file of that name if one is left in the folder; a missing file is ignored.
        TryDelete(Path.Combine(InstallDirectory, "MyDeskViewerIns.exe"));

        progress.Report(new InstallProgress(100, repair ? InstallerLocalization.T("RepairComplete") : InstallerLocalization.T("InstallationComplete")));
    }

    /// <summary>
    /// The service is deleted and processes killed before the registry entries go, and the folder
    /// itself is removed only after this process exits, since the registered uninstall command runs
    /// the stored copy from inside that folder.
    /// </summary>
    public static async Task UninstallAsync(IProgress<InstallProgress> progress)
    {
        EnsureAdministrator();
        progress.Report(new InstallProgress(10, InstallerLocalization.T("Stopping")));
        await StopAndDeleteServiceAsync();
        KillProcess("MyDeskViewer");
        KillProcess(ServiceName);
        progress.Report(new InstallProgress(45, InstallerLocalization.T("RemovingShortcuts")));
        RemoveShortcuts();
        RemoveFirstRunGuiMarker();
        RemoveRegistry();
        progress.Report(new InstallProgress(75, InstallerLocalization.T("SchedulingRemoval")));
        ScheduleDirectoryRemoval(InstallDirectory, Environment.ProcessId);
        progress.Report(new InstallProgress(100, InstallerLocalization.T("Uninstalled")));
    }

    private static void ExtractPayload(IProgress<InstallProgress> progress)
    {
        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName)
            ?? throw new InvalidOperationException("No offline payload is embedded in this installer. Build MyDeskViewerOffline.csproj with StageOfflinePayload=true.");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read, false);
        // Directory entries have an empty Name and are dropped; sorting case-insensitively gives a
        // stable order for the per-file progress messages.
        var entries = archive.Entries.Where(entry => !string.IsNullOrEmpty(entry.Name)).OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase).ToArray();
        if (entries.Length == 0)
            throw new InvalidOperationException("The embedded offline payload archive is empty.");

        // The trailing separator stops a sibling folder whose name merely starts with the install
        // folder's name from passing the prefix test below.
        var rootPrefix = Path.GetFullPath(InstallDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            // Both slash styles are normalized and leading separators are stripped so that
            // Path.Combine never treats an entry as a rooted path.
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(Path.Combine(InstallDirectory, relative));
            // An entry such as "..\x" resolves outside the folder and aborts extraction, although
            // files already written by earlier entries stay on disk.
            if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid embedded payload path: " + relative);

            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);

            entry.ExtractToFile(destination, true);
            // Maps file progress onto 15–73; with 4 entries, the first gives 15 + Math.Round(14.5)
            // = 15 + 14 = 29 (banker's rounding) and the last gives 15 + 58 = 73.
            var value = 15 + (int)Math.Round((index + 1) * 58.0 / entries.Length);
            progress.Report(new InstallProgress(value, InstallerLocalization.T("InstallingFile", relative)));
        }
    }

    private static string StoreInstallerCopy()
    {
        var source = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot locate the running installer.");
        var target = Path.Combine(InstallDirectory, StoredInstallerName);
        // When repair is launched from the stored copy itself, source and target are the same
        // file, and copying a file onto itself is skipped.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            return target;

        // Copying to a side file and then moving it over the target means a failed copy leaves any
        // earlier stored installer intact.
        var temp = target + ".new";
        File.Copy(source, temp, true);
        File.Move(temp, target, true);
        return target;
    }

    private static void RegisterApplication(string appPath, string storedInstaller, bool createDesktopIcon, bool createStartMenuIcon, bool promoteTrayIcon)
    {
        // A missing FileVersion is registered as "0".
        var version = FileVersionInfo.GetVersionInfo(appPath).FileVersion ?? "0";
        var sizeKb = GetEstimatedSizeKb(InstallDirectory);
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey also opens an existing key, so a repair simply overwrites these values.
        using var key = root.CreateSubKey(UninstallRegistrySubKey, true) ?? throw new InvalidOperationException("Cannot create the Windows uninstall registry key.");
        key.SetValue("DisplayName", "MyDeskViewer", RegistryValueKind.String);
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
        key.SetValue("Publisher", "elmetix.pl", RegistryValueKind.String);
        key.SetValue("InstallLocation", InstallDirectory, RegistryValueKind.String);
        key.SetValue("DisplayIcon", appPath + ",0", RegistryValueKind.String);
        // Quote wraps the path in double quotes so the space in "Program Files" does not split the
        // command line.
        key.SetValue("UninstallString", Quote(storedInstaller) + " /uninstall", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", Quote(storedInstaller) + " /uninstall /quiet", RegistryValueKind.String);
        key.SetValue("ModifyPath", Quote(storedInstaller) + " /repair", RegistryValueKind.String);
        key.SetValue("RepairPath", Quote(storedInstaller) + " /repair", RegistryValueKind.String);
        key.SetValue("URLInfoAbout", "https://www.vendor-site.example/", RegistryValueKind.String);
        // Local date in the yyyyMMdd form the uninstall list reads.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), RegistryValueKind.String);
        // EstimatedSize is stored as a DWORD in kilobytes, taken from GetEstimatedSizeKb.
        key.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
        key.SetValue("NoModify", 0, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 0, RegistryValueKind.DWord);
        key.SetValue("NoRemove", 0, RegistryValueKind.DWord);
        key.SetValue("SystemComponent", 0, RegistryValueKind.DWord);

        // This key also stores the icon options that ReadInstallOptions reads back on a later
        // repair.
        using var install = root.CreateSubKey(InstallRegistrySubKey, true) ?? throw new InvalidOperationException("Cannot create the MyDeskViewer installation registry key.");
        install.SetValue("InstallDir", InstallDirectory, RegistryValueKind.String);
        install.SetValue("InstallerPath", storedInstaller, RegistryValueKind.String);
        install.SetValue("ServiceEnabled", 1, RegistryValueKind.DWord);
        install.SetValue("ServiceStartMode", "Automatic", RegistryValueKind.String);
        install.SetValue("CreateDesktopIcon", createDesktopIcon ? 1 : 0, RegistryValueKind.DWord);
        install.SetValue("CreateStartMenuIcon", createStartMenuIcon ? 1 : 0, RegistryValueKind.DWord);
        install.SetValue("PromoteTrayIcon", promoteTrayIcon ? 1 : 0, RegistryValueKind.DWord);
        install.SetValue("OfflineInstaller", 1, RegistryValueKind.DWord);
    }

    private static async Task EnsureWindowsDesktopRuntime8Async(IProgress<InstallProgress> progress)
    {
        // The finally block deletes this installer and its folder on every path, including the
        // early return when the runtime is already present.
        var installerPath = Path.Combine(InstallDirectory, RuntimeInstallerRelativePath);

        try
        {
            if (IsWindowsDesktopRuntime8Installed())
                return;

            if (!File.Exists(installerPath))
                throw new FileNotFoundException("The offline payload is missing the Microsoft .NET 8 Desktop Runtime x64 installer. Rebuild MyDeskViewerOffline with StageOfflinePayload=true.", installerPath);

            progress.Report(new InstallProgress(76, "Installing bundled Microsoft .NET 8 Desktop Runtime..."));
            // The runtime installer runs silently with no window and is asked not to reboot; its
            // output is discarded and only the exit code matters.
            var exitCode = await RunHiddenAsync(installerPath, "/install /quiet /norestart");

            // 0    = success
            // 3010 = success, restart required
            // 1641 = success, restart initiated by installer
            if (exitCode is not 0 and not 3010 and not 1641)
                throw new InvalidOperationException("Microsoft .NET 8 Desktop Runtime installer failed. Exit code: " + exitCode);

            // Polls up to 15 times at one-second intervals for the runtime folder to appear,
            // stopping as soon as it is detected, before the final check below.
            for (var attempt = 0; attempt < 15 && !IsWindowsDesktopRuntime8Installed(); attempt++)
                await Task.Delay(1000);

            if (!IsWindowsDesktopRuntime8Installed())
                throw new InvalidOperationException("Microsoft .NET 8 Desktop Runtime installation completed, but the runtime is still not detected.");
        }
        finally
        {
            TryDelete(installerPath);
            try
            {
                var parent = Path.GetDirectoryName(installerPath);
                if (!string.IsNullOrWhiteSpace(parent))
                    Directory.Delete(parent, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// Detection is by folder layout alone: any version folder with major 8 under
    /// shared\Microsoft.WindowsDesktop.App in any candidate root counts. Folder names that
    /// Version.TryParse rejects, such as "8.0.0-preview.1", are skipped, and any I/O error yields
    /// false.
    /// </summary>
    private static bool IsWindowsDesktopRuntime8Installed()
    {
        try
        {
            foreach (var root in DotNetRoots)
            {
                var sharedDir = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
                if (!Directory.Exists(sharedDir))
                    continue;

                foreach (var dir in Directory.EnumerateDirectories(sharedDir))
                {
                    if (!Version.TryParse(Path.GetFileName(dir), out var runtimeVersion))
                        continue;

                    if (runtimeVersion.Major == 8)
                        return true;
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Rebuilt on each access. Environment overrides come first, then ProgramW6432, which names the
    /// 64-bit Program Files even inside a 32-bit process, then SpecialFolder.ProgramFiles; the set
    /// drops duplicates case-insensitively.
    /// </summary>
    private static IEnumerable<string> DotNetRoots
    {
        get
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddDotNetRoot(roots, Environment.GetEnvironmentVariable("DOTNET_ROOT_X64"));
            AddDotNetRoot(roots, Environment.GetEnvironmentVariable("DOTNET_ROOT"));

            var programX64 = Environment.GetEnvironmentVariable("ProgramW6432") ?? "";
            if (programX64.Length > 0)
                AddDotNetRoot(roots, Path.Combine(programX64, "dotnet"));

            AddDotNetRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));
            return roots;
        }
    }

    private static void AddDotNetRoot(HashSet<string> roots, string? path)
    {
        // Trimming whitespace and trailing separators lets "C:\x\" and "C:\x" dedupe to one root;
        // null or blank input is skipped.
        path = (path ?? "").Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (path.Length > 0)
            roots.Add(path);
    }

    private static async Task InstallServiceAsync(string servicePath)
    {
        // Deleting first means binPath and start mode always come from this call rather than from
        // an older registration.
        await StopAndDeleteServiceAsync();
        var quoted = Quote(servicePath);
        // sc.exe needs the space after each "name=" token, and the quoted binPath keeps the space
        // in Program Files intact.
        var create = await RunHiddenAsync("sc.exe", $"create \"{ServiceName}\" binPath= {quoted} start= auto DisplayName= \"MyDeskViewer Service\"");
        // Win32 error 1073 means the service already exists, which can happen if the earlier
        // delete had not finished; it is accepted.
        if (create is not 0 and not 1073)
            throw new InvalidOperationException("Could not create MyDeskViewerSvc. sc.exe exit code: " + create);
        await RunHiddenAsync("sc.exe", $"description \"{ServiceName}\" \"MyDeskViewer background service\"");
        var start = await RunHiddenAsync("sc.exe", $"start \"{ServiceName}\"");
        // Win32 error 1056 means the service is already running, which is accepted as success.
        if (start is not 0 and not 1056)
            throw new InvalidOperationException("Could not start MyDeskViewerSvc. sc.exe exit code: " + start);
    }

    private static async Task StopServiceAsync()
    {
        // The exit code is ignored, so a service that is missing or already stopped does not fail
        // the install; the fixed half-second pause is not a wait for the stopped state.
        await RunHiddenAsync("sc.exe", $"stop \"{ServiceName}\"");
        await Task.Delay(500);
    }

    private static async Task StopAndDeleteServiceAsync()
    {
        await RunHiddenAsync("sc.exe", $"stop \"{ServiceName}\"");
        await Task.Delay(500);
        await RunHiddenAsync("sc.exe", $"delete \"{ServiceName}\"");
        // sc query returns Win32 error 1060 once the service no longer exists; the loop polls up
        // to 40 × 250 ms, about ten seconds, and returns silently if it is still present.
        for (var i = 0; i < 40; i++)
        {
            var query = await RunHiddenAsync("sc.exe", $"query \"{ServiceName}\"");
            if (query == 1060)
                return;
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Runs a tool with no window and returns its exit code; Process.Start throws if the file
    /// cannot be launched, and the null result is turned into an exception.
    /// </summary>
    private static async Task<int> RunHiddenAsync(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException("Could not start " + fileName);
        // Output is drained and discarded before waiting for exit; only the exit code is used.
        await process.StandardOutput.ReadToEndAsync();
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Both shortcuts go to all-users locations, and a false option deletes an existing shortcut so
    /// a repair can turn an icon off.
    /// </summary>
    private static void ApplyShortcuts(string appPath, bool createStartMenuIcon, bool createDesktopIcon)
    {
        ApplyShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "MyDeskViewer.lnk"), appPath, createStartMenuIcon);
        ApplyShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "MyDeskViewer.lnk"), appPath, createDesktopIcon);
    }

    private static void ApplyShortcut(string shortcutPath, string targetPath, bool create)
    {
        if (!create)
        {
            TryDelete(shortcutPath);
            return;
        }
        CreateShortcut(shortcutPath, targetPath);
    }

    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // Shortcuts are written through the WScript.Shell COM object with late binding, and each
        // one launches the app with /gui from the install folder.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Could not create WScript.Shell.");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = "/gui";
        shortcut.WorkingDirectory = InstallDirectory;
        shortcut.Description = "MyDeskViewer";
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Save();
    }

    /// <summary>
    /// Defaults are set before the registry read, so a missing key or any registry error leaves all
    /// three options true.
    /// </summary>
    public static void ReadInstallOptions(out bool createDesktopIcon, out bool createStartMenuIcon, out bool promoteTrayIcon)
    {
        createDesktopIcon = true;
        createStartMenuIcon = true;
        promoteTrayIcon = true;

        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(InstallRegistrySubKey, false);
            if (key is null)
                return;

            createDesktopIcon = ReadDwordOption(key, "CreateDesktopIcon", true);
            createStartMenuIcon = ReadDwordOption(key, "CreateStartMenuIcon", true);
            promoteTrayIcon = ReadDwordOption(key, "PromoteTrayIcon", true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any nonzero number means true, and a string value such as "0" is converted too; a missing
    /// value, or one that cannot be converted such as "abc", falls back to the default.
    /// </summary>
    private static bool ReadDwordOption(RegistryKey key, string valueName, bool defaultValue)
    {
        var value = key.GetValue(valueName);
        if (value is null)
            return defaultValue;
        try
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Scans the per-app child keys under HKCU NotifyIconSettings, matches them on ExecutablePath,
    /// and sets IsPromoted on the first match only. It returns false when there is no match and on
    /// any error.
    /// </summary>
    private static bool TrySetNotifyIconPromoted(string appPath, bool promote)
    {
        try
        {
            using var settings = Registry.CurrentUser.OpenSubKey(NotifyIconSettingsSubKey, true);
            if (settings is null)
                return false;

            foreach (var childName in settings.GetSubKeyNames())
            {
                using var child = settings.OpenSubKey(childName, true);
                var executablePath = Convert.ToString(child?.GetValue("ExecutablePath"), CultureInfo.InvariantCulture);
                if (!ExecutablePathsEqual(executablePath, appPath))
                    continue;

                child!.SetValue("IsPromoted", promote ? 1 : 0, RegistryValueKind.DWord);
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Blank input never matches. Quotes are stripped and environment variables expanded before the
    /// full paths are compared case-insensitively; if GetFullPath throws, the comparison falls back
    /// to the trimmed strings.
    /// </summary>
    private static bool ExecutablePathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        try
        {
            var l = Path.GetFullPath(Environment.ExpandEnvironmentVariables(left.Trim().Trim('"')));
            var r = Path.GetFullPath(Environment.ExpandEnvironmentVariables(right.Trim().Trim('"')));
            return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left.Trim().Trim('"'), right.Trim().Trim('"'), StringComparison.OrdinalIgnoreCase);
        }
    }

    private static void RemoveShortcuts()
    {
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "MyDeskViewer.lnk"));
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "MyDeskViewer.lnk"));
    }

    private static void RemoveFirstRunGuiMarker()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstallRegistrySubKey, true);
            // Only the current user's value is removed, and a missing key or value is ignored.
            key?.DeleteValue("FirstRunGuiShown", false);
        }
        catch
        {
        }
    }

    private static void RemoveRegistry()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Each tree is deleted on its own, so a failure on one does not stop the other, and
        // missing keys raise no error.
        try { root.DeleteSubKeyTree(UninstallRegistrySubKey, false); } catch { }
        try { root.DeleteSubKeyTree(InstallRegistrySubKey, false); } catch { }
    }

    private static void ScheduleDirectoryRemoval(string directory, int processId)
    {
        // A GUID in the file name keeps each run's script unique in the temp folder.
        var script = Path.Combine(Path.GetTempPath(), "MyDeskViewerOffline-remove-" + Guid.NewGuid().ToString("N") + ".cmd");
        // Doubling % keeps cmd from expanding parts of the folder path as variables.
        var escaped = directory.Replace("%", "%%");
        // The script loops once a second while tasklist still lists the given PID, then deletes
        // the folder tree and finally itself through %~f0.
        File.WriteAllText(script, "@echo off\r\n" +
            $":wait\r\ntasklist /FI \"PID eq {processId}\" | find \"{processId}\" >nul\r\nif not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            "rmdir /s /q \"" + escaped + "\"\r\n" +
            "del /q \"%~f0\"\r\n", System.Text.Encoding.ASCII);
        // start launches the script in its own minimized window, so it keeps running after this
        // installer exits.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c start \"\" /min \"" + script + "\"",
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    /// <summary>
    /// Takes a process name without ".exe". Each match is killed with its child processes and given
    /// up to three seconds to exit; this process is skipped, and errors such as access denied or an
    /// already exited process are ignored.
    /// </summary>
    private static void KillProcess(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                if (process.Id == Environment.ProcessId)
                    continue;
                process.Kill(true);
                process.WaitForExit(3000);
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static int GetEstimatedSizeKb(string directory)
    {
        try
        {
            var bytes = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Sum(path => { try { return new FileInfo(path).Length; } catch { return 0L; } });
            // Rounds up to whole kilobytes, at least 1 and at most int.MaxValue; for example, 1500
            // bytes gives (1500 + 1023) / 1024 = 2. Unreadable files count as zero, and an
            // enumeration failure yields 1.
            return (int)Math.Min(int.MaxValue, Math.Max(1L, (bytes + 1023) / 1024));
        }
        catch
        {
            return 1;
        }
    }

    private static void EnsureAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC an unelevated administrator's filtered token is not in the Administrators
        // role, so this throws unless the process runs elevated.
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Administrator privileges are required.");
    }

    /// <summary>
    /// Inner quotes are backslash-escaped; for example, C:\a b becomes "C:\a b".
    /// </summary>
    private static string Quote(string value) => '"' + value.Replace("\"", "\\\"") + '"';

    /// <summary>
    /// A missing file does nothing, and any deletion error is swallowed so cleanup never aborts the
    /// caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
