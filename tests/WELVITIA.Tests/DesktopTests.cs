/*
 * The desktop assembly is reached through the extern alias desktop. The tests cover
 * single-instance detection and activation, the quoting of command-line arguments, and the
 * one-reply rule of NativeActionHost for malformed or refused actions.
 */
extern alias desktop;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using desktop::PrinoTix;

namespace WELVITIA.Tests {
    /// <summary>
    /// The desktop's window cannot open under Mono; these tests go through the classes that
    /// Program and MainWindow join without it.
    /// </summary>
    public class DesktopTests {
        /// <summary>
        /// Runs work on a new thread and waits for it to finish. Any exception is rethrown wrapped
        /// in AggregateException. A separate thread matters for mutex checks, because a mutex
        /// already owned by the calling thread would be acquired again and report as free.
        /// </summary>
        static T OnThread<T>(Func<T> work) {
            T result = default(T);
            Exception failure = null;
            var thread = new Thread(() => { try { result = work(); } catch (Exception error) { failure = error; } });
            thread.Start();
            thread.Join();
            if (failure != null) throw new AggregateException(failure);
            return result;
        }

        [Fact]
        public void ASecondInstanceActivatesTheFirstAndTheNameIsFreedOnDispose() {
            // Mutex ownership belongs to a thread, so the first copy lives on a thread that runs
            // until it disposes the instance, as the app's main thread does.
            DesktopInstance first = null;
            // created tells the test that the first instance exists. finish keeps its owning
            // thread alive until the test is done with it.
            using (var created = new ManualResetEvent(false)) using (var finish = new ManualResetEvent(false)) {
                var main = new Thread(() => { using (first = new DesktopInstance(false)) { created.Set(); finish.WaitOne(); } });
                main.Start();
                created.WaitOne();
                Assert.True(first.IsPrimary);
                // The auto-reset event starts unset, so nothing has asked for activation yet.
                Assert.False(first.Activation.WaitOne(0));
                OnThread(() => {
                    using (var second = new DesktopInstance(false)) {
                        Assert.False(second.IsPrimary);
                        second.ActivateExisting();
                    }
                    // The updater's check of the same name fails while the app runs.
                    using (var gate = new Mutex(false, DesktopInstance.MutexName(false))) Assert.False(gate.WaitOne(0));
                    return 0;
                });
                // Set by the second instance. This WaitOne also consumes the signal, because the
                // event resets itself.
                Assert.True(first.Activation.WaitOne(0));
                // Lets the owning thread dispose the first instance, which releases the mutex on
                // the thread that holds it.
                finish.Set();
                main.Join();
            }
            // Once the name is released, a new instance becomes primary.
            Assert.True(OnThread(() => { using (var next = new DesktopInstance(false)) return next.IsPrimary; }));
        }

        [Fact]
        public void QuoteFollowsTheWindowsRules() {
            Assert.Equal("\"a\\\\\\\"b\"", NativeComputer.Quote("a\\\"b"));
            Assert.Equal("\"C:\\dir\\\\\"", NativeComputer.Quote("C:\\dir\\"));
            // Without quotes or trailing backslashes, the text is only wrapped in quotes. The
            // space inside needs nothing more.
            Assert.Equal("\"C:\\Program Files\\x\"", NativeComputer.Quote("C:\\Program Files\\x"));
            // An empty argument becomes a pair of quotes, so it still counts as an argument.
            Assert.Equal("\"\"", NativeComputer.Quote(""));
            Assert.Throws<ArgumentException>(() => NativeComputer.Quote("a\0b"));
        }

        /// <summary>
        /// Builds a host over a real browser control whose send adds to a list, handles one payload
        /// and disposes everything. It checks that exactly one reply line was written, then returns
        /// the reply parsed from JSON.
        /// </summary>
        static async Task<Dictionary<string, object>> Answer(string payload) {
            var lines = new List<string>();
            using (var form = new Form())
            using (var ui = new Microsoft.Web.WebView2.WinForms.WebView2())
            using (var browser = new NativeSiteBrowser(new Panel(), ui, System.IO.Path.GetTempPath(), () => null, address => { }))
            using (var host = new NativeActionHost(browser, form, lines.Add))
                await host.Handle(payload);
            Assert.Single(lines);
            Assert.StartsWith("WELVITIA_NATIVE_RESULT ", lines[0]);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lines[0].Substring("WELVITIA_NATIVE_RESULT ".Length));
        }

        [Fact]
        public async Task NativeActionErrorsCarryTheRequestId() {
            // The missing scope makes Text throw, so the reply carries the id and an error but no
            // result.
            var reply = await Answer("{\"id\":\"a1\",\"tool\":\"browser\"}");
            Assert.Equal("a1", reply["id"]);
            Assert.False(reply.ContainsKey("result"));
            // The deserializer throws ArgumentException on this input, so the id stays null and
            // the reply's id is null.
            reply = await Answer("not json");
            Assert.Null(reply["id"]);
            Assert.NotNull(reply["error"]);
            // The error for an unknown tool includes the tool's name.
            reply = await Answer("{\"id\":\"a2\",\"scope\":\"s\",\"chatId\":\"42\",\"tool\":\"paint\",\"args\":{}}");
            Assert.Equal("a2", reply["id"]);
            Assert.Contains("paint", (string)reply["error"]);
            // A well-formed browser request is still refused with the account-changed message,
            // which Terminal also uses when CurrentScope differs from scope.
            reply = await Answer("{\"id\":\"a3\",\"scope\":\"s\",\"chatId\":\"42\",\"tool\":\"browser\",\"args\":{\"action\":\"tabs\",\"tabId\":\"42:a\"}}");
            Assert.Equal("a3", reply["id"]);
            Assert.Equal("Аккаунт изменился или окно закрыто.", reply["error"]);
        }
    }
}
