// Stand-in for WELVITIA-Setup.exe, the setup package that the setup packaging builds and the updater
// runs as "INSTALLER /S /D=INSTALLROOT". It carries the staged application (resources "app/PATH")
// and the install worker; it writes them to a new temp folder, runs the worker's
// "install /SOURCE=<folder>\app /D=ROOT" (no /STARTUP=, so the user's startup choice stays), waits,
// removes the folder and exits with the worker's exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

static class Program {
    static int Main(string[] args) {
        // The updater does not quote the path, so /D= is the rest of the command line.
        if (args.Length < 2 || args[0] != "/S" || !args[1].StartsWith("/D=", StringComparison.Ordinal) || args[1].Length == 3) {
            Console.Error.WriteLine("usage: WELVITIA-Setup /S /D=DIR");
            return 2;
        }
        string root = string.Join(" ", args, 1, args.Length - 1).Substring(3);
        string folder = Path.Combine(Path.GetTempPath(), "WELVITIA-Setup-" + Guid.NewGuid().ToString("N"));
        try {
            Assembly package = typeof(Program).Assembly;
            foreach (string name in package.GetManifestResourceNames()) {
                string target = Path.Combine(folder, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream resource = package.GetManifestResourceStream(name))
                using (FileStream file = File.Create(target)) resource.CopyTo(file);
            }
            var info = new ProcessStartInfo(Path.Combine(folder, "WELVITIA.InstallWorker.exe"), "install \"/SOURCE=" + Path.Combine(folder, "app") + "\" /D=" + root) { UseShellExecute = false };
            using (Process worker = Process.Start(info)) {
                worker.WaitForExit();
                return worker.ExitCode;
            }
        } finally {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
