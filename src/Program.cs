using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Valremex
{
    class Program
    {
        private const string URL = "https://valremex.example";

        /// <summary>
        /// Blocking on the task is harmless because LaunchBrowserAsync runs synchronously and
        /// returns a completed task.
        /// </summary>
        static void Main(string[] args)
        {
            // Entry point for the console application
            MainAsync(args).GetAwaiter().GetResult();
        }

        static async Task MainAsync(string[] args)
        {
            try
            {
                // Every failure is swallowed, so the process exits without any message.
                await LaunchBrowserAsync();
            }
            catch (Exception)
            {
            }
        }

        private static Task LaunchBrowserAsync()
        {
            try
            {
                // Try to get the default browser from the registry
                string defaultBrowser = GetDefaultBrowser();

                // If we have a valid browser, launch it with app mode
                if (!string.IsNullOrEmpty(defaultBrowser) && LaunchBrowser(defaultBrowser))
                {
                    return Task.CompletedTask;
                }

                // If default browser is not found or fails, check for Chrome, Brave, or Edge
                string[] preferredBrowsers = { "chrome.exe", "brave.exe", "msedge.exe" };
                // The array order sets the priority. A default browser whose launch failed is
                // tried once more here if it is in the list.
                foreach (var browser in preferredBrowsers)
                {
                    if (IsBrowserInstalled(browser) && LaunchBrowser(browser))
                    {
                        return Task.CompletedTask;
                    }
                }

                // Fallback option: Launch the URL using the default browser
                Process.Start(new ProcessStartInfo(URL) { UseShellExecute = true });
            }
            catch
            {
                // Handle all errors silently
            }

            return Task.CompletedTask;
        }

        private static bool LaunchBrowser(string browserExe)
        {
            try
            {
                // Launch browser in app mode
                Process.Start(new ProcessStartInfo
                {
                    FileName = browserExe,
                    Arguments = "--chrome --app=" + URL,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Maximized,
                    CreateNoWindow = true
                });
                // True only means Process.Start did not throw. It does not confirm that an app
                // window appeared.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string GetDefaultBrowser()
        {
            try
            {
                // Use registry to determine default browser
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    // The key is null when no UserChoice exists, and the cast gives null when
                    // ProgId is missing or not a string. Both cases end at the final return null.
                    var progId = key?.GetValue("ProgId") as string;
                    if (progId != null)
                    {
                        string browser;
                        // Maps the http UserChoice ProgId to an executable name. The bare name is
                        // resolved by the shell because UseShellExecute is true.
                        switch (progId)
                        {
                            case "ChromeHTML":
                                browser = "chrome.exe";
                                break;
                            case "MSEdgeHTM":
                                browser = "msedge.exe";
                                break;
                            case "BraveHTML":
                                browser = "brave.exe";
                                break;
                            default:
                                // Any other ProgId returns null, so the caller moves on to the
                                // preferred list.
                                browser = null; // Other browsers not currently supported for app mode
                                break;
                        }
                        return browser;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static bool IsBrowserInstalled(string browserExe)
        {
            try
            {
                // Check if the browser executable is registered under App Paths
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{browserExe}"))
                {
                    // Only the App Paths key under HKLM is checked. The executable file itself is
                    // not looked for.
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
