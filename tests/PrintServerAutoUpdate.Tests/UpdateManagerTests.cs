/*
 * Tests UpdateManager and the built PrintServerAutoUpdate program against two registry values,
 * UpdateMode and AutoUpdateVersion, under the .DEFAULT user's key. Each test first rewrites those
 * values through setRegistry. It then checks one step: the choice of gateway URL, the installed
 * version, the update check, the download, or a full run of the program under mono. The tests
 * share that registry key and the static WebRequest.DefaultWebProxy, so the assembly attribute
 * below runs them one at a time.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintingUpdateService.Tests
{
    /// <summary>
    /// Run by the README's test command from the repository's root: through the LMS gateway stand-in, with
    /// MONO_REGISTRY_PATH in a temporary folder.
    /// </summary>
    public class UpdateManagerTests
    {
        /// <summary>
        /// The repository root is five folders above the folder the test assembly runs from; the
        /// updater and program paths are joined to it.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private static readonly string updater = Path.Combine(root, "tests/data/updater.exe");
        /// <summary>
        /// Expected both for UpdateMode "1" and for a missing UpdateMode.
        /// </summary>
        private const string Production = "https://v3.lms-gateway.example/lms/ag/SVCGW";

        /// <summary>
        /// Both values are deleted first, with false so an absent value does not throw. A null
        /// argument therefore leaves that value missing rather than keeping one from an earlier
        /// test.
        /// </summary>
        private static void setRegistry(string updateMode, string autoUpdateVersion)
        {
            using (RegistryKey key = Registry.Users.CreateSubKey(@".DEFAULT\Software\Quavilor\Quavilor Flip Printing Software"))
            {
                key.DeleteValue("UpdateMode", false);
                key.DeleteValue("AutoUpdateVersion", false);
                if (updateMode != null)
                {
                    key.SetValue("UpdateMode", updateMode);
                }
                if (autoUpdateVersion != null)
                {
                    key.SetValue("AutoUpdateVersion", autoUpdateVersion);
                }
            }
        }

        [Theory]
        [InlineData("1.0", "Flip Printing Software AutoUpdater 2.0 started")]
        [InlineData("2.0", "Latest version of Flip Printing Software is already installed.")]
        public void ProgramDownloadsAndStartsNewerUpdater(string installed, string expected)
        {
            setRegistry("1", installed);
            string downloaded = Path.Combine(root, new UpdateManager().DownloadOuputPath);
            // Removes any earlier download so the byte comparison or the existence check below
            // reflects this run only.
            File.Delete(downloaded);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "src/SettingsServer/PrintServerAutoUpdate/bin/Debug/net48/PrintServerAutoUpdate.exe") + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = root;
            using (Process program = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, because waiting first can
                // block once the redirected pipe's buffer fills.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Contains(expected, output);
                Assert.DoesNotContain("ERROR", output);
            }
            // With 1.0 installed, the downloaded file must equal tests/data/updater.exe, whose run
            // prints the expected line. With 2.0 installed, nothing may be downloaded.
            if (installed == "1.0")
            {
                Assert.Equal(File.ReadAllBytes(updater), File.ReadAllBytes(downloaded));
            }
            else
            {
                Assert.False(File.Exists(downloaded));
            }
        }

        [Theory]
        [InlineData("1", Production)]
        [InlineData(null, Production)]
        [InlineData("0", "https://test.lms-gateway.example/lms/ag/SVCGW")]
        public void UpdateModeChoosesGateway(string updateMode, string url)
        {
            setRegistry(updateMode, "1.0");
            // Mode "0" picks the test gateway. "1" and a missing value pick Production.
            Assert.Equal(url, new UpdateManager().getUpdateModeURL());
        }

        [Theory]
        [InlineData("1.0", "1.0")]
        [InlineData(null, "9999")]
        public void InstalledVersionComesFromRegistry(string autoUpdateVersion, string expected)
        {
            setRegistry("1", autoUpdateVersion);
            // Without an AutoUpdateVersion value, the installed version reads as "9999".
            Assert.Equal(expected, new UpdateManager().getCurrentAutoUpdateVersion());
        }

        [Theory]
        [InlineData("1.0", "https://v3.lms-gateway.example/files/updater.exe")]
        [InlineData("2.0", "")]
        [InlineData("abc", "")]
        public void CheckUpdateFindsNewerPublishedVersion(string installed, string downloadURL)
        {
            setRegistry("1", installed);
            UpdateManager manager = new UpdateManager();
            // isCheckUpdate is true exactly when a download URL is expected. "2.0" and the
            // non-numeric "abc" both give false and an empty DownloadURL.
            Assert.Equal(downloadURL != "", manager.isCheckUpdate());
            Assert.Equal(downloadURL, manager.DownloadURL);
        }

        [Fact]
        public void CheckUpdateIsFalseWhenGatewayIsUnreachable()
        {
            setRegistry("1", "1.0");
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Sends every WebRequest through a proxy on local port 9, where the test expects no
            // connection to succeed. The finally block restores the process-wide default so later
            // tests reach the gateway.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                Assert.False(new UpdateManager().isCheckUpdate());
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NetDownloadWritesPublishedFile(bool reachable)
        {
            setRegistry("1", "1.0");
            UpdateManager manager = new UpdateManager();
            // Run first so DownloadURL is set before NetDownload.
            manager.isCheckUpdate();
            File.Delete(manager.DownloadOuputPath);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            if (!reachable)
            {
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            }
            try
            {
                Assert.Equal(reachable, manager.NetDownload());
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            // Only a reachable gateway leaves a file to compare.
            if (reachable)
            {
                Assert.Equal(File.ReadAllBytes(updater), File.ReadAllBytes(manager.DownloadOuputPath));
            }
        }
    }
}
