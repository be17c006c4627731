/*
 * Tests ShellHardening and SystemProxyGuard against a core folder under the test run's base
 * directory, the same folder the product code resolves. The first test removes and recreates
 * sing-box.exe to see both the throwing and the returning path. The second test starts two
 * processes named sing-box, one inside and one outside that directory, and checks which one is
 * killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using Zalmevan.ContentHub.Shell.Backend;
using Zalmevan.ContentHub.Shell.Security;

namespace Zalmevan.ContentHub.Shell.Tests
{
    public class ShellTests
    {
        private static readonly string CoreDirectory = Path.Combine(AppContext.BaseDirectory, "core");

        [Fact]
        public void VerifyAndInitialize_ThrowsWhileBackendIsMissing_ThenReturnsFullCorePaths()
        {
            string singboxPath = Path.Combine(CoreDirectory, "sing-box.exe");
            File.Delete(singboxPath);
            try
            {
                FileNotFoundException error = Assert.Throws<FileNotFoundException>(() => ShellHardening.VerifyAndInitialize(false));
                Assert.Equal(singboxPath, error.FileName);

                // An empty file is enough because VerifyAndInitialize only checks File.Exists, but
                // config.json must already be present or this call throws for it instead.
                File.WriteAllBytes(singboxPath, Array.Empty<byte>());
                VerifiedShellContext context = ShellHardening.VerifyAndInitialize(false);
                Assert.Equal(singboxPath, context.SingboxPath);
                Assert.Equal(Path.Combine(CoreDirectory, "config.json"), context.ConfigPath);
            }
            finally
            {
                File.Delete(singboxPath);
            }
        }

        [Fact]
        public void KillOrphanContentHubSingbox_KillsOnlyTheInstallsOwnSingbox()
        {
            // A copy of sleep named sing-box stands in for the real program.
            string foreignDirectory = Directory.CreateTempSubdirectory().FullName;
            string ownPath = Path.Combine(CoreDirectory, "sing-box");
            string foreignPath = Path.Combine(foreignDirectory, "sing-box");
            // GetProcessesByName matches the name sing-box, so both copies are found; only ownPath
            // lies under AppContext.BaseDirectory, which is the prefix the kill decision checks.
            File.Copy("/bin/sleep", ownPath, true);
            File.Copy("/bin/sleep", foreignPath, true);
            using Process own = Process.Start(ownPath, "60");
            using Process foreign = Process.Start(foreignPath, "60");
            try
            {
                SystemProxyGuard.KillOrphanContentHubSingbox();

                Assert.True(own.WaitForExit(10000));
                Assert.False(foreign.HasExited);
            }
            finally
            {
                own.Kill();
                foreign.Kill();
                File.Delete(ownPath);
                Directory.Delete(foreignDirectory, true);
            }
        }
    }
}
