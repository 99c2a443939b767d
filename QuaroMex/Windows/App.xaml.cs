/*
 * Keeps one running instance per session. The first process takes ownership of a named mutex and
 * starts a background listener on a named auto-reset event; a later process finds the mutex
 * already owned, signals the event and shuts down. When signalled, the listener asks the UI thread
 * to show the main window from the tray. OnExit stops the listener, releases the mutex only if
 * owned, then disposes the handles.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace QuaroMex.Windows
{
    public partial class App : Application
    {
        private const string InstanceMutexName = @"Local\iConnectRU.Desktop.Singleton.v1";
        private const string ActivationEventName = @"Local\iConnectRU.Desktop.Activate.v1";
        private readonly CancellationTokenSource _activationCancellation = new();
        private System.Threading.Mutex? _instanceMutex;
        private EventWaitHandle? _activationEvent;
        private bool _ownsInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Both instances open the event before the mutex check, so a second instance can
            // signal the first.
            _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
            _instanceMutex = new System.Threading.Mutex(true, InstanceMutexName, out _ownsInstanceMutex);
            if (!_ownsInstanceMutex)
            {
                Services.DiagnosticLog.Write("second application instance redirected to existing window");
                _activationEvent.Set();
                Shutdown();
                return;
            }

            Services.DiagnosticLog.Write("application startup");
            DispatcherUnhandledException += (_, args) => Services.DiagnosticLog.Write("unhandled UI exception", args.Exception);
            // Any registration failure is swallowed so startup continues.
            try { Services.StartMenuRegistration.Ensure(); } catch { }
            StartActivationListener();
            base.OnStartup(e);
        }

        private void StartActivationListener()
        {
            _ = Task.Run(() =>
            {
                while (!_activationCancellation.IsCancellationRequested)
                {
                    try
                    {
                        // The 500 ms timeout lets the loop recheck cancellation; a null event also
                        // counts as not signalled.
                        if (_activationEvent?.WaitOne(500) != true) continue;
                        // The listener runs on a pool thread, so window work is marshalled to the
                        // dispatcher.
                        Dispatcher.BeginInvoke(() => (Current.MainWindow as MainWindow)?.ShowFromTray());
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                }
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _activationCancellation.Cancel();
            // Setting the event wakes a pending wait so the loop notices cancellation at once.
            _activationEvent?.Set();
            if (_ownsInstanceMutex)
            {
                // ReleaseMutex throws ApplicationException if the calling thread does not own the
                // mutex.
                try { _instanceMutex?.ReleaseMutex(); }
                catch (ApplicationException) { }
            }

            _activationEvent?.Dispose();
            _instanceMutex?.Dispose();
            _activationCancellation.Dispose();
            base.OnExit(e);
        }
    }
}
