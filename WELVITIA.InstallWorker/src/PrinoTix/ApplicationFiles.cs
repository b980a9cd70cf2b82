/*
 * Collects the relative paths an install owns, guards them against links, and backs them up so a
 * failed install or verify can be undone. The fixed Files list is extended by two receipt files
 * whose lines must pass IsOfficeFile or IsElectronFile. In repair mode, a missing or invalid
 * receipt is replaced by scanning the package folders, but only when a host executable exists.
 * ReplaceWithRollback copies the collected files to a backup folder and runs install then verify.
 * On failure it runs the caller's rollback, restores saved files, deletes files that had no saved
 * copy, and prunes emptied package folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace PrinoTix {
    public static class ApplicationFiles {
        /// <summary>
        /// Receipt paths and receipt lines are forward-slash paths relative to the install root.
        /// </summary>
        public const string OfficeReceipt = "backend/office-files.txt";
        public const string ElectronReceipt = "electron-files.txt";

        /// <summary>
        /// These root-level names are matched exactly and case-sensitively, and skip the
        /// IsPackagePath checks.
        /// </summary>
        private static readonly string[] ElectronRootFiles = new[] {
            "chrome_100_percent.pak", "chrome_200_percent.pak", "d3dcompiler_47.dll", "dxcompiler.dll",
            "dxil.dll", "ffmpeg.dll", "icudtl.dat", "LICENSE", "LICENSES.chromium.html", "resources.pak",
            "snapshot_blob.bin", "v8_context_snapshot.bin", "vk_swiftshader_icd.json", "vk_swiftshader.dll", "vulkan-1.dll"
        };

        /// <summary>
        /// Only names under backend/office/ pass: "backend/office/a.dll" is accepted,
        /// "backend/a.dll" is not.
        /// </summary>
        public static bool IsOfficeFile(string name) {
            return name != null && name.StartsWith("backend/office/", StringComparison.Ordinal) && IsPackagePath(name);
        }

        public static bool IsElectronFile(string name) {
            return name != null && (Array.IndexOf(ElectronRootFiles, name) >= 0 ||
                ((name.StartsWith("resources/app/", StringComparison.Ordinal) || Regex.IsMatch(name, @"\Alocales/[A-Za-z0-9-]+\.pak\z")) && IsPackagePath(name)));
        }

        /// <summary>
        /// Rejects names Windows could resolve elsewhere: empty segments from "a//b" or a leading
        /// slash, "..", trailing dots or spaces, colons, backslashes, and device names such as
        /// "nul" or "COM1.txt".
        /// </summary>
        private static bool IsPackagePath(string name) {
            if (name.Length > 240) return false;
            foreach (var part in name.Split('/')) {
                if (part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    part.Contains("\\") || part.Contains(":") ||
                    Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) return false;
            }
            return true;
        }

        public static readonly string[] Files = {
            "WELVITIA.Desktop.exe", "WELVITIA.Desktop.exe.config", "WELVITIA.Update.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "welvitia.ico",
            "backend/welvitia-backend.exe", "licenses/WebView2-LICENSE.txt", "licenses/WebView2-NOTICE.txt", "Uninstall.exe"
        };

        /// <summary>
        /// A missing file or folder cannot be a link, so it passes; any other attribute error
        /// propagates.
        /// </summary>
        private static void CheckLink(string path) {
            try {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Application path is a link: " + path);
            } catch (FileNotFoundException) {
            } catch (DirectoryNotFoundException) {
            }
        }

        /// <summary>
        /// Walks from each path up to the volume root. Once a parent has already been seen, its
        /// ancestors were checked too, so Add returning false ends the walk.
        /// </summary>
        public static void CheckPaths(string root, IEnumerable<string> names) {
            var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names) {
                var path = Path.Combine(root, name);
                CheckLink(path);
                for (var parent = Path.GetDirectoryName(path); parent != null && checkedDirectories.Add(parent); parent = Path.GetDirectoryName(parent)) {
                    CheckLink(parent);
                }
            }
        }

        /// <summary>
        /// Without repair, an invalid receipt throws inside ReadReceipt. A missing receipt leaves
        /// only the fixed files and the other receipt's entries.
        /// </summary>
        public static HashSet<string> InstalledFiles(string root, bool repair = false) {
            var result = new HashSet<string>(Files, StringComparer.OrdinalIgnoreCase);
            if (!ReadReceipt(root, OfficeReceipt, IsOfficeFile, result, repair)) {
                if (repair && HasInstalledHost(root)) RecoverPackageFiles(root, "backend/office", IsOfficeFile, result);
            }
            if (!ReadReceipt(root, ElectronReceipt, IsElectronFile, result, repair)) {
                if (repair && HasInstalledHost(root)) {
                    foreach (var name in ElectronRootFiles) if (File.Exists(Path.Combine(root, name))) result.Add(name);
                    RecoverPackageFiles(root, "resources/app", IsElectronFile, result);
                    RecoverPackageFiles(root, "locales", IsElectronFile, result);
                }
            }
            CheckPaths(root, result);
            return result;
        }

        private static bool HasInstalledHost(string root) {
            return File.Exists(Path.Combine(root, "WELVITIA.Desktop.exe")) || File.Exists(Path.Combine(root, "WELVITIA.Update.exe")) ||
                File.Exists(Path.Combine(root, "backend", "welvitia-backend.exe"));
        }

        /// <summary>
        /// Returns true only when the receipt exists, is at most 4 MiB, and each line is accepted
        /// and new, with at least one line. A repeated line, or one naming a fixed file, makes it
        /// invalid. The receipt path itself is added even when invalid. In repair mode, lines
        /// accepted before a bad one stay in result.
        /// </summary>
        private static bool ReadReceipt(string root, string relative, Func<string, bool> accepts, HashSet<string> result, bool repair) {
            CheckPaths(root, new[] { relative });
            var receipt = Path.Combine(root, relative);
            if (!File.Exists(receipt)) return false;
            result.Add(relative);
            if (new FileInfo(receipt).Length <= 4L * 1024 * 1024) {
                var valid = true;
                var changed = false;
                foreach (var name in File.ReadLines(receipt)) {
                    if (accepts(name) && result.Add(name)) changed = true;
                    else { valid = false; if (!repair) break; }
                }
                if (valid) {
                    if (changed) return true;
                }
            }
            // An empty, oversized or invalid receipt throws unless repairing.
            if (!repair) throw new InvalidDataException("Invalid application file list: " + relative);
            return false;
        }

        /// <summary>
        /// Folders are entered only if a probe name such as "resources/app/sub/file" passes
        /// accepts. Because of this, subfolders of locales are never scanned. The 30000 cap counts
        /// the whole set, fixed files included.
        /// </summary>
        private static void RecoverPackageFiles(string root, string relative, Func<string, bool> accepts, HashSet<string> result) {
            var folder = Path.Combine(root, relative);
            CheckPaths(root, new[] { relative });
            if (!Directory.Exists(folder)) return;
            foreach (var path in Directory.EnumerateFiles(folder)) {
                var name = relative + "/" + Path.GetFileName(path);
                if (accepts(name)) {
                    CheckLink(path);
                    result.Add(name);
                    if (result.Count > 30000) throw new InvalidDataException("Too many installed application files");
                }
            }
            foreach (var child in Directory.EnumerateDirectories(folder)) {
                var name = relative + "/" + Path.GetFileName(child);
                if (accepts(name + "/file")) RecoverPackageFiles(root, name, accepts, result);
            }
        }

        public static void RemoveEmptyPackageFolders(string root, IEnumerable<string> removed) {
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in removed.Where(name => IsOfficeFile(name) || IsElectronFile(name))) {
                // Queues every ancestor folder of each removed package file. The walk stops below
                // the root and at backend itself, or at a folder already queued.
                for (var parent = Path.GetDirectoryName(name.Replace('/', Path.DirectorySeparatorChar));
                    !string.IsNullOrEmpty(parent) && parent != "backend" && folders.Add(parent);
                    parent = Path.GetDirectoryName(parent)) {}
            }
            // A child path is always longer than its parent, so children are emptied and deleted
            // before their parents are tested.
            foreach (var relative in folders.OrderByDescending(p => p.Length)) {
                var folder = Path.Combine(root, relative);
                CheckLink(folder);
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
            }
        }

        /// <summary>
        /// File.Copy without overwrite makes the backup step throw if the backup folder already
        /// holds one of these files, before install runs. The backup is not removed here on
        /// success.
        /// </summary>
        public static void ReplaceWithRollback(string root, string backup, Action install, Action verify,
                Action rollback = null, Func<Exception, bool> untouchedFailure = null, IEnumerable<string> incoming = null,
                bool repairExisting = false) {
            // Made absolute first so the error data and ApplicationRollbackException carry a
            // usable path.
            var rollbackRoot = Path.GetFullPath(backup);
            var changed = InstalledFiles(root, repairExisting);
            if (incoming != null) {
                changed.UnionWith(incoming);
                CheckPaths(root, changed);
            }
            Directory.CreateDirectory(rollbackRoot);
            foreach (var name in changed) {
                var installed = Path.Combine(root, name);
                var saved = Path.Combine(rollbackRoot, name);
                // Files absent now get no saved copy, so on failure any copy the install created
                // is deleted.
                if (File.Exists(installed)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    File.Copy(installed, saved, false);
                }
            }
            try {
                install();
                verify();
            } catch (Exception error) {
                error.Data["BackupDirectory"] = rollbackRoot;
                // The caller marks failures that changed nothing; those are rethrown without
                // restoring, and the backup folder is left in place.
                if (untouchedFailure != null && untouchedFailure(error)) throw;
                var cleanup = new List<Exception>();
                if (rollback != null) {
                    try { rollback(); } catch (Exception exception) { cleanup.Add(exception); }
                }
                // The failed install may have written new receipts, so files they list are merged
                // in and removed as unsaved.
                try { changed.UnionWith(InstalledFiles(root, repairExisting)); }
                catch (Exception exception) { cleanup.Add(exception); }
                foreach (var name in changed) {
                    var saved = Path.Combine(rollbackRoot, name);
                    var installed = Path.Combine(root, name);
                    try {
                        // Re-checked per file because rollback or install may have replaced a
                        // folder with a link.
                        CheckPaths(root, new[] { name });
                        if (File.Exists(saved)) {
                            Directory.CreateDirectory(Path.GetDirectoryName(installed));
                            File.Copy(saved, installed, true);
                        }
                        else if (File.Exists(installed)) File.Delete(installed);
                    } catch (Exception exception) { cleanup.Add(new IOException("Could not restore application file: " + installed, exception)); }
                }
                try { RemoveEmptyPackageFolders(root, changed); }
                catch (Exception exception) { cleanup.Add(exception); }
                // Cleanup failures are wrapped together with the original error; otherwise the
                // original is rethrown unchanged.
                if (cleanup.Count > 0) throw new ApplicationRollbackException(error, cleanup, rollbackRoot);
                throw;
            }
        }
    }
}
