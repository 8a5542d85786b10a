/*
 * End-to-end tests that start the launcher from a copied install folder on an X display. They send
 * page messages through the WebView2 control's standard input and read back the "navigate" and
 * "script" lines it writes. StartTests covers a normal start through ui-ready to close, and three
 * start errors where WithEngine swaps the engine for a shell script or removes it.
 * RevealedLauncher is an xUnit class fixture: PageJobTests share one launcher, so all their
 * messages and Expect calls use the same output stream and read cursor. Test parallelization is
 * off for the whole assembly, so tests never compete for the screen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ElreVik.Tests {
    public class StartTests {
        // The window chrome's Windows calls fail quietly on Mono on the way.
        [Fact]
        public void StartsTheEngineRevealsOnUiReadyAndClosesIt() {
            string folder = Install.Copy();
            string legacy = Path.Combine(folder, "app", "build_info.py");
            // An empty legacy build_info.py is created; after ui-ready it must have been deleted.
            File.WriteAllText(legacy, "");
            string confirmation = Path.Combine(folder, "confirm.txt");
            // --update-confirm names a file that must not exist until the page reports ui-ready;
            // then it must contain "ready".
            using (Started launcher = Started.Launcher(folder, "--update-confirm " + confirmation)) {
                Screen.Window("^DalteVio Nest$");
                // Allows 30 seconds for the engine to start, write its ready file, and the page to
                // load.
                Assert.EndsWith(" succeeded", launcher.Expect("navigate http://127.0.0.1:", 30));
                // Single fails unless exactly one process names the engine folder.
                int engine = Install.ProcessesNaming(Path.Combine(folder, "app", "engine")).Single();
                string environment = File.ReadAllText("/proc/" + engine + "/environ");
                // /proc/<pid>/environ holds NAME=value entries separated by NULs, so each variable
                // is matched between NULs. The token must be 32 lowercase hex digits.
                string token = Regex.Match(environment, "\0CONTOURNEST_TEST_TOKEN=([0-9a-f]{32})\0").Groups[1].Value;
                // The expected ready file path is rebuilt from the token inside the temporary
                // folder the test shares with the launcher.
                string readyFile = Path.Combine(Path.GetTempPath(), "ElreVik-" + token + ".json");
                Assert.Contains("\0CONTOURNEST_READY_FILE=" + readyFile + "\0", environment);
                Assert.Contains("\0CYNONOR_NEST_EMBEDDED=1\0", environment);
                Assert.Contains("\0CYNONOR_NEST_POPPLER=" + Path.Combine(folder, "poppler", "pdftoppm.exe") + "\0", environment);
                Assert.False(File.Exists(confirmation));

                launcher.Post("{\"type\":\"ui-ready\"}");
                Install.WaitFor(() => File.Exists(confirmation), 10, "the startup confirmation");
                Assert.Equal("ready", File.ReadAllText(confirmation));
                Assert.False(File.Exists(legacy));
                Version version = AssemblyName.GetAssemblyName(Path.Combine(folder, "CynoNor Nest.exe")).Version;
                string identity = File.ReadAllText(Path.Combine(folder, "cynonor-nest-update.json"));
                Assert.Contains("\"product\": \"CynoNor Nest\"", identity);
                Assert.Contains("\"version\": \"" + version.ToString(3) + "\"", identity);
                // After ui-ready, the splash window must vanish within 5 seconds.
                Install.WaitFor(() => !Screen.HasWindow("^DalteVio Nest$"), 5, "the splash to fade out");

                launcher.Post("{\"type\":\"close-app\"}");
                // close-app must end the launcher within 10 seconds and also stop the engine and
                // remove the ready file.
                Assert.True(launcher.Exits(10));
                Assert.Empty(Install.ProcessesNaming(Path.Combine(folder, "app", "engine")));
                Assert.False(File.Exists(readyFile));
            }
        }

        /// <summary>
        /// Returns a fresh install copy whose engine is either absent (script null) or a /bin/sh
        /// script. chmod is needed because File.WriteAllText creates the script without execute
        /// permission.
        /// </summary>
        static string WithEngine(string script) {
            string folder = Install.Copy();
            string engine = Path.Combine(folder, "app", "engine", "ElreVikEngine.exe");
            File.Delete(engine);
            if (script != null) {
                File.WriteAllText(engine, "#!/bin/sh\n" + script + "\n");
                Screen.Run("chmod", "+x " + engine);
            }
            return folder;
        }

        [Fact]
        public void StartErrorsAreShown() {
            using (Started.Launcher(WithEngine(null))) {
                Assert.Contains("The Dot Apart Nest runtime is incomplete.", Screen.ErrorMessage());
            }
            // The ready file carries a pid ($$ is the shell's own) but no url, so there is no
            // interface to open.
            using (Started.Launcher(WithEngine("printf '{\"pid\": %d}' $$ > \"$CONTOURNEST_READY_FILE\""))) {
                Assert.Contains("Could not open the Dot Apart Nest interface.", Screen.ErrorMessage());
            }
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding port 0 and stopping at once gives a port that was free a moment ago.
            // Navigation to it is expected to fail before the load error box appears.
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + closedPort + "/";
            using (Started launcher = Started.Launcher(WithEngine("printf '{\"url\": \"" + url + "\"}' > \"$CONTOURNEST_READY_FILE\""))) {
                Assert.Equal("navigate " + url + " failed", launcher.Expect("navigate "));
                Assert.Contains("Could not load the Dot Apart Nest interface.", Screen.ErrorMessage());
            }
        }
    }

    // One launcher, revealed by the timeout since its page never says ui-ready, serves the page's jobs.
    public sealed class RevealedLauncher : IDisposable {
        /// <summary>
        /// Folder is the install copy the launcher runs from; Files is a separate folder for the
        /// files that tests create and pick in dialogs.
        /// </summary>
        public readonly string Folder = Install.Copy();
        public readonly string Files = Install.NewFolder();
        public readonly Started Launcher;
        public readonly TimeSpan RevealAfter;
        public readonly string Confirmation;

        public RevealedLauncher() {
            Confirmation = Path.Combine(Folder, "confirm.txt");
            Launcher = Started.Launcher(Folder, "--update-confirm " + Confirmation);
            Launcher.Expect("navigate http://127.0.0.1:", 30);
            // Timing starts only after the navigate line has been seen, and Expect polls every 100
            // ms, so RevealAfter can be off by a few hundred milliseconds. No ui-ready is ever
            // sent, so the removal script can only come from the launcher's timeout.
            Stopwatch loaded = Stopwatch.StartNew();
            Launcher.Expect("script document.documentElement.classList.remove('startup-pending-232')", 30);
            RevealAfter = loaded.Elapsed;
        }

        public void Dispose() {
            Launcher.Dispose();
        }
    }

    /// <summary>
    /// xUnit does not fix the order of these tests. Each Expect("script ") takes the next script
    /// line after whatever earlier tests have consumed from the shared launcher.
    /// </summary>
    public class PageJobTests : IClassFixture<RevealedLauncher> {
        private readonly RevealedLauncher app;

        public PageJobTests(RevealedLauncher app) {
            this.app = app;
        }

        string FilePath(string name) {
            return Path.Combine(app.Files, name);
        }

        [Fact]
        public void RevealsFifteenSecondsAfterTheLoadWithoutUiReady() {
            // The range 14 to 20 seconds brackets a 15-second timeout plus the polling and load
            // delays.
            Assert.InRange(app.RevealAfter.TotalSeconds, 14, 20);
            Install.WaitFor(() => File.Exists(app.Confirmation), 5, "the startup confirmation");
            Assert.Equal("ready", File.ReadAllText(app.Confirmation));
        }

        [Fact]
        public void HotFolderIsChosenForKnownTargetsOnly() {
            app.Launcher.Post("{\"type\":\"choose-preset-folder\",\"target\":\"archiveHotfolder\"}");
            // An unknown target gets no reply and opens no folder dialog.
            app.Launcher.ExpectSilence();
            Assert.False(Screen.HasWindow("^Browse For Folder$"));

            app.Launcher.Post("{\"type\":\"choose-preset-folder\",\"target\":\"cutHotfolder\"}");
            string dialog = Screen.Window("^Browse For Folder$");
            // The two clicks are fixed positions in the dialog. The asserted reply shows they pick
            // the user's home folder and accept it.
            Screen.Click(dialog, 100, 86);
            Screen.Click(dialog, 175, 295);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Assert.Equal("script window.setPresetFolder(\"cutHotfolder\",\"" + home + "\")", app.Launcher.Expect("script "));
        }

        [Fact]
        public void SaveJobOffersTheCleanedNameAndAsksBeforeOverwriting() {
            app.Launcher.Post("{\"type\":\"save-nest-job\",\"job_name\":\" ../Spring/Run. \"}");
            // For the name " ../Spring/Run. ", a window titled Spring-Run.pfnest must appear: the
            // spaces are trimmed, the leading "../" and the trailing dot are dropped, and the
            // inner slash becomes a dash.
            Screen.Window("^Spring-Run\\.pfnest$");
            Screen.AnswerFileDialog("^Save Dot Apart Nest job$", FilePath("new.pfnest"));
            Assert.Equal("script window.saveJobToPath(\"" + FilePath("new.pfnest") + "\")", app.Launcher.Expect("script "));

            File.WriteAllText(FilePath("old.pfnest"), "");
            app.Launcher.Post("{\"type\":\"save-nest-job\",\"job_name\":\"old\"}");
            Screen.AnswerFileDialog("^Save Dot Apart Nest job$", FilePath("old.pfnest"));
            // Choosing a file that already exists yields requestJobOverwrite208 with the path,
            // instead of saveJobToPath.
            Assert.Equal("script window.requestJobOverwrite208(\"" + FilePath("old.pfnest") + "\")", app.Launcher.Expect("script "));
        }

        [Fact]
        public void OpenJobLoadsTheChosenFile() {
            File.WriteAllText(FilePath("open.pfnest"), "");
            app.Launcher.Post("{\"type\":\"open-nest-job\"}");
            Screen.AnswerFileDialog("^Open Dot Apart Nest job$", FilePath("open.pfnest"));
            Assert.Equal("script window.loadJobFromPath(\"" + FilePath("open.pfnest") + "\")", app.Launcher.Expect("script "));
        }

        [Fact]
        public void ExportNamesThePairAndCountsConflicts() {
            string print = FilePath("Sheet_PRINT.pdf"), cut = FilePath("Sheet_CUT.pdf");
            app.Launcher.Post("{\"type\":\"choose-export-files\",\"job_name\":\"Run 7\"}");
            Screen.AnswerFileDialog("^Choose Dot Apart Nest job name and output folder$", print);
            // Choosing Sheet_PRINT.pdf yields the pair Sheet_PRINT.pdf and Sheet_CUT.pdf with
            // false, while no conflicting file exists yet.
            Assert.Equal("script window.exportToPaths(\"" + print + "\",\"" + cut + "\",false)", app.Launcher.Expect("script "));

            foreach (string name in new[] { "Sheet_nest1.pdf", "Sheet_nest2.pdf", "Sheet_QUOTE.pfquote.json" }) File.WriteAllText(FilePath(name), "");
            app.Launcher.Post("{\"type\":\"choose-export-files\",\"job_name\":\"Run 7\"}");
            Screen.AnswerFileDialog("^Choose Dot Apart Nest job name and output folder$", FilePath("Sheet.pdf"));
            // Three files starting with Sheet_ now exist, and choosing Sheet.pdf maps to the same
            // pair, so the overwrite request counts 3. Files from other tests do not share the
            // prefix.
            Assert.Equal("script window.requestExportOverwrite208(3,\"" + print + "\",\"" + cut + "\")", app.Launcher.Expect("script "));
        }

        // Mono 6.8 finds no handler to open an address with, so the launcher's failure path shows.
        [Fact]
        public void ExternalLinksOpenForHttpOnly() {
            app.Launcher.Post("mailto:someone@example.org");
            // A mailto address gets no reply at all; only the https address is taken up and
            // reaches the error path.
            app.Launcher.ExpectSilence();
            app.Launcher.Post("https://example.org/help");
            Assert.StartsWith("script window.showCynoNorError208(\"Could not open the external link.\\n\\n", app.Launcher.Expect("script "));
        }

        [Fact]
        public void InstallUpdateNeedsThePackageAndTheUpdater() {
            string error = "script window.showCynoNorError208(\"The verified update package or updater helper is missing.\")";
            app.Launcher.Post("{\"type\":\"install-update\",\"package_path\":\"" + FilePath("missing.zip") + "\",\"version\":\"1.0.1\"}");
            // A package path that does not exist gives the error.
            Assert.Equal(error, app.Launcher.Expect("script "));

            File.WriteAllText(FilePath("bundle.zip"), "");
            // The package now exists but the updater is deleted from the install, which gives the
            // same error. The launcher must keep running, so Exits(1) is false.
            File.Delete(Path.Combine(app.Folder, "ElreVikUpdater.exe"));
            app.Launcher.Post("{\"type\":\"install-update\",\"package_path\":\"" + FilePath("bundle.zip") + "\",\"version\":\"1.0.1\"}");
            Assert.Equal(error, app.Launcher.Expect("script "));
            Assert.False(app.Launcher.Exits(1));
        }
    }
}
