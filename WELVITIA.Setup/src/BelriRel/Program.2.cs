/*
 * Runs the graphical side of a setup: it parses five command-line options, opens an installer
 * window and drives the install by launching a worker executable with the verbs "check", "runtime"
 * and "install". SetupUiController maps each child exit code to an InstallerState and reports it
 * to the window. When the runtime is missing and the user allows it, it first verifies and runs a
 * bootstrap installer. SetupUiProcessRunner quotes arguments, starts the child hidden and captures
 * its combined output up to a size cap. Main wires the controller to window events, runs it off
 * the UI thread and exits if the parent-process check fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriRel {
    /// <summary>
    /// Validated options for one setup session; only Parse builds a filled instance.
    /// </summary>
    public sealed class SetupUiOptions {
        public string Source;
        public string Worker;
        public string Bootstrap;
        public string Destination;
        public bool Startup;

        /// <summary>
        /// Returns the text after a case-insensitive prefix match. A second match throws instead of
        /// picking one, and a missing or whitespace-only value throws, so every option is required
        /// exactly once.
        /// </summary>
        static string Option(string[] args, string prefix) {
            string value = null;
            foreach (string arg in args) {
                if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (value != null) throw new InvalidDataException("Duplicate setup option");
                value = arg.Substring(prefix.Length);
            }
            if (String.IsNullOrWhiteSpace(value)) {
                throw new InvalidDataException("Missing setup option: " + prefix);
            }
            return value;
        }

        /// <summary>
        /// Accepts only rooted paths, normalises them with GetFullPath and requires the file to
        /// exist. A relative input throws before it can be resolved against the current directory.
        /// </summary>
        static string FullFile(string input) {
            if (!Path.IsPathRooted(input)) {
                throw new InvalidDataException("Setup component path must be absolute");
            }
            string value = Path.GetFullPath(input);
            if (!File.Exists(value)) {
                throw new InvalidDataException("Setup component missing: " + value);
            }
            return value;
        }

        public static SetupUiOptions Parse(string[] args) {
            // Exactly five arguments are required, one per option, and "/D=" must be last; a sixth
            // or missing argument fails here before any option is read.
            if (args == null || args.Length != 5 ||
                !args[args.Length - 1].StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Setup destination must be the final argument");
            }
            string startup = Option(args, "/STARTUP=");
            // Only the literal strings "0" and "1" are accepted, so "true" or " 1" is rejected.
            if (startup != "0" && startup != "1") throw new InvalidDataException("Invalid startup choice");
            SetupUiOptions options = new SetupUiOptions {
                Source = InstallerEngine.ValidateDestination(Option(args, "/SOURCE=")),
                Worker = FullFile(Option(args, "/WORKER=")),
                Bootstrap = FullFile(Option(args, "/BOOTSTRAP=")),
                Destination = InstallerEngine.ValidateDestination(Option(args, "/D=")),
                Startup = startup == "1"
            };
            // The staged source must already exist as a directory; the destination need not.
            if (!Directory.Exists(options.Source)) throw new InvalidDataException("Staged application missing");
            // The worker path must be the very assembly file that contains InstallerEngine,
            // compared case-insensitively after full-path normalisation, so a different executable
            // cannot be substituted as the worker.
            if (!String.Equals(options.Worker,
                    Path.GetFullPath(typeof(InstallerEngine).Assembly.Location),
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Worker does not match the installer metadata assembly");
            }
            return options;
        }
    }

    public sealed class SetupUiProcessResult {
        public readonly int Code;
        public readonly string Output;
        public SetupUiProcessResult(int code, string output) {
            Code = code;
            // A null output is stored as an empty string, so callers can use Output without a null
            // check.
            Output = output ?? "";
        }
    }

    public static class SetupUiProcessRunner {
        /// <summary>
        /// Character cap, 16384, shared by captured child output and by the diagnostic text in
        /// SetupUiController.Fail.
        /// </summary>
        public const int OutputLimit = 16 * 1024;

        /// <summary>
        /// Quotes one argument using the Windows command-line rules: backslashes count literally
        /// unless they precede a quote. Before an embedded quote, n backslashes become 2n+1, e.g.
        /// a\"b becomes "a\\\"b". At the closing quote they are doubled, e.g. C:\dir\ becomes
        /// "C:\dir\\". An empty value yields "", and embedded NUL characters are rejected.
        /// </summary>
        public static string Quote(string value) {
            if (value == null || value.IndexOf('\0') >= 0) {
                throw new InvalidDataException("Invalid setup process argument");
            }
            StringBuilder result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char next in value) {
                if (next == '\\') backslashes++;
                else if (next == '"') {
                    result.Append('\\', backslashes * 2 + 1).Append(next);
                    backslashes = 0;
                } else {
                    result.Append('\\', backslashes).Append(next);
                    backslashes = 0;
                }
            }
            return result.Append('\\', backslashes * 2).Append('"').ToString();
        }

        public static SetupUiProcessResult Run(string executable, string[] args) {
            StringBuilder command = new StringBuilder();
            foreach (string arg in args) {
                if (command.Length > 0) command.Append(' ');
                command.Append(Quote(arg));
            }
            // Shell execution is off so both streams can be redirected. The working directory is
            // the executable's own folder.
            ProcessStartInfo start = new ProcessStartInfo(executable, command.ToString()) {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(executable))
            };
            using (Process process = Process.Start(start)) {
                if (process == null) throw new IOException("Setup process could not start");
                Capture output = new Capture();
                // Both streams are drained concurrently, each on its own long-running task, so a
                // child that fills one pipe cannot block while the other is being read.
                Task outputTask = Task.Factory.StartNew(
                    () => output.Drain(process.StandardOutput), TaskCreationOptions.LongRunning);
                Task errorTask = Task.Factory.StartNew(
                    () => output.Drain(process.StandardError), TaskCreationOptions.LongRunning);
                // Waiting for both drain tasks after the exit ensures all output has reached EOF
                // before the result is built.
                process.WaitForExit();
                Task.WaitAll(outputTask, errorTask);
                return new SetupUiProcessResult(process.ExitCode, output.ToString());
            }
        }

        sealed class Capture {
            readonly StringBuilder text = new StringBuilder();
            bool truncated;
            /// <summary>
            /// Keeps reading after the cap is hit, discarding the extra characters, so the child
            /// never stalls on a full pipe. Stdout and stderr share one buffer, so their text
            /// interleaves in arrival order.
            /// </summary>
            public void Drain(StreamReader stream) {
                char[] buffer = new char[1024];
                int bytes;
                while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    // The lock serialises the two drain tasks. When 16000 characters are stored
                    // and 1024 arrive, count is 384 and truncated is set.
                    lock (text) {
                        int count = Math.Min(bytes, OutputLimit - text.Length);
                        if (count > 0) text.Append(buffer, 0, count);
                        if (count < bytes) truncated = true;
                    }
                }
            }
            public override string ToString() {
                lock (text) return text.ToString() + (truncated ? "\n[output truncated]" : "");
            }
        }

        /// <summary>
        /// The expected digest must be exactly 64 lowercase hex characters, so an uppercase or
        /// empty value throws before the file is read. The file's SHA-256 is then formatted the
        /// same way and compared as a string.
        /// </summary>
        public static void VerifyBootstrap(string file, string expected) {
            if (!Regex.IsMatch(expected ?? "", "^[a-f0-9]{64}$")) {
                throw new InvalidDataException("Invalid Microsoft runtime checksum");
            }
            using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) {
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant()
                    != expected) {
                    throw new InvalidDataException("Microsoft runtime checksum mismatch");
                }
            }
        }
    }

    public sealed class SetupUiController {
        readonly SetupUiOptions options;
        readonly Func<string, string[], SetupUiProcessResult> run;
        readonly Action<InstallerState, string, string, double> report;
        readonly Action<string> diagnostic;
        readonly Action verifyBootstrap;
        bool failed;
        public InstallerState State { get; private set; }
        public bool Completed { get; private set; }
        /// <summary>
        /// 0 after a successful install, 1 after any failure, 2 if neither happened, e.g. the
        /// window closed before installing.
        /// </summary>
        public int ExitCode {
            get {
                return Completed ? 0 : (failed ? 1 : 2);
            }
        }

        public SetupUiController(SetupUiOptions options, PayloadInfo info,
            Func<string, string[], SetupUiProcessResult> run,
            Action<InstallerState, string, string, double> report,
            Action<string> diagnostic, Action verifyBootstrap) {
            this.options = options;
            this.run = run;
            this.report = report;
            this.diagnostic = diagnostic;
            this.verifyBootstrap = verifyBootstrap;
            State = InstallerState.Welcome;
        }

        /// <summary>
        /// Progress is 1.0 only for Complete and -1.0 for every other state.
        /// </summary>
        void Set(InstallerState state, string title = null, string detail = null) {
            State = state;
            report(state, title, detail, state == InstallerState.Complete ? 1.0 : -1.0);
        }

        /// <summary>
        /// Diagnostics longer than OutputLimit are cut and marked. Exit code 7 maps to Cancel, 4 to
        /// Runtime and any other code to Error.
        /// </summary>
        void Fail(int code, string details) {
            failed = true;
            diagnostic(details != null && details.Length > SetupUiProcessRunner.OutputLimit
                ? details.Substring(0, SetupUiProcessRunner.OutputLimit) + "\n[output truncated]"
                : (details ?? ""));
            Set(code == 7 ? InstallerState.Cancel
                : (code == 4 ? InstallerState.Runtime : InstallerState.Error));
        }

        public void Install(bool runtime, bool startup) {
            // Once completed, further requests are ignored. After a failure a new attempt may run.
            if (Completed) return;
            try {
                diagnostic("");
                Set(InstallerState.Preparing);
                SetupUiProcessResult check = run(options.Worker,
                    new string[] { "check", "/D=" + options.Destination });
                if (check.Code != 0) { Fail(check.Code, check.Output); return; }
                SetupUiProcessResult detected = run(options.Worker, new string[] { "runtime" });
                // Code 4 from "runtime" means the runtime is missing; any other nonzero code is a
                // hard failure.
                if (detected.Code != 0 && detected.Code != 4) {
                    Fail(detected.Code, detected.Output); return;
                }
                if (detected.Code != 0) {
                    // Without the user's consent the missing runtime is reported as code 4, which
                    // leads to the Runtime state.
                    if (!runtime) { Fail(4, detected.Output); return; }
                    // Throws on a checksum mismatch, which the catch turns into a failure before
                    // the bootstrap is started.
                    verifyBootstrap();
                    Set(InstallerState.Preparing, "Устанавливаем компонент Windows",
                        "Microsoft WebView2 нужен для окна WELVITIA.");
                    SetupUiProcessResult bootstrap = run(options.Bootstrap,
                        new string[] { "/silent", "/install" });
                    // 3010 is the Windows "success, restart required" code and is treated as
                    // success.
                    if (bootstrap.Code != 0 && bootstrap.Code != 3010) {
                        Fail(4, bootstrap.Output); return;
                    }
                    // Detection is repeated so that a bootstrap which exits cleanly but leaves no
                    // runtime still fails, keeping the worker's code.
                    detected = run(options.Worker, new string[] { "runtime" });
                    if (detected.Code != 0) { Fail(detected.Code, detected.Output); return; }
                }
                Set(InstallerState.Installing, "Устанавливаем WELVITIA",
                    "Сохраняем и проверяем файлы приложения.");
                SetupUiProcessResult install = run(options.Worker, new string[] {
                    "install", "/SOURCE=" + options.Source,
                    "/STARTUP=" + (startup ? "1" : "0"), "/D=" + options.Destination
                });
                if (install.Code != 0) { Fail(install.Code, install.Output); return; }
                Completed = true;
                Set(InstallerState.Complete, "WELVITIA готова",
                    "Можно открыть приложение и продолжить работу.");
            } catch (Exception error) {
                // A SetupFailure keeps its own code for state mapping; any other exception becomes
                // code 1, Error.
                SetupFailure failure = error as SetupFailure;
                Fail(failure == null ? 1 : failure.Code, error.ToString());
            }
        }
    }

    internal static class SetupUiProgram {
        [STAThread]
        static int Main(string[] args) {
            try {
                SetupUiOptions options = SetupUiOptions.Parse(args);
                PayloadInfo info = InstallerEngine.ReadInfo();
                using (SetupParent parent = new SetupParent(NativeSetupChecks.ParentProcessId())) {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (InstallerWindow window = new InstallerWindow(
                        info.version, options.Destination, options.Startup)) {
                        // A Windows Forms timer, so Tick runs on the UI thread every 200 ms.
                        using (Timer watchdog = new Timer { Interval = 200 }) {
                            SetupUiController controller = new SetupUiController(options, info,
                                SetupUiProcessRunner.Run, window.SetState, window.SetDiagnostic,
                                delegate { SetupUiProcessRunner.VerifyBootstrap(
                                    options.Bootstrap, info.runtimeSha256); });
                            bool working = false;
                            // The working flag is only touched on the UI thread, since the await
                            // resumes there, which blocks a second click while an install runs.
                            // AutoStart is read here, before the work moves to the thread pool.
                            Action<bool> install = async delegate(bool runtime) {
                                if (working || controller.Completed) return;
                                working = true;
                                bool startup = window.AutoStart;
                                // Shows Preparing at once, before the background work starts.
                                window.SetState(InstallerState.Preparing, null, null, -1.0);
                                try {
                                    await Task.Run(delegate { controller.Install(runtime, startup); });
                                } finally {
                                    working = false;
                                }
                            };
                            window.InstallRequested += delegate { install(false); };
                            window.RuntimeRequested += delegate { install(true); };
                            window.OpenRequested += delegate {
                                // Launches the installed program only after a completed install,
                                // with the destination as its working directory, then closes the
                                // window; a launch error keeps the window open and shows the
                                // message.
                                if (!controller.Completed) return;
                                try {
                                    Process.Start(new ProcessStartInfo(
                                        Path.Combine(options.Destination, "WELVITIA.Desktop.exe")) {
                                        UseShellExecute = false,
                                        WorkingDirectory = options.Destination
                                    });
                                    window.Close();
                                } catch (Exception error) {
                                    PrinoTix.WelvitiaDialog.Show(window,
                                        "Не удалось открыть WELVITIA",
                                        "Запустите приложение через ярлык на рабочем столе. Если ошибка повторится, обратитесь в поддержку.",
                                        error.Message, "Понятно");
                                }
                            };
                            watchdog.Tick += delegate {
                                // If the parent check throws, the whole process exits with code 2
                                // immediately.
                                try { parent.Check(); }
                                catch { Environment.Exit(2); }
                            };
                            watchdog.Start();
                            Application.Run(window);
                            watchdog.Stop();
                            // Application.Run returns when the window closes; the controller's
                            // state then decides the exit code.
                            return controller.ExitCode;
                        }
                    }
                }
            } catch (Exception error) {
                try { Console.Error.WriteLine(error); } catch (IOException) { }
                return 8;
            }
        }
    }
}
