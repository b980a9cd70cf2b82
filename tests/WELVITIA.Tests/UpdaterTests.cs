/*
 * Exercises the desktop updater through its entry points. Verify judges an UpdateRequest against
 * real files built under a fresh temporary folder, and VerifyInstalledRelease compares a request
 * with an identity JSON string. ReplaceWithRollback must undo changes when a later step throws,
 * and the updater program itself is started on a request file to see what it leaves beside it.
 * Each test builds its own layout through Good, and Dispose removes the whole folder.
 */
extern alias updater;
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;
using updater::PrinoTix;

namespace WELVITIA.Tests {
    /// <summary>
    /// The updater's request checks and rollback, through DesktopUpdater as the updater joins it.
    /// </summary>
    public class UpdaterTests : IDisposable {
        /// <summary>
        /// A new GUID per test instance keeps runs apart; nothing exists on disk until Good or a
        /// test writes under it.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), "welvitia-update-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp, true); }

        /// <summary>
        /// Builds the layout a valid request expects: the installer under
        /// profile/.welvitia/update/desktop, and an install root holding WELVITIA.Desktop.exe and
        /// backend/welvitia-backend.exe. The size of 9 is the byte length of the text "installer",
        /// and the hash is the lowercase hex digest from WorkerTests.Hash.
        /// </summary>
        UpdateRequest Good() {
            string update = Path.Combine(temp, "profile", ".welvitia", "update", "desktop"), app = Path.Combine(temp, "app");
            Directory.CreateDirectory(update);
            Directory.CreateDirectory(Path.Combine(app, "backend"));
            File.WriteAllText(Path.Combine(app, "WELVITIA.Desktop.exe"), "desktop");
            File.WriteAllText(Path.Combine(app, "backend", "welvitia-backend.exe"), "backend");
            string installer = Path.Combine(update, "WELVITIA-setup.exe");
            File.WriteAllText(installer, "installer");
            return new UpdateRequest { installer = installer, sha256 = WorkerTests.Hash(installer), size = 9, version = "1.2.3", releaseSequence = 4, installRoot = app, profile = Path.Combine(temp, "profile") };
        }

        /// <summary>
        /// Each call builds a fresh good request first, so a mutation acts on real files it can
        /// alter or delete.
        /// </summary>
        UpdateRequest Changed(Action<UpdateRequest> change) { var request = Good(); change(request); return request; }

        [Fact]
        public void VerifyAcceptsAGoodRequestAndRefusesEachRule() {
            DesktopUpdater.Verify(Good());
            Assert.Throws<InvalidDataException>(() => DesktopUpdater.Verify(null));
            // Each entry breaks one rule: an empty or over-limit size (one byte past 400 MiB), an
            // uppercase hash, a two-part version, a negative sequence, an installer outside the
            // update folder, installer bytes changed at the same length, a missing application
            // file, an install root reached through a symbolic link, or WELVITIA.Update.exe
            // present as a link.
            foreach (var change in new Action<UpdateRequest>[] {
                r => r.size = 0, r => r.size = 400L * 1024 * 1024 + 1, r => r.sha256 = r.sha256.ToUpperInvariant(), r => r.version = "1.2",
                r => r.releaseSequence = -1,
                r => { r.installer = Path.Combine(temp, "elsewhere.exe"); File.WriteAllText(r.installer, "installer"); },
                r => File.WriteAllText(r.installer, "INSTALLER"),
                r => File.Delete(Path.Combine(r.installRoot, "backend", "welvitia-backend.exe")),
                r => File.Delete(Path.Combine(r.installRoot, "WELVITIA.Desktop.exe")),
                r => { WorkerTests.Link(r.installRoot, Path.Combine(temp, "linked")); r.installRoot = Path.Combine(temp, "linked"); },
                r => WorkerTests.Link(Path.Combine(r.installRoot, "WELVITIA.Desktop.exe"), Path.Combine(r.installRoot, "WELVITIA.Update.exe")),
            }) {
                Assert.Throws<InvalidDataException>(() => DesktopUpdater.Verify(Changed(change)));
                // Removing the whole folder lets the next Good start clean, so a link or deleted
                // file from one case does not carry into the next.
                Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void VerifyInstalledReleaseComparesVersionAndSequence() {
            var request = new UpdateRequest { version = "1.0.0", releaseSequence = 1 };
            DesktopUpdater.VerifyInstalledRelease(request, "{\"version\":\"1.0.0\",\"releaseSequence\":1}");
            // Version and sequence must both match exactly, and an identity without
            // releaseSequence fails too.
            foreach (string identity in new[] { "{\"version\":\"1.0.1\",\"releaseSequence\":1}", "{\"version\":\"1.0.0\",\"releaseSequence\":2}", "{\"version\":\"1.0.0\"}" })
                Assert.Throws<IOException>(() => DesktopUpdater.VerifyInstalledRelease(request, identity));
        }

        [Fact]
        public void ReplaceWithRollbackRestoresTheSavedFilesAndRefusesALeftoverBackup() {
            string root = Path.Combine(temp, "app"), backup = Path.Combine(temp, "backup");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "WELVITIA.Desktop.exe"), "old");
            // The second delegate fails after the first has overwritten one file and added
            // another, so the rollback must restore "old" and delete the added file.
            Assert.Throws<TimeoutException>(() => DesktopUpdater.ReplaceWithRollback(root, backup, () => {
                File.WriteAllText(Path.Combine(root, "WELVITIA.Desktop.exe"), "new");
                File.WriteAllText(Path.Combine(root, "WELVITIA.Update.exe"), "new");
            }, () => { throw new TimeoutException(); }));
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, "WELVITIA.Desktop.exe")));
            Assert.False(File.Exists(Path.Combine(root, "WELVITIA.Update.exe")));
            bool installed = false;
            // The backup folder from the failed call is still there, so this second call is
            // refused before its install delegate runs.
            Assert.Throws<IOException>(() => DesktopUpdater.ReplaceWithRollback(root, backup, () => installed = true, () => { }));
            Assert.False(installed);
        }

        [Fact]
        public void UpdaterWritesTheReasonBesideARequestThatFailsVerify() {
            var request = Good();
            request.sha256 = new string('0', 64);
            string path = Path.Combine(temp, "request.json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(request));
            // Runs the updater assembly on the serialized request; the failed Verify must leave
            // its reason in request.json.error and no request.json.ready.
            WorkerTests.Run(typeof(DesktopUpdater).Assembly.Location, path);
            Assert.Contains("Installer hash mismatch", File.ReadAllText(path + ".error"));
            Assert.False(File.Exists(path + ".ready"));
        }
    }
}
