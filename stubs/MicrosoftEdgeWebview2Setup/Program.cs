// Stand-in for MicrosoftEdgeWebview2Setup.exe, Microsoft's WebView2 bootstrapper, which the setup
// window runs with /silent /install after checking its hash. It installs nothing here and exits 0.
static class Program {
    static int Main() { return 0; }
}
