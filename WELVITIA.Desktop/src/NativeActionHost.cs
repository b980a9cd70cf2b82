using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrinoTix {
    /// <summary>
    /// Runs the native actions that the backend asks for on its WELVITIA_NATIVE_ACTION lines and
    /// answers each with one WELVITIA_NATIVE_RESULT line carrying its id and either the result or
    /// the error message. Everything runs on the window's thread.
    /// </summary>
    public sealed class NativeActionHost : IDisposable {
        readonly NativeSiteBrowser browser;
        readonly Form owner;
        readonly Action<string> send;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Dictionary<string, NativeTerminal> terminals = new Dictionary<string, NativeTerminal>();
        CancellationTokenSource cancellation = new CancellationTokenSource();
        string scope;
        bool syncing, disposed;

        public NativeActionHost(NativeSiteBrowser browser, Form owner, Action<string> send) {
            this.browser = browser;
            this.owner = owner;
            this.send = send;
        }

        static string Text(Dictionary<string, object> data, string key) {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("Не указано поле " + key + ".");
            return (string)value;
        }

        /// <summary>
        /// The payload is {"id","scope","chatId","tool","args"}. A payload that cannot be read is
        /// answered with whatever id it carries. Nothing runs or answers once the host or its
        /// window is disposed.
        /// </summary>
        public async Task Handle(string payload) {
            if (disposed || owner.IsDisposed) return;
            string id = null;
            CancellationToken token = cancellation.Token;
            try {
                Dictionary<string, object> request = null;
                try { request = json.Deserialize<Dictionary<string, object>>(payload); }
                catch (ArgumentException) { }
                object value;
                if (request != null && request.TryGetValue("id", out value)) id = value as string;
                if (request == null || string.IsNullOrEmpty(id)) throw new InvalidDataException("Недопустимое действие приложения.");
                string expected = Text(request, "scope"), chat = Text(request, "chatId"), tool = Text(request, "tool");
                var args = request.TryGetValue("args", out value) ? value as Dictionary<string, object> : null;
                if (args == null) throw new InvalidDataException("Не указаны параметры действия.");
                object result;
                if (tool == "browser") result = await browser.HandleAction(expected, chat, args, token);
                else if (tool == "terminal") result = await Terminal(expected, chat, args, token);
                else throw new InvalidDataException("Неизвестное действие приложения: " + tool);
                Reply(new Dictionary<string, object> { { "id", id }, { "result", result } });
            } catch (Exception error) {
                Reply(new Dictionary<string, object> { { "id", id }, { "error", error.Message } });
            }
        }

        /// <summary>
        /// start (command, cwd) replaces a terminal of the same id; write, read and stop need one
        /// that was started. Each answers with the terminal's current output.
        /// </summary>
        async Task<object> Terminal(string expected, string chat, Dictionary<string, object> args, CancellationToken token) {
            string id = Text(args, "terminalId");
            // The terminal id must start with the chat id and a colon, as tab ids do.
            if (!id.StartsWith(chat + ":", StringComparison.Ordinal) || id.Length > 256) throw new InvalidDataException("Терминал не относится к этому чату.");
            token.ThrowIfCancellationRequested();
            if (await browser.CurrentScope() != expected) throw new InvalidOperationException("Аккаунт изменился или окно закрыто.");
            token.ThrowIfCancellationRequested();
            string action = Text(args, "action");
            NativeTerminal terminal;
            terminals.TryGetValue(id, out terminal);
            if (action == "start") {
                object cwd;
                args.TryGetValue("cwd", out cwd);
                if (terminal != null) { terminals.Remove(id); terminal.Dispose(); }
                terminal = new NativeTerminal(Text(args, "command"), cwd as string);
                terminals[id] = terminal;
                terminal.Link(token);
            } else if (terminal == null) {
                throw new InvalidOperationException("Терминал не запущен. Используйте start.");
            } else if (action == "write") {
                terminal.Write(Text(args, "text"));
            } else if (action == "stop") {
                terminal.Stop();
            } else if (action != "read") {
                throw new InvalidDataException("Неизвестное действие терминала: " + action);
            }
            return terminal.Read(id);
        }

        void Reply(object message) {
            if (disposed) return;
            try { send("WELVITIA_NATIVE_RESULT " + json.Serialize(message)); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// When the account in the page changed since the last call, the running actions are
        /// cancelled and the terminals stopped. A call made while one is still awaiting returns at
        /// once.
        /// </summary>
        public async Task SyncScope() {
            if (syncing || disposed) return;
            syncing = true;
            try {
                string current = await browser.CurrentScope();
                if (disposed || current == scope) return;
                scope = current;
                Reset();
            } catch (Exception) {
                // The page may be navigating; the next tick compares again.
            } finally { syncing = false; }
        }

        /// <summary>
        /// The cancelled source is not disposed, so an action still holding its token sees it
        /// cancelled rather than disposed.
        /// </summary>
        void Reset() {
            cancellation.Cancel();
            cancellation = new CancellationTokenSource();
            foreach (NativeTerminal terminal in terminals.Values) terminal.Dispose();
            terminals.Clear();
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            Reset();
        }
    }
}
