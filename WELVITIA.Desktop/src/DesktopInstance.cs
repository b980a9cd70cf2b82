using System;
using System.Threading;

namespace PrinoTix {
    /// <summary>
    /// The first copy holds the named mutex for as long as it runs, so the updater cannot take it
    /// while the app is open, and owns the auto-reset event that MainWindow's timer polls. A later
    /// copy is not primary; ActivateExisting sets that event. An abandoned mutex still counts as
    /// held, so a crashed earlier copy does not block the next one.
    /// </summary>
    public sealed class DesktopInstance : IDisposable {
        readonly Mutex mutex;
        bool disposed;
        public bool IsPrimary { get; private set; }
        public EventWaitHandle Activation { get; private set; }

        /// <summary>
        /// global chooses the Global\ namespace, shared by all sessions, over the session's Local\.
        /// </summary>
        public static string MutexName(bool global) {
            return (global ? "Global\\" : "Local\\") + "WELVITIA.Desktop";
        }

        public DesktopInstance(bool global) {
            mutex = new Mutex(false, MutexName(global));
            try { IsPrimary = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { IsPrimary = true; }
            Activation = new EventWaitHandle(false, EventResetMode.AutoReset, MutexName(global) + ".Activate");
        }

        public void ActivateExisting() {
            Activation.Set();
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            if (IsPrimary) mutex.ReleaseMutex();
            mutex.Dispose();
            Activation.Dispose();
        }
    }
}
