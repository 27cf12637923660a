/*
 * Runs the Valremex entry point against a prepared registry and reads back which browser it
 * launched. The static constructor sets PATH, the registry folder and the log path before any case
 * touches the registry. Run writes a ProgId and App Paths keys, invokes the entry point, polls the
 * log, then deletes those keys so each case starts clean.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Valremex.Tests
{
    // One class, so the cases run in turn against the one registry.
    public class ProgramTests
    {
        private const string UserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
        private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
        /// <summary>
        /// A new GUID per process keeps this run's log apart from any other run's.
        /// </summary>
        private static readonly string Log = Path.Combine(Path.GetTempPath(), "valremex-" + Guid.NewGuid().ToString("N") + ".log");

        static ProgramTests()
        {
            // Walks five folders up from the test output directory; putting stubs first on PATH
            // makes its executables win over any real browser.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Mono reads MONO_REGISTRY_PATH once, so HKLM is pointed at a folder of its own before
            // the registry is first used.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "valremex-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("VALREMEX_BROWSER_LOG", Log);
        }

        [Fact]
        public void DefaultBrowserIsStartedInAppMode()
        {
            Assert.Equal("chrome.exe --chrome --app=https://valremex.example", Run("ChromeHTML", "brave.exe"));
        }

        [Fact]
        public void UnmappedDefaultFallsBackToFirstInstalledInListOrder()
        {
            // msedge.exe is registered before brave.exe yet brave.exe is expected, so the
            // launcher's own order decides, not key creation order.
            Assert.Equal("brave.exe --chrome --app=https://valremex.example", Run("FirefoxURL", "msedge.exe", "brave.exe"));
        }

        [Fact]
        public void NothingRegisteredStartsNoBrowserAndSwallowsTheFailure()
        {
            Assert.Null(Run(null));
        }

        // Returns the line a stand-in browser wrote, or null when none was started.
        private static string Run(string progId, params string[] installed)
        {
            // Clears the previous case's line so it cannot be read as this result.
            File.Delete(Log);
            try
            {
                if (progId != null)
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(UserChoice))
                    {
                        key.SetValue("ProgId", progId);
                    }
                }
                foreach (var exe in installed)
                {
                    // Only the key's existence is set; no value is written.
                    Registry.LocalMachine.CreateSubKey(AppPaths + exe).Close();
                }

                // An exception from Main would surface as TargetInvocationException and fail the
                // case.
                Assembly.Load("Valremex").EntryPoint.Invoke(null, new object[] { new string[0] });

                // The stand-in runs on after the launcher returns, so its line is waited for.
                for (int i = 0; i < 30 && !(File.Exists(Log) && new FileInfo(Log).Length > 0); i++)
                {
                    // At most 30 waits of 100 ms, about three seconds.
                    Thread.Sleep(100);
                }
                return File.Exists(Log) ? File.ReadAllText(Log).Trim() : null;
            }
            finally
            {
                // Passing false avoids a throw when no key was created, as with a null progId.
                Registry.CurrentUser.DeleteSubKeyTree(UserChoice, false);
                foreach (var exe in installed)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(AppPaths + exe, false);
                }
            }
        }
    }
}
