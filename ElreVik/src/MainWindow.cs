/*
 * Hosts a local web interface in a WebView2 window and runs the background engine process that
 * serves it. On first show the form starts the engine with a unique ready-file path, polls for
 * that file, reads the interface URL and process id from it, and points the hidden browser control
 * there while a splash window shows progress. The form stays transparent and off the taskbar until
 * the page posts a ui-ready message or a 15-second fallback fires; RevealApplication then shows it
 * once and closes the splash. Later page messages open native dialogs whose results go back
 * through page functions, close the app or start an update, and closing the form stops the timers
 * and kills the engine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Microsoft.Web.WebView2.WinForms;

namespace ElreVik
{
    /// <summary>
    /// Main window. It is created invisible and keeps its splash, timers and engine handles for its
    /// whole lifetime; the three timers all tick on the UI thread.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// Native window-attribute call used only by ApplyCynoNorTitleBar; a nonzero return means
        /// the attribute was not applied.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        private readonly WebView2 view;
        private readonly Label loading;
        private readonly SplashWindow splash;
        /// <summary>
        /// Polled by activationTimer; when signalled, the window or the splash is brought forward,
        /// depending on how far startup has got.
        /// </summary>
        private readonly EventWaitHandle activationSignal;
        private readonly System.Windows.Forms.Timer activationTimer;
        /// <summary>
        /// Process object returned by Process.Start; enginePid is the id read from the ready file,
        /// and StopEngine tries to kill both.
        /// </summary>
        private Process engine;
        private int enginePid;
        /// <summary>
        /// Temp path of the JSON file the engine is told about; empty until StartEngine runs, which
        /// StopEngine checks before deleting.
        /// </summary>
        private string readyFile;
        private readonly System.Windows.Forms.Timer readyTimer;
        private readonly System.Windows.Forms.Timer uiReadyTimer;
        private readonly string startupConfirmation;
        /// <summary>
        /// Number of readyTimer ticks so far; CheckReady fails once it passes 120.
        /// </summary>
        private int checks;
        /// <summary>
        /// Set by a successful navigation; RevealApplication and UiReadyTimeout do nothing until it
        /// is true.
        /// </summary>
        private bool navigationCompleted;
        /// <summary>
        /// Set once by RevealApplication so the reveal steps run only once and the activation
        /// signal shows the main window rather than the splash.
        /// </summary>
        private bool applicationRevealed;

        public MainWindow(string startupConfirmationPath, SplashWindow startupSplash, EventWaitHandle showExistingSignal)
        {
            startupConfirmation = startupConfirmationPath;
            splash = startupSplash;
            activationSignal = showExistingSignal;
            Text = "Dot Apart Nest";
            MinimumSize = new System.Drawing.Size(1050, 700);
            WindowState = FormWindowState.Maximized;
            // Match the interface background during the final transition.
            // This prevents any differently tinted edge from appearing around
            // the application while the engine and WebView2 finish loading.
            BackColor = System.Drawing.Color.FromArgb(243, 244, 246);
            StartPosition = FormStartPosition.CenterScreen;
            // Zero opacity and no taskbar button keep the form unseen while the splash is up;
            // RevealApplication or Fail make it visible.
            Opacity = 0;
            ShowInTaskbar = false;
            try
            {
                // A missing or unreadable icon is ignored so startup goes on without it.
                Icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "assets", "dot-apart-nest-icon-v2.ico"));
            }
            catch { }
            // The label fills the form behind the browser view and shows text only when Fail
            // writes a message into it.
            loading = new Label();
            loading.Dock = DockStyle.Fill;
            loading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            loading.Font = new System.Drawing.Font("Segoe UI", 14, System.Drawing.FontStyle.Bold);
            loading.ForeColor = System.Drawing.Color.FromArgb(70, 70, 70);
            loading.Text = "";
            Controls.Add(loading);
            // The view starts hidden and stays hidden until RevealApplication, so a half-loaded
            // page is never shown.
            view = new WebView2();
            view.Dock = DockStyle.Fill;
            view.Visible = false;
            Controls.Add(view);
            view.BringToFront();
            // Shown fires on first display, so the engine is started once, after the window handle
            // exists.
            Shown += delegate { StartEngine(); };
            // The title bar styling is applied again on activation as well as on handle creation.
            HandleCreated += delegate { ApplyCynoNorTitleBar(); };
            Activated += delegate { ApplyCynoNorTitleBar(); };
            // Closing always goes through StopEngine, including the closes queued by close-app and
            // by InstallUpdate.
            FormClosing += delegate { StopEngine(); };
            readyTimer = new System.Windows.Forms.Timer();
            // 250 ms polling; with the limit of 120 checks in CheckReady, startup fails after
            // about 30 seconds without a ready file.
            readyTimer.Interval = 250;
            readyTimer.Tick += CheckReady;
            uiReadyTimer = new System.Windows.Forms.Timer();
            // Fallback of 15 seconds after navigation completes, in case the page never posts
            // ui-ready.
            uiReadyTimer.Interval = 15000;
            uiReadyTimer.Tick += UiReadyTimeout;
            activationTimer = new System.Windows.Forms.Timer();
            activationTimer.Interval = 100;
            activationTimer.Tick += CheckActivationSignal;
            activationTimer.Start();
        }
        private void CheckActivationSignal(object sender, EventArgs e)
        {
            // WaitOne(0) only tests the handle without blocking the UI thread; no handle or no
            // signal means nothing to do on this tick.
            if (activationSignal == null || !activationSignal.WaitOne(0))
            {
                return;
            }
            if (applicationRevealed)
            {
                // A minimised window is restored to maximised before being raised;
                // SetForegroundWindow is called after Activate to push it in front of other apps.
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Maximized;
                }
                ShowInTaskbar = true;
                Show();
                BringToFront();
                Activate();
                NativeMethods.SetForegroundWindow(Handle);
            }
            else if (!splash.IsDisposed)
            {
                splash.Show();
                splash.BringToFront();
                splash.Activate();
                NativeMethods.SetForegroundWindow(splash.Handle);
            }
        }

        private void StartEngine()
        {
            splash.SetStage("Starting nesting engine");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string engineExe = Path.Combine(baseDir, "app", "engine", "ElreVikEngine.exe");
            // The engine executable must be in app\engine under the base folder; if it is missing,
            // startup stops with an error and the poll timer never starts.
            if (!File.Exists(engineExe))
            {
                Fail("The Dot Apart Nest runtime is incomplete. Reinstall the Dot Apart Nest application folder.");
                return;
            }
            // A 32-hex-digit GUID makes the ready-file name unique, so earlier runs or other
            // instances cannot be mistaken for this engine.
            string token = Guid.NewGuid().ToString("N");
            readyFile = Path.Combine(Path.GetTempPath(), "ElreVik-" + token + ".json");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = engineExe;
            psi.WorkingDirectory = Path.GetDirectoryName(engineExe);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // The token, the ready-file path, an embedded flag and a converter executable path
            // reach the engine only through these environment variables.
            psi.EnvironmentVariables["CONTOURNEST_TEST_TOKEN"] = token;
            psi.EnvironmentVariables["CONTOURNEST_READY_FILE"] = readyFile;
            psi.EnvironmentVariables["CYNONOR_NEST_EMBEDDED"] = "1";
            psi.EnvironmentVariables["CYNONOR_NEST_POPPLER"] = Path.Combine(baseDir, "poppler", "pdftoppm.exe");
            try
            {
                engine = Process.Start(psi);
                // Polling starts only after the process has started; if Process.Start throws, Fail
                // reports it and the timer stays stopped.
                readyTimer.Start();
            }
            catch (Exception ex)
            {
                Fail("Could not start the nesting engine.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Tick handler for readyTimer. When the ready file appears it sets up the browser control
        /// and navigates; each tick without the file counts toward the timeout.
        /// </summary>
        private async void CheckReady(object sender, EventArgs e)
        {
            checks++;
            if (File.Exists(readyFile))
            {
                // The timer is stopped before the first await, so later ticks cannot enter this
                // branch again while the browser is still setting up.
                readyTimer.Stop();
                splash.SetStage("Loading interface");
                try
                {
                    string text = File.ReadAllText(readyFile);
                    // The URL is taken with a regex from the "url" string value; without one the
                    // catch below reports failure.
                    Match urlMatch = Regex.Match(text, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                    if (!urlMatch.Success) throw new InvalidDataException("Missing local interface address.");
                    Match pidMatch = Regex.Match(text, "\"pid\"\\s*:\\s*(\\d+)");
                    // The pid is optional; if it is absent or unparsable, enginePid stays 0 and
                    // StopEngine skips the kill by id.
                    if (pidMatch.Success) int.TryParse(pidMatch.Groups[1].Value, out enginePid);
                    // CoreWebView2 is null until this await finishes, so every settings change and
                    // handler hookup must come after it.
                    await view.EnsureCoreWebView2Async(null);
                    view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    // Disable WebView2's host zoom so Ctrl + wheel and Ctrl ± cannot
                    // rescale the embedded content.
                    view.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    // Zoom is reset to 1.0 in case it had been changed before zoom control was
                    // turned off.
                    view.ZoomFactor = 1.0;
                    view.CoreWebView2.NewWindowRequested += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs a)
                    {
                        // Handled is set first, so WebView2 never opens its own popup window, even
                        // for links that are then dropped.
                        a.Handled = true;
                        Uri target;
                        if (!Uri.TryCreate(a.Uri, UriKind.Absolute, out target)) return;
                        // Only absolute http and https links go to the system's default handler;
                        // any other scheme is ignored.
                        if (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp) return;
                        try
                        {
                            Process.Start(new ProcessStartInfo { FileName = target.AbsoluteUri, UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            ShowApplicationError("Could not open the external link.\n\n" + ex.Message);
                        }
                    };
                    view.CoreWebView2.WebMessageReceived += HandleWebMessage;
                    view.CoreWebView2.NavigationCompleted += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs a)
                    {
                        // A failed navigation shows the error form; a successful one starts the
                        // fallback timer instead of revealing right away.
                        if (!a.IsSuccess)
                        {
                            Fail("Could not load the Dot Apart Nest interface.");
                        }
                        else
                        {
                            navigationCompleted = true;
                            splash.SetStage("Restoring your workspace");
                            ApplyTaskbarIcon();
                            ApplyCynoNorTitleBar();
                            // Keep the splash visible until the interface reports
                            // that it is ready, or until the timeout reveals it.
                            uiReadyTimer.Start();
                        }
                    };
                    // Setting Source starts the navigation; the handlers above are attached first
                    // so that its NavigationCompleted event is not missed.
                    view.Source = new Uri(urlMatch.Groups[1].Value);
                }
                catch (Exception ex)
                {
                    Fail("Could not open the Dot Apart Nest interface.\n\n" + ex.Message);
                }
            }
            else if (checks > 120)
            {
                readyTimer.Stop();
                Fail("Dot Apart Nest took too long to start.");
            }
        }

        // Remove legacy scripts from the installation folder.
        private static void RemoveLegacyApplicationSource()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // GetFullPath normalises the folder, so the prefix test below compares resolved paths.
            string appDir = Path.GetFullPath(Path.Combine(baseDir, "app"));
            string[] obsolete = new string[] {
                "build_info.py", "contournest.py", "contournest_web.py",
                "job_package.py", "licensing.py", "updates.py", "start_engine.cmd"
            };
            foreach (string name in obsolete)
            {
                try
                {
                    string candidate = Path.GetFullPath(Path.Combine(appDir, name));
                    // A name is deleted only if it resolves to a file directly or deeper inside
                    // the app folder, never outside it.
                    if (!candidate.StartsWith(appDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (File.Exists(candidate))
                    {
                        File.Delete(candidate);
                    }
                }
                catch { }
            }
        }

        private static void WriteInstalledIdentity()
        {
            try
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string installed = version.Major + "." + version.Minor + "." + version.Build;
                string manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cynonor-nest-update.json");
                string temporary = manifest + ".tmp";
                string json =
                    "{\r\n" +
                    "  \"product\": \"CynoNor Nest\",\r\n" +
                    "  \"version\": \"" + installed + "\",\r\n" +
                    "  \"bundle_format\": 1\r\n" +
                    "}\r\n";
                // The JSON is written to a .tmp file first and then swapped in with Replace or
                // Move, so the manifest is never left half written; any failure is ignored.
                File.WriteAllText(temporary, json, Encoding.UTF8);
                if (File.Exists(manifest))
                {
                    File.Replace(temporary, manifest, null);
                }
                else
                {
                    File.Move(temporary, manifest);
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles page messages by their "type" value; unknown types are ignored. Dialog branches
        /// await a script call that sends the user's choice back into the page.
        /// </summary>
        private async void HandleWebMessage(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message;
            try
            {
                // Messages that are not strings make this call throw and are dropped.
                message = e.TryGetWebMessageAsString();
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(message)) return;
            string type = JsonValue(message, "type");
            if (string.Equals(type, "ui-ready", StringComparison.OrdinalIgnoreCase))
            {
                uiReadyTimer.Stop();
                // The reveal is queued with BeginInvoke so it runs after this handler returns.
                BeginInvoke((Action)RevealApplication);
                return;
            }
            if (string.Equals(type, "close-app", StringComparison.OrdinalIgnoreCase))
            {
                BeginInvoke((Action)delegate { Close(); });
                return;
            }
            if (string.Equals(type, "install-update", StringComparison.OrdinalIgnoreCase))
            {
                InstallUpdate(message);
                return;
            }
            if (string.Equals(type, "choose-preset-folder", StringComparison.OrdinalIgnoreCase))
            {
                string target = JsonValue(message, "target");
                // Only the three named hot-folder targets are accepted; anything else, including a
                // missing target (empty string), is ignored.
                if (!Regex.IsMatch(target, "^(printHotfolder|cutHotfolder|quoteHotfolder)$")) return;
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Choose the production hot-folder";
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "window.setPresetFolder(" + ScriptString(target) + "," + ScriptString(dialog.SelectedPath) + ")");
                }
                return;
            }
            if (string.Equals(type, "save-nest-job", StringComparison.OrdinalIgnoreCase))
            {
                string safeJob = SafeJobName(JsonValue(message, "job_name"));
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = "Save Dot Apart Nest job";
                    dialog.Filter = "Dot Apart Nest jobs (*.pfnest)|*.pfnest";
                    dialog.DefaultExt = "pfnest";
                    dialog.AddExtension = true;
                    // Windows' own overwrite prompt is off; an existing file is passed to the
                    // page's overwrite request instead, and a new path goes straight to
                    // saveJobToPath.
                    dialog.OverwritePrompt = false;
                    dialog.FileName = safeJob + ".pfnest";
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    if (File.Exists(dialog.FileName))
                    {
                        await view.CoreWebView2.ExecuteScriptAsync(
                            "window.requestJobOverwrite208(" + ScriptString(dialog.FileName) + ")");
                        return;
                    }
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "window.saveJobToPath(" + ScriptString(dialog.FileName) + ")");
                }
                return;
            }
            if (string.Equals(type, "open-nest-job", StringComparison.OrdinalIgnoreCase))
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Open Dot Apart Nest job";
                    dialog.Filter = "Dot Apart Nest jobs (*.pfnest)|*.pfnest";
                    dialog.Multiselect = false;
                    dialog.CheckFileExists = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "window.loadJobFromPath(" + ScriptString(dialog.FileName) + ")");
                }
                return;
            }
            if (!string.Equals(type, "choose-export-files", StringComparison.OrdinalIgnoreCase)) return;

            // Same pattern as JsonValue, but the job name is taken without unescaping; if it is
            // missing, the default name is used.
            Match nameMatch = Regex.Match(message, "\\\"job_name\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
            string downloadedName = nameMatch.Success ? nameMatch.Groups[1].Value : "Dot-Apart-Nest";
            string safeName = SafeJobName(downloadedName);
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Choose Dot Apart Nest job name and output folder";
                dialog.Filter = "PDF files (*.pdf)|*.pdf";
                dialog.DefaultExt = "pdf";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = false;
                dialog.FileName = safeName + ".pdf";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string saved = dialog.FileName;
                string directory = Path.GetDirectoryName(saved);
                string stem = Path.GetFileNameWithoutExtension(saved);
                // A trailing _PRINT or _CUT is stripped from the chosen name, so picking
                // "Order12_PRINT.pdf" gives stem "Order12" and the pair Order12_PRINT.pdf and
                // Order12_CUT.pdf in the same folder.
                stem = Regex.Replace(stem, "_(PRINT|CUT)$", "", RegexOptions.IgnoreCase).Trim();
                // If stripping leaves nothing, for example a chosen name of "_CUT.pdf", the
                // sanitised job name is used as the stem.
                if (string.IsNullOrEmpty(stem)) stem = safeName;
                string printPath = Path.Combine(directory, stem + "_PRINT.pdf");
                string cutPath = Path.Combine(directory, stem + "_CUT.pdf");
                string[] numberedFiles = Directory.GetFiles(directory, stem + "_nest*.pdf");
                // The finished pair, legacy page PDFs and quote record form one
                // production group.
                string quotePath = Path.Combine(directory, stem + "_QUOTE.pfquote.json");
                // Only stem_nest*.pdf files and the quote record count as conflicts; existing
                // _PRINT and _CUT files are not counted here.
                int conflictCount = numberedFiles.Length + (File.Exists(quotePath) ? 1 : 0);
                if (conflictCount > 0)
                {
                    // With conflicts, the count and both paths go to the page's overwrite request;
                    // otherwise export starts with the final argument set to false.
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "window.requestExportOverwrite208(" + conflictCount + "," + ScriptString(printPath) + "," + ScriptString(cutPath) + ")");
                }
                else
                {
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "window.exportToPaths(" + ScriptString(printPath) + "," + ScriptString(cutPath) + ",false)");
                }
            }
        }

        /// <summary>
        /// Finds "name": "value" anywhere in the message with a regex and undoes \\ and \" escapes;
        /// for {"type":"close-app"} and name "type" it returns close-app, and it returns an empty
        /// string, never null, when the key is absent.
        /// </summary>
        private static string JsonValue(string message, string name)
        {
            Match m = Regex.Match(message, "\\\"" + Regex.Escape(name) + "\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
            return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"") : "";
        }

        /// <summary>
        /// Wraps a value in double quotes and escapes inner quotes, for building the updater's
        /// command-line arguments.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
        /// <summary>
        /// Builds a JavaScript string literal for ExecuteScriptAsync; null becomes "", and
        /// C:\Jobs\A"1 becomes "C:\\Jobs\\A\"1". Backslashes are escaped first so the later escapes
        /// are not doubled.
        /// </summary>
        private static string ScriptString(string value)
        {
            return "\"" + (value ?? "")
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Makes a file-name stem: each invalid file-name character becomes '-', then spaces, dots
        /// and dashes are trimmed from both ends. For example, "Job: 5/7." becomes "Job- 5-7";
        /// blank or fully trimmed input gives the default name.
        /// </summary>
        private static string SafeJobName(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? "Dot-Apart-Nest" : value;
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '-');
            safe = safe.Trim(' ', '.', '-');
            return string.IsNullOrEmpty(safe) ? "Dot-Apart-Nest" : safe;
        }

        private void InstallUpdate(string message)
        {
            string package = JsonValue(message, "package_path");
            string version = JsonValue(message, "version");
            // Trailing separators are removed so the quoted target-dir argument does not end in a
            // backslash.
            string target = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The updater runs from a temporary copy so that it does not lock
            // the installed file it replaces.
            string installed = Path.Combine(target, "ElreVikUpdater.exe");
            // The package and the installed updater must both exist, and the version must look
            // like 1.4.2 or 1.4.2-beta.3; otherwise nothing is started.
            if (!File.Exists(package) || !File.Exists(installed) || !Regex.IsMatch(version, "^[0-9]+\\.[0-9]+\\.[0-9]+(?:[-.][0-9A-Za-z]+)*$"))
            {
                ShowApplicationError("The verified update package or updater helper is missing.");
                return;
            }
            // The updater is told to write its result file next to the package.
            string result = Path.Combine(Path.GetDirectoryName(package), "update-result.json");
            string helper = Path.Combine(Path.GetTempPath(), "ElreVikUpdater-" + Guid.NewGuid().ToString("N") + ".exe");
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = helper;
            // The current process id is passed with --wait-pid so the updater can wait for this
            // app to exit before it replaces files.
            psi.Arguments = "--wait-pid " + Process.GetCurrentProcess().Id
                + " --package " + Quote(package)
                + " --target-dir " + Quote(target)
                + " --version " + Quote(version)
                + " --result " + Quote(result);
            psi.WorkingDirectory = target;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            try
            {
                // The copy overwrites any file at the helper path; if the copy or the start
                // throws, the error is shown and the app stays open.
                File.Copy(installed, helper, true);
                Process.Start(psi);
                // Closing is queued, and that close runs StopEngine through FormClosing.
                BeginInvoke((Action)Close);
            }
            catch (Exception ex)
            {
                ShowApplicationError("Could not start the update installer.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Shows an error inside the page when the browser is ready and visible; if it is not, or
        /// the script call throws, a message box is shown instead.
        /// </summary>
        private async void ShowApplicationError(string message)
        {
            if (view.CoreWebView2 != null && view.Visible)
            {
                try
                {
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "window.showCynoNorError208(" + ScriptString(message) + ")");
                    return;
                }
                catch { }
            }
            MessageBox.Show(this, message, "Dot Apart Nest — Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        private void ApplyCynoNorTitleBar()
        {
            if (!IsHandleCreated)
            {
                return;
            }
            try
            {
                int immersive = 1;
                // Attribute 20 is tried first, and attribute 19 with the same value only if that
                // call returns nonzero; the three later calls pass black, black and white values.
                // Any exception is ignored.
                if (DwmSetWindowAttribute(Handle, 20, ref immersive, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(Handle, 19, ref immersive, sizeof(int));
                }
                // Colour values are passed as plain integers; black and white read the same in
                // either byte order.
                int solidBlack = 0x000000;
                int white = 0xFFFFFF;
                DwmSetWindowAttribute(Handle, 34, ref solidBlack, sizeof(int));
                DwmSetWindowAttribute(Handle, 35, ref solidBlack, sizeof(int));
                DwmSetWindowAttribute(Handle, 36, ref white, sizeof(int));
            }
            catch { }
        }

        private void ApplyTaskbarIcon()
        {
            const int WM_SETICON = 0x0080;
            const int ICON_SMALL = 0;
            const int ICON_BIG = 1;
            try
            {
                // The icon is reloaded from disk and sent as both the small and the big window
                // icon, so the taskbar button gets it once the window shows there.
                Icon = new System.Drawing.Icon(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "app", "assets", "dot-apart-nest-icon-v2.ico"));
                NativeMethods.SendMessage(Handle, WM_SETICON, new IntPtr(ICON_SMALL), Icon.Handle);
                NativeMethods.SendMessage(Handle, WM_SETICON, new IntPtr(ICON_BIG), Icon.Handle);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cleanup on close. Each step has its own try so a failure, such as a process that has
        /// already exited, does not skip the steps after it.
        /// </summary>
        private void StopEngine()
        {
            readyTimer.Stop();
            uiReadyTimer.Stop();
            activationTimer.Stop();
            try
            {
                splash.CloseImmediately();
            }
            catch { }
            try
            {
                // The pid from the ready file and the started Process object are each tried, since
                // the two may refer to different processes.
                if (enginePid > 0) Process.GetProcessById(enginePid).Kill();
            }
            catch { }
            try
            {
                if (engine != null && !engine.HasExited) engine.Kill();
            }
            catch { }
            try
            {
                // The ready file is deleted so temp files do not build up across runs.
                if (!string.IsNullOrEmpty(readyFile) && File.Exists(readyFile)) File.Delete(readyFile);
            }
            catch { }
        }

        /// <summary>
        /// Startup failure path: the splash is closed and the otherwise invisible form is shown
        /// with the message in the loading label and in a message box. The browser view is not made
        /// visible here.
        /// </summary>
        private void Fail(string message)
        {
            uiReadyTimer.Stop();
            try
            {
                splash.CloseImmediately();
            }
            catch { }
            Opacity = 1;
            ShowInTaskbar = true;
            loading.Text = message;
            loading.Visible = true;
            MessageBox.Show(this, message, "Dot Apart Nest — Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Runs once, 15 seconds after a successful navigation; it reveals only if the page has not
        /// already sent ui-ready.
        /// </summary>
        private async void UiReadyTimeout(object sender, EventArgs e)
        {
            uiReadyTimer.Stop();
            if (navigationCompleted && !applicationRevealed)
            {
                try
                {
                    // Remove the browser-side startup visibility gate.
                    await view.CoreWebView2.ExecuteScriptAsync(
                        "document.documentElement.classList.remove('startup-pending-232')");
                }
                catch { }
                // The reveal goes ahead even if removing the class failed.
                RevealApplication();
            }
        }

        /// <summary>
        /// Can be called by both the ui-ready message and the timeout; the guard makes the second
        /// call, or a call before navigation completes, do nothing.
        /// </summary>
        private void RevealApplication()
        {
            if (!navigationCompleted || applicationRevealed) return;
            applicationRevealed = true;
            uiReadyTimer.Stop();
            ApplyTaskbarIcon();
            ApplyCynoNorTitleBar();
            // Hiding the label and showing the view before setting opacity to 1 means the form
            // first appears with the page already in place.
            loading.Visible = false;
            view.Visible = true;
            Opacity = 1;
            ShowInTaskbar = true;
            Activate();
            splash.CloseSmoothly();
            // Cleanup and identity writing run only after a successful reveal, and both ignore
            // their own errors.
            RemoveLegacyApplicationSource();
            WriteInstalledIdentity();
            if (!string.IsNullOrEmpty(startupConfirmation))
            {
                // Writes "ready" to the path given by the caller, if one was given; write errors
                // are ignored.
                try { File.WriteAllText(startupConfirmation, "ready"); }
                catch { }
            }
        }
    }
}
