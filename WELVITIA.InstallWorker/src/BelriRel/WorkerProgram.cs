/*
 * Command-line entry point for the worker, which turns each outcome into a process exit code.
 * "runtime" reports WebView2 availability as 0 or 4 without needing a destination. Every other
 * verb parses the destination and fails with code 7 while the application runs from it, and
 * "check" stops after that test. "install" and "uninstall" find the setup parent, either from
 * /PARENT= or from the real parent process. They then take a per-user named mutex so only one
 * setup runs at a time, and call WorkerTransaction with a checkpoint. Any exception is written to
 * a temp log, and the exit code is SetupFailure.Code or 1.
 */
using System;
using System.Security.Principal;
using System.Threading;

namespace BelriRel
{
    internal static class WorkerProgram
    {
        /// <summary>
        /// Returns the remainder of the first argument that starts with prefix, ignoring case, or
        /// null if none does. For example, "/startup=1" with "/STARTUP=" gives "1". args[0] is
        /// scanned too.
        /// </summary>
        private static string Option(string[] args, string prefix)
        {
            foreach (var arg in args)
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return arg.Substring(prefix.Length);
            return null;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0) throw new System.IO.InvalidDataException("Worker operation required");
                if (args[0] == "runtime") return NativeSetupChecks.HasRuntime() ? 0 : 4;
                string root = InstallerEngine.ParseDestination(args);
                NativeSetupChecks.AssertNotRunning(root);
                if (args[0] == "check") return 0;
                if (args[0] != "install" && args[0] != "uninstall") throw new System.IO.InvalidDataException("Unknown Worker operation");
                string parentText = Option(args, "/PARENT=");
                int parentId;
                if (parentText == null) parentId = NativeSetupChecks.ParentProcessId();
                else if (!int.TryParse(parentText, out parentId)) throw new System.IO.InvalidDataException("Invalid setup parent");
                // The user SID in the mutex name scopes the lock to each user.
                string userSid = WindowsIdentity.GetCurrent().User.Value;
                using (var parent = new SetupParent(parentId))
                using (var setupLock = new Mutex(false, @"Local\WELVITIA.Setup." + userSid))
                {
                    bool owned;
                    // WaitOne(0) does not block, so a second setup fails at once. An abandoned
                    // mutex still counts as acquired.
                    try { owned = setupLock.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new SetupFailure(7, "Установка WELVITIA уже выполняется.");
                    try
                    {
                        var integration = WindowsInstallationIntegration.CurrentUser();
                        // Every checkpoint fails if the setup parent has exited or if the
                        // application has been started again from root.
                        Action checkpoint = delegate { parent.Check(); NativeSetupChecks.AssertNotRunning(root); };
                        if (args[0] == "install")
                        {
                            string startup = Option(args, "/STARTUP=");
                            // Only "0", "1" or an absent option are accepted. Absent becomes null,
                            // which keeps the current startup choice.
                            if (startup != null && startup != "0" && startup != "1") throw new System.IO.InvalidDataException("Invalid startup choice");
                            WorkerTransaction.Install(root, Option(args, "/SOURCE="), InstallerEngine.ReadInfo(), startup == null ? (bool?)null : startup == "1", integration, checkpoint);
                        }
                        else WorkerTransaction.Uninstall(root, integration, checkpoint);
                    }
                    finally { setupLock.ReleaseMutex(); }
                }
                return 0;
            }
            catch (Exception ex)
            {
                string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WELVITIA-install-" + Guid.NewGuid().ToString("N") + ".log");
                var detail = new System.Text.StringBuilder(ex.ToString());
                // Adds the rollback details that WorkerTransaction.Run stores in ex.Data, when
                // they are present.
                foreach (string key in new[] { "BackupDirectory", "StateRollbackFailure" })
                    if (ex.Data[key] != null) detail.AppendLine().Append(key).Append(": ").Append(ex.Data[key]);
                // A failure to write the log is ignored, so the exit code is still returned.
                try
                {
                    System.IO.File.WriteAllText(log, detail.ToString(), System.Text.Encoding.UTF8);
                    Console.Error.WriteLine("Диагностика: " + log);
                    if (ex.Data["BackupDirectory"] != null) Console.Error.WriteLine("Резервная копия: " + ex.Data["BackupDirectory"]);
                }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                var failure = ex as SetupFailure;
                return failure == null ? 1 : failure.Code;
            }
        }
    }
}
