/*
 * Starts either a windowed app or a headless install, repair or uninstall run, chosen by
 * command-line switches. Startup first sets the UI culture from the Windows UI language unless a
 * language switch is given, then checks for a quiet switch. In quiet mode the installer engine
 * runs with no window and sets exit code 0 on success or 1 on any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace pl.elmetix.MyDeskViewerOffline;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string[] args = e.Args ?? [];
        ApplyWindowsSystemUiCultureIfNoLanguageArgument(args);
        if (HasArg(args, "/quiet", "--quiet", "/q", "-q", "/silent", "--silent", "/s", "-s"))
        {
            // No window is shown, so the app ends only through the Shutdown calls in
            // RunQuietAsync.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The task is discarded; its outcome shows only in the exit code.
            _ = RunQuietAsync(args);
            return;
        }

        MainWindow window = new();
        MainWindow = window;
        window.Show();
    }

    private async Task RunQuietAsync(string[] args)
    {
        try
        {
            // Reports are dropped, so quiet mode shows no progress.
            Progress<InstallProgress> progress = new(_ => { });
            // Uninstall wins if both uninstall and repair switches are given.
            if (HasArg(args, "/uninstall", "--uninstall", "/remove", "--remove"))
                await InstallerEngine.UninstallAsync(progress);
            else if (HasArg(args, "/repair", "--repair", "/r", "--r"))
                await InstallerEngine.InstallOrRepairAsync(repair: true, progress);
            else
                await InstallerEngine.InstallOrRepairAsync(repair: false, progress);
            Shutdown(0);
        }
        catch
        {
            Shutdown(1);
        }
    }

    private static bool HasArg(IEnumerable<string> args, params string[] names)
    {
        // Matching is whole-argument and case-insensitive: "/Q" matches "/q", but "/quiet=1"
        // matches nothing.
        HashSet<string> set = new(names, StringComparer.OrdinalIgnoreCase);
        return args.Any(set.Contains);
    }

    /// <summary>
    /// Ustawiamy język interfejsu systemu Windows (<see cref="CultureInfo.InstalledUICulture"/>),
    /// jeżeli nie podano jawnie argumentu --lang lub /lang.
    /// </summary>
    private static void ApplyWindowsSystemUiCultureIfNoLanguageArgument(IEnumerable<string> args)
    {
        // Both a bare "--lang" and "--lang=pl" count; the value is not read here.
        bool languageArgumentProvided = args.Any(value =>
            value.Equals("--lang", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("/lang", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase));

        if (languageArgumentProvided)
            return;

        CultureInfo sysUi = CultureInfo.InstalledUICulture;
        CultureInfo.CurrentUICulture = sysUi;
        // Threads that have not set their own UI culture use it too.
        CultureInfo.DefaultThreadCurrentUICulture = sysUi;
    }
}
