/*
 * Main window of a tray-resident VPN client. It drives connect and disconnect through
 * IConnectController, sends a heartbeat every five seconds, checks for, downloads and installs
 * updates through UpdateService, and uploads diagnostics, showing the returned code. The flags
 * _busy, _connecting, _exiting and _exitInProgress are shared by the button, tray and timer
 * handlers so that their async operations do not overlap. Closing the window only hides it to the
 * tray. Both the exit path and the update path disconnect the VPN and stop the agent service
 * before setting _exiting and calling Shutdown.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Drawing;
using QuaroMex.Windows.Services;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using MessageBox = System.Windows.MessageBox;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace QuaroMex.Windows;

public partial class MainWindow : Window
{
    private readonly IConnectController _controller;
    private readonly NotifyIcon _trayIcon;
    private readonly DispatcherTimer _heartbeatTimer;
    private readonly System.Windows.Forms.ToolStripMenuItem _updateMenuItem;
    private readonly UpdateService _updateService = new(null, null);
    private AppUpdate? _availableUpdate;
    /// <summary>
    /// Held by RunAsync, InstallUpdateAsync and ExitApplicationAsync. While it is set, new connect
    /// and update requests return without doing anything.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Once true, MainWindow_Closing no longer cancels the close, so Shutdown can actually close
    /// the window.
    /// </summary>
    private bool _exiting;
    private bool _exitInProgress;
    /// <summary>
    /// True only while ConnectAsync runs, so that a click on the connect button during that time
    /// cancels the attempt instead of starting another.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Exists only while InstallUpdateAsync is running and is disposed and cleared in its finally
    /// block, so a cancel click outside a download does nothing.
    /// </summary>
    private CancellationTokenSource? _updateCancellation;

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "Версия " + UpdateService.CurrentVersion.ToString(3);
        _controller = IConnectController.CreateDefault();
        (_trayIcon, _updateMenuItem) = CreateTrayIcon();
        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _heartbeatTimer.Tick += async (_, _) => await SendHeartbeatAsync();
        _heartbeatTimer.Start();
        // On first load, the startup steps run in order: heartbeat, a refresh of the button and
        // status from the real connection state, an automatic update check that may prompt and
        // install, and then a retry of queued diagnostics. A failure in that last step is only
        // logged.
        Loaded += async (_, _) =>
        {
            await SendHeartbeatAsync();
            await RefreshAsync();
            await CheckForUpdateAsync(false);
            try { await _controller.RetryPendingDiagnosticsAsync(); }
            catch (Exception exception) { DiagnosticLog.Write("queued diagnostic retry failed", exception); }
        };
        Closing += MainWindow_Closing;
        DiagnosticLog.Write("client started");
    }

    private (NotifyIcon Icon, System.Windows.Forms.ToolStripMenuItem UpdateItem) CreateTrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowFromTray());
        var updateItem = new System.Windows.Forms.ToolStripMenuItem("Проверить обновления");
        updateItem.Click += async (_, _) => await UpdateFromTrayAsync();
        menu.Items.Add(updateItem);
        menu.Items.Add("Отключить VPN и выйти", null, async (_, _) => await ExitApplicationAsync());
        // Uses the running executable's own icon and falls back to the generic application icon.
        var icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application,
            Text = "iConnectRU",
            Visible = true,
            ContextMenuStrip = menu
        };
        icon.DoubleClick += (_, _) => ShowFromTray();
        return (icon, updateItem);
    }

    /// <summary>
    /// showWhenCurrent is true only for the manual check from the tray. In that case an up-to-date
    /// result shows a balloon and a failure brings the window up with the error. The automatic
    /// check at load only logs failures.
    /// </summary>
    private async Task CheckForUpdateAsync(bool showWhenCurrent)
    {
        try
        {
            _availableUpdate = await _updateService.CheckAsync();
            var available = _availableUpdate is not null;
            UpdateButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            _updateMenuItem.Text = available ? "Обновить iConnectRU" : "Проверить обновления";
            if (available && MessageBox.Show(this, "Доступна новая версия iConnectRU " + _availableUpdate!.Version + ". Обновить сейчас?\n\nVPN будет отключён на время обновления.", "Обновить приложение", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await InstallUpdateAsync(_availableUpdate);
            else if (!available && showWhenCurrent)
                _trayIcon.ShowBalloonTip(1500, "iConnectRU", "Установлена актуальная версия.", ToolTipIcon.Info);
        }
        catch (Exception exception)
        {
            _availableUpdate = null;
            UpdateButton.Visibility = Visibility.Collapsed;
            _updateMenuItem.Text = "Проверить обновления";
            DiagnosticLog.Write("update check failed", exception);
            if (showWhenCurrent)
            {
                ShowFromTray();
                StatusText.Text = "Не удалось проверить обновления: " + FriendlyError(exception);
            }
        }
    }

    /// <summary>
    /// The tray item does double duty: it checks for updates when none is known and installs once
    /// one has been found.
    /// </summary>
    private async Task UpdateFromTrayAsync()
    {
        if (_busy) return;
        if (_availableUpdate is null) await CheckForUpdateAsync(true);
        else await InstallUpdateAsync(_availableUpdate);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is not null) await InstallUpdateAsync(_availableUpdate);
    }

    private async Task InstallUpdateAsync(AppUpdate update)
    {
        // This guard also keeps an install from starting while a connect, refresh or exit holds
        // _busy.
        if (_busy) return;
        _busy = true;
        UpdateButton.IsEnabled = false;
        UpdateButton.Visibility = Visibility.Collapsed;
        _updateMenuItem.Enabled = false;
        _updateCancellation = new CancellationTokenSource();
        CancelUpdateButton.IsEnabled = true;
        CancelUpdateButton.Visibility = Visibility.Visible;
        UpdateProgressBar.Value = 0;
        UpdateProgressText.Text = "0%";
        UpdateProgressPanel.Visibility = Visibility.Visible;
        ShowFromTray();
        StatusText.Text = "Загрузка обновления… 0%";
        try
        {
            // Progress is created here on the UI thread, so its callback updates the controls on
            // that thread even if the download reports from elsewhere.
            var progress = new Progress<int>(percentage =>
            {
                UpdateProgressBar.Value = percentage;
                UpdateProgressText.Text = $"{percentage}%";
                StatusText.Text = $"Загрузка обновления… {percentage}%";
            });
            var installer = await _updateService.DownloadAsync(update, progress, _updateCancellation.Token);
            // Cancellation only covers the download, so the cancel button is hidden once the
            // installer file is ready.
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            UpdateProgressBar.IsIndeterminate = true;
            UpdateProgressText.Text = "Установка…";
            StatusText.Text = "Установка обновления…";
            // The VPN and agent are stopped before the installer is launched. If stopping fails,
            // the generic catch reports the error, the installer is never started and the controls
            // are restored.
            await StopAllOwnedServicesAsync();
            UpdateService.StartInstaller(installer);
            // _busy is deliberately left set on success because the application is shutting down.
            // _exiting lets MainWindow_Closing allow the close.
            _exiting = true;
            _heartbeatTimer.Stop();
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            DiagnosticLog.Write("update download canceled by user");
            StatusText.Text = "Загрузка обновления отменена";
            RestoreUpdateControls();
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("update failed", exception);
            StatusText.Text = "Не удалось обновить приложение: " + FriendlyError(exception);
            RestoreUpdateControls();
        }
        finally
        {
            _updateCancellation?.Dispose();
            _updateCancellation = null;
        }
    }

    /// <summary>
    /// Disabling the button prevents repeated clicks. The OperationCanceledException handler in
    /// InstallUpdateAsync reports the cancellation and calls RestoreUpdateControls.
    /// </summary>
    private void CancelUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        CancelUpdateButton.IsEnabled = false;
        StatusText.Text = "Отмена загрузки…";
        _updateCancellation?.Cancel();
    }

    /// <summary>
    /// Undoes the UI state set by InstallUpdateAsync and releases its _busy hold. The update button
    /// reappears only if an update is still known.
    /// </summary>
    private void RestoreUpdateControls()
    {
        CancelUpdateButton.Visibility = Visibility.Collapsed;
        UpdateProgressBar.IsIndeterminate = false;
        UpdateProgressPanel.Visibility = Visibility.Collapsed;
        UpdateButton.Visibility = _availableUpdate is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateButton.IsEnabled = true;
        _updateMenuItem.Enabled = true;
        _busy = false;
    }

    /// <summary>
    /// Any heartbeat failure is swallowed so the timer tick never raises an error.
    /// </summary>
    private async Task SendHeartbeatAsync() { try { await _controller.HeartbeatAsync(); } catch { } }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // While connecting, RunAsync holds _busy, so this branch runs before the _busy check and
        // calls DisconnectAsync directly to cancel. The button stays disabled until RunAsync's
        // finally block re-enables it.
        if (_connecting)
        {
            StatusText.Text = "Отключение…";
            ConnectButton.IsEnabled = false;
            try { await _controller.DisconnectAsync(); }
            catch (Exception exception) { StatusText.Text = FriendlyError(exception); }
            return;
        }

        if (_busy) return;
        await RunAsync(async () =>
        {
            // The action is chosen from the controller's actual connection state, not from the
            // button label.
            if (await _controller.IsConnectedAsync())
            {
                await _controller.DisconnectAsync();
            }
            else
            {
                _connecting = true;
                try
                {
                    await _controller.ConnectAsync(ShowPendingRequest, ShowConnectStage);
                }
                finally
                {
                    _connecting = false;
                    // The stage callback made this a cancel button; a failed or cancelled connect
                    // leaves it idle, and a successful one is relabelled from the real state below.
                    ConnectButton.Content = "Подключить";
                }
            }
        });
    }

    /// <summary>
    /// A no-op operation, so only RunAsync's refresh of the button, status and tray text takes
    /// effect.
    /// </summary>
    private async Task RefreshAsync() => await RunAsync(() => Task.CompletedTask);

    private async Task RunAsync(Func<Task> operation)
    {
        _busy = true;
        ConnectButton.IsEnabled = false;
        RequestIdText.Text = string.Empty;
        StatusText.Text = "Подождите…";
        try
        {
            await operation();
            // The connection state is queried again after the operation, because the label,
            // colour, status and tray tooltip are all derived from it. Connected shows a red
            // Disconnect button; disconnected shows a green Connect button and the controller's
            // ReadinessMessage.
            var connected = await _controller.IsConnectedAsync();
            ConnectButton.Content = connected ? "Отключить" : "Подключить";
            ConnectButton.Background = connected ? System.Windows.Media.Brushes.IndianRed : new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 160, 107));
            StatusText.Text = connected ? "VPN подключён" : _controller.ReadinessMessage;
            _trayIcon.Text = connected ? "iConnectRU — подключён" : "iConnectRU — отключён";
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("operation failed", exception);
            StatusText.Text = FriendlyError(exception);
            _trayIcon.Text = "iConnectRU — ошибка";
        }
        finally
        {
            _busy = false;
            // The button stays disabled whenever the controller reports it is not ready, even
            // after a successful operation.
            ConnectButton.IsEnabled = _controller.IsReady;
        }
    }

    /// <summary>
    /// Runs independently of _busy, so diagnostics can be sent while a connect or update is in
    /// progress.
    /// </summary>
    private async void SendLogButton_Click(object sender, RoutedEventArgs e)
    {
        SendLogButton.IsEnabled = false;
        StatusText.Text = "Отправка диагностики…";
        try
        {
            var requestId = await _controller.UploadDiagnosticsAsync();
            RequestIdText.Text = requestId;
            StatusText.Text = "Лог отправлен. Пришлите этот код владельцу:";
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("diagnostic upload failed", exception);
            StatusText.Text = FriendlyError(exception);
        }
        finally
        {
            SendLogButton.IsEnabled = true;
        }
    }

    private void RequestIdText_Click(object sender, MouseButtonEventArgs e)
    {
        // A blank code is ignored so the clipboard is not overwritten with nothing.
        if (string.IsNullOrWhiteSpace(RequestIdText.Text)) return;
        System.Windows.Clipboard.SetText(RequestIdText.Text);
        StatusText.Text = "Код скопирован";
    }

    /// <summary>
    /// Dispatcher.Invoke runs these callbacks on the UI thread, whatever thread ConnectAsync calls
    /// them from.
    /// </summary>
    private void ShowPendingRequest(string requestId) => Dispatcher.Invoke(() =>
    {
        StatusText.Text = "Сообщите владельцу этот код для подтверждения:";
        RequestIdText.Text = requestId;
    });

    private void ShowConnectStage(string stage) => Dispatcher.Invoke(() =>
    {
        StatusText.Text = stage;
        // Re-enables the button that RunAsync disabled, so the user can cancel while connecting.
        ConnectButton.Content = "Отменить";
        ConnectButton.IsEnabled = true;
    });

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_exiting) return;
        e.Cancel = true;
        Hide();
        _trayIcon.ShowBalloonTip(1500, "iConnectRU", "Приложение продолжает работать в трее.", ToolTipIcon.Info);
    }

    internal void ShowFromTray()
    {
        Show();
        // Restores a minimized window before bringing it to the front.
        WindowState = WindowState.Normal;
        Activate();
    }

    private async void ExitButton_Click(object sender, RoutedEventArgs e) => await ExitApplicationAsync();

    private async Task ExitApplicationAsync()
    {
        // Guards against the tray menu item and the exit button both starting an exit.
        if (_exitInProgress) return;
        _exitInProgress = true;
        // A connect or update download already running keeps _busy; only the exit's own hold is
        // released below.
        var ownsBusy = !_busy;
        _busy = true;
        ExitButton.IsEnabled = false;
        // The heartbeat is stopped before disconnecting. On failure, every step is rolled back:
        // the flag, the button and the timer, and the window is shown with the error.
        _heartbeatTimer.Stop();
        try
        {
            await StopAllOwnedServicesAsync();
            DiagnosticLog.Write("VPN disconnected on application exit");
            _exiting = true;
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("disconnect on exit failed", exception);
            _exitInProgress = false;
            ExitButton.IsEnabled = true;
            ShowFromTray();
            StatusText.Text = FriendlyError(exception);
            _trayIcon.Text = "iConnectRU — ошибка отключения";
            _heartbeatTimer.Start();
        }
        finally
        {
            if (ownsBusy) _busy = false;
        }
    }

    /// <summary>
    /// Attempts both steps even if the first one fails. When both fail, the disconnect exception is
    /// the one rethrown.
    /// </summary>
    private async Task StopAllOwnedServicesAsync()
    {
        Exception? failure = null;
        try { await _controller.DisconnectAsync(); }
        catch (Exception exception) { failure = exception; }

        try { AgentClient.StopService(); }
        catch (Exception exception) { failure ??= exception; }

        if (failure is not null) throw failure;
    }

    /// <summary>
    /// Reports the innermost exception's message. For example, a wrapper exception around a network
    /// error shows the network error's text.
    /// </summary>
    private static string FriendlyError(Exception exception)
    {
        var current = exception;
        while (current.InnerException is not null) current = current.InnerException;
        return current.Message;
    }
}
