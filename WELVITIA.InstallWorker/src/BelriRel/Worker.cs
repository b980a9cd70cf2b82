/*
 * Installs or removes an application directory together with its per-user Windows integration, and
 * undoes everything if any step fails. That integration is an uninstall registry entry, three
 * shortcuts and a startup opt-out marker file. WorkerTransaction.Run validates the root and
 * captures the current integration state. It then hands a change delegate and a verify delegate to
 * PrinoTix.ApplicationFiles.ReplaceWithRollback. If that call throws, the captured state is
 * restored and the temp backup path is attached to the exception. A caller-supplied checkpoint is
 * called between steps so the work can stop part way. NativeSetupChecks uses Win32 process calls
 * and the WebView2 loader to find the setup parent, detect the runtime, and find running copies of
 * the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace BelriRel
{
    /// <summary>
    /// Pairs a captured InstallationState with the marker file's raw bytes, attributes and UTC
    /// timestamps, so Restore can put both back exactly as they were at capture.
    /// </summary>
    public sealed class IntegrationSnapshot
    {
        private readonly InstallationState state;
        private readonly string marker;
        /// <summary>
        /// Null means no marker existed at capture. Restore then deletes any marker found instead
        /// of writing one.
        /// </summary>
        private readonly byte[] bytes;
        private readonly FileAttributes attributes;
        private readonly DateTime created;
        private readonly DateTime modified;

        public IntegrationSnapshot(InstallationState state, string marker)
        {
            this.state = state;
            this.marker = marker;
            if (File.Exists(marker))
            {
                // A marker that is a reparse point makes capture throw, so no snapshot is taken
                // and no change is made.
                if ((File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Autostart marker is a link");
                bytes = File.ReadAllBytes(marker);
                attributes = File.GetAttributes(marker);
                created = File.GetCreationTimeUtc(marker);
                modified = File.GetLastWriteTimeUtc(marker);
            }
        }

        /// <summary>
        /// Keeps a copy on disk under the backup directory. A copy of the marker is written as
        /// autostart.off only when one existed at capture.
        /// </summary>
        public void Save(string directory)
        {
            state.Save(directory);
            if (bytes != null)
                File.WriteAllBytes(Path.Combine(directory, "autostart.off"), bytes);
        }

        public void Restore()
        {
            // Both restore steps run even when the first fails. All errors are gathered and thrown
            // together at the end.
            var errors = new List<Exception>();
            try { state.Restore(); }
            catch (Exception ex) { errors.Add(ex); }
            try
            {
                // Checked again at restore time so that writing or deleting the marker does not
                // act through a link created since capture.
                if (File.Exists(marker) && (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Autostart marker became a link");
                if (bytes == null)
                {
                    if (File.Exists(marker)) File.Delete(marker);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(marker));
                    File.WriteAllBytes(marker, bytes);
                    // Timestamps are set after the write because the write itself updates the
                    // last-write time. Attributes are applied last.
                    File.SetCreationTimeUtc(marker, created);
                    File.SetLastWriteTimeUtc(marker, modified);
                    File.SetAttributes(marker, attributes);
                }
            }
            catch (Exception ex) { errors.Add(ex); }
            if (errors.Count > 0) throw new AggregateException("Registration, shortcuts or startup preference could not be restored", errors);
        }
    }

    /// <summary>
    /// Holds the uninstall key name, three shortcut paths and the full marker path. Index 2 is
    /// treated everywhere as the startup shortcut, which is created with the autostart arguments.
    /// Indexes 0 and 1 are plain application shortcuts.
    /// </summary>
    public class WindowsInstallationIntegration
    {
        private readonly string keyName;
        private readonly string[] links;
        private readonly string marker;

        public WindowsInstallationIntegration(string keyName, string[] links, string marker)
        {
            // Exactly three entries are required because Register, Verify and AssertOwnership
            // index links[0] to links[2] directly.
            if (links == null || links.Length != 3) throw new ArgumentException("Three application shortcuts required");
            this.keyName = keyName;
            // Copying the array means later changes to the caller's array cannot change which
            // files are handled.
            this.links = (string[])links.Clone();
            this.marker = Path.GetFullPath(marker);
            InstallationState.Capture(keyName, links);
        }

        /// <summary>
        /// Builds the per-user instance: desktop, Start menu Programs and Startup shortcuts in that
        /// order, and a marker under the user profile.
        /// </summary>
        public static WindowsInstallationIntegration CurrentUser()
        {
            return new WindowsInstallationIntegration(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELVITIA",
                new[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WELVITIA.lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "WELVITIA.lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "WELVITIA.lnk")
                },
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".welvitia", "autostart.off"));
        }

        /// <summary>
        /// Each call takes a fresh snapshot of the registry, shortcuts and marker as they are now.
        /// </summary>
        public IntegrationSnapshot Capture()
        {
            return new IntegrationSnapshot(InstallationState.Capture(keyName, links), marker);
        }

        /// <summary>
        /// Creates (write true) or only checks (write false) a shortcut through late-bound
        /// WScript.Shell COM calls. Both modes then require the file to exist and be non-empty, a
        /// TargetPath equal to root\WELVITIA.Desktop.exe ignoring case, and Arguments that match
        /// exactly. For example, Link(links[2], @"C:\Apps\W", true, false) passes only for a
        /// shortcut to C:\Apps\W\WELVITIA.Desktop.exe with arguments "ui --autostart".
        /// </summary>
        private static void Link(string file, string root, bool startup, bool write)
        {
            object shell = null, shortcut = null;
            try
            {
                if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Shortcut is a link");
                // Write mode creates the parent folder. Check mode requires the shortcut to exist
                // already, so a missing one fails here rather than being read as an unsaved
                // object.
                if (write)
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                else if (!File.Exists(file))
                    throw new IOException("Application shortcut missing");
                // Passing true makes a missing WScript.Shell ProgID throw instead of returning
                // null.
                var type = Type.GetTypeFromProgID("WScript.Shell", true);
                shell = Activator.CreateInstance(type);
                shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
                var shortcutType = shortcut.GetType();
                var target = Path.Combine(root, "WELVITIA.Desktop.exe");
                var arguments = startup ? "ui --autostart" : "";
                if (write)
                {
                    shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                    shortcutType.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { arguments });
                    shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { root });
                    shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { Path.Combine(root, "welvitia.ico") + ",0" });
                    shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                }
                // Any mismatch, including a zero-length file, throws IOException. The caller's
                // transaction then rolls back.
                if (!File.Exists(file) || new FileInfo(file).Length == 0 ||
                    !string.Equals(Convert.ToString(shortcutType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null)), target, StringComparison.OrdinalIgnoreCase) ||
                    Convert.ToString(shortcutType.InvokeMember("Arguments", BindingFlags.GetProperty, null, shortcut, null)) != arguments)
                    throw new IOException("Shortcut verification failed");
            }
            finally
            {
                // Runs in finally, so the COM objects are released even when creation or
                // verification throws.
                if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
                if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// Writes the uninstall entry in the 64-bit HKCU view, then the two application shortcuts,
        /// then applies startup. Startup true creates the startup shortcut and deletes the marker.
        /// False deletes that shortcut and writes the marker. Null keeps the user's current choice
        /// and rewrites the startup shortcut only if one already exists.
        /// </summary>
        public virtual void Register(string root, string version, bool? startup)
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = hive.CreateSubKey(keyName))
            {
                if (key == null) throw new IOException("Cannot create application registration");
                key.SetValue("DisplayName", "WELVITIA");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "WELVITIA Cloud");
                key.SetValue("DisplayIcon", Path.Combine(root, "WELVITIA.Desktop.exe"));
                key.SetValue("InstallLocation", root);
                // The path is quoted so that an install root containing spaces still yields a
                // runnable command.
                key.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall.exe") + "\"");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Flush is called before the key is disposed and shortcuts are made, so the
                // registration is committed first.
                key.Flush();
            }
            Link(links[0], root, false, true);
            Link(links[1], root, false, true);
            if (startup == true) { Link(links[2], root, true, true); if (File.Exists(marker)) File.Delete(marker); }
            else if (startup == false) { if (File.Exists(links[2])) File.Delete(links[2]); Directory.CreateDirectory(Path.GetDirectoryName(marker)); File.WriteAllText(marker, "1"); }
            else if (File.Exists(links[2])) Link(links[2], root, true, true);
        }

        /// <summary>
        /// Mirrors Register and checks its results without changing anything. When startup is null,
        /// the marker is not checked at all.
        /// </summary>
        public virtual void Verify(string root, string version, bool? startup)
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = hive.OpenSubKey(keyName))
            {
                // These comparisons use != and so are case-sensitive, unlike the shortcut checks.
                // Root must therefore be passed in the same form Register received.
                if (key == null || Convert.ToString(key.GetValue("DisplayName")) != "WELVITIA" ||
                    Convert.ToString(key.GetValue("DisplayVersion")) != version ||
                    Convert.ToString(key.GetValue("InstallLocation")) != root ||
                    Convert.ToString(key.GetValue("UninstallString")) != "\"" + Path.Combine(root, "Uninstall.exe") + "\"")
                    throw new IOException("Application registration verification failed");
            }
            Link(links[0], root, false, false);
            Link(links[1], root, false, false);
            // With a null choice, the startup shortcut is checked only if it exists, matching
            // Register's keep-as-is branch.
            if (startup == true || (startup == null && File.Exists(links[2]))) Link(links[2], root, true, false);
            if (startup == false && File.Exists(links[2])) throw new IOException("Startup shortcut was not removed");
            if (startup == false && !File.Exists(marker)) throw new IOException("Startup opt-out was not saved");
            if (startup == true && File.Exists(marker)) throw new IOException("Startup preference was not applied");
        }

        /// <summary>
        /// Refuses to uninstall when the registry records a different install location. A missing
        /// key or a blank value passes. The recorded path is normalized and its trailing separator
        /// trimmed. For example, "D:\Apps\W\" matches a root of "d:\apps\w". Shortcuts that exist
        /// must point into root, and links[2] must also carry the autostart arguments.
        /// </summary>
        public void AssertOwnership(string root)
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            using (var key = hive.OpenSubKey(keyName))
            {
                var recorded = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!string.IsNullOrWhiteSpace(recorded) &&
                    !string.Equals(Path.GetFullPath(recorded).TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("This uninstaller belongs to a different installation. Use the uninstaller from the current WELVITIA directory.");
            }
            foreach (var link in links)
                if (File.Exists(link)) Link(link, root, link == links[2], false);
        }

        /// <summary>
        /// Deletes each shortcut and confirms it is gone, then deletes the whole uninstall key
        /// tree. Passing false means an already missing key does not throw. Afterwards it checks
        /// that the key no longer opens.
        /// </summary>
        public virtual void Remove()
        {
            foreach (var link in links)
            {
                // Throwing here can leave earlier shortcuts already deleted. Run's snapshot
                // restore then puts them back.
                if (File.Exists(link) && (File.GetAttributes(link) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Application shortcut became a link");
                if (File.Exists(link)) File.Delete(link);
                if (File.Exists(link)) throw new IOException("Application shortcut could not be removed");
            }
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                hive.DeleteSubKeyTree(keyName, false);
                using (var key = hive.OpenSubKey(keyName))
                    if (key != null) throw new IOException("Application registration could not be removed");
            }
        }
    }

    public static class WorkerTransaction
    {
        /// <summary>
        /// Returns lowercase hex with no separators. For example, bytes AB 01 become "AB-01" from
        /// BitConverter, then "ab01".
        /// </summary>
        private static string Hash(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Order matters here. The root is validated, the checkpoint is called before anything is
        /// touched, and the integration snapshot is saved to a unique temp directory. Only after
        /// that does ReplaceWithRollback run change and then verify. On failure the original
        /// exception is rethrown with its stack intact. A restore error is recorded in ex.Data
        /// instead of replacing the original exception, and the backup is kept for diagnosis.
        /// </summary>
        private static void Run(string root, WindowsInstallationIntegration integration, Action checkpoint, Action change, Action verify)
        {
            root = InstallerEngine.ValidateDestination(root);
            checkpoint();
            string backup = Path.Combine(Path.GetTempPath(), "WELVITIA-recovery-" + Guid.NewGuid().ToString("N"));
            var snapshot = integration.Capture();
            snapshot.Save(Path.Combine(backup, "system-state"));
            bool replaced = false;
            try
            {
                // ReplaceWithRollback receives the same backup directory that already holds
                // system-state.
                PrinoTix.ApplicationFiles.ReplaceWithRollback(root, backup, delegate
                {
                    checkpoint();
                    change();
                }, delegate
                {
                    // The checkpoint is called before and after verify, so a parent that exits or
                    // an application started during verification still fails the transaction.
                    checkpoint();
                    verify();
                    checkpoint();
                }, null, null);
                replaced = true;
            }
            catch (Exception ex)
            {
                try { snapshot.Restore(); }
                catch (Exception restoreError) { ex.Data["StateRollbackFailure"] = restoreError.ToString(); }
                ex.Data["BackupDirectory"] = backup;
                throw;
            }
            finally
            {
                // The backup is deleted only after success. A failed deletion is ignored and
                // leaves the temp directory behind.
                if (replaced)
                {
                    try { Directory.Delete(backup, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Validates both paths and rejects overlap by comparing with a trailing separator. C:\A\W
        /// with C:\A\W\src is rejected, but C:\A\W2 with C:\A\W is not. The manifest must list
        /// exactly 10 files, and the source is verified against it before anything changes.
        /// Uninstall.exe is hashed in the source so the copied file can be compared after
        /// replacement.
        /// </summary>
        public static void Install(string root, string source, PayloadInfo info, bool? startup, WindowsInstallationIntegration integration, Action checkpoint)
        {
            root = InstallerEngine.ValidateDestination(root);
            source = InstallerEngine.ValidateDestination(source);
            checkpoint();
            if (string.Equals(root, source, StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                root.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Installation source and destination overlap");
            if (info == null || info.files == null || info.files.Length != 10)
                throw new InvalidDataException("Application manifest missing");
            InstallerEngine.VerifyInstallation(source, info.files);
            string uninstallSource = Path.Combine(source, "Uninstall.exe");
            if (!File.Exists(uninstallSource) || new FileInfo(uninstallSource).Length == 0 || (File.GetAttributes(uninstallSource) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Uninstaller missing or linked");
            string uninstallHash = Hash(uninstallSource);
            Run(root, integration, checkpoint, delegate
            {
                // Copies every name in ApplicationFiles.Files and overwrites existing files. Each
                // copy is preceded by a checkpoint, so cancellation can interrupt part way and
                // trigger rollback.
                foreach (string relative in PrinoTix.ApplicationFiles.Files)
                {
                    checkpoint();
                    string destination = Path.Combine(root, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(Path.Combine(source, relative), destination, true);
                }
                checkpoint();
                // Registration follows the copy so the registry entry and shortcuts point at files
                // already in place.
                integration.Register(root, info.version, startup);
            }, delegate
            {
                // The destination is verified against the same manifest records used for the
                // source.
                InstallerEngine.VerifyInstallation(root, info.files);
                if (Hash(Path.Combine(root, "Uninstall.exe")) != uninstallHash)
                    throw new InvalidDataException("Uninstaller verification failed");
                integration.Verify(root, info.version, startup);
            });
        }

        /// <summary>
        /// Ownership is checked before Run, so an uninstaller started for another directory fails
        /// before any backup or deletion. Change deletes each listed file and then removes the
        /// integration. Verify only checks that no listed file remains.
        /// </summary>
        public static void Uninstall(string root, WindowsInstallationIntegration integration, Action checkpoint)
        {
            root = InstallerEngine.ValidateDestination(root);
            integration.AssertOwnership(root);
            Run(root, integration, checkpoint, delegate
            {
                foreach (string relative in PrinoTix.ApplicationFiles.Files)
                {
                    checkpoint();
                    string file = Path.Combine(root, relative);
                    if (File.Exists(file)) File.Delete(file);
                }
                checkpoint();
                integration.Remove();
            }, delegate
            {
                foreach (string relative in PrinoTix.ApplicationFiles.Files)
                    if (File.Exists(Path.Combine(root, relative))) throw new IOException("Application file could not be removed: " + relative);
            });
            // Runs only after Run succeeds. Directory.Delete with false removes a folder only when
            // it is empty, so a folder still holding other files is kept and the error is ignored.
            // Subfolders are removed first so that root can become empty.
            foreach (string child in new[] { "backend", "licenses" })
                try { Directory.Delete(Path.Combine(root, child), false); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            try { Directory.Delete(root, false); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Holds the setup parent's Process. Check throws OperationCanceledException once that process
    /// has exited, which is how the checkpoint cancels the work.
    /// </summary>
    public sealed class SetupParent : IDisposable
    {
        private readonly Process parent;
        public SetupParent(int id)
        {
            if (id <= 0) throw new ArgumentException("Setup process required");
            parent = Process.GetProcessById(id);
            // Reading Handle makes the Process object open and keep a handle to the parent while
            // it is known to be running. Later HasExited calls go through that object.
            var unusedHandle = parent.Handle;
            // Fails at construction if the parent has already exited.
            Check();
        }
        public void Check()
        {
            if (parent.HasExited) throw new OperationCanceledException("Parent setup exited; installation cancelled");
        }
        public void Dispose() { parent.Dispose(); }
    }

    public static class NativeSetupChecks
    {
        /// <summary>
        /// Sequential Unicode layout for Process32FirstW and Process32NextW. The name field is a
        /// fixed 260-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry
        {
            public uint size;
            public uint usage;
            public uint id;
            public UIntPtr heap;
            public uint module;
            public uint threads;
            public uint parent;
            public int priority;
            public uint flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string name;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint id);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        [DllImport("WebView2Loader.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetAvailableCoreWebView2BrowserVersionString(string folder, out IntPtr version);

        /// <summary>
        /// Walks a process snapshot until it finds the entry for this process, then returns its
        /// parent id. The range check keeps the uint within int. If no entry matches, it throws.
        /// The snapshot handle is closed in finally on every path.
        /// </summary>
        public static int ParentProcessId()
        {
            IntPtr snapshot = CreateToolhelp32Snapshot(0x00000002, 0);
            if (snapshot == new IntPtr(-1)) throw new IOException("Cannot inspect setup parent");
            try
            {
                int current;
                using (var process = Process.GetCurrentProcess()) current = process.Id;
                // size must hold the structure's size before Process32FirstW is called.
                var entry = new ProcessEntry { size = (uint)Marshal.SizeOf(typeof(ProcessEntry)) };
                if (Process32FirstW(snapshot, ref entry)) do
                {
                    if (entry.id == current && entry.parent > 0 && entry.parent <= int.MaxValue) return (int)entry.parent;
                } while (Process32NextW(snapshot, ref entry));
                throw new IOException("Setup parent not found");
            }
            finally { CloseHandle(snapshot); }
        }

        /// <summary>
        /// Returns true only when the loader call returns a non-negative result and a non-empty
        /// version string. A missing loader DLL, an architecture mismatch or a missing export all
        /// count as no runtime. The returned string is freed with FreeCoTaskMem in finally.
        /// </summary>
        public static bool HasRuntime()
        {
            IntPtr version = IntPtr.Zero;
            try
            {
                return GetAvailableCoreWebView2BrowserVersionString(null, out version) >= 0 &&
                    version != IntPtr.Zero && !string.IsNullOrWhiteSpace(Marshal.PtrToStringUni(version));
            }
            catch (DllNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            finally { if (version != IntPtr.Zero) Marshal.FreeCoTaskMem(version); }
        }

        /// <summary>
        /// For every process with one of the three names, reads its image path and throws
        /// SetupFailure 7 when it runs from root or root\backend. Copies running elsewhere are
        /// ignored. For example, C:\Apps\W\backend\welvitia-backend.exe with root C:\Apps\W matches
        /// the backend directory and fails.
        /// </summary>
        public static void AssertNotRunning(string root)
        {
            root = InstallerEngine.ValidateDestination(root);
            foreach (string name in new[] { "WELVITIA.Desktop", "WELVITIA.Update", "welvitia-backend" })
                foreach (var process in Process.GetProcessesByName(name))
                    using (process)
                    {
                        IntPtr handle = OpenProcess(0x1000, false, process.Id);
                        // A process that cannot be opened is skipped only if it has exited or is
                        // no longer associated. Otherwise it fails, because its location cannot be
                        // checked.
                        if (handle == IntPtr.Zero)
                        {
                            try { if (process.HasExited) continue; }
                            catch (InvalidOperationException) { continue; }
                            throw new SetupFailure(7, "Не удалось проверить, закрыта ли WELVITIA. Закройте приложение и повторите попытку.");
                        }
                        try
                        {
                            // The buffer holds 32768 characters. The call treats size as the
                            // buffer length on input and sets it to the written length on output.
                            int size = 32768;
                            StringBuilder path = new StringBuilder(size);
                            if (!QueryFullProcessImageName(handle, 0, path, ref size)) throw new SetupFailure(7, "Не удалось проверить процессы WELVITIA.");
                            string image = path.ToString();
                            // The \\?\ prefix is removed so that GetFullPath and GetDirectoryName
                            // work on an ordinary path.
                            if (image.StartsWith(@"\\?\", StringComparison.Ordinal)) image = image.Substring(4);
                            string directory = Path.GetDirectoryName(Path.GetFullPath(image));
                            if (string.Equals(directory, root, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(directory, Path.Combine(root, "backend"), StringComparison.OrdinalIgnoreCase))
                                throw new SetupFailure(7, "Закройте WELVITIA и повторите попытку.");
                        }
                        finally { CloseHandle(handle); }
                    }
        }

        /// <summary>
        /// Asks each WELVITIA.Desktop that runs from root to close its window, then waits up to
        /// 30 s for the WELVITIA processes of root to end. The last check is AssertNotRunning, so a
        /// process that stays still fails with code 7.
        /// </summary>
        public static void CloseAndWait(string root)
        {
            // The normalized root is compared with each process's module directory. Only processes
            // in root itself are asked to close.
            string full = InstallerEngine.ValidateDestination(root);
            foreach (var process in Process.GetProcessesByName("WELVITIA.Desktop"))
                using (process)
                {
                    // A process that has exited or cannot be inspected is not asked; the wait
                    // below still counts it.
                    try { if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), full, StringComparison.OrdinalIgnoreCase)) process.CloseMainWindow(); }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            // Polls every 250 ms and returns on the first check that passes. A failed check inside
            // the loop is swallowed until the 30 s run out.
            for (var waited = Stopwatch.StartNew(); waited.ElapsedMilliseconds < 30000; System.Threading.Thread.Sleep(250))
            {
                try { AssertNotRunning(root); return; }
                catch (SetupFailure) { }
            }
            AssertNotRunning(root);
        }
    }
}
