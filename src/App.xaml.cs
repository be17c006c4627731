/*
 * Enforces a single running instance with a named mutex. A second launch brings the first
 * instance's window to the front and exits. Otherwise it sets the Russian culture for threads and
 * WPF elements and registers backend and proxy cleanup for session end, process exit and unhandled
 * exceptions. It then opens MainWindow with a verified context. On exit it stops the backend and
 * releases and disposes the mutex.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Zalmevan.ContentHub.Shell.Backend;
using Zalmevan.ContentHub.Shell.Security;

namespace Zalmevan.ContentHub.Shell
{
    public partial class App : Application
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current Windows session, so instances in other
        /// sessions do not block each other.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\ZALMEVAN_ContentHub_SingleInstance_v1";
        private const int SW_RESTORE = 9;

        /// <summary>
        /// This is null when the parameterless constructor is used, and OnStartup then runs
        /// ShellHardening.VerifyAndInitialize(true) itself.
        /// </summary>
        private readonly VerifiedShellContext? _verifiedContext;
        private MainWindow? _mainWindow;
        private Mutex? _singleInstanceMutex;

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        public App()
        {
        }

        internal App(VerifiedShellContext verifiedContext)
        {
            _verifiedContext = verifiedContext;
        }

        /// <summary>
        /// Показывает окно уже запущенного экземпляра (если оно есть).
        /// </summary>
        private static void BringExistingInstanceToFront()
        {
            try
            {
                // The current process can match the name lookup, so its id is used to skip it.
                int currentId = Process.GetCurrentProcess().Id;
                foreach (Process process in Process.GetProcessesByName("ZALMEVAN.ContentHub"))
                {
                    try
                    {
                        if (process.Id == currentId)
                        {
                            continue;
                        }

                        // A process without a main window has a zero handle and is passed over;
                        // the loop stops at the first one that has a window.
                        nint handle = process.MainWindowHandle;
                        if (handle != IntPtr.Zero)
                        {
                            ShowWindowAsync(handle, SW_RESTORE);
                            SetForegroundWindow(handle);
                            break;
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Every Process from GetProcessesByName is disposed here, including
                        // skipped ones and ones whose calls threw.
                        process.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew = true;
            try
            {
                _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            }
            catch
            {
                // If the mutex cannot be created, startup goes on as if this were the only
                // instance, and _singleInstanceMutex stays null.
                createdNew = true;
            }

            // When createdNew is false, this process did not get ownership, so the handle is
            // disposed without ReleaseMutex before shutting down.
            if (!createdNew)
            {
                BringExistingInstanceToFront();
                try
                {
                    _singleInstanceMutex?.Dispose();
                    _singleInstanceMutex = null;
                }
                catch
                {
                }
                Shutdown(0);
                return;
            }

            base.OnStartup(e);

            CultureInfo culture = CultureInfo.GetCultureInfo("ru-RU");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // OverrideMetadata throws if called twice for the same type, so it runs only after the
            // duplicate-instance check has returned.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // При завершении сеанса, выходе процесса и необработанном исключении
            // останавливаем бэкенд и убираем собственный системный прокси.
            SessionEnding += (_, _) =>
            {
                _mainWindow?.StopBackend();
                SystemProxyGuard.KillOrphanContentHubSingbox();
                SystemProxyGuard.CleanupOwnEmbeddedProxy(false);
            };
            // All three handlers run the same steps in the same order: stop the backend, then call
            // the two SystemProxyGuard helpers.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                _mainWindow?.StopBackend();
                SystemProxyGuard.KillOrphanContentHubSingbox();
                SystemProxyGuard.CleanupOwnEmbeddedProxy(false);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, _) =>
            {
                _mainWindow?.StopBackend();
                SystemProxyGuard.KillOrphanContentHubSingbox();
                SystemProxyGuard.CleanupOwnEmbeddedProxy(false);
            };

            VerifiedShellContext context = _verifiedContext ?? ShellHardening.VerifyAndInitialize(true);

            _mainWindow = new MainWindow(context);
            MainWindow = _mainWindow;
            _mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _mainWindow?.StopBackend();
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex, and the
                // empty catch lets exit continue.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch
            {
            }
            try
            {
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }
            catch
            {
            }
            base.OnExit(e);
        }
    }
}
