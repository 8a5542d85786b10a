/*
 * Replaces an installed application's files from a zip package and keeps the change only if the
 * updated application confirms that it started. Main waits for the old process to exit, then
 * extracts the package into a fresh temporary folder with path and size checks, and checks its
 * identity manifest against the expected version. It then copies the files over the target folder,
 * backing up each file it replaces and recording each one it adds. The `created` list and backup
 * folder that Overlay fills are what RollBack undoes when any later step throws. Every outcome
 * writes a small JSON result file, and the exit code is 0 for success or 1 for failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ElreVikUpdater {
    static class Program {
        /// <summary>
        /// 4 GiB, or 4,294,967,296 bytes, is the cap on the summed uncompressed lengths that the
        /// archive reports for its file entries.
        /// </summary>
        const long MaximumExpandedBytes = 4L * 1024L * 1024L * 1024L;

        /// <summary>
        /// Reads arguments strictly in pairs at even positions, so ["--a","1","x","y","--b"] gives
        /// only {--a: 1}. A trailing lone item is dropped, keys ignore case, and a repeated key
        /// keeps its last value.
        /// </summary>
        static Dictionary<string, string> Arguments(string[] args) {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i].StartsWith("--")) result[args[i]] = args[i + 1];
            }
            return result;
        }

        /// <summary>
        /// An absent or whitespace-only value throws, and Main's catch turns the message into a
        /// failure result.
        /// </summary>
        static string Require(Dictionary<string, string> args, string name) {
            string value;
            if (!args.TryGetValue(name, out value) || String.IsNullOrWhiteSpace(value)) {
                throw new InvalidDataException("Missing updater argument " + name + ".");
            }
            return value;
        }

        /// <summary>
        /// Appending a separator stops a root of "…\App" from matching "…\AppOld\x", and it also
        /// means the root itself does not count as within. Both arguments must already be full
        /// paths, because no normalisation happens here.
        /// </summary>
        static bool IsWithin(string root, string path) {
            string fullRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the relative paths of the files written, in archive order, and leaves out
        /// directory entries.
        /// </summary>
        static List<string> ExtractSecurely(string package, string extractRoot) {
            var files = new List<string>();
            long expanded = 0;
            Directory.CreateDirectory(extractRoot);
            using (FileStream stream = File.OpenRead(package))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                if (archive.Entries.Count == 0 || archive.Entries.Count > 100000) {
                    throw new InvalidDataException("The update bundle has an invalid file count.");
                }
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    // Zip entry names use '/', so they are converted for the Path calls and for
                    // the list Overlay replays.
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    if (String.IsNullOrWhiteSpace(relative)) continue;
                    // Rooted names and names with a drive colon are refused outright, while ".."
                    // segments are caught below once GetFullPath has resolved them.
                    if (Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) {
                        throw new InvalidDataException("The update bundle contains an unsafe path.");
                    }
                    string destination = Path.GetFullPath(Path.Combine(extractRoot, relative));
                    if (!IsWithin(extractRoot, destination)) {
                        throw new InvalidDataException("The update bundle contains a path outside its root.");
                    }
                    // An entry with an empty Name is a directory entry such as "app/", so only a
                    // folder is created and nothing is counted.
                    if (String.IsNullOrEmpty(entry.Name)) {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    // Checked before the entry is written. With three 1.5 GiB entries, the third
                    // raises the total to 4.5 GiB and throws before it is copied.
                    expanded += entry.Length;
                    if (expanded > MaximumExpandedBytes) {
                        throw new InvalidDataException("The update bundle expands beyond the safety limit.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        input.CopyTo(output);
                    }
                    // The unresolved relative form is kept, so Overlay can join it to other roots
                    // and check it again.
                    files.Add(relative);
                }
            }
            return files;
        }

        /// <summary>
        /// Uses regular expressions rather than a JSON parser, so it takes the first quoted
        /// "product" and "version" values found anywhere in the text. The product must match
        /// exactly, while the version ignores case.
        /// </summary>
        static void ValidateManifest(string extractRoot, string expectedVersion) {
            string manifestPath = Path.Combine(extractRoot, "cynonor-nest-update.json");
            if (!File.Exists(manifestPath)) {
                throw new InvalidDataException("The update bundle identity manifest is missing.");
            }
            string json = File.ReadAllText(manifestPath, Encoding.UTF8);
            Match product = Regex.Match(json, "\\\"product\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"",
                RegexOptions.IgnoreCase);
            Match version = Regex.Match(json, "\\\"version\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"",
                RegexOptions.IgnoreCase);
            if (!product.Success || !String.Equals(product.Groups[1].Value, "CynoNor Nest", StringComparison.Ordinal)) {
                throw new InvalidDataException("The bundle belongs to a different Brightline application.");
            }
            if (!version.Success || !String.Equals(version.Groups[1].Value, expectedVersion, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("The bundle version does not match the release manifest.");
            }
            if (!File.Exists(Path.Combine(extractRoot, "CynoNor Nest.exe")) ||
                !File.Exists(Path.Combine(extractRoot, "app", "engine", "ElreVikEngine.exe"))) {
                throw new InvalidDataException("The Brightline Nest update bundle is incomplete.");
            }
        }

        /// <summary>
        /// Backs up before overwriting, so RollBack can restore the old copy. Because `created`
        /// belongs to the caller, whatever was added before an exception midway is still recorded.
        /// </summary>
        static void Overlay(string extractRoot, string targetRoot, string backupRoot,
                List<string> files, List<string> created) {
            foreach (string relative in files) {
                string source = Path.GetFullPath(Path.Combine(extractRoot, relative));
                string destination = Path.GetFullPath(Path.Combine(targetRoot, relative));
                if (!IsWithin(targetRoot, destination)) {
                    throw new InvalidDataException("An update target escaped the application folder.");
                }
                if (File.Exists(destination)) {
                    string backup = Path.GetFullPath(Path.Combine(backupRoot, relative));
                    if (!IsWithin(backupRoot, backup)) {
                        throw new InvalidDataException("An update backup escaped its folder.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(destination, backup, true);
                } else {
                    created.Add(destination);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(source, destination, true);
            }
        }

        /// <summary>
        /// Works in two passes: it deletes the files the update added, then copies back every file
        /// found under the backup folder. Each file's error is swallowed, so one failure does not
        /// stop the rest from being restored.
        /// </summary>
        static void RollBack(string targetRoot, string backupRoot, List<string> created) {
            foreach (string path in created) {
                try {
                    if (File.Exists(path) && IsWithin(targetRoot, Path.GetFullPath(path))) File.Delete(path);
                } catch { }
            }
            if (!Directory.Exists(backupRoot)) return;
            foreach (string backup in Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories)) {
                // Strips the backup root prefix, so "…\backup-ab\app\x.dll" under root
                // "…\backup-ab" becomes "app\x.dll".
                string relative = backup.Substring(backupRoot.TrimEnd(Path.DirectorySeparatorChar).Length)
                    .TrimStart(Path.DirectorySeparatorChar);
                string destination = Path.GetFullPath(Path.Combine(targetRoot, relative));
                if (IsWithin(targetRoot, destination)) {
                    try {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(backup, destination, true);
                    } catch { }
                }
            }
        }

        /// <summary>
        /// Starts the executable directly, without the shell or a console window, and returns the
        /// Process so the caller can watch whether it exits.
        /// </summary>
        static Process StartApplication(string targetRoot, string arguments) {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = Path.Combine(targetRoot, "CynoNor Nest.exe");
            info.Arguments = arguments;
            info.WorkingDirectory = targetRoot;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            return Process.Start(info);
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash, so a"b
        /// becomes "a\"b".
        /// </summary>
        static string Quote(string value) {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        static void WriteResult(string path, bool success, string version, string detail) {
            try {
                // Backslashes are escaped before quotes, so the backslashes added for quotes are
                // not doubled, and line breaks become spaces.
                string escaped = detail.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\r", " ").Replace("\n", " ");
                File.WriteAllText(path,
                    "{\"success\":" + (success ? "true" : "false") +
                    ",\"version\":\"" + version + "\",\"detail\":\"" + escaped + "\"}",
                    Encoding.UTF8);
            } catch { }
        }

        [STAThread]
        static int Main(string[] rawArgs) {
            string version = "";
            // Has a default value, so an argument error that happens before --result is read still
            // leaves a result file.
            string result = Path.Combine(Path.GetTempPath(), "ElreVik-update-result.json");
            string targetRoot = "";
            // While targetRoot and backup are still empty, the catch knows that no overlay has
            // begun and skips rollback.
            string backup = "";
            var created = new List<string>();
            try {
                var args = Arguments(rawArgs);
                // A non-numeric pid makes Parse throw, and the failure path handles it.
                int pid = Int32.Parse(Require(args, "--wait-pid"));
                string package = Path.GetFullPath(Require(args, "--package"));
                // Trims the trailing separator, so IsWithin and Path.Combine see the same root
                // form throughout.
                targetRoot = Path.GetFullPath(Require(args, "--target-dir"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                version = Require(args, "--version");
                result = Path.GetFullPath(Require(args, "--result"));
                if (!File.Exists(package) || !File.Exists(Path.Combine(targetRoot, "CynoNor Nest.exe"))) {
                    throw new InvalidDataException("The update package or application folder is missing.");
                }
                // Polls every 250 ms for up to 30 s. GetProcessById throws ArgumentException when
                // no such process exists, and that case counts as already closed.
                try {
                    Process running = Process.GetProcessById(pid);
                    DateTime closeDeadline = DateTime.UtcNow.AddSeconds(30);
                    while (DateTime.UtcNow < closeDeadline && !running.HasExited) {
                        Thread.Sleep(250);
                    }
                    if (!running.HasExited) throw new TimeoutException("Brightline Nest did not close for the update.");
                } catch (ArgumentException) { }

                // One stamp names the extraction folder, the backup folder beside the package and
                // the confirmation file, so two runs never share them.
                string stamp = Guid.NewGuid().ToString("N");
                string extractRoot = Path.Combine(Path.GetTempPath(), "ElreVik-update-" + stamp);
                backup = Path.Combine(Path.GetDirectoryName(package), "backup-" + stamp);
                List<string> files = ExtractSecurely(package, extractRoot);
                ValidateManifest(extractRoot, version);
                Overlay(extractRoot, targetRoot, backup, files, created);

                string confirmation = Path.Combine(Path.GetTempPath(), "ElreVik-confirm-" + stamp + ".txt");
                // The confirmation path reaches the application through --update-confirm. The loop
                // ends on the file appearing, on 45 s passing or on the process exiting, and the
                // file is then checked once more.
                Process updated = StartApplication(targetRoot,
                    "--updated-from " + Quote(version) + " --update-confirm " + Quote(confirmation));
                DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                while (DateTime.UtcNow < deadline && !File.Exists(confirmation) && !updated.HasExited) {
                    Thread.Sleep(250);
                }
                if (!File.Exists(confirmation)) {
                    // Stops the new process if it is still running before throwing, so rollback
                    // can overwrite its files.
                    try { if (!updated.HasExited) { updated.Kill(); updated.WaitForExit(); } } catch { }
                    throw new InvalidOperationException("The updated application did not confirm a successful startup.");
                }

                string appRoot = Path.Combine(targetRoot, "app");
                // Runs only after startup is confirmed. It deletes this fixed set of files under
                // app when they exist inside the target, and ignores any errors.
                foreach (string name in new string[] {
                    "contournest.py", "contournest_web.py", "job_package.py",
                    "licensing.py", "updates.py", "start_engine.cmd"
                }) {
                    try {
                        string path = Path.GetFullPath(Path.Combine(appRoot, name));
                        if (IsWithin(targetRoot, path) && File.Exists(path)) File.Delete(path);
                    } catch { }
                }
                // Cleanup here is best-effort; leftovers do not turn a confirmed update into a
                // failure.
                try { File.Delete(confirmation); } catch { }
                try { Directory.Delete(backup, true); } catch { }
                try { Directory.Delete(extractRoot, true); } catch { }
                WriteResult(result, true, version, "Update installed and startup confirmed.");
                return 0;
            } catch (Exception ex) {
                try {
                    // `created` may be empty or partial, and RollBack handles either.
                    if (!String.IsNullOrEmpty(targetRoot) && !String.IsNullOrEmpty(backup)) RollBack(targetRoot, backup, created);
                } catch { }
                try {
                    // Restarts whatever executable the target now holds, with no arguments,
                    // whether or not the rollback succeeded.
                    if (!String.IsNullOrEmpty(targetRoot) && File.Exists(Path.Combine(targetRoot, "CynoNor Nest.exe"))) {
                        StartApplication(targetRoot, "");
                    }
                } catch { }
                WriteResult(result, false, version, ex.Message);
                return 1;
            }
        }
    }
}
