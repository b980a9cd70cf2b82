// Stand-in for Uninstall.exe, the uninstaller that the setup packaging builds. The install copies it
// and checks it byte for byte; the uninstall itself is the install worker's "uninstall /D=", which
// this program names for its own folder when run.
using System;
using System.IO;

static class Program {
    static int Main() {
        string root = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
        Console.WriteLine("WELVITIA удаляется командой: WELVITIA.InstallWorker.exe uninstall /D=" + root);
        return 0;
    }
}
