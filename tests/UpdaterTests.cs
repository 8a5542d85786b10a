/*
 * End-to-end tests for the updater, using zip bundles built from the install output. One test runs
 * a full update through the launcher; the other runs a list of refusal cases directly against
 * fresh install copies. Bundle adds every built file, a generated identity manifest and a
 * release-note marker. The marker's presence in the install after a run shows whether the bundle's
 * contents landed. Each refusal must exit with code 1 and write a failure result whose detail
 * matches its reason. It must also leave every built file byte-identical and start the old
 * launcher again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ElreVik.Tests {
    public class UpdaterTests {
        // A bundle zipped from the built install folder with its identity manifest; change edits it.
        static string Bundle(string folder, string product, string version, Action<ZipArchive> change = null) {
            string package = Path.Combine(folder, "bundle-" + Guid.NewGuid().ToString("N") + ".zip");
            // Opening a new path in Update mode creates the zip file.
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Update)) {
                foreach (string file in Directory.GetFiles(Install.Built, "*", SearchOption.AllDirectories)) {
                    // Entry names are relative and use forward slashes; for example,
                    // out/app/engine/X.exe becomes app/engine/X.exe. The built manifest is
                    // skipped, so the generated one is the only entry with that name.
                    string name = file.Substring(Install.Built.Length + 1).Replace('\\', '/');
                    if (name != "cynonor-nest-update.json") zip.CreateEntryFromFile(file, name);
                }
                using (StreamWriter manifest = new StreamWriter(zip.CreateEntry("cynonor-nest-update.json").Open())) {
                    manifest.Write("{\"product\": \"" + product + "\", \"version\": \"" + version + "\", \"bundle_format\": 1}");
                }
                using (StreamWriter note = new StreamWriter(zip.CreateEntry("app/release-note.txt").Open())) note.Write("1.0.1");
                // change runs last, so it can delete or replace any entry written above.
                if (change != null) change(zip);
            }
            return package;
        }

        static string ReadResult(string path) {
            // A leading U+FEFF is removed, so a result written with a UTF-8 byte order mark still
            // compares equal.
            return File.ReadAllText(path).TrimStart('\uFEFF');
        }

        // The page asks, the launcher hands over to a copy of the updater and closes.
        [Fact]
        public void InstallUpdateReplacesTheInstallAndConfirmsTheNewStart() {
            string folder = Install.Copy();
            string packages = Install.NewFolder();
            string legacy = Path.Combine(folder, "app", "start_engine.cmd");
            // An empty legacy start_engine.cmd is created; the update must delete it.
            File.WriteAllText(legacy, "");
            string package = Bundle(packages, "CynoNor Nest", "1.0.1");
            using (Started launcher = Started.Launcher(folder)) {
                launcher.Expect("navigate http://127.0.0.1:", 30);
                launcher.Post("{\"type\":\"install-update\",\"package_path\":\"" + package + "\",\"version\":\"1.0.1\"}");
                // The launcher must exit within 10 seconds of handing over to the updater.
                Assert.True(launcher.Exits(10));

                // The updated launcher inherits the same output and is revealed by its timeout.
                launcher.Expect("navigate http://127.0.0.1:", 40);
                // The result file is expected beside the package, in the packages folder.
                string result = Path.Combine(packages, "update-result.json");
                Install.WaitFor(() => File.Exists(result), 40, "the update result");
                Assert.Equal("{\"success\":true,\"version\":\"1.0.1\",\"detail\":\"Update installed and startup confirmed.\"}", ReadResult(result));
                Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(folder, "app", "release-note.txt")));
                Assert.False(File.Exists(legacy));
                // After success, no backup-* folder may remain beside the package.
                Assert.Empty(Directory.GetDirectories(packages, "backup-*"));
                // The NUL-joined pattern matches consecutive arguments in /proc cmdline. Exactly
                // one process must carry --updated-from 1.0.1 directly followed by
                // --update-confirm.
                Assert.Single(Install.ProcessesNaming("--updated-from\u00001.0.1\u0000--update-confirm"));
            }
        }

        // Each refusal writes its reason, rolls back and starts the old launcher again.
        [Fact]
        public void RefusalsRollBackAndRestartTheOldLauncher() {
            string packages = Install.NewFolder();
            string engine = Path.Combine(Install.Built, "app", "engine", "ElreVikEngine.exe");
            var cases = new[] {
                new { Reason = "Missing updater argument --version.", Package = Bundle(packages, "CynoNor Nest", "1.0.1"), Arguments = "" },
                new { Reason = "The update bundle contains a path outside its root.",
                    Package = Bundle(packages, "CynoNor Nest", "1.0.1", zip => zip.CreateEntry("../outside.txt")), Arguments = " --version 1.0.1" },
                new { Reason = "The bundle belongs to a different Brightline application.", Package = Bundle(packages, "Other Nest", "1.0.1"), Arguments = " --version 1.0.1" },
                new { Reason = "The bundle version does not match the release manifest.", Package = Bundle(packages, "CynoNor Nest", "1.0.2"), Arguments = " --version 1.0.1" },
                new { Reason = "The Brightline Nest update bundle is incomplete.",
                    Package = Bundle(packages, "CynoNor Nest", "1.0.1", zip => zip.GetEntry("CynoNor Nest.exe").Delete()), Arguments = " --version 1.0.1" },
                // A launcher that exits at once never confirms its start.
                new { Reason = "The updated application did not confirm a successful startup.",
                    Package = Bundle(packages, "CynoNor Nest", "1.0.1", zip => {
                        zip.GetEntry("CynoNor Nest.exe").Delete();
                        zip.CreateEntryFromFile(engine, "CynoNor Nest.exe");
                    }), Arguments = " --version 1.0.1" },
                // A new engine, then a running program that cannot be replaced (Mono's message): the engine is restored all the same.
                new { Reason = "Win32 IO returned ERROR_NOT_SUPPORTED. Path: .*/running",
                    Package = Bundle(packages, "CynoNor Nest", "1.0.1", zip => {
                        zip.GetEntry("app/engine/ElreVikEngine.exe").Delete();
                        zip.CreateEntry("app/engine/ElreVikEngine.exe");
                        zip.CreateEntryFromFile("/bin/sleep", "running");
                    }), Arguments = " --version 1.0.1" },
            };
            Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            // gone has already exited, so --wait-pid names a process that is no longer running.
            gone.WaitForExit();
            foreach (var refusal in cases) {
                string folder = Install.Copy();
                string result = Path.Combine(folder, "result.json");
                // A program of the install folder runs through each update.
                File.Copy("/bin/sleep", Path.Combine(folder, "running"));
                // The copied sleep runs for 60 seconds and keeps a program of the install folder
                // busy during each case.
                Process.Start(Path.Combine(folder, "running"), "60");
                // refusal.Arguments starts with a space, except for the first case, which is empty
                // and so leaves out --version.
                string arguments = "--wait-pid " + gone.Id + " --package " + refusal.Package + " --target-dir " + folder
                    + " --result " + result + refusal.Arguments;
                using (Started updater = new Started(Install.Built, "ElreVikUpdater.exe", arguments, folder)) {
                    Assert.True(updater.Exits(60));
                    Assert.Equal(1, updater.ExitCode);
                    // Without --version, the result is read from ElreVik-update-result.json in the
                    // updater's temporary folder, which TMPDIR made the install copy.
                    if (refusal.Arguments == "") result = Path.Combine(folder, "ElreVik-update-result.json");
                    Assert.Contains("{\"success\":false,", ReadResult(result));
                    // Reason is used as a regular expression anchored at the end. In the last
                    // case, ".*" matches the install folder's path.
                    Assert.Matches("\"detail\":\"" + refusal.Reason + "\"}$", ReadResult(result));
                    Assert.False(File.Exists(Path.Combine(folder, "app", "release-note.txt")));
                    Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
                    foreach (string file in Directory.GetFiles(Install.Built, "*", SearchOption.AllDirectories)) {
                        // Every built file must come back byte for byte, including the engine that
                        // the last case replaced.
                        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(folder + file.Substring(Install.Built.Length)));
                    }
                    // The updater restarts the old launcher, which writes to the updater's
                    // captured output, so its navigate line shows up here.
                    updater.Expect("navigate http://127.0.0.1:", 30);
                    // Ends the restarted launcher, its engine and the copied sleep before the next
                    // case.
                    Install.EndProcessesNaming(folder);
                }
            }
        }
    }
}
