using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalmevan.ContentHub.Shell.Security
{
    public static class ShellHardening
    {
        private const uint MB_ICONERROR = 0x10;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(nint hWnd, string lpText, string lpCaption, uint uType);

        /// <summary>
        /// Checks that the install's core folder holds the backend and its configuration. A missing
        /// file either throws or, when <paramref name="exitOnFailure"/> is set, is shown to the user
        /// before the process exits with code 1, since no window can work without the backend.
        /// </summary>
        public static VerifiedShellContext VerifyAndInitialize(bool exitOnFailure)
        {
            string coreDirectory = Path.Combine(AppContext.BaseDirectory, "core");
            VerifiedShellContext context = new VerifiedShellContext(
                Path.Combine(coreDirectory, "sing-box.exe"),
                Path.Combine(coreDirectory, "config.json"));

            foreach (string path in new[] { context.SingboxPath, context.ConfigPath })
            {
                if (File.Exists(path))
                {
                    continue;
                }

                string message = $"Не найден файл, необходимый для работы программы:\n{path}";
                if (!exitOnFailure)
                {
                    throw new FileNotFoundException(message, path);
                }

                MessageBoxW(IntPtr.Zero, message, "ContentHub", MB_ICONERROR);
                Environment.Exit(1);
            }

            return context;
        }
    }
}
