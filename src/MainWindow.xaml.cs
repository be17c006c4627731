using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Zalmevan.ContentHub.Shell.Security;

namespace Zalmevan.ContentHub.Shell
{
    public partial class MainWindow : Window
    {
        private Process? _backendProcess;

        public MainWindow(VerifiedShellContext context)
        {
            InitializeComponent();

            // Started by its full verified path, in the core folder, with no shell and no console.
            _backendProcess = Process.Start(new ProcessStartInfo
            {
                FileName = context.SingboxPath,
                Arguments = $"run -c \"{context.ConfigPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(context.SingboxPath)!,
            });
        }

        /// <summary>
        /// Called from OnExit and again from the ProcessExit handler, so the process is taken out of
        /// the field once and a second call does nothing.
        /// </summary>
        public void StopBackend()
        {
            Process? process = Interlocked.Exchange(ref _backendProcess, null);
            if (process == null)
            {
                return;
            }

            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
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
}
