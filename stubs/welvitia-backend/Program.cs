// Stand-in for the WELVITIA backend service (backend/welvitia-backend.exe), outside code that can't
// be had here. It does only what the desktop and the updater call: --release-identity prints the
// build's version and release sequence; desktop-server writes a fresh host token to the profile,
// serves a small page and /api/state on a free 127.0.0.1 port behind the token and the session
// cookie that the desktop sends, and ends on "quit", on "update-accepted" or at the end of its input.
// A setup package already in PROFILE/.welvitia/update/desktop/WELVITIA-Setup.exe at start stands in
// for the real backend's download of a release: it is offered once, in a PRINOTIX_UPDATE line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

static class Program {
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// The "version" and "releaseSequence" JSON fields of a build, read as attribute data so that
    /// a package loaded for reflection only can be read too.
    /// </summary>
    static string ReleaseFields(Assembly assembly) {
        string sequence = (string)assembly.GetCustomAttributesData().First(a => a.AttributeType.FullName == typeof(AssemblyMetadataAttribute).FullName && (string)a.ConstructorArguments[0].Value == "ReleaseSequence").ConstructorArguments[1].Value;
        return "\"version\":\"" + assembly.GetName().Version.ToString(3) + "\",\"releaseSequence\":" + int.Parse(sequence);
    }

    static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--release-identity") {
            Console.WriteLine("{" + ReleaseFields(typeof(Program).Assembly) + "}");
            return 0;
        }
        string profile = Environment.GetEnvironmentVariable("PRINOTIX_PROFILE");
        if (args.Length != 1 || args[0] != "desktop-server" || string.IsNullOrEmpty(profile)) {
            Console.Error.WriteLine("usage: PRINOTIX_PROFILE=DIR welvitia-backend desktop-server | welvitia-backend --release-identity");
            return 2;
        }
        var random = new byte[32];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
        string token = Hex(random);
        Directory.CreateDirectory(Path.Combine(profile, ".welvitia"));
        File.WriteAllText(Path.Combine(profile, ".welvitia", "ui-session.json"), token);
        string session;
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token))) session = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes("welvitia-native-api-session-v1")));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => {
            try { while (true) { var client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Answer(client, token, "welvitia_ui_" + port + "=" + session)); } }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        Console.WriteLine("PRINOTIX_READY {\"url\":\"http://127.0.0.1:" + port + "/\"}");
        string installer = Path.GetFullPath(Path.Combine(profile, ".welvitia", "update", "desktop", "WELVITIA-Setup.exe"));
        if (File.Exists(installer)) {
            byte[] package = File.ReadAllBytes(installer);
            string sha256;
            using (var hash = SHA256.Create()) sha256 = Hex(hash.ComputeHash(package));
            Console.WriteLine("PRINOTIX_UPDATE {\"installer\":\"" + installer.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"size\":" + package.Length + ",\"sha256\":\"" + sha256 +
                "\"," + ReleaseFields(Assembly.ReflectionOnlyLoad(package)) + "}");
        }
        for (string line; (line = Console.ReadLine()) != null;) if (line == "quit" || line == "update-accepted") break;
        listener.Stop();
        return 0;
    }

    /// <summary>
    /// One request a connection. The page needs the host token in X-Welvitia-Native-Host;
    /// /api/state needs the cookie welvitia_ui_PORT with the session HMAC.
    /// </summary>
    static void Answer(TcpClient client, string token, string cookie) {
        using (client)
        using (var stream = client.GetStream()) {
            try {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());) {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                string path = request.Length > 1 ? request[1].Split('?')[0] : "", value;
                int status = 404; string type = "text/plain; charset=utf-8", body = "Not found";
                if (path == "/" || path == "/index.html") {
                    status = headers.TryGetValue("X-Welvitia-Native-Host", out value) && value == token ? 200 : 403;
                    if (status == 200) { type = "text/html; charset=utf-8"; body = "<!doctype html><html lang=\"ru\"><meta charset=\"utf-8\"><title>WELVITIA</title><body><p>WELVITIA</p><script>window.__WELVITIA_UI_READY__=true;</script></body></html>"; }
                } else if (path == "/api/state") {
                    status = headers.TryGetValue("Cookie", out value) && value.Split(';').Any(part => part.Trim() == cookie) ? 200 : 403;
                    if (status == 200) { type = "application/json"; body = "{\"busyAny\":false}"; }
                }
                if (status == 403) body = "Forbidden";
                byte[] content = Encoding.UTF8.GetBytes(body);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : status == 403 ? " Forbidden" : " Not Found") + "\r\nContent-Type: " + type + "\r\nContent-Length: " + content.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            } catch (IOException) { }
        }
    }
}
