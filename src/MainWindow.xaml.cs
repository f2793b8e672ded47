/*
 * A WPF installer window that installs, repairs or uninstalls either from its buttons or from
 * command-line switches handled once the window has loaded. The constructor adds three
 * install-option check boxes in code, fills them from the saved options of an existing install,
 * picks the language and computes which controls are enabled. Every interactive operation passes
 * through RunOperationAsync, which sets the shared _busy flag and calls RefreshState before and
 * after the work. Silent switches skip the window: it is hidden and the process exits with code 0
 * on success or 1 on any exception.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace pl.elmetix.MyDeskViewerOffline;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by RunOperationAsync while an operation runs; a second call returns at once,
    /// RefreshState disables the controls, and ApplyLanguage leaves the status text alone.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays false until ConfigureLanguageComboBox has set SelectedValue, so the SelectionChanged
    /// raised by that first assignment does not call SetLanguage, ApplyLanguage or RefreshState.
    /// </summary>
    private bool _languageComboReady;
    /// <summary>
    /// The three option boxes stay null when ServiceInfoText is not inside a StackPanel, which is
    /// why every use of them is null-checked.
    /// </summary>
    private CheckBox? _desktopIconCheckBox;
    private CheckBox? _startMenuIconCheckBox;
    private CheckBox? _trayIconCheckBox;

    public MainWindow()
    {
        InitializeComponent();
        // The boxes must exist before saved options are written into them and before ApplyLanguage
        // sets their captions.
        ConfigureInstallOptionCheckBoxes();
        LoadInstalledOptionsIfAvailable();
        // The language from the arguments must be set before the combo selects CurrentCode and
        // before any text is applied.
        InstallerLocalization.InitializeFromArgs(Environment.GetCommandLineArgs().Skip(1));
        ConfigureLanguageComboBox();
        ApplyLanguage();
        RefreshState();
        // Command-line actions wait for Loaded, so the window exists before it is hidden or a
        // message box is shown over it.
        Loaded += MainWindow_Loaded;
    }

    private void ConfigureInstallOptionCheckBoxes()
    {
        if (ServiceInfoText.Parent is not StackPanel stack) return;

        _desktopIconCheckBox = CreateInstallOptionCheckBox();
        _startMenuIconCheckBox = CreateInstallOptionCheckBox();
        _trayIconCheckBox = CreateInstallOptionCheckBox();

        // The boxes go directly before ServiceInfoText, or at the end if it is not found. With
        // ServiceInfoText at index 3 they take indexes 3, 4 and 5, and ServiceInfoText moves to 6.
        var index = stack.Children.IndexOf(ServiceInfoText);
        if (index < 0)
            index = stack.Children.Count;

        stack.Children.Insert(index++, _desktopIconCheckBox);
        stack.Children.Insert(index++, _startMenuIconCheckBox);
        stack.Children.Insert(index, _trayIconCheckBox);

        // The extra rows need room, so a shorter window is fixed at 625 by setting MinHeight and
        // MaxHeight as well; a taller window keeps its size.
        if (Height < 625)
        {
            MaxHeight = 625;
            MinHeight = 625;
            Height = 625;
        }
    }

    private static CheckBox CreateInstallOptionCheckBox()
    {
        // Boxes start checked, so a fresh install creates every icon unless the user clears them.
        return new CheckBox
        {
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8),
            FontSize = 13
        };
    }

    private void LoadInstalledOptionsIfAvailable()
    {
        // With nothing installed the checked defaults stay as they are.
        if (!InstallerEngine.IsInstalled())
            return;

        InstallerEngine.ReadInstallOptions(out var desktopIcon, out var startMenuIcon, out var trayIcon);

        if (_desktopIconCheckBox != null) _desktopIconCheckBox.IsChecked = desktopIcon;
        if (_startMenuIconCheckBox != null) _startMenuIconCheckBox.IsChecked = startMenuIcon;
        if (_trayIconCheckBox != null) _trayIconCheckBox.IsChecked = trayIcon;
    }

    private Task InstallOrRepairWithUiOptionsAsync(bool repair, IProgress<InstallProgress> progress)
    {
        // Comparing with true turns an unchecked or indeterminate box, or a missing one, into
        // false.
        return InstallerEngine.InstallOrRepairAsync(
            repair,
            progress,
            _desktopIconCheckBox?.IsChecked == true,
            _startMenuIconCheckBox?.IsChecked == true,
            _trayIconCheckBox?.IsChecked == true);
    }

    private void ConfigureLanguageComboBox()
    {
        LanguageComboBox.ItemsSource = InstallerLocalization.Languages;
        LanguageComboBox.SelectedValuePath = nameof(InstallerLanguageOption.Code);
        LanguageComboBox.SelectedValue = InstallerLocalization.CurrentCode;
        _languageComboReady = true;
    }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_languageComboReady || LanguageComboBox.SelectedItem is not InstallerLanguageOption option) return;

        InstallerLocalization.SetLanguage(option.Code);
        ApplyLanguage();
        RefreshState();
    }

    private void ApplyLanguage()
    {
        Title = InstallerLocalization.T("WindowTitle");
        HeaderSubtitleText.Text = InstallerLocalization.T("HeaderSubtitle");
        // An assembly with no version shows new Version(), which is 0.0.
        VersionText.Text = InstallerLocalization.T("InstallerVersion", Assembly.GetExecutingAssembly().GetName().Version ?? new Version());
        TermsPrefixRun.Text = InstallerLocalization.T("TermsPrefix");
        ServiceInfoText.Text = InstallerLocalization.T("ServiceStarts");
        if (_desktopIconCheckBox != null) _desktopIconCheckBox.Content = InstallerLocalization.T("CreateDesktopIcon");
        if (_startMenuIconCheckBox != null) _startMenuIconCheckBox.Content = InstallerLocalization.T("CreateStartMenuIcon");
        if (_trayIconCheckBox != null) _trayIconCheckBox.Content = InstallerLocalization.T("ShowTrayIcon");
        InstallButton.Content = InstallerLocalization.T("Install");
        RepairButton.Content = InstallerLocalization.T("Repair");
        UninstallButton.Content = InstallerLocalization.T("Uninstall");
        CloseButton.Content = InstallerLocalization.T("Close");
        // While an operation runs, the status keeps its progress message instead of being reset.
        if (!_busy) StatusText.Text = InstallerLocalization.T("WaitingAction");
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // HasArg ignores case, so /QUIET and -S count as silent too.
        var silent = HasArg(args, "/quiet", "--quiet", "/q", "-q", "/silent", "--silent", "/s", "-s");
        if (HasArg(args, "/uninstall", "--uninstall", "/remove", "--remove"))
        {
            if (silent)
            {
                Hide();
                try
                {
                    // Progress is discarded in silent mode; the exit code is the only result.
                    await InstallerEngine.UninstallAsync(new Progress<InstallProgress>(_ => { }));
                    Application.Current.Shutdown(0);
                }
                catch
                {
                    Application.Current.Shutdown(1);
                }
                return;
            }

            // No is the default button, so pressing Enter does not uninstall.
            var result = MessageBox.Show(InstallerLocalization.T("UninstallConfirm"), InstallerLocalization.T("UninstallTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                await RunOperationAsync(InstallerLocalization.T("Uninstalling"), InstallerEngine.UninstallAsync);
            }
            return;
        }

        var installRequested = HasArg(args, "/install", "--install", "/i", "--i");
        // Silent with any switch other than repair means install. For example, "/s" alone
        // installs, while "/s /r" falls through to the repair branch.
        var silentDefaultInstall = silent && args.Length > 0 && !HasArg(args, "/repair", "--repair", "/r", "--r");
        if (installRequested || silentDefaultInstall)
        {
            if (silent)
            {
                Hide();
                try
                {
                    // The silent install does not pass option values, so the check boxes play no
                    // part in it.
                    await InstallerEngine.InstallOrRepairAsync(false, new Progress<InstallProgress>(_ => { }));
                    Application.Current.Shutdown(0);
                }
                catch
                {
                    Application.Current.Shutdown(1);
                }
                return;
            }

            // Passing an install switch counts as accepting the terms.
            AcceptTermsCheckBox.IsChecked = true;
            await RunOperationAsync(InstallerLocalization.T("Installing"), progress => InstallOrRepairWithUiOptionsAsync(false, progress));
            return;
        }

        if (HasArg(args, "/repair", "--repair", "/r", "--r"))
        {
            if (silent)
            {
                Hide();
                try
                {
                    await InstallerEngine.InstallOrRepairAsync(true, new Progress<InstallProgress>(_ => { }));
                    Application.Current.Shutdown(0);
                }
                catch
                {
                    Application.Current.Shutdown(1);
                }
                return;
            }

            await RunOperationAsync(InstallerLocalization.T("Repairing"), progress => InstallOrRepairWithUiOptionsAsync(true, progress));
        }
    }

    private static bool HasArg(IEnumerable<string> args, params string[] names)
    {
        // Builds a case-insensitive set of the accepted names; true if any argument is in it.
        var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        return args.Any(set.Contains);
    }

    private void RefreshState()
    {
        var installed = InstallerEngine.IsInstalled();

        ModeText.Text = installed ? InstallerLocalization.T("Installed") : InstallerLocalization.T("NotInstalled");
        InstallPathText.Text = InstallerLocalization.T("InstallLocation", InstallerEngine.InstallDirectory);

        // Repair and uninstall need an existing install; the terms box and the option boxes are
        // usable only before install, and Install additionally needs the terms ticked.
        RepairButton.IsEnabled = installed && !_busy;
        UninstallButton.IsEnabled = installed && !_busy;
        AcceptTermsCheckBox.IsEnabled = !installed && !_busy;
        var canInstallWithOptions = !installed && !_busy && AcceptTermsCheckBox.IsChecked == true;
        InstallButton.IsEnabled = canInstallWithOptions;
        LanguageComboBox.IsEnabled = !_busy;
        if (_desktopIconCheckBox != null) _desktopIconCheckBox.IsEnabled = canInstallWithOptions;
        if (_startMenuIconCheckBox != null) _startMenuIconCheckBox.IsEnabled = canInstallWithOptions;
        if (_trayIconCheckBox != null) _trayIconCheckBox.IsEnabled = canInstallWithOptions;
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // The install state is checked again because it can change after the last refresh; if
        // already installed, only the buttons are updated.
        if (InstallerEngine.IsInstalled())
        {
            RefreshState();
            return;
        }

        if (AcceptTermsCheckBox.IsChecked != true)
        {
            MessageBox.Show(InstallerLocalization.T("AcceptTerms"), InstallerLocalization.T("SetupTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunOperationAsync(InstallerLocalization.T("Installing"), progress => InstallOrRepairWithUiOptionsAsync(false, progress));
    }

    private async void RepairButton_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(InstallerLocalization.T("Repairing"), progress => InstallOrRepairWithUiOptionsAsync(true, progress));
    }

    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(InstallerLocalization.T("UninstallConfirm"), InstallerLocalization.T("UninstallTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;

        await RunOperationAsync(InstallerLocalization.T("Uninstalling"), InstallerEngine.UninstallAsync);
    }

    private async Task RunOperationAsync(string startText, Func<IProgress<InstallProgress>, Task> action)
    {
        // A call made while another runs returns a completed task without running its action.
        if (_busy) return;
        _busy = true;
        Progress.Value = 0;
        StatusText.Text = startText;
        RefreshState();

        // Progress created on the UI thread runs this callback there, so controls can be set
        // directly. Percent is clamped, so 120 shows as 100 and -5 as 0.
        var progress = new Progress<InstallProgress>(value =>
        {
            Progress.Value = Math.Clamp(value.Percent, 0, 100);
            StatusText.Text = InstallerLocalization.TranslateProgress(value.Message);
        });

        try
        {
            await action(progress);
            // Sets the bar to full whatever the last report was.
            Progress.Value = 100;
            StatusText.Text = InstallerLocalization.T("Completed");
        }
        catch (Exception ex)
        {
            // The status line gets the short message; the dialog shows the full exception with its
            // stack trace.
            StatusText.Text = InstallerLocalization.T("OperationFailed", ex.Message);
            MessageBox.Show(ex.ToString(), InstallerLocalization.T("SetupTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared on success and failure alike, so the buttons become usable again.
            _busy = false;
            RefreshState();
        }
    }

    private void AcceptTermsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        RefreshState();
    }

    private void TermsLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the system open the link with its default handler instead of
        // treating it as an executable path.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the hyperlink from navigating on its own.
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
