/*
 * Exercises the install worker's pieces: destination checks, verification of installed files
 * against hashed records, progress parsing, capture and restore of registry values and shortcuts,
 * package path rules, file replacement with rollback, and the worker program run as a child
 * process. Each instance writes real files under two folders, one made from a drive-style path and
 * one in the system temp folder, and Dispose deletes both. Registry tests use uniquely named keys
 * under the current user's uninstall area and remove them afterwards. Hash, Payload, Link and Run
 * also serve the updater tests.
 */
extern alias worker;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;
using worker::BelriRel;
using ApplicationFiles = worker::PrinoTix.ApplicationFiles;
using ApplicationRollbackException = worker::PrinoTix.ApplicationRollbackException;

namespace WELVITIA.Tests {
    /// <summary>
    /// The install worker's rules, through the classes that WorkerProgram joins. A path such as
    /// "C:/x" resolves under the current folder here, so the destinations are made there.
    /// </summary>
    public class WorkerTests : IDisposable {
        /// <summary>
        /// The raw string is what InstallerEngine receives, while the constructor and Dispose work
        /// on its full path, so both name one folder.
        /// </summary>
        readonly string drive = "C:/welvitia-tests/" + Guid.NewGuid().ToString("N");
        readonly string temp = Path.Combine(Path.GetTempPath(), "welvitia-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The constructor makes both folders, so Dispose can delete them without checking that
        /// they exist.
        /// </summary>
        public WorkerTests() { Directory.CreateDirectory(Path.GetFullPath(drive)); Directory.CreateDirectory(temp); }
        public void Dispose() { Directory.Delete(Path.GetFullPath(drive), true); Directory.Delete(temp, true); }

        /// <summary>
        /// Returns the SHA-256 of the file as 64 lowercase hex characters, with BitConverter's
        /// dashes removed; this is the form the records and update requests carry.
        /// </summary>
        internal static string Hash(string file) {
            using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Writes the ten payload files under root and returns their records.</summary>
        internal static FileRecord[] Payload(string root) {
            // Uninstall.exe is left out of the written files; each other name gets text that
            // contains the name itself, and its record holds the relative name, hash and byte
            // length.
            return ApplicationFiles.Files.Where(name => name != "Uninstall.exe").Select(name => {
                string file = Path.Combine(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "content of " + name);
                return new FileRecord { path = name, sha256 = Hash(file), size = new FileInfo(file).Length };
            }).ToArray();
        }

        internal static void Link(string target, string link) {
            // Creates a symbolic link with the ln command, so these tests need a host that has it;
            // a nonzero exit fails the test at once.
            using (var process = Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"")) { process.WaitForExit(); Assert.Equal(0, process.ExitCode); }
        }

        [Fact]
        public void ValidateDestinationRefusesUnsafePathsAndNormalisesGoodOnes() {
            // Refused in turn: a relative path, a drive-relative path, a segment ending in a dot,
            // a segment ending in a space, a UNC share and an empty string.
            foreach (string bad in new[] { "Apps/WELVITIA", "C:foo", "C:/Apps/name./x", "C:/Apps/name /x", @"\\server\share\WELVITIA", "" })
                Assert.Throws<InvalidDataException>(() => InstallerEngine.ValidateDestination(bad));
            string full = InstallerEngine.ValidateDestination(drive + "/WELVITIA/");
            Assert.Equal(Path.GetFullPath(drive + "/WELVITIA"), full);
            Assert.True(Path.IsPathRooted(full));
            Directory.CreateDirectory(Path.Combine(temp, "target"));
            // The link sits above the install folder in the destination's path, so a symbolic link
            // anywhere in its ancestry must be refused with a message that mentions a link.
            string link = Path.Combine(Path.GetFullPath(drive), "linked");
            Link(Path.Combine(temp, "target"), link);
            var error = Assert.Throws<InvalidDataException>(() => InstallerEngine.ValidateDestination(drive + "/linked/WELVITIA"));
            Assert.Contains("link", error.Message);
        }

        [Fact]
        public void VerifyInstallationNamesTheFileThatDiffersAndComparesTheWholeList() {
            string root = Path.GetFullPath(drive);
            var records = Payload(root);
            // With the third argument true, the check also compares the whole installed list with
            // the records: an extra receipt naming more files or one dropped record fails, while
            // calls without it still catch a changed file.
            InstallerEngine.VerifyInstallation(drive, records, true);
            // Appending one byte changes the size, so the size check alone can name the file.
            File.AppendAllText(Path.Combine(root, "welvitia.ico"), "!");
            Assert.Contains("welvitia.ico", Assert.Throws<InvalidDataException>(() => InstallerEngine.VerifyInstallation(drive, records)).Message);
            // Payload rewrites every file and returns fresh records, so each case starts from a
            // matching install.
            records = Payload(root);
            // Same size, other bytes.
            File.WriteAllText(Path.Combine(root, "WebView2Loader.dll"), "CONTENT OF WebView2Loader.dll");
            Assert.Contains("WebView2Loader.dll", Assert.Throws<InvalidDataException>(() => InstallerEngine.VerifyInstallation(drive, records)).Message);
            records = Payload(root);
            // An Electron receipt on disk adds files that the records do not hold.
            File.WriteAllText(Path.Combine(root, "electron-files.txt"), "resources.pak\n");
            Assert.Contains("mismatch", Assert.Throws<InvalidDataException>(() => InstallerEngine.VerifyInstallation(drive, records, true)).Message);
            File.Delete(Path.Combine(root, "electron-files.txt"));
            File.Delete(Path.Combine(root, "licenses", "WebView2-NOTICE.txt"));
            Assert.Contains("WebView2-NOTICE.txt", Assert.Throws<InvalidDataException>(() => InstallerEngine.VerifyInstallation(drive, records, true)).Message);
            // Dropping the first record while every file stays on disk must also fail.
            Assert.Throws<InvalidDataException>(() => InstallerEngine.VerifyInstallation(drive, records.Skip(1).ToArray(), true));
        }

        [Fact]
        public void ReadProgressAcceptsOnlyCopyStepsOfEleven() {
            string file = Path.Combine(temp, "progress");
            File.WriteAllText(file, "copy|4|11\n");
            // "copy|4|11" yields 4/11, about 0.3636, which both asserts compare to three decimal
            // places.
            Assert.Equal(4.0 / 11, InstallerEngine.ReadProgress(file), 3);
            Assert.Equal(0.364, InstallerEngine.ReadProgress(file), 3);
            // Each bad line breaks one rule: a total other than 11, a step name other than copy, a
            // step above the total, a negative step, a non-number or a missing field; each gives
            // -1, as does a missing file.
            foreach (string bad in new[] { "copy|4|10", "move|4|11", "copy|12|11", "copy|-1|11", "copy|x|11", "copy|4" }) {
                File.WriteAllText(file, bad);
                Assert.Equal(-1, InstallerEngine.ReadProgress(file));
            }
            Assert.Equal(-1, InstallerEngine.ReadProgress(Path.Combine(temp, "missing")));
        }

        /// <summary>
        /// A fresh GUID suffix keeps repeated runs on separate keys; Capture accepts this prefix,
        /// while another key name under the same uninstall path is refused.
        /// </summary>
        internal static string ValidationKey() { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELVITIA.StateValidation." + Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// Opens the current user hive in its 64-bit view, so every test reads and writes the same
        /// view.
        /// </summary>
        static RegistryKey Users() { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64); }

        [Fact]
        public void InstallationStateRestoresValuesWithTheirKindsAndDropsLaterChanges() {
            string keyName = ValidationKey();
            string link = Path.Combine(temp, "desktop", "WELVITIA.lnk"), later = Path.Combine(temp, "menu", "WELVITIA.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.WriteAllBytes(link, new byte[] { 1, 2, 3 });
            try {
                // One value of each kind is stored, so the restore can be checked for both content
                // and kind.
                using (var users = Users()) using (var key = users.CreateSubKey(keyName)) {
                    key.SetValue("Text", "WELVITIA");
                    key.SetValue("Expand", "%TEMP%\\x", RegistryValueKind.ExpandString);
                    key.SetValue("Number", 7, RegistryValueKind.DWord);
                    key.SetValue("Wide", 1L << 40, RegistryValueKind.QWord);
                    key.SetValue("Lines", new[] { "a", "b" }, RegistryValueKind.MultiString);
                    key.SetValue("Bytes", new byte[] { 9, 8 }, RegistryValueKind.Binary);
                }
                // The first shortcut exists at capture and the second does not, so restore must
                // bring back the first and remove the second.
                var state = InstallationState.Capture(keyName, new[] { link, later });
                // Save writes the state as installation-state.json and copies each captured
                // shortcut by index, here shortcut-0.lnk holding the original three bytes.
                state.Save(Path.Combine(temp, "saved"));
                Assert.True(File.Exists(Path.Combine(temp, "saved", "installation-state.json")));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(temp, "saved", "shortcut-0.lnk")));
                // Each change takes a different restore path: a changed string, a DWord turned
                // into a string, an added value and a deleted value.
                using (var users = Users()) using (var key = users.CreateSubKey(keyName)) {
                    key.SetValue("Text", "changed");
                    key.SetValue("Number", "seven");
                    key.SetValue("Added", "later");
                    key.DeleteValue("Lines");
                }
                File.WriteAllBytes(link, new byte[] { 4 });
                Directory.CreateDirectory(Path.GetDirectoryName(later));
                File.WriteAllBytes(later, new byte[] { 5 });
                state.Restore();
                using (var users = Users()) using (var key = users.OpenSubKey(keyName)) {
                    Assert.Equal("WELVITIA", key.GetValue("Text"));
                    Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Expand"));
                    // DoNotExpandEnvironmentNames returns the stored text, so the check sees
                    // %TEMP% itself rather than the expanded folder.
                    Assert.Equal("%TEMP%\\x", key.GetValue("Expand", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Number"));
                    Assert.Equal(7, key.GetValue("Number"));
                    Assert.Equal(RegistryValueKind.QWord, key.GetValueKind("Wide"));
                    Assert.Equal(new[] { "a", "b" }, key.GetValue("Lines"));
                    Assert.Equal(new byte[] { 9, 8 }, key.GetValue("Bytes"));
                    Assert.Null(key.GetValue("Added"));
                }
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(link));
                Assert.False(File.Exists(later));
            } finally { using (var users = Users()) users.DeleteSubKeyTree(keyName, false); }
        }

        [Fact]
        public void InstallationStateDeletesAKeyThatDidNotExistAndRefusesOtherKeys() {
            string keyName = ValidationKey();
            // Capture runs before the key exists, so Restore must delete the key created
            // afterwards rather than only clear its values.
            var state = InstallationState.Capture(keyName, new string[0]);
            using (var users = Users()) using (var key = users.CreateSubKey(keyName)) key.SetValue("DisplayName", "WELVITIA");
            state.Restore();
            using (var users = Users()) using (var key = users.OpenSubKey(keyName)) Assert.Null(key);
            Assert.Throws<InvalidDataException>(() => InstallationState.Capture(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Other", new string[0]));
            // Capture also refuses a shortcut path named Other.lnk, as it refused the other key
            // name just above.
            Assert.Throws<InvalidDataException>(() => InstallationState.Capture(keyName, new[] { Path.Combine(temp, "Other.lnk") }));
        }

        [Fact]
        public void IntegrationSnapshotRestoresTheAutostartMarker() {
            string marker = Path.Combine(temp, ".welvitia", "autostart.off");
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, "1");
            // The snapshot pairs a registry capture with the marker's state; since the marker
            // existed, restore must recreate it, and even its deleted folder, with the same
            // content.
            var snapshot = new IntegrationSnapshot(InstallationState.Capture(ValidationKey(), new string[0]), marker);
            Directory.Delete(Path.GetDirectoryName(marker), true);
            snapshot.Restore();
            Assert.Equal("1", File.ReadAllText(marker));
            File.Delete(marker);
            // This snapshot is taken while the marker is absent, so a marker written later must be
            // removed.
            snapshot = new IntegrationSnapshot(InstallationState.Capture(ValidationKey(), new string[0]), marker);
            File.WriteAllText(marker, "1");
            snapshot.Restore();
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public void IntegrationRemoveDeletesShortcutsAndRegistration() {
            string keyName = ValidationKey();
            var links = new[] { "desktop", "menu", "startup" }.Select(folder => Path.Combine(temp, folder, "WELVITIA.lnk")).ToArray();
            foreach (string link in links) { Directory.CreateDirectory(Path.GetDirectoryName(link)); File.WriteAllText(link, "link"); }
            using (var users = Users()) using (var key = users.CreateSubKey(keyName)) key.SetValue("DisplayName", "WELVITIA");
            // Three shortcut paths are accepted here, while two are refused with
            // ArgumentException.
            var integration = new WindowsInstallationIntegration(keyName, links, Path.Combine(temp, "autostart.off"));
            integration.Remove();
            Assert.DoesNotContain(links, File.Exists);
            using (var users = Users()) using (var key = users.OpenSubKey(keyName)) Assert.Null(key);
            Assert.Throws<ArgumentException>(() => new WindowsInstallationIntegration(keyName, links.Take(2).ToArray(), Path.Combine(temp, "autostart.off")));
        }

        [Fact]
        public void InstalledFilesReadsReceiptsAndRepairsFromDisk() {
            Directory.CreateDirectory(Path.Combine(temp, "backend", "office", "program"));
            File.WriteAllText(Path.Combine(temp, "backend", "office-files.txt"), "backend/office/program/soffice.com\nbackend/office/readme.txt\n");
            // The receipt names files inside the office tree; the result holds the receipt itself,
            // every entry it lists and Uninstall.exe as well.
            var installed = ApplicationFiles.InstalledFiles(temp);
            Assert.Contains("backend/office-files.txt", installed);
            Assert.Contains("backend/office/program/soffice.com", installed);
            Assert.Contains("Uninstall.exe", installed);
            // A receipt that lists one entry twice and one that climbs out with ../ are both
            // refused.
            File.WriteAllText(Path.Combine(temp, "backend", "office-files.txt"), "backend/office/readme.txt\nbackend/office/readme.txt\n");
            Assert.Throws<InvalidDataException>(() => ApplicationFiles.InstalledFiles(temp));
            File.WriteAllText(Path.Combine(temp, "backend", "office-files.txt"), "../escape.txt\n");
            Assert.Throws<InvalidDataException>(() => ApplicationFiles.InstalledFiles(temp));
            Directory.CreateDirectory(Path.Combine(temp, "backend"));
            File.WriteAllText(Path.Combine(temp, "backend", "welvitia-backend.exe"), "host");
            File.WriteAllText(Path.Combine(temp, "backend", "office", "program", "soffice.com"), "office");
            // With the second argument true, the escaping receipt no longer throws; the office
            // file is still found from disk and the escaping entry is left out.
            installed = ApplicationFiles.InstalledFiles(temp, true);
            Assert.Contains("backend/office/program/soffice.com", installed);
            Assert.DoesNotContain("../escape.txt", installed);
        }

        [Fact]
        public void PackagePathRules() {
            Assert.True(ApplicationFiles.IsOfficeFile("backend/office/program/soffice.com"));
            Assert.True(ApplicationFiles.IsElectronFile("resources.pak"));
            Assert.True(ApplicationFiles.IsElectronFile("locales/pt-BR.pak"));
            Assert.True(ApplicationFiles.IsElectronFile("resources/app/package.json"));
            // An office path is refused for a segment ending in a dot or space, a reserved device
            // name, a colon, a backslash, an empty segment, a 240-character segment, or null.
            foreach (string bad in new[] { "backend/office/a./b", "backend/office/a /b", "backend/office/CON.txt", "backend/office/a:b", "backend/office/a\\b", "backend/office//b", "backend/office/" + new string('a', 240), null })
                Assert.False(ApplicationFiles.IsOfficeFile(bad));
            // IsElectronFile refuses a nested locale folder, a locale file that is not .pak, a
            // .pak under resources outside the accepted names, and an unlisted top-level file.
            foreach (string bad in new[] { "locales/a/b.pak", "locales/x.txt", "resources/other.pak", "README" })
                Assert.False(ApplicationFiles.IsElectronFile(bad));
        }

        [Fact]
        public void ReplaceWithRollbackRestoresChangedFilesAndDeletesNewOnes() {
            string root = Path.Combine(temp, "app");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "WELVITIA.Desktop.exe"), "old");
            var failure = new IOException("install failed");
            // The install delegate changes one file, adds a folder and file, then throws; the same
            // exception object comes back with the backup folder stored in its Data under
            // BackupDirectory.
            var thrown = Assert.Throws<IOException>(() => ApplicationFiles.ReplaceWithRollback(root, Path.Combine(temp, "backup"), () => {
                File.WriteAllText(Path.Combine(root, "WELVITIA.Desktop.exe"), "new");
                Directory.CreateDirectory(Path.Combine(root, "backend"));
                File.WriteAllText(Path.Combine(root, "backend", "welvitia-backend.exe"), "new");
                throw failure;
            }, () => { }));
            Assert.Same(failure, thrown);
            Assert.Equal(Path.Combine(temp, "backup"), thrown.Data["BackupDirectory"]);
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "WELVITIA.Desktop.exe")));
            Assert.False(File.Exists(Path.Combine(root, "backend", "welvitia-backend.exe")));
        }

        [Fact]
        public void ReplaceWithRollbackLeavesAnUntouchedFailureAndReportsRestoreErrors() {
            string root = Path.Combine(temp, "app");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "welvitia.ico"), "old");
            // The final predicate marks a TimeoutException to be rethrown without rollback, so the
            // changed icon stays "new".
            Assert.Throws<TimeoutException>(() => ApplicationFiles.ReplaceWithRollback(root, Path.Combine(temp, "first"), () => {
                File.WriteAllText(Path.Combine(root, "welvitia.ico"), "new");
                throw new TimeoutException();
            }, () => { }, null, error => error is TimeoutException));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "welvitia.ico")));
            Directory.CreateDirectory(Path.Combine(root, "backend"));
            File.WriteAllText(Path.Combine(root, "backend", "welvitia-backend.exe"), "old");
            // A file where the saved file's folder must go back makes the restore fail.
            var rollback = Assert.Throws<ApplicationRollbackException>(() => ApplicationFiles.ReplaceWithRollback(root, Path.Combine(temp, "second"), () => { }, () => {
                Directory.Delete(Path.Combine(root, "backend"), true);
                File.WriteAllText(Path.Combine(root, "backend"), "");
                throw new InvalidDataException("verify failed");
            }));
            Assert.Equal(Path.Combine(temp, "second"), rollback.BackupDirectory);
            Assert.IsType<InvalidDataException>(rollback.OriginalException);
            Assert.Contains(rollback.RollbackErrors, error => error.Message.Contains("welvitia-backend.exe"));
        }

        [Fact]
        public void RemoveEmptyPackageFoldersKeepsFoldersWithOtherFiles() {
            Directory.CreateDirectory(Path.Combine(temp, "backend", "office", "program", "empty"));
            Directory.CreateDirectory(Path.Combine(temp, "resources", "app", "kept"));
            File.WriteAllText(Path.Combine(temp, "resources", "app", "kept", "user.txt"), "");
            // Empty folders along the listed package paths are removed up to and including
            // backend/office, while backend survives and a folder holding an unlisted file keeps
            // that file.
            ApplicationFiles.RemoveEmptyPackageFolders(temp, new[] { "backend/office/program/empty/a.dll", "resources/app/kept/b.js" });
            Assert.False(Directory.Exists(Path.Combine(temp, "backend", "office")));
            Assert.True(Directory.Exists(Path.Combine(temp, "backend")));
            Assert.True(File.Exists(Path.Combine(temp, "resources", "app", "kept", "user.txt")));
        }

        [Fact]
        public void SetupParentNoticesThatItsProcessEnded() {
            // The sleep command gives a real process that the test can end at a known moment.
            var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
            using (var parent = new SetupParent(child.Id)) {
                // Check passes while the process runs and throws OperationCanceledException once
                // it has ended; the constructor refuses a process id of 0.
                parent.Check();
                child.Kill();
                child.WaitForExit();
                Assert.Throws<OperationCanceledException>(() => parent.Check());
            }
            Assert.Throws<ArgumentException>(() => new SetupParent(0));
        }

        [Fact]
        public void CloseAndWaitReturnsWhenNothingRunsFromRoot() {
            var watch = Stopwatch.StartNew();
            // Nothing runs from the fresh test folder, so the call should return well inside five
            // seconds; a relative root is refused.
            NativeSetupChecks.CloseAndWait(drive);
            Assert.True(watch.ElapsedMilliseconds < 5000);
            Assert.Throws<InvalidDataException>(() => NativeSetupChecks.CloseAndWait("relative"));
        }

        [Fact]
        public void WorkerWithoutOperationExitsOneAndNamesItsLog() {
            // Started with no operation, the worker exits 1 and writes a line to standard error
            // whose text after the first ": " is its log path.
            var result = Run(typeof(InstallerEngine).Assembly.Location);
            Assert.Equal(1, result.Item1);
            string log = result.Item2.Trim().Split(new[] { ": " }, 2, StringSplitOptions.None)[1];
            Assert.Contains("Worker operation required", File.ReadAllText(log));
            File.Delete(log);
        }

        /// <summary>dist/, found above the test assembly.</summary>
        internal static string Dist() {
            // Walks from the test assembly's folder up to the file-system root and returns the
            // first dist folder that contains app; if none does, DirectoryNotFoundException is
            // thrown.
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
                if (Directory.Exists(Path.Combine(folder.FullName, "dist", "app"))) return Path.Combine(folder.FullName, "dist");
            throw new DirectoryNotFoundException("dist");
        }

        [Fact]
        public void EmbeddedMetadataDescribesDistApp() {
            // ReadInfo returns metadata built into the worker; it must describe release 1.0.0,
            // sequence 1, ten file records and the hash of the runtime setup file under
            // dist/setup.
            var info = InstallerEngine.ReadInfo();
            Assert.Equal("1.0.0", info.version);
            Assert.Equal(1, info.releaseSequence);
            Assert.Equal(10, info.files.Length);
            Assert.Equal(Hash(Path.Combine(Dist(), "setup", "MicrosoftEdgeWebview2Setup.exe")), info.runtimeSha256);
            string root = Path.GetFullPath(drive);
            // Copying each name from dist/app into the test folder makes a real install that must
            // pass full verification against the embedded records.
            foreach (string name in ApplicationFiles.Files) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name)));
                File.Copy(Path.Combine(Dist(), "app", name), Path.Combine(root, name));
            }
            InstallerEngine.VerifyInstallation(drive, info.files, true);
            var bytes = File.ReadAllBytes(Path.Combine(root, "WELVITIA.Update.exe"));
            // Flipping the lowest bit of the middle byte keeps the size, so only the hash check
            // can name WELVITIA.Update.exe.
            bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(Path.Combine(root, "WELVITIA.Update.exe"), bytes);
            Assert.Contains("WELVITIA.Update.exe", Assert.Throws<InvalidDataException>(() => InstallerEngine.VerifyInstallation(drive, info.files, true)).Message);
        }

        [Fact]
        public void WorkerRuntimeExitsFourWithoutWebView2() {
            // With the runtime operation and no WebView2 on the host, the worker must exit with
            // code 4.
            Assert.Equal(4, Run(typeof(InstallerEngine).Assembly.Location, "runtime").Item1);
        }

        /// <summary>Runs a .NET program under mono and returns its exit code and standard error.</summary>
        internal static Tuple<int, string> Run(string exe, params string[] args) {
            // The assembly runs under the mono command, with its path and each argument wrapped in
            // double quotes so spaces stay inside one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\""))) {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(start)) {
                // Standard error is read asynchronously while standard output is drained on this
                // thread, so a full pipe on either stream cannot stall the child before it exits.
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, error.Result);
            }
        }
    }
}
