using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zalmevan.ContentHub.Shell.Backend
{
    public static class SystemProxyGuard
    {
        /// <summary>
        /// The embedded proxy's address; it must match the mixed inbound's listen address and port
        /// in core/config.json.
        /// </summary>
        private const string EmbeddedProxyAddress = "127.0.0.1:2080";
        private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const int INTERNET_OPTION_REFRESH = 37;
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

        [DllImport("wininet.dll")]
        private static extern bool InternetSetOption(nint hInternet, int dwOption, nint lpBuffer, int dwBufferLength);

        /// <summary>
        /// Kills a sing-box left over from this install. One started from anywhere else is not
        /// ours and keeps running.
        /// </summary>
        public static void KillOrphanContentHubSingbox()
        {
            try
            {
                foreach (Process process in Process.GetProcessesByName("sing-box"))
                {
                    try
                    {
                        string? path = process.MainModule?.FileName;
                        if (path != null && path.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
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
            catch
            {
            }
        }

        /// <summary>
        /// A killed sing-box leaves the system proxy pointing at its dead port. Only that exact
        /// address is turned off; any other proxy is the user's own and stays.
        /// </summary>
        public static void CleanupOwnEmbeddedProxy(bool throwOnError)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(InternetSettingsKey, true))
                {
                    if (key == null || !string.Equals(key.GetValue("ProxyServer") as string, EmbeddedProxyAddress, StringComparison.Ordinal))
                    {
                        return;
                    }

                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    key.DeleteValue("ProxyServer", false);
                }

                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch
            {
                if (throwOnError)
                {
                    throw;
                }
            }
        }
    }
}
