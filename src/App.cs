/*
 * Keeps one running copy per logon session with a named mutex. A second copy does not open a
 * window; it signals a named auto-reset event, and the first copy waits on that event to bring its
 * own window forward. OnStartup hooks the error handlers, takes the mutex, creates the event and
 * its waiting thread, and then shows the main window. The mutex sits in a static field because the
 * main window releases and retakes it around an elevated relaunch.
 */
using System;
using System.Linq;
using System.Windows;

namespace TLink
{
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix scopes both named objects to the current logon session, so copies
        /// running in other sessions do not see them.
        /// </summary>
        const string MutexName = @"Local\TLink.ObreRo.Instancia";
        const string ShowName  = @"Local\TLink.ObreRo.Mostrar";
        /// <summary>
        /// Set only while this process owns the mutex; null means it is not held.
        /// </summary>
        static System.Threading.Mutex _mutex;
        static System.Threading.EventWaitHandle _show;

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += OnError;
            AppDomain.CurrentDomain.UnhandledException +=
                (_, a) => Core.Log.Write("erro fatal: " + a.ExceptionObject);
            base.OnStartup(e);
            try
            {
                // When started with --elevado, this copy waits up to 8000 ms in case the copy that
                // launched it still holds the mutex. Otherwise it tests once and returns at once.
                if (!AcquireSingleInstance(
                        e.Args.Contains("--elevado") ? 8000 : 0))
                {
                    // The message box appears only when the running copy could not be signalled. A
                    // successful signal lets the other window come forward silently.
                    if (!SignalRunningCopy())
                        MessageBox.Show(
                            "O T-Link já está aberto. Procure a janela dele na barra de tarefas.",
                            "T-Link", MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }
                // If an event with this name exists with access this process lacks, creation
                // throws. No thread is started then, and the window is simply not raised on
                // request.
                try { _show = new System.Threading.EventWaitHandle(
                        false, System.Threading.EventResetMode.AutoReset, ShowName); }
                catch (UnauthorizedAccessException) { _show = null; }
                if (_show != null)
                    new System.Threading.Thread(WaitForShow)
                        { IsBackground = true, Name = "mostrar" }.Start();
                new MainWindow().Show();
            }
            catch (Exception ex)
            {
                Core.Log.Write("erro ao abrir: " + ex);
                MessageBox.Show("Não foi possível abrir o T-Link:\n\n" + ex.Message,
                    "T-Link", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Shutdown();
            }
        }

        static bool SignalRunningCopy()
        {
            try
            {
                System.Threading.EventWaitHandle h;
                // Opens with only Modify and Synchronize rights, which is enough to Set. It
                // returns false when the event does not exist or any call throws.
                if (!System.Threading.EventWaitHandle.TryOpenExisting(ShowName,
                        System.Security.AccessControl.EventWaitHandleRights.Modify
                        | System.Security.AccessControl.EventWaitHandleRights.Synchronize, out h))
                    return false;
                using (h) return h.Set();
            }
            catch { return false; }
        }

        // Brings the window forward whenever another copy signals the event.
        void WaitForShow()
        {
            while (true)
            {
                // Because the event is auto-reset, each Set wakes this wait once. The loop never
                // ends, so the thread is a background thread and does not keep the process alive.
                _show.WaitOne();
                // Window calls must run on the UI thread, so the work is queued to the dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var w = MainWindow;
                    if (w == null) return;
                    if (w.WindowState == WindowState.Minimized)
                        w.WindowState = WindowState.Normal;
                    w.Show();
                    w.Activate();
                }));
            }
        }

        internal static bool AcquireSingleInstance(int waitMs)
        {
            // Calling this while the mutex is already held returns true without waiting again.
            if (_mutex != null) return true;
            System.Threading.Mutex m;
            try { m = new System.Threading.Mutex(false, MutexName); }
            catch (UnauthorizedAccessException) { return false; }
            bool owned;
            try { owned = m.WaitOne(waitMs); }
            catch (System.Threading.AbandonedMutexException) { owned = true; }
            // A handle that did not win is disposed so it does not keep the named mutex alive.
            if (owned) _mutex = m; else m.Dispose();
            return owned;
        }

        internal static void ReleaseSingleInstance()
        {
            if (_mutex == null) return;
            // ReleaseMutex throws if the calling thread is not the owner. The exception is
            // swallowed so that Dispose still runs.
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
            _mutex = null;
        }

        // An error on the UI thread must not kill a session that is running.
        void OnError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Core.Log.Write("erro: " + e.Exception);
            MessageBox.Show("Algo deu errado no T-Link:\n\n" + e.Exception.Message,
                "T-Link", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            // Marking the exception handled keeps the dispatcher, and any running session, alive.
            e.Handled = true;
        }
    }
}
