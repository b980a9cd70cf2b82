/*
 * The setup window assembly and the install worker assembly are loaded side by side through two
 * extern aliases. The tests cover SetupUiOptions parsing, SetupUiProcessRunner quoting, running
 * and hash checks, and SetupUiController's sequence of worker calls, which runs against a Recorder
 * that fakes every process. File tests work in their own folder, which Dispose deletes.
 */
extern alias setup;
extern alias worker;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using setup::BelriRel;
using InstallerEngine = worker::BelriRel.InstallerEngine;
using SetupFailure = worker::BelriRel.SetupFailure;

namespace WELVITIA.Tests {
    /// <summary>
    /// The setup window's options, process runner and controller. The window itself cannot open
    /// under Mono.
    /// </summary>
    public class SetupTests : IDisposable {
        /// <summary>
        /// The GUID gives each test object its own folder. xUnit builds a new class instance for
        /// each test, so tests never share files.
        /// </summary>
        readonly string drive = "C:/welvitia-tests/" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Points at the real worker assembly, so Parse finds an existing worker file.
        /// </summary>
        readonly string worker = typeof(InstallerEngine).Assembly.Location;
        readonly string bootstrap;

        /// <summary>
        /// Creates the source folder and a bootstrap file with fixed text. The hash test hashes
        /// exactly these bytes.
        /// </summary>
        public SetupTests() {
            Directory.CreateDirectory(Path.GetFullPath(drive + "/source"));
            bootstrap = Path.GetFullPath(drive + "/MicrosoftEdgeWebview2Setup.exe");
            File.WriteAllText(bootstrap, "bootstrap");
        }
        public void Dispose() { Directory.Delete(Path.GetFullPath(drive), true); }

        /// <summary>
        /// Options come in a fixed order: SOURCE, WORKER, BOOTSTRAP, STARTUP, D. Only the startup
        /// value can vary.
        /// </summary>
        string[] Arguments(string startup = "1") {
            return new[] { "/SOURCE=" + drive + "/source", "/WORKER=" + worker, "/BOOTSTRAP=" + bootstrap, "/STARTUP=" + startup, "/D=" + drive + "/WELVITIA" };
        }

        [Fact]
        public void ParseAcceptsTheFiveOptionsAndRefusesEachBadOne() {
            // Source and destination come back as full paths. Bootstrap is already full, so it
            // comes back unchanged.
            var options = SetupUiOptions.Parse(Arguments());
            Assert.Equal(Path.GetFullPath(drive + "/source"), options.Source);
            Assert.Equal(Path.GetFullPath(drive + "/WELVITIA"), options.Destination);
            Assert.Equal(bootstrap, options.Bootstrap);
            Assert.True(options.Startup);
            Assert.False(SetupUiOptions.Parse(Arguments("0")).Startup);
            // Each entry breaks one rule: a repeated STARTUP in place of /D, the reverse order, a
            // bootstrap without a folder, a startup value other than 0 or 1, a worker pointing at
            // a non-worker file, a missing source folder, and no /D at all.
            var bad = new List<string[]> {
                Arguments().Take(4).Concat(new[] { "/STARTUP=1" }).ToArray(),
                Arguments().Reverse().ToArray(),
                Arguments().Select(arg => arg.StartsWith("/BOOTSTRAP=") ? "/BOOTSTRAP=MicrosoftEdgeWebview2Setup.exe" : arg).ToArray(),
                Arguments("yes"),
                Arguments().Select(arg => arg.StartsWith("/WORKER=") ? "/WORKER=" + bootstrap : arg).ToArray(),
                Arguments().Select(arg => arg.StartsWith("/SOURCE=") ? "/SOURCE=" + drive + "/missing" : arg).ToArray(),
                Arguments().Take(4).ToArray(),
            };
            foreach (var args in bad) Assert.Throws<InvalidDataException>(() => SetupUiOptions.Parse(args));
        }

        [Fact]
        public void QuoteDoublesBackslashesOnlyBeforeQuotes() {
            // Same rules as the desktop's NativeComputer.Quote. Here, a NUL is refused with
            // InvalidDataException instead of ArgumentException.
            Assert.Equal("\"a\\\\\\\"b\"", SetupUiProcessRunner.Quote("a\\\"b"));
            Assert.Equal("\"C:\\dir\\\\\"", SetupUiProcessRunner.Quote("C:\\dir\\"));
            // The space makes the whole argument, /D= included, sit inside one pair of quotes.
            Assert.Equal("\"/D=C:\\My Apps\"", SetupUiProcessRunner.Quote("/D=C:\\My Apps"));
            Assert.Throws<InvalidDataException>(() => SetupUiProcessRunner.Quote("a\0"));
        }

        [Fact]
        public void RunCapturesBothStreamsAndMarksTruncatedOutput() {
            // The exit code is passed through, and standard error is collected into the same
            // Output as standard output.
            var result = SetupUiProcessRunner.Run("/bin/sh", new[] { "-c", "echo out; echo err >&2; exit 3" });
            Assert.Equal(3, result.Code);
            Assert.Contains("out", result.Output);
            Assert.Contains("err", result.Output);
            // The command writes 20000 bytes of 'a'. Output keeps the first OutputLimit characters
            // and adds the marker on its own line.
            result = SetupUiProcessRunner.Run("/bin/sh", new[] { "-c", "head -c 20000 /dev/zero | tr '\\0' a" });
            Assert.Equal(0, result.Code);
            Assert.Equal(new string('a', SetupUiProcessRunner.OutputLimit) + "\n[output truncated]", result.Output);
        }

        [Fact]
        public void VerifyBootstrapChecksTheLowercaseHash() {
            // The hash must match exactly, including letter case. The uppercase form and a wrong
            // hash of the same length are both refused.
            string hash = WorkerTests.Hash(bootstrap);
            SetupUiProcessRunner.VerifyBootstrap(bootstrap, hash);
            Assert.Throws<InvalidDataException>(() => SetupUiProcessRunner.VerifyBootstrap(bootstrap, hash.ToUpperInvariant()));
            Assert.Throws<InvalidDataException>(() => SetupUiProcessRunner.VerifyBootstrap(bootstrap, new string('0', 64)));
        }

        /// <summary>
        /// Records the runner's calls and answers each executable's operation from a script.
        /// </summary>
        sealed class Recorder {
            public readonly List<string> Calls = new List<string>();
            public readonly List<InstallerState> States = new List<InstallerState>();
            public string Diagnostic;
            public int BootstrapChecks;
            /// <summary>
            /// By default, every call exits with 0 and no output.
            /// </summary>
            public Func<string, SetupUiProcessResult> Answer = call => new SetupUiProcessResult(0, "");
            /// <summary>
            /// Builds a controller from fixed fake paths. With bootstrap false, Bootstrap is null.
            /// The state callback records only the state, the diagnostic callback keeps the last
            /// text, and each bootstrap check bumps a counter.
            /// </summary>
            public SetupUiController Controller(bool bootstrap = true) {
                var options = new SetupUiOptions { Source = "S:/source", Worker = "W:/WELVITIA.InstallWorker.exe", Bootstrap = bootstrap ? "B:/MicrosoftEdgeWebview2Setup.exe" : null, Destination = "D:/WELVITIA" };
                return new SetupUiController(options, null, (exe, args) => {
                    string call = Path.GetFileName(exe) + " " + string.Join(" ", args);
                    Calls.Add(call);
                    return Answer(call);
                }, (state, title, detail, progress) => States.Add(state), text => Diagnostic = text, () => BootstrapChecks++);
            }
        }

        [Fact]
        public void InstallRunsTheWorkerStepsAndCompletes() {
            var recorder = new Recorder();
            var controller = recorder.Controller();
            // Before any install, the controller reports exit code 2.
            Assert.Equal(2, controller.ExitCode);
            // The first argument is the runtime consent and the second is startup, so true here
            // becomes /STARTUP=1.
            controller.Install(false, true);
            Assert.Equal(new[] {
                "WELVITIA.InstallWorker.exe close-check /D=D:/WELVITIA",
                "WELVITIA.InstallWorker.exe runtime",
                "WELVITIA.InstallWorker.exe install /SOURCE=S:/source /STARTUP=1 /D=D:/WELVITIA" }, recorder.Calls);
            Assert.Equal(InstallerState.Complete, controller.State);
            // No Verifying state is reported on this path.
            Assert.Equal(new[] { InstallerState.Preparing, InstallerState.Installing, InstallerState.Complete }, recorder.States.ToArray());
            Assert.True(controller.Completed);
            Assert.Equal(0, controller.ExitCode);
            // On success the diagnostics text is set to empty, which hides the box in the window.
            Assert.Equal("", recorder.Diagnostic);
            controller.Install(false, false);
            // A second Install after completion starts no process.
            Assert.Equal(3, recorder.Calls.Count);
        }

        [Fact]
        public void WorkerCodesChooseBusyNeedsRuntimeOrFailed() {
            // An exit code of 7 from close-check gives Busy with exit code 1. The worker's output
            // is shown, and no further step runs.
            var recorder = new Recorder { Answer = call => new SetupUiProcessResult(call.Contains("close-check") ? 7 : 0, "running") };
            var controller = recorder.Controller();
            controller.Install(false, false);
            Assert.Equal(InstallerState.Busy, controller.State);
            Assert.Equal(1, controller.ExitCode);
            Assert.Equal("running", recorder.Diagnostic);
            Assert.Single(recorder.Calls);

            // An exit code of 4 from the runtime probe, without consent, stops at NeedsRuntime
            // after two calls and never checks the bootstrapper.
            recorder = new Recorder { Answer = call => new SetupUiProcessResult(call.EndsWith("runtime") ? 4 : 0, "") };
            controller = recorder.Controller();
            controller.Install(false, false);
            Assert.Equal(InstallerState.NeedsRuntime, controller.State);
            Assert.Equal(0, recorder.BootstrapChecks);
            Assert.Equal(2, recorder.Calls.Count);

            string details = new string('x', 20000);
            // When install fails, the long output is cut to 16384 characters plus the marker, and
            // Completed stays false.
            recorder = new Recorder { Answer = call => new SetupUiProcessResult(call.Contains(" install ") ? 1 : 0, details) };
            controller = recorder.Controller();
            controller.Install(false, false);
            Assert.Equal(InstallerState.Failed, controller.State);
            Assert.Equal(details.Substring(0, 16384) + "\n[output truncated]", recorder.Diagnostic);
            Assert.False(controller.Completed);

            // A SetupFailure with code 7 thrown by the runner also ends in Busy, and its message
            // goes to the diagnostics.
            recorder = new Recorder { Answer = call => { throw new SetupFailure(7, "Установка WELVITIA уже выполняется."); } };
            controller = recorder.Controller();
            controller.Install(false, false);
            Assert.Equal(InstallerState.Busy, controller.State);
            Assert.Contains("уже выполняется", recorder.Diagnostic);
        }

        [Fact]
        public void RuntimeConsentRunsTheCheckedBootstrapperAndProbesAgain() {
            // The first runtime probe reports 4 and the second reports 0. The bootstrapper exits
            // with 3010, which the controller accepts, because it goes on to probe again and
            // install.
            int probes = 0;
            var recorder = new Recorder { Answer = call => new SetupUiProcessResult(
                call.EndsWith("runtime") ? (probes++ == 0 ? 4 : 0) : call.StartsWith("MicrosoftEdgeWebview2Setup.exe") ? 3010 : 0, "") };
            var controller = recorder.Controller();
            controller.Install(true, false);
            // The bootstrapper's hash is checked once before it is run.
            Assert.Equal(1, recorder.BootstrapChecks);
            Assert.Equal(new[] {
                "WELVITIA.InstallWorker.exe close-check /D=D:/WELVITIA",
                "WELVITIA.InstallWorker.exe runtime",
                "MicrosoftEdgeWebview2Setup.exe /silent /install",
                "WELVITIA.InstallWorker.exe runtime",
                "WELVITIA.InstallWorker.exe install /SOURCE=S:/source /STARTUP=0 /D=D:/WELVITIA" }, recorder.Calls);
            Assert.Equal(InstallerState.Complete, controller.State);

            // With the bootstrapper exiting 1603, the controller returns to NeedsRuntime after
            // three calls, without a second probe or an install.
            recorder = new Recorder { Answer = call => new SetupUiProcessResult(call.EndsWith("runtime") ? 4 : call.StartsWith("MicrosoftEdgeWebview2Setup.exe") ? 1603 : 0, "bootstrap failed") };
            controller = recorder.Controller();
            controller.Install(true, false);
            Assert.Equal(InstallerState.NeedsRuntime, controller.State);
            Assert.Equal(3, recorder.Calls.Count);
        }
    }
}
