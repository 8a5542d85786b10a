/*
 * Shared tooling for the tests. Install copies the built output folder into a fresh temporary
 * folder for each run, finds and kills processes by scanning their /proc command lines, and polls
 * conditions against a deadline. Started runs a program from such a folder with redirected
 * standard input and output. An output callback collects lines under a lock, and Expect scans them
 * in order from a read cursor. Screen works the X display through xdotool and xclip, finding
 * windows by title pattern. Disposing a Started also ends every process that names its folder, so
 * engines and restarted launchers do not outlive a test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreVik.Tests {
    // The built install folder, copied for each run so that what a run changes stays its own.
    static class Install {
        /// <summary>
        /// Resolves to the out folder two levels above the test assembly's base directory, as a
        /// full path with no trailing separator. Copy and UpdaterTests.Bundle both cut this prefix
        /// off each file path.
        /// </summary>
        public static readonly string Built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));

        public static string NewFolder() {
            // The GUID in N format is 32 hex digits with no dashes, so every call gets a folder of
            // its own.
            string folder = Path.Combine(Path.GetTempPath(), "ElreVikTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Copy() {
            string target = NewFolder();
            foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories)) {
                // The substring keeps the leading separator, so Built/app/x maps to target/app/x.
                // The parent folder is created first because File.Copy does not create
                // directories.
                string copy = target + file.Substring(Built.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        // The ids of the processes whose command line names the path: launchers, engines, updaters.
        public static List<int> ProcessesNaming(string path) {
            var found = new List<int>();
            // Linux only: each numeric /proc entry is a process. Its cmdline holds the arguments
            // separated by NUL bytes, so a path matches anywhere in it. A pattern with embedded
            // NULs matches consecutive arguments.
            foreach (string entry in Directory.GetDirectories("/proc")) {
                int pid;
                if (!Int32.TryParse(Path.GetFileName(entry), out pid) || pid == Process.GetCurrentProcess().Id) continue;
                try {
                    // A process that exits between listing and reading raises an IOException and
                    // is skipped.
                    if (File.ReadAllText(Path.Combine(entry, "cmdline")).Contains(path)) found.Add(pid);
                } catch (IOException) { }
            }
            return found;
        }

        public static void EndProcessesNaming(string path) {
            foreach (int pid in ProcessesNaming(path)) {
                // A kill that fails, for example because the process has already exited, is
                // ignored so that the remaining processes still get ended.
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
        }

        /// <summary>
        /// Checks the condition, then sleeps 100 ms between checks. Once the deadline in seconds
        /// has passed and the condition still fails, Assert.True fails the test with "Timed out
        /// waiting for " followed by what.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds, string what) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }
    }

    // A program of the install folder started as its user starts it, its output read line by line.
    public sealed class Started : IDisposable {
        private readonly Process process;
        private readonly string folder;
        /// <summary>
        /// Filled on a thread-pool thread by the output callback; every read and write takes the
        /// lock on this list.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Index of the next line Expect has not examined. Lines before it are used up, so each
        /// Expect sees only output that follows the previous match.
        /// </summary>
        private int read;

        public Started(string folder, string program, string arguments, string temporary = null) {
            this.folder = folder;
            var info = new ProcessStartInfo(Path.Combine(folder, program), arguments) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // TMPDIR sets the child's temporary folder. UpdaterTests points it at the install
            // copy, and reads a result file from there.
            if (temporary != null) info.EnvironmentVariables["TMPDIR"] = temporary;
            process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no line is lost. The final
            // null Data, which marks the end of the stream, is dropped.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public static Started Launcher(string folder, string arguments = "") {
            // No TMPDIR is set here, so the launcher shares the test's temporary folder;
            // StartTests relies on this when it rebuilds the ready file path from
            // Path.GetTempPath.
            return new Started(folder, "CynoNor Nest.exe", arguments);
        }

        /// <summary>
        /// Process.ExitCode throws until the process has exited, so call this only after Exits has
        /// returned true.
        /// </summary>
        public int ExitCode { get { return process.ExitCode; } }

        public bool Exits(int seconds) {
            // Returns false on timeout and leaves the process running.
            return process.WaitForExit(seconds * 1000);
        }

        // Posts a message of the page through the WebView2 stand-in.
        public void Post(string message) {
            // Each written line becomes one page message. The flush sends it at once instead of
            // leaving it in the redirected stream's buffer.
            process.StandardInput.WriteLine(message);
            process.StandardInput.Flush();
        }

        // The next line printed that starts with the prefix.
        public string Expect(string prefix, int seconds = 10) {
            // Example: with lines ["script a", "navigate x"] and read at 0, Expect("navigate ")
            // skips index 0 and returns "navigate x", leaving read at 2. A skipped line can never
            // match a later Expect. The deadline is checked only after every collected line, so a
            // line that arrived just in time still counts. On timeout, the message lists all lines
            // collected.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true) {
                lock (lines) {
                    for (; read < lines.Count; read++) {
                        if (lines[read].StartsWith(prefix, StringComparison.Ordinal)) return lines[read++];
                    }
                    Assert.True(DateTime.UtcNow < deadline, "No line starting with " + prefix + " in:\n" + String.Join("\n", lines));
                }
                Thread.Sleep(100);
            }
        }

        public void ExpectSilence() {
            int before;
            // Passes only when no output line arrives within 1.5 seconds. It shows a message was
            // ignored and leaves the read cursor where it was.
            lock (lines) before = lines.Count;
            Thread.Sleep(1500);
            lock (lines) Assert.Equal(before, lines.Count);
        }

        public void Dispose() {
            // Killing only the started process would leave children such as the engine running.
            // Ending everything that names the folder also catches processes that the launcher or
            // updater started.
            try { if (!process.HasExited) process.Kill(); } catch { }
            Install.EndProcessesNaming(folder);
        }
    }

    // The X display, worked with xdotool and xclip as a person works it.
    static class Screen {
        public static string Run(string program, string arguments) {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info)) {
                // All output is read before WaitForExit, so a full pipe cannot stall the child.
                // The result is trimmed, so an empty string means the child printed only
                // whitespace or nothing.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        public static string Window(string title, int seconds = 10) {
            string found = "";
            // The lambda stores each search result in found. When several windows match, the first
            // id xdotool prints is used. The pause follows before callers focus, type or click.
            Install.WaitFor(() => (found = Search(title)) != "", seconds, "window " + title);
            Thread.Sleep(300);
            return found.Split('\n')[0];
        }

        public static bool HasWindow(string title) {
            return Search(title) != "";
        }

        static string Search(string title) {
            // The title pattern is placed inside double quotes on the xdotool command line.
            return Run("xdotool", "search --onlyvisible --name \"" + title + "\"");
        }

        // Types a full path into the save or open dialog and presses Enter.
        public static void AnswerFileDialog(string title, string path) {
            string window = Window(title);
            // windowfocus --sync waits until the dialog has focus, so the typed path goes to it.
            // Each key is then typed with a 5 ms delay.
            Run("xdotool", "windowfocus --sync " + window);
            Run("xdotool", "type --delay 5 \"" + path + "\"");
            Run("xdotool", "key Return");
        }

        public static void Click(string window, int x, int y) {
            // The coordinates are relative to the given window.
            Run("xdotool", "mousemove --window " + window + " " + x + " " + y + " click 1");
            Thread.Sleep(300);
        }

        // The error box's caption and text, copied with Ctrl+C as a person copies them.
        public static string ErrorMessage() {
            // Waits up to 40 seconds for a window whose title matches the error pattern. timeout
            // ends xclip after 5 seconds, so an empty clipboard cannot hang the test.
            string window = Window("Dot Apart Nest .* Error", 40);
            Run("xdotool", "windowfocus --sync " + window);
            Run("xdotool", "key ctrl+c");
            Thread.Sleep(300);
            return Run("timeout", "5 xclip -o -selection clipboard");
        }
    }
}
