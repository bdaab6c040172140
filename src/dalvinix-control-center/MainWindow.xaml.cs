/*
 * Runs a main window that lives in the system tray: closing it only hides it, and a tray icon's
 * double-click or context menu either brings it back or exits the app. When loaded, it moves to
 * the bottom-right of the work area and awaits the view model's initialization. After that, a
 * dispatcher timer refreshes the installation status every three seconds. The logs and
 * installed-versions windows are reused while visible and forgotten once closed. Exiting goes
 * through ExitApplication, which sets the flag the Closing handler checks so that shutdown can
 * actually close the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using DalviNix.ControlCenter.Services;
using DalviNix.ControlCenter.ViewModels;
using MessageBox = System.Windows.MessageBox;
using WpfApplication = System.Windows.Application;

namespace DalviNix.ControlCenter;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly DalviNixInstallationService _installationService;
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
    private LogsWindow? _logsWindow;
    private InstalledVersionsWindow? _installedVersionsWindow;
    private bool _isExiting;

    public MainWindow(MainViewModel viewModel, DalviNixInstallationService installationService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _installationService = installationService;
        DataContext = viewModel;
        _notifyIcon = CreateNotifyIcon();
        _statusTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // DispatcherTimer ticks run on the UI thread, so the view model is touched directly.
        _statusTimer.Tick += (_, _) => RefreshStatusIndicators();

        // The timer starts only after InitializeAsync completes, so periodic status refreshes
        // never run before initialization.
        Loaded += async (_, _) =>
        {
            PositionNearBottomRight();
            await _viewModel.InitializeAsync();
            RefreshStatusIndicators();
            _statusTimer.Start();
        };
        Closing += MainWindow_Closing;
    }

    private void OpenInstalledVersions_Click(object sender, RoutedEventArgs e)
    {
        // A visible window is brought forward instead of duplicated. The Closed handler clears the
        // field, so a later click builds a fresh window.
        if (_installedVersionsWindow is { IsVisible: true })
        {
            _installedVersionsWindow.Activate();
            return;
        }

        // The child view model gets two callbacks: a yes/no dialog that confirms deletion, and the
        // main view model's refresh, which runs after a successful activation or deletion.
        var viewModel = new InstalledVersionsViewModel(
            _installationService,
            version => MessageBox.Show(
                $"{version.Version} sürümü silinsin mi?",
                "Yüklü Sürümü Sil",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes,
            _viewModel.RefreshInstallationAndCheckUpdatesAsync);
        _installedVersionsWindow = new InstalledVersionsWindow(viewModel)
        {
            Owner = this
        };
        _installedVersionsWindow.Closed += (_, _) => _installedVersionsWindow = null;
        _installedVersionsWindow.Show();
    }

    private void OpenOperationLogs_Click(object sender, RoutedEventArgs e)
    {
        if (_logsWindow is { IsVisible: true })
        {
            _logsWindow.Activate();
            return;
        }

        // The logs window binds to the main view model itself, so it shows the same live data.
        _logsWindow = new LogsWindow
        {
            Owner = this,
            DataContext = _viewModel
        };
        _logsWindow.Closed += (_, _) => _logsWindow = null;
        _logsWindow.Show();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The tray icon is hidden before disposal so that it is removed from the notification
        // area.
        _statusTimer.Stop();
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.OnClosed(e);
    }

    private NotifyIcon CreateNotifyIcon()
    {
        var menu = new ContextMenuStrip();
        // Tray menu and icon events come from WinForms, so Dispatcher.Invoke runs each handler on
        // this window's dispatcher.
        menu.Items.Add("DalviNix Kontrol Merkezi", null, (_, _) => Dispatcher.Invoke(ShowFromTray));
        menu.Items.Add("Kapat", null, (_, _) => Dispatcher.Invoke(ExitApplication));

        var icon = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Icon = System.Drawing.SystemIcons.Application,
            Text = "DalviNix Kontrol Merkezi",
            Visible = true
        };
        icon.DoubleClick += (_, _) => Dispatcher.Invoke(ShowFromTray);

        return icon;
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Once ExitApplication has set the flag, closing proceeds. Otherwise the close is
        // cancelled and the window is hidden, which keeps the app alive in the tray.
        if (_isExiting)
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }

    private void ShowFromTray()
    {
        // The refresh task is discarded, so the window appears at once without waiting for the
        // update check.
        _ = _viewModel.RefreshInstallationAndCheckUpdatesAsync(CancellationToken.None);
        Show();
        WindowState = WindowState.Normal;
        PositionNearBottomRight();
        Activate();
    }

    private void RefreshStatusIndicators()
    {
        _viewModel.RefreshInstallationStatus();
    }

    private void ExitApplication()
    {
        _isExiting = true;
        _notifyIcon.Visible = false;
        // Shutdown closes the windows, which raises Closing with _isExiting already true.
        WpfApplication.Current.Shutdown();
    }

    private void PositionNearBottomRight()
    {
        var workArea = SystemParameters.WorkArea;
        // Before the first layout pass ActualWidth is 0, so the declared size is used instead.
        // Example: with a work area whose right edge is 1920 and a width of 400, Left is 1520. A
        // window wider than the work area is clamped to workArea.Left.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        Left = Math.Max(workArea.Left, workArea.Right - width);
        Top = Math.Max(workArea.Top, workArea.Bottom - height);
    }
}
