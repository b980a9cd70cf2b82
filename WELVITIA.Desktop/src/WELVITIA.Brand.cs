/*
 * Runs a PowerShell command inside a Windows pseudoconsole and shows a blocking update window on
 * its own thread. NativeTerminal starts the shell suspended, puts it in a job object, then resumes
 * it. It pipes text in and collects console output through a background reader, while a waiter
 * task records the exit code. Stop, the timeout timer, a linked cancellation token and Dispose all
 * end the run through the job. The `gate` lock guards the output, the state flags and the input
 * writer. UpdateProgress opens an UpdateLoadingWindow on an STA thread, posts status text to it
 * and closes it with Complete, because the window refuses every other close.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrinoTix {
    /// <summary>
    /// One instance owns one child shell; construction starts it, and the caller must Dispose the
    /// instance to release the job, console and input pipe.
    /// </summary>
    public sealed class NativeTerminal : IDisposable {
        /// <summary>
        /// Only used to pass the fixed 120 by 30 console size to CreatePseudoConsole.
        /// </summary>
        private struct COORD {
            public short X;
            public short Y;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO {
            public int cb;
            public string reserved;
            public string desktop;
            public string title;
            public int x;
            public int y;
            public int xsize;
            public int ysize;
            public int xchars;
            public int ychars;
            public int fill;
            public int flags;
            public short show;
            public short reserved2;
            public IntPtr reservedPtr;
            public IntPtr input;
            public IntPtr output;
            public IntPtr error;
        }

        /// <summary>
        /// The constructor sets `info.cb` to the size of this whole extended struct, not just
        /// STARTUPINFO, so the attribute list is read.
        /// </summary>
        private struct STARTUPINFOEX {
            public STARTUPINFO info;
            public IntPtr attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESSINFO {
            public IntPtr process;
            public IntPtr thread;
            public uint pid;
            public uint tid;
        }

        /// <summary>
        /// Only `Flags` is set; every other limit stays zero when the struct is passed to
        /// SetInformationJobObject.
        /// </summary>
        private struct LIMITS {
            public long ProcessTime;
            public long JobTime;
            public uint Flags;
            public UIntPtr Min;
            public UIntPtr Max;
            public uint Active;
            public UIntPtr Affinity;
            public uint Priority;
            public uint Scheduling;
        }

        private struct IO {
            public ulong ReadCount;
            public ulong WriteCount;
            public ulong OtherCount;
            public ulong ReadBytes;
            public ulong WriteBytes;
            public ulong OtherBytes;
        }

        private struct EXTENDED {
            public LIMITS Limits;
            public IO IO;
            public UIntPtr ProcessMemory;
            public UIntPtr JobMemory;
            public UIntPtr PeakProcess;
            public UIntPtr PeakJob;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr attrs, int size);
        [DllImport("kernel32.dll")]
        private static extern int CreatePseudoConsole(COORD size, IntPtr input, IntPtr output, uint flags, out IntPtr console);
        [DllImport("kernel32.dll")]
        private static extern void ClosePseudoConsole(IntPtr console);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, uint flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);
        [DllImport("kernel32.dll")]
        private static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(string app, StringBuilder command, IntPtr processAttrs, IntPtr threadAttrs, bool inherit, uint flags, IntPtr env, string cwd, ref STARTUPINFOEX startup, out PROCESSINFO process);
        [DllImport("kernel32.dll")]
        private static extern uint ResumeThread(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint ms);
        [DllImport("kernel32.dll")]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateJobObject(IntPtr attrs, string name);
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int type, ref EXTENDED info, uint length);
        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool TerminateJobObject(IntPtr job, uint exit);

        /// <summary>
        /// Taken by the reader task, the waiter task, Stop, Write, Read and Running, so the flags
        /// and output are seen consistently across threads.
        /// </summary>
        private readonly object gate = new object();
        private IntPtr console;
        private IntPtr process;
        private IntPtr job;
        private StreamWriter input;
        /// <summary>
        /// Accumulated console output, appended by the reader task and capped at the last 1,000,000
        /// characters.
        /// </summary>
        private string output = "";
        /// <summary>
        /// Starts true and is cleared only by the waiter task once the child process has exited.
        /// </summary>
        private bool running = true;
        private bool stopped;
        private bool truncated;
        private bool disposed;
        private int? exitCode;
        private readonly DateTime createdAt = DateTime.UtcNow;
        private CancellationTokenRegistration cancellation;
        private readonly System.Threading.Timer timeout;

        /// <summary>
        /// A `timeoutMs` of zero or less disables the automatic Stop; the default of 600000 ms is
        /// ten minutes.
        /// </summary>
        public NativeTerminal(string command, string cwd, int timeoutMs = 600000) {
            IntPtr inRead = IntPtr.Zero, inWrite = IntPtr.Zero, outRead = IntPtr.Zero, outWrite = IntPtr.Zero;
            IntPtr list = IntPtr.Zero;
            bool initialized = false;
            try {
                // Two anonymous pipes: `inRead`/`inWrite` carry keystrokes to the console,
                // `outRead`/`outWrite` carry its output back.
                if (!CreatePipe(out inRead, out inWrite, IntPtr.Zero, 0) || !CreatePipe(out outRead, out outWrite, IntPtr.Zero, 0)) throw new System.ComponentModel.Win32Exception();
                int error = CreatePseudoConsole(new COORD { X = 120, Y = 30 }, inRead, outWrite, 0, out console);
                if (error != 0) throw new InvalidOperationException("Для терминала требуется Windows 10 версии 1809 или новее.");
                // The pseudoconsole keeps the ends it was given, so this side closes its copies
                // and keeps only `inWrite` and `outRead`.
                CloseHandle(inRead); inRead = IntPtr.Zero;
                CloseHandle(outWrite); outWrite = IntPtr.Zero;
                IntPtr size = IntPtr.Zero;
                // This first call passes no buffer, only to learn the needed size in `size`; its
                // false result is expected and ignored.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
                list = Marshal.AllocHGlobal(size);
                if (!InitializeProcThreadAttributeList(list, 1, 0, ref size)) throw new System.ComponentModel.Win32Exception();
                initialized = true;
                // The list's single attribute hands the pseudoconsole handle to the child, so the
                // shell attaches to it rather than to this process's console.
                if (!UpdateProcThreadAttribute(list, 0, (IntPtr)0x20016, console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero)) throw new System.ComponentModel.Win32Exception();
                var attributes = new STARTUPINFOEX {
                    attributes = list,
                    info = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFOEX)), flags = 256 }
                };
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell/v1.0/powershell.exe");
                // The command is sent as Base64 of its UTF-16LE bytes, which is the form
                // `-EncodedCommand` expects, so quotes and newlines need no escaping.
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
                // The child is created suspended (flag 0x4), so it cannot run or spawn anything
                // before it is assigned to the job below.
                if (!CreateProcess(shell, new StringBuilder(NativeComputer.Quote(shell) + " -NoLogo -NoProfile -EncodedCommand " + encoded), IntPtr.Zero, IntPtr.Zero, false, 0x80000 | 0x400 | 0x4, IntPtr.Zero, cwd, ref attributes, out PROCESSINFO created)) throw new System.ComponentModel.Win32Exception();
                process = created.process;
                job = CreateJobObject(IntPtr.Zero, null);
                var limits = new EXTENDED { Limits = new LIMITS { Flags = 0x2000 } };
                // Any failure here throws, and the catch block's Dispose then cleans up the job
                // and console, plus the process handle still held in `process`.
                if (job == IntPtr.Zero || !SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(EXTENDED))) || !AssignProcessToJobObject(job, process)) throw new System.ComponentModel.Win32Exception();
                // The thread resumes only after the job assignment succeeded; its handle is then
                // closed because nothing else uses it.
                ResumeThread(created.thread);
                CloseHandle(created.thread);
                // Ownership of `inWrite` moves into the SafeFileHandle, so the local is zeroed to
                // keep the finally block from closing it twice.
                input = new StreamWriter(new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(inWrite, true), FileAccess.Write), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
                inWrite = IntPtr.Zero;
                StreamReader reader = new StreamReader(new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(outRead, true), FileAccess.Read), new System.Text.UTF8Encoding(false));
                outRead = IntPtr.Zero;
                // The reader runs until ReadAsync returns 0 or throws, which happens once the
                // console closes; errors are swallowed, and the reader is disposed either way.
                Task.Run(async () => {
                    using (reader) {
                        char[] buffer = new char[4096];
                        try {
                            for (int count; (count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0;) lock (gate) {
                                    output += new string(buffer, 0, count);
                                    // Example: if output reaches 1,003,000 characters, the first
                                    // 3,000 are dropped and `truncated` stays true from then on.
                                    if (output.Length > 1000000) { output = output.Substring(output.Length - 1000000); truncated = true; }
                                }
                        }
                        catch { }
                    }
                });
                // The waiter takes over the handle and closes it once the exit code is read, so
                // Dispose never closes a handle that is still being waited on.
                IntPtr child = process;
                process = IntPtr.Zero;
                Task.Run(() => {
                    WaitForSingleObject(child, uint.MaxValue);
                    GetExitCodeProcess(child, out uint code);
                    lock (gate) { running = false; exitCode = (int)code; }
                    CloseHandle(child);
                });
                // The one-shot timer calls Stop once after `timeoutMs` and never repeats.
                if (timeoutMs > 0) timeout = new System.Threading.Timer(_ => Stop(), null, timeoutMs, Timeout.Infinite);
            }
            catch {
                // Runs the normal teardown on partial state, then rethrows the original exception
                // to the caller.
                Dispose();
                throw;
            }
            finally {
                // Only handles that were not closed or handed off are still nonzero here, so each
                // is closed exactly once.
                foreach (IntPtr handle in new[] { inRead, inWrite, outRead, outWrite }) if (handle != IntPtr.Zero) CloseHandle(handle);
                // The list is deleted only if its second initialization succeeded, and the memory
                // is freed whenever it was allocated.
                if (initialized) DeleteProcThreadAttributeList(list);
                if (list != IntPtr.Zero) Marshal.FreeHGlobal(list);
            }
        }

        /// <summary>
        /// Cancelling the token calls Stop; the registration is released in Dispose.
        /// </summary>
        public void Link(System.Threading.CancellationToken token) {
            cancellation = token.Register(Stop);
        }

        public DateTime CreatedAt { get { return createdAt; } }
        /// <summary>
        /// Reports false once the shell has exited or the terminal has been disposed.
        /// </summary>
        public bool Running { get { lock (gate) return running && !disposed; } }

        /// <summary>
        /// Text goes to the console's input as UTF-8 without a BOM and is flushed on every call;
        /// this throws once the shell has ended.
        /// </summary>
        public void Write(string text) {
            lock (gate) {
                if (!running || disposed) throw new InvalidOperationException("Команда завершилась.");
                input.Write(text);
            }
        }

        /// <summary>
        /// Returns a snapshot taken under the lock, with `id` passed through; only the last 38,000
        /// characters are included, even when more is buffered.
        /// </summary>
        public object Read(string id) {
            lock (gate) return new {
                id,
                running,
                exitCode,
                stopped,
                truncated,
                output = output.Length > 38000 ? output.Substring(output.Length - 38000) : output
            };
        }

        /// <summary>
        /// Does nothing after exit or disposal; otherwise it kills every process in the job with
        /// code 130, which the waiter then records as `exitCode`.
        /// </summary>
        public void Stop() {
            lock (gate) {
                if (disposed || !running) return;
                stopped = true;
                if (job != IntPtr.Zero) TerminateJobObject(job, 130);
            }
        }

        /// <summary>
        /// Stop is called before `disposed` is set, because Stop returns early once the instance is
        /// disposed.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            Stop();
            disposed = true;
            if (timeout != null) timeout.Dispose();
            cancellation.Dispose();
            if (input != null) input.Dispose();
            if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; }
            if (console != IntPtr.Zero) { ClosePseudoConsole(console); console = IntPtr.Zero; }
            // After a successful constructor `process` is already zero, since the waiter owns the
            // handle; it is nonzero only when construction failed before the handoff.
            if (process != IntPtr.Zero) { CloseHandle(process); process = IntPtr.Zero; }
        }
    }

    /// <summary>
    /// Plain field holder with no logic of its own; every field is public and assigned by callers.
    /// </summary>
    public class UpdateRequest { public string installer, sha256, version, installRoot, profile; public long size; public int releaseSequence, hostPid, backendPid; }

    /// <summary>
    /// A window that shows a splash with status text and cannot be closed by the user until
    /// Complete is called.
    /// </summary>
    internal sealed class UpdateLoadingWindow : ChromeWindow {
        private bool completed;
        private readonly BrandSplash splash = new BrandSplash();

        internal UpdateLoadingWindow() {
            Text = "WELVITIA — обновление";
            Size = new Size(640, 480);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Back.Visible = false;
            Forward.Visible = false;
            SetCloseEnabled(false);
            Content.Controls.Add(splash);
            splash.SetStatus("Проверяем обновление", "WELVITIA откроется после установки");
        }

        internal void SetStatus(string heading, string description) {
            splash.SetStatus(heading, description);
        }

        /// <summary>
        /// `completed` must be set before Close, or OnFormClosing would cancel the close.
        /// </summary>
        internal void Complete() {
            completed = true;
            Close();
        }

        /// <summary>
        /// Cancels every close request, including the title bar button, until Complete has run.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (!completed) e.Cancel = true;
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Owns a background STA thread that runs its own message loop, so the window keeps repainting
    /// while the calling thread is busy.
    /// </summary>
    internal sealed class UpdateProgress : IDisposable {
        private readonly Thread thread;
        private readonly ManualResetEvent started = new ManualResetEvent(false);
        private UpdateLoadingWindow window;
        private Exception failure;
        /// <summary>
        /// Volatile because it is written by the caller's thread and read in the window thread's
        /// Shown handler.
        /// </summary>
        private volatile bool stopping;

        /// <summary>
        /// The constructor blocks until the window is shown, the window thread fails, or 5000 ms
        /// pass.
        /// </summary>
        public UpdateProgress() {
            thread = new Thread(delegate() {
                try {
                    using (UpdateLoadingWindow loading = new UpdateLoadingWindow()) {
                        window = loading;
                        loading.Shown += delegate(object sender, EventArgs e) {
                            // If Dispose already ran, for example after the 5-second timeout, the
                            // window closes as soon as it appears instead of signalling.
                            if (stopping) { loading.Complete(); return; }
                            started.Set();
                        };
                        Application.Run(loading);
                    }
                } catch (Exception error) {
                    failure = error;
                    // The event is not signalled after stopping, because Dispose may already have
                    // released it.
                    if (!stopping) started.Set();
                }
            });
            thread.Name = "WELVITIA update display";
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!started.WaitOne(5000)) { Dispose(); throw new TimeoutException("Не удалось открыть окно обновления"); }
            // A failure raised on the window thread is rethrown here as the inner exception of an
            // IOException.
            if (failure != null) { Dispose(); throw new IOException("Не удалось открыть окно обновления", failure); }
        }

        /// <summary>
        /// Returns silently if the window is not ready yet; otherwise the update is posted to the
        /// window's thread without waiting for it.
        /// </summary>
        public void SetStatus(string heading, string description) {
            UpdateLoadingWindow target = window;
            if (target == null || target.IsDisposed || !target.IsHandleCreated) return;
            // BeginInvoke can throw if the handle is destroyed between the check and the call, so
            // that case is ignored.
            try { target.BeginInvoke(new Action(delegate() { if (!target.IsDisposed) target.SetStatus(heading, description); })); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs only once; Complete is posted to the window thread, which ends Application.Run and
        /// lets the thread exit.
        /// </summary>
        public void Dispose() {
            if (stopping) return;
            stopping = true;
            UpdateLoadingWindow target = window;
            if (target != null && !target.IsDisposed && target.IsHandleCreated) {
                try { target.BeginInvoke(new Action(delegate() { target.Complete(); })); }
                catch (InvalidOperationException) { }
            }
            if (thread != null && thread.IsAlive) thread.Join(5000);
            // The event is released only after the window thread has ended, because that thread
            // may still call Set on it.
            if (thread == null || !thread.IsAlive) started.Dispose();
        }
    }

}
