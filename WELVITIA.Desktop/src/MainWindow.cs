/*
 * Runs the desktop shell. It starts a local backend process, waits for it to print a ready line
 * carrying a loopback address, and then loads that origin into a WebView2 control hidden behind a
 * splash screen until the page reports it is ready. Backend stdout lines with fixed prefixes are
 * marshalled to the UI thread as native actions, tray notifications, network changes, reveal
 * requests or update requests, while stdin carries commands back. Navigation handlers keep the
 * main view on the origin and pass other http or https addresses to an external browser. Closing
 * is cancelled until the backend has been told to quit or has been killed, and a busy backend
 * makes the window ask for confirmation first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace PrinoTix {
    public class MainWindow : ChromeWindow {
        readonly string profile;
        readonly EventWaitHandle activate;
        readonly WebView2 view = new WebView2();
        readonly NativeSiteBrowser siteBrowser;
        readonly NativeActionHost nativeActions;
        /// <summary>
        /// Id of the latest main-frame navigation to the origin that is not a download. The
        /// startup, error-page and completion handlers ignore events carrying any other id.
        /// </summary>
        ulong latestNavigation;
        /// <summary>
        /// Ids of navigations whose completion must be ignored, namely downloads and cancelled
        /// external addresses. Each id is removed when its completion event arrives.
        /// </summary>
        readonly HashSet<ulong> cancelledNavigations = new HashSet<ulong>();
        readonly BrandSplash splash = new BrandSplash();
        public event Action<string> ExternalAddressRequested;
        public event Action<string> CompletionNotificationSent;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Completed by the PRINOTIX_READY handler with the origin, or faulted by a bad ready line
        /// or an early backend exit. TrySet calls mean only the first outcome counts.
        /// </summary>
        readonly TaskCompletionSource<string> ready = new TaskCompletionSource<string>();
        Process backend;
        StreamWriter backendInput;
        string origin;
        /// <summary>
        /// Set once closing has started or startup has failed. It suppresses the backend-exit
        /// dialog, stops later startup steps and blocks re-entry into OnClosing.
        /// </summary>
        bool shuttingDown;
        /// <summary>
        /// Lets OnClosing pass a close through instead of cancelling it.
        /// </summary>
        bool allowClose;
        /// <summary>
        /// Set only after the update helper has signalled readiness. From then on a backend exit
        /// closes the window, and OnClosing does nothing.
        /// </summary>
        bool updating;
        bool trayExitApproved;
        /// <summary>
        /// Set by the first ShowInitializedUi call. Motion is delivered at most once, and the
        /// preference and visibility handlers act only after the reveal.
        /// </summary>
        bool startupRevealConsumed;
        NotifyIcon tray;
        /// <summary>
        /// Deduplicates completion notices. completionOrder records insertion order so that only
        /// the newest 512 ids are remembered.
        /// </summary>
        readonly HashSet<string> completionIds = new HashSet<string>();
        readonly Queue<string> completionOrder = new Queue<string>();
        WelvitiaTrayMenu trayMenu;
        CoreWebView2Environment environment;
        /// <summary>
        /// Target of the latest clarification notice, read once by the balloon click handler. Any
        /// other outcome sets it to null.
        /// </summary>
        CompletionTarget completionTarget;

        public MainWindow(string userProfile, EventWaitHandle activation) {
            profile = userProfile;
            activate = activation;
            Text = "WELVITIA";
            ShowFrameTitle = false;
            Width = 1280;
            Height = 850;
            MinimumSize = new Size(640, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            view.Dock = DockStyle.Fill;
            view.Visible = false;
            view.DefaultBackgroundColor = BackColor;
            // The view is added first and the splash is brought to the front, so the splash covers
            // the view until the reveal swaps them.
            Content.Controls.Add(view);
            Content.Controls.Add(splash);
            splash.BringToFront();
            // The origin is passed as a lambda because it is still null at this point and only
            // gets its value after the backend reports ready.
            siteBrowser = new NativeSiteBrowser(Content, view, profile, () => origin, OpenExternal);
            // Lines sent before the backend runs, or after it exits, are dropped silently rather
            // than raising an exception.
            nativeActions = new NativeActionHost(siteBrowser, this, line => { if (backend != null && !backend.HasExited) SendBackendLine(line); });
            SystemEvents.UserPreferenceChanged += StartupPreferencesChanged;
            Resize += StartupWindowVisibilityChanged;
            VisibleChanged += StartupWindowVisibilityChanged;
            // SystemEvents is static and would keep a reference to this form, so the handler is
            // removed on dispose.
            Disposed += delegate {
                SystemEvents.UserPreferenceChanged -= StartupPreferencesChanged;
                nativeActions.Dispose();
                siteBrowser.Dispose();
            };
            Back.Click += delegate { if (view.CoreWebView2 != null && view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); };
            Forward.Click += delegate { if (view.CoreWebView2 != null && view.CoreWebView2.CanGoForward) view.CoreWebView2.GoForward(); };
            timer.Interval = 100;
            // Ticks on the UI thread. WaitOne(0) checks the activation handle without blocking.
            // The site browser syncs only after the reveal, and the timer speeds up to 16 ms while
            // an active site view exists.
            timer.Tick += async delegate {
                if (activate.WaitOne(0)) ShowFromTray();
                await nativeActions.SyncScope();
                if (view.Visible && !splash.Visible) await siteBrowser.SyncAsync();
                timer.Interval = siteBrowser.ActiveView == null ? 100 : 16;
            };
            // The timer starts before the backend launch, so activation requests are handled
            // during the whole startup.
            Shown += async delegate {
                timer.Start();
                await StartAsync();
            };
            FormClosing += OnClosing;
            trayMenu = new WelvitiaTrayMenu(Text, ShowFromTray, ExitFromTray);
            tray = new NotifyIcon { Icon = Icon, Text = Text, Visible = true };
            tray.MouseUp += (sender, e) => {
                if (e.Button == MouseButtons.Right) {
                    trayMenu.ShowAtCursor();
                } else if (e.Button == MouseButtons.Left) {
                    ShowFromTray();
                }
            };
            // Clicking a balloon restores the window and opens the stored clarification, if any.
            tray.BalloonTipClicked += delegate {
                ShowFromTray();
                ActivateCompletionQuestion();
            };
            // The tray icon is hidden and disposed on close so that it does not remain in the
            // notification area.
            FormClosed += delegate {
                tray.Visible = false;
                tray.Dispose();
                trayMenu.Dispose();
            };
        }
        /// <summary>
        /// For a minimized window, Show and Activate are queued with BeginInvoke so that they run
        /// after RestoreWindow has returned.
        /// </summary>
        void ShowFromTray() {
            if (WindowState == FormWindowState.Minimized) {
                RestoreWindow();
                BeginInvoke(new Action(() => { Show(); Activate(); }));
                return;
            }
            Show();
            Activate();
        }
        bool StartupMotionAllowed() {
            return splash.MotionAllowed && Visible && WindowState != FormWindowState.Minimized;
        }
        /// <summary>
        /// Marshals to the UI thread with BeginInvoke. If motion is no longer allowed after the
        /// reveal, the running page animation is finished. An InvalidOperationException from
        /// BeginInvoke, raised when the handle is gone, is ignored.
        /// </summary>
        void StartupPreferencesChanged(object sender, UserPreferenceChangedEventArgs e) {
            if (!startupRevealConsumed || !IsHandleCreated || IsDisposed) return;
            try {
                BeginInvoke(new Action(delegate {
                    if (!IsDisposed && !StartupMotionAllowed()) FinishStartupMotion();
                }));
            } catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Hiding or minimizing the window after the reveal ends the startup animation at once.
        /// </summary>
        void StartupWindowVisibilityChanged(object sender, EventArgs e) {
            if (startupRevealConsumed && (!Visible || WindowState == FormWindowState.Minimized)) FinishStartupMotion();
        }
        /// <summary>
        /// Async void, so every error is caught and logged here. The script runs only while the
        /// view is on the origin, and the optional call does nothing if the page lacks
        /// WelvitiaStartupReveal.
        /// </summary>
        async void FinishStartupMotion() {
            try {
                if (shuttingDown || IsDisposed || view.CoreWebView2 == null || !IsApplicationAddress(view.CoreWebView2.Source)) return;
                await view.CoreWebView2.ExecuteScriptAsync("window.WelvitiaStartupReveal?.finish()");
            } catch (Exception error) { Log("Startup motion: " + error.Message); }
        }
        /// <summary>
        /// The target is cleared before any check, so each clarification can be opened at most
        /// once. JavaScriptSerializer turns it into a JSON literal, which escapes any quotes in the
        /// target before it is placed into the script.
        /// </summary>
        async void ActivateCompletionQuestion() {
            var target = completionTarget;
            completionTarget = null;
            if (target == null || view.CoreWebView2 == null || !IsApplicationAddress(view.CoreWebView2.Source)) return;
            try {
                await view.CoreWebView2.ExecuteScriptAsync("window.WelvitiaOpenClarification?.(" + new JavaScriptSerializer().Serialize(target) + ")");
            } catch (Exception error) { Log("Notification activation: " + error.Message); }
        }
        /// <summary>
        /// Accepts a notice only if the payload is at most 2048 characters, its id parses as a GUID
        /// and its outcome is one of five values. An id already seen is ignored. When the 513th
        /// distinct id is queued, the oldest id is dropped from the set, so that old id could be
        /// shown again. The balloon stays for 8000 ms, and any exception is logged instead of being
        /// raised.
        /// </summary>
        void ShowCompletionNotification(string payload) {
            if (shuttingDown || IsDisposed) return;
            try {
                if (payload.Length > 2048) return;
                var notice = new JavaScriptSerializer().Deserialize<CompletionNotice>(payload);
                if (notice == null || !Guid.TryParse(notice.id, out _)
                    || !new[] { "succeeded", "partial", "failed", "clarification", "approval" }.Contains(notice.outcome)
                    || !completionIds.Add(notice.id)) return;
                // The id is added only after validation, so rejected payloads never take a slot in
                // the window of 512.
                completionOrder.Enqueue(notice.id);
                if (completionOrder.Count > 512) completionIds.Remove(completionOrder.Dequeue());
                completionTarget = notice.outcome == "clarification" ? notice.target : null;
                var status = notice.outcome == "approval" ? "Нужно твоё разрешение"
                    : notice.outcome == "clarification" ? "Нужен твой ответ"
                    : notice.outcome == "succeeded" ? "Ответ готов"
                    : notice.outcome == "partial" ? "Результат требует внимания"
                    : "Не удалось завершить задачу";
                tray.BalloonTipTitle = Text + " — " + status;
                tray.BalloonTipText = notice.outcome == "approval"
                    ? "ИИ ждёт разрешения на действие. Открой WELVITIA, чтобы разрешить или отклонить его."
                    : notice.outcome == "clarification"
                        ? "ИИ задал вопрос. Открой WELVITIA, чтобы ответить."
                        : "Открой WELVITIA, чтобы посмотреть результат.";
                tray.BalloonTipIcon = notice.outcome == "failed" ? ToolTipIcon.Error : ToolTipIcon.Info;
                tray.ShowBalloonTip(8000);
                // The event is copied into a local so that a handler removed concurrently cannot
                // cause a null call.
                var sent = CompletionNotificationSent;
                if (sent != null) sent(notice.id);
            } catch {
                Log("Не удалось отправить системное уведомление");
            }
        }
        /// <summary>
        /// The site browser sees shortcuts first. Returning true marks the key as handled, and the
        /// base class does not see it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message message, Keys key) {
            if (siteBrowser != null && siteBrowser.HandleShortcut(key)) return true;
            return base.ProcessCmdKey(ref message, key);
        }
        /// <summary>
        /// Restores the window first so that the confirmation dialog has a visible owner.
        /// Confirming sets trayExitApproved, which lets OnClosing skip the busy check.
        /// </summary>
        void ExitFromTray() {
            ShowFromTray();
            if (WelvitiaDialog.Show(this, "Завершить WELVITIA?", "Текущие задачи будут остановлены. Ваши чаты и готовые файлы останутся сохранены.",
                null, "Завершить", "Отмена") != DialogResult.Yes) return;
            trayExitApproved = true;
            Close();
        }
        public static bool AllowedAddress(string address, bool frame = false) {
            if (frame && (address == "about:blank" || address == "about:srcdoc")) return true;
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0) return false;
            return uri.Scheme == "https" || (uri.Scheme == "http" && (uri.Host == "127.0.0.1" || uri.Host == "localhost"));
        }
        async Task StartAsync() {
            try {
                splash.SetStatus("Запускаем WELVITIA", "Подготавливаем окно приложения");
                // Throws when no WebView2 runtime is installed. The catch below then shows the
                // error before any backend is started.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                // The WebView2 user data folder lives inside the profile.
                environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "WebView2"));
                // The window can close during any await, so startup stops after each one once
                // shutdown or disposal has begun.
                if (shuttingDown || IsDisposed) return;
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend", "welvitia-backend.exe");
                // All three streams are redirected. Stdout is the message channel from the
                // backend, stdin carries commands to it, and stderr goes to the log.
                var info = new ProcessStartInfo(exe, "desktop-server") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = profile,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                };
                // These variables point the backend's configuration, backups, workspaces and
                // APPDATA into the profile folder.
                info.EnvironmentVariables["PRINOTIX_PROFILE"] = profile;
                info.EnvironmentVariables["APPDATA"] = Path.Combine(profile, "AppData", "Roaming");
                info.EnvironmentVariables["WELVITIA_CONFIG_PATH"] = Path.Combine(profile, "config.json");
                info.EnvironmentVariables["WELVITIA_CHATS_BACKUP_PATH"] = Path.Combine(profile, "chats.json");
                // An existing WELVITIA_CHATS_DB_PATH is passed through. Otherwise the database lives
                // under the user's home folder, outside the profile.
                var chatsDatabase = Environment.GetEnvironmentVariable("WELVITIA_CHATS_DB_PATH");
                if (string.IsNullOrWhiteSpace(chatsDatabase)) chatsDatabase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".welvitia", "chats.sqlite");
                info.EnvironmentVariables["WELVITIA_CHATS_DB_PATH"] = chatsDatabase;
                info.EnvironmentVariables["WELVITIA_WORKSPACE_HOME"] = Path.Combine(profile, "workspaces");
                info.EnvironmentVariables["PRINOTIX_EXECUTABLE"] = Application.ExecutablePath;
                info.EnvironmentVariables["PRINOTIX_SHORTCUT_NAME"] = "WELVITIA";
                info.EnvironmentVariables["WELVITIA_DIAGNOSTIC_DUMPS"] = "0";
                backend = new Process { StartInfo = info, EnableRaisingEvents = true };
                // Raised on a thread-pool thread, once per line. Every handled case marshals to
                // the UI thread with BeginInvoke. A null e.Data means the stream has ended, and
                // lines matching no prefix are ignored.
                backend.OutputDataReceived += (sender, e) => {
                    if (e.Data != null && e.Data.StartsWith("WELVITIA_NATIVE_ACTION ", StringComparison.Ordinal)) {
                        string payload = e.Data.Substring("WELVITIA_NATIVE_ACTION ".Length);
                        // The async lambda becomes an async void Action, so nativeActions.Handle
                        // must deal with its own errors.
                        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(async () => await nativeActions.Handle(payload)));
                        return;
                    }
                    if (e.Data != null && e.Data.StartsWith("PRINOTIX_COMPLETION ", StringComparison.Ordinal)) {
                        string payload = e.Data.Substring("PRINOTIX_COMPLETION ".Length);
                        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => ShowCompletionNotification(payload)));
                        return;
                    }
                    if (e.Data == "PRINOTIX_NETWORK_CHANGED") {
                        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => siteBrowser.NetworkChanged()));
                        return;
                    }
                    if (e.Data == "PRINOTIX_REVEAL") {
                        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => ShowFromTray()));
                        return;
                    }
                    if (e.Data != null && e.Data.StartsWith("PRINOTIX_UPDATE ", StringComparison.Ordinal)) {
                        string payload = e.Data.Substring("PRINOTIX_UPDATE ".Length);
                        BeginInvoke(new Action(async () => await PrepareUpdate(payload)));
                        return;
                    }
                    if (e.Data == null || !e.Data.StartsWith("PRINOTIX_READY ", StringComparison.Ordinal)) return;
                    try {
                        var message = new JavaScriptSerializer().Deserialize<DesktopReady>(e.Data.Substring("PRINOTIX_READY ".Length));
                        Uri uri;
                        if (!Uri.TryCreate(message.url, UriKind.Absolute, out uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1"
                            || uri.Port < 1 || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                            throw new InvalidDataException("Недопустимый адрес локального сервера");
                        // The proxy is configured before ready completes, so the site browser is
                        // set up before anything uses the origin.
                        siteBrowser.ConfigureProxy(message.siteProxy);
                        ready.TrySetResult(uri.GetLeftPart(UriPartial.Authority));
                    }
                    catch (Exception error) { ready.TrySetException(error); }
                };
                backend.ErrorDataReceived += (sender, e) => { if (!string.IsNullOrEmpty(e.Data)) Log("Backend: " + e.Data); };
                // After an accepted update, the backend's exit closes the window without a prompt.
                // Otherwise the exit faults ready, which does nothing once ready has completed,
                // and shows a dialog unless shutdown is under way.
                backend.Exited += delegate {
                    if (updating && IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { allowClose = true; Close(); }));
                    else {
                        ready.TrySetException(new IOException("Фоновая служба завершилась до запуска окна."));
                        if (!shuttingDown && IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => WelvitiaDialog.Show(this, "Соединение прервано", "Перезапустите WELVITIA, чтобы продолжить работу. Сохранённые чаты и файлы остаются в профиле.", null, "Понятно", null)));
                    }
                };
                splash.SetStatus("Запускаем приложение", "Подготавливаем локальную службу");
                backend.Start();
                // Writes UTF-8 without a byte order mark, so the first command does not start with
                // a BOM. AutoFlush makes each line reach the backend as soon as it is written.
                backendInput = new StreamWriter(backend.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                backend.BeginOutputReadLine();
                backend.BeginErrorReadLine();
                // If no ready line arrives within 45 seconds, the TimeoutException goes to the
                // catch, which stops the still-running backend.
                var first = await Task.WhenAny(ready.Task, Task.Delay(45000));
                if (first != ready.Task) throw new TimeoutException("Запуск службы занял больше 45 секунд.");
                // Awaiting the task again returns the origin or rethrows the exception that
                // faulted it.
                origin = await ready.Task;
                if (shuttingDown || IsDisposed) return;
                splash.SetStatus("Открываем рабочее окно", "Загружаем интерфейс WELVITIA");
                await view.EnsureCoreWebView2Async(environment);
                Configure(view, this);
                // The token file is read only after the ready line has arrived. It must contain
                // exactly 64 hex characters, or startup fails.
                var hostToken = File.ReadAllText(Path.Combine(profile, ".welvitia", "ui-session.json")).Trim();
                if (hostToken.Length != 64 || !hostToken.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid private host session");
                // The filter covers only document requests on the origin. The handler adds the
                // header only for "/" and "/index.html", so other documents on the origin are sent
                // without it.
                view.CoreWebView2.AddWebResourceRequestedFilter(origin + "/*", CoreWebView2WebResourceContext.Document);
                view.CoreWebView2.WebResourceRequested += (sender, e) => {
                    Uri uri;
                    if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Authority) == origin
                        && (uri.AbsolutePath == "/" || uri.AbsolutePath == "/index.html"))
                        e.Request.Headers.SetHeader("X-Welvitia-Native-Host", hostToken);
                };
                // Runs before page scripts in every new document. It sets host flags, marks the
                // startup stage as 'interface' and adds the desktop-host class to the html
                // element. If that element does not exist yet, a MutationObserver waits for it and
                // disconnects once the class is added.
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"window.__PRINOTIX__=true;window.__WELVITIA_NATIVE_BROWSER__=true;window.__WELVITIA_UI_READY__=false;window.__WELVITIA_STARTUP_STAGE__='interface';(()=>{const mark=()=>{if(!document.documentElement)return false;document.documentElement.classList.add('desktop-host');return true;};if(!mark()){const observer=new MutationObserver(()=>{if(mark())observer.disconnect();});observer.observe(document,{childList:true,subtree:true});}})();");
                var errorPageLoaded = false;
                // Records whether the latest navigation loaded an error page, so that
                // DOMContentLoaded does not start the reveal for it.
                view.CoreWebView2.ContentLoading += (sender, e) => { if (e.NavigationId == latestNavigation) errorPageLoaded = e.IsErrorPage; };
                view.CoreWebView2.DOMContentLoaded += async (sender, e) => {
                    if (!errorPageLoaded && e.NavigationId == latestNavigation && IsApplicationAddress(view.CoreWebView2.Source)) {
                        await RevealInitializedUi(e.NavigationId);
                    }
                };
                // Completions of cancelled or older navigations are skipped. A failure other than
                // OperationCanceled hides the splash and reports the WebErrorStatus. Each
                // successful navigation on the origin rewrites desktop-ready.json with the process
                // ids, the window handle and the browser version.
                view.CoreWebView2.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs e) {
                    if (cancelledNavigations.Remove(e.NavigationId) || e.NavigationId != latestNavigation) return;
                    if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
                        splash.Visible = false;
                        BeginInvoke(new Action(() => WelvitiaDialog.Show(this, "Не удалось открыть WELVITIA", "Перезапустите приложение и попробуйте ещё раз.", e.WebErrorStatus.ToString(), "Понятно", null)));
                    }
                    Log("Window navigation completed: " + (e.IsSuccess ? "OK" : e.WebErrorStatus.ToString()));
                    if (e.IsSuccess && view.CoreWebView2.Source.StartsWith(origin + "/", StringComparison.Ordinal)) {
                        File.WriteAllText(Path.Combine(profile, "desktop-ready.json"), new JavaScriptSerializer().Serialize(new {
                            origin,
                            hostPid = Process.GetCurrentProcess().Id,
                            backendPid = backend.Id,
                            hwnd = Handle.ToInt64(),
                            browserVersion = environment.BrowserVersionString,
                        }), Encoding.UTF8);
                    }
                };
                view.CoreWebView2.HistoryChanged += delegate {
                    Back.Enabled = view.CoreWebView2.CanGoBack;
                    Forward.Enabled = view.CoreWebView2.CanGoForward;
                };
                // This navigation raises NavigationStarting, which sets latestNavigation before
                // DOMContentLoaded can compare against it.
                view.CoreWebView2.Navigate(origin + "/");
                timer.Start();
            } catch (Exception error) {
                Log(error.ToString());
                splash.Visible = false;
                WelvitiaDialog.Show(this, "Не удалось открыть WELVITIA", "Перезапустите приложение. Если это не поможет, обратитесь в поддержку — ваши сохранённые данные остаются в профиле.", error.Message, "Понятно", null);
                // On any startup failure the backend is stopped too, as in a shutdown, so its exit
                // raises no second dialog; the window may then close without further checks.
                shuttingDown = true;
                await StopBackend();
                allowClose = true;
            }
        }
        /// <summary>
        /// Polls the page every 80 ms, for up to 45 s, until __WELVITIA_UI_READY__ is true. A stage of
        /// 'history' only changes the splash text. Polling stops once the splash is hidden, the
        /// navigation is replaced or the page leaves the origin.
        /// </summary>
        async Task RevealInitializedUi(ulong navigation) {
            var deadline = DateTime.UtcNow.AddSeconds(45);
            var revealAfterError = false;
            try {
                while (!shuttingDown && !IsDisposed && splash.Visible
                    && navigation == latestNavigation && IsApplicationAddress(view.CoreWebView2.Source)) {
                    var state = await view.CoreWebView2.ExecuteScriptAsync("({ready:window.__WELVITIA_UI_READY__===true,stage:window.__WELVITIA_STARTUP_STAGE__})");
                    // The state is checked again after the script call, because the navigation or
                    // window may have changed during the await.
                    if (shuttingDown || IsDisposed || navigation != latestNavigation || !IsApplicationAddress(view.CoreWebView2.Source)) return;
                    var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(state);
                    object value;
                    // Only a JSON boolean true counts as ready. The string "true" or a missing
                    // value does not.
                    if (values != null && values.TryGetValue("ready", out value) && value is bool && (bool)value) {
                        await ShowInitializedUi(navigation, true);
                        return;
                    }
                    var restoringHistory = values != null && values.TryGetValue("stage", out value) && Convert.ToString(value) == "history";
                    splash.SetStatus(restoringHistory ? "Открываем ваши чаты" : "Открываем рабочее окно",
                        restoringHistory ? "Восстанавливаем сохранённую историю" : "Загружаем интерфейс WELVITIA");
                    // At the deadline, a banner is added through the page's addErrBanner, or
                    // through a fixed div if that function is missing, and the view is revealed
                    // without motion.
                    if (DateTime.UtcNow >= deadline) {
                        await view.CoreWebView2.ExecuteScriptAsync(@"(()=>{const message='Открытие приложения занимает больше времени. Попробуйте перезапустить WELVITIA.';if(typeof addErrBanner==='function'){addErrBanner(message);return;}const banner=document.createElement('div');banner.setAttribute('role','alert');banner.textContent=message;banner.style.cssText='position:fixed;inset:24px 24px auto;padding:20px;background:#252525;color:#f5f5f5;font:16px system-ui;z-index:2147483647';document.body.append(banner);})()");
                        await ShowInitializedUi(navigation, false);
                        Log("Window initialization exceeded 45 seconds");
                        return;
                    }
                    await Task.Delay(80);
                }
            } catch (Exception error) {
                Log("Window initialization: " + error.Message);
                // A failed poll still reveals the view, but only if the same navigation is still
                // current. A loop that ends because the splash has been hidden reveals nothing.
                revealAfterError = CurrentStartupDocument(navigation);
            }
            if (revealAfterError) await ShowInitializedUi(navigation, false);
        }
        /// <summary>
        /// Repeated after every await in the reveal path, so that a replaced navigation or a
        /// closing window stops the sequence.
        /// </summary>
        bool CurrentStartupDocument(ulong navigation) {
            return !shuttingDown && !IsDisposed && view.CoreWebView2 != null
                    && navigation == latestNavigation && IsApplicationAddress(view.CoreWebView2.Source);
        }
        /// <summary>
        /// Captures a PNG preview and discards it. A successful capture is used as the sign that
        /// the view has painted, and the elapsed time is logged.
        /// </summary>
        async Task<bool> CaptureStartupPaint() {
            var rendered = Stopwatch.StartNew();
            try {
                using (var preview = new MemoryStream())
                {
                    await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, preview);
                }
                Log("Startup paint ready: " + rendered.ElapsedMilliseconds + " ms");
                return true;
            }
            catch (Exception error) {
                Log("Startup paint: " + error.Message);
                return false;
            }
        }
        /// <summary>
        /// Waits at most 2000 ms. On timeout the capture keeps running in the background, and the
        /// result is false.
        /// </summary>
        async Task<bool> WaitForStartupPaint() {
            var rendered = CaptureStartupPaint();
            var first = await Task.WhenAny(rendered, Task.Delay(2000));
            var completed = first == rendered;
            if (!completed) Log("Startup paint did not become ready within 2000 ms");
            return completed ? await rendered : false;
        }
        /// <summary>
        /// With motion, the view is made visible behind the splash and allowed to paint. The page's
        /// prepare call must then return true and a second paint must succeed. If any step fails,
        /// finish() runs instead. The splash is then hidden, and begin() starts the animation only
        /// when motion survived every step.
        /// </summary>
        async Task ShowInitializedUi(ulong navigation, bool allowMotion) {
            if (!CurrentStartupDocument(navigation)) return;
            var deliverMotion = !startupRevealConsumed && allowMotion && StartupMotionAllowed();
            // Set before the first await, so a second call cannot deliver motion again.
            startupRevealConsumed = true;
            try {
                if (deliverMotion) {
                    view.Visible = true;
                    splash.BringToFront();
                    deliverMotion = await WaitForStartupPaint();
                    if (!CurrentStartupDocument(navigation)) return;
                    if (deliverMotion) {
                        var motionSession = await view.CoreWebView2.ExecuteScriptAsync(
                            "window.WelvitiaStartupReveal?.prepare({motionAllowed:true})");
                        // ExecuteScriptAsync returns the result as JSON. Only a boolean true gives
                        // "true". A missing WelvitiaStartupReveal gives "null" and falls back to
                        // finish().
                        deliverMotion = motionSession == "true";
                        if (deliverMotion) deliverMotion = await WaitForStartupPaint();
                    }
                }
                if (!CurrentStartupDocument(navigation)) return;
                if (!deliverMotion) await view.CoreWebView2.ExecuteScriptAsync("window.WelvitiaStartupReveal?.finish()");
                if (!CurrentStartupDocument(navigation)) return;
                view.Visible = true;
                splash.Visible = false;
                // motionAllowed is computed again here, because the window may have been minimized
                // or hidden during the earlier awaits.
                if (deliverMotion) await view.CoreWebView2.ExecuteScriptAsync(
                    "window.WelvitiaStartupReveal?.begin({motionAllowed:" + (StartupMotionAllowed() ? "true" : "false") + ",rendered:true})");
            }
            catch (Exception error) {
                Log("Startup reveal: " + error.Message);
                // On any error the view is still revealed and the animation finished, so the user
                // is never left looking at the splash.
                if (CurrentStartupDocument(navigation)) {
                    view.Visible = true;
                    splash.Visible = false;
                    FinishStartupMotion();
                }
            }
        }
        /// <summary>
        /// The payload supplies the update fields. The profile, install root and process ids are
        /// then overwritten with the host's own values. After verification runs off the UI thread,
        /// the helper executable is copied into a fresh folder in the profile, next to
        /// request.json, and started. The host then polls for request.json.ready. Only then is
        /// updating set and update-accepted sent.
        /// </summary>
        async Task PrepareUpdate(string payload) {
            // A request refused while an accepted update runs must not clear that update.
            var updateInProgress = updating;
            try {
                if (updating || shuttingDown) throw new InvalidOperationException("Приложение уже завершается");
                var request = new JavaScriptSerializer().Deserialize<UpdateRequest>(payload);
                request.profile = profile;
                request.installRoot = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                request.hostPid = Process.GetCurrentProcess().Id;
                request.backendPid = backend.Id;
                await Task.Run(() => DesktopUpdater.Verify(request));
                var helperRoot = Path.Combine(profile, ".welvitia", "update", "desktop", "helpers", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(helperRoot);
                var helper = Path.Combine(helperRoot, "WELVITIA.Update.exe");
                File.Copy(Path.Combine(request.installRoot, "WELVITIA.Update.exe"), helper);
                var requestPath = Path.Combine(helperRoot, "request.json");
                File.WriteAllText(requestPath, new JavaScriptSerializer().Serialize(request), Encoding.UTF8);
                var info = new ProcessStartInfo(helper, "\"" + requestPath + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (var started = Process.Start(info)) {
                    // Polls 100 times at 100 ms, about 10 seconds. The helper exiting or an .error
                    // file aborts the wait early.
                    for (var elapsed = 0; elapsed < 100 && !File.Exists(requestPath + ".ready"); elapsed++) {
                        if (started.HasExited || File.Exists(requestPath + ".error")) throw new IOException("Не удалось запустить обновление");
                        await Task.Delay(100);
                    }
                    if (!File.Exists(requestPath + ".ready")) throw new TimeoutException("Подготовка обновления заняла слишком много времени");
                }
                updating = true;
                SendBackendLine("update-accepted");
            }
            catch (Exception error) {
                // Restores the earlier flag and tells the backend the update was refused. A send
                // failure here is ignored, because the backend may already be gone.
                updating = updateInProgress;
                Log("Update: " + error);
                try { SendBackendLine("update-rejected"); } catch { }
            }
        }

        /// <summary>
        /// Turns off host objects, web messages, devtools, the status bar, context menus and zoom.
        /// Every permission request is denied.
        /// </summary>
        void Configure(WebView2 target, Form owner) {
            var core = target.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            target.ZoomFactor = 1.0;
            // The zoom is forced back to 1.0 after any change and on every content load. The
            // 0.0001 tolerance avoids setting the value again when it is already 1.0.
            target.ZoomFactorChanged += delegate { if (!target.IsDisposed && Math.Abs(target.ZoomFactor - 1.0) > 0.0001) target.ZoomFactor = 1.0; };
            core.ContentLoading += delegate { if (!target.IsDisposed) target.ZoomFactor = 1.0; };
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            // Navigations on the origin proceed. Download endpoints are added to
            // cancelledNavigations, so their completion neither replaces latestNavigation nor
            // shows an error. Any other address is cancelled and handed to OpenExternal.
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                if (IsApplicationAddress(e.Uri)) {
                    Uri uri;
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && (uri.AbsolutePath == "/api/download" || uri.AbsolutePath == "/api/zip-dir"))
                        cancelledNavigations.Add(e.NavigationId);
                    else
                        latestNavigation = e.NavigationId;
                    return;
                }
                e.Cancel = true;
                cancelledNavigations.Add(e.NavigationId);
                OpenExternal(e.Uri);
            };
            core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                if (!AllowedAddress(e.Uri, true)) e.Cancel = true;
            };
            // A failed load in a frame whose name starts with welvitia-preview- raises a
            // welvitia-preview-failed event in the page. Its detail is the frame name, serialized
            // as JSON.
            core.FrameCreated += delegate(object sender, CoreWebView2FrameCreatedEventArgs created) {
                var frame = created.Frame;
                frame.NavigationCompleted += async delegate(object frameSender, CoreWebView2NavigationCompletedEventArgs result) {
                    if (result.IsSuccess || shuttingDown || IsDisposed) return;
                    try {
                        // Only frames named welvitia-preview-* report a failure to the page, and only
                        // while the main document is on the origin.
                        if (!IsApplicationAddress(core.Source) || !frame.Name.StartsWith("welvitia-preview-", StringComparison.Ordinal)) return;
                        var detail = new JavaScriptSerializer().Serialize(new { id = frame.Name });
                        await core.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('welvitia-preview-failed',{detail:" + detail + "}))");
                    } catch (Exception error) { Log("Preview: " + error.Message); }
                };
            };
            // Marking the request handled stops WebView2 from opening its own popup. Download
            // endpoints on the origin are loaded in the main view, where NavigationStarting treats
            // them as downloads. Everything else goes to OpenExternal.
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true;
                Uri uri;
                if (IsApplicationAddress(e.Uri) && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)
                    && (uri.AbsolutePath == "/api/download" || uri.AbsolutePath == "/api/zip-dir"))
                    core.Navigate(e.Uri);
                else
                    OpenExternal(e.Uri);
            };
        }
        bool IsApplicationAddress(string address) {
            Uri uri;
            return origin != null && Uri.TryCreate(address, UriKind.Absolute, out uri)
                   && uri.UserInfo.Length == 0 && uri.GetLeftPart(UriPartial.Authority) == origin;
        }
        /// <summary>
        /// Addresses that are not absolute http or https, or that carry user info, are dropped
        /// without a message. A subscriber to ExternalAddressRequested takes the place of the shell
        /// launch. A launch failure is logged and reported through a queued dialog.
        /// </summary>
        void OpenExternal(string address) {
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0
                || (uri.Scheme != "https" && uri.Scheme != "http")) return;
            try {
                var handler = ExternalAddressRequested;
                if (handler != null) handler(address); else using (Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })) { }
            } catch (Exception error) {
                Log("Browser: " + error.Message);
                BeginInvoke(new Action(() => WelvitiaDialog.Show(this, "Не удалось открыть браузер", "Проверьте, выбран ли браузер по умолчанию в настройках Windows. Затем повторите действие.", error.Message, "Понятно", null)));
            }
        }
        /// <summary>
        /// Asks the backend's /api/state over a direct connection with a 2-second timeout, using a
        /// cookie derived from the session file. A null origin means startup never finished and
        /// counts as idle. Any other failure, such as a missing file, a timeout, bad JSON or a
        /// non-boolean busyAny, counts as busy.
        /// </summary>
        async Task<bool> IsBusy() {
            try {
                using (var http = new HttpClientHandler { UseProxy = false, UseCookies = false })
                using (var client = new HttpClient(http) { Timeout = TimeSpan.FromSeconds(2) }) {
                    if (origin == null) return false;
                    var sessionPath = Path.Combine(profile, ".welvitia", "ui-session.json");
                    var session = File.ReadAllText(sessionPath).Trim();
                    string apiSession;
                    using (var calculator = new HMACSHA256(Encoding.UTF8.GetBytes(session)))
                        apiSession = BitConverter.ToString(calculator.ComputeHash(Encoding.UTF8.GetBytes("welvitia-native-api-session-v1"))).Replace("-", "").ToLowerInvariant();
                    // The cookie name carries the port, e.g. welvitia_ui_8765. Its value is the
                    // 64-character lowercase hex HMAC-SHA256 of a fixed label, keyed with the
                    // session text.
                    client.DefaultRequestHeaders.Add("Cookie", "welvitia_ui_" + new Uri(origin).Port + "=" + apiSession);
                    var json = await client.GetStringAsync(origin + "/api/state");
                    var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    // A missing busyAny key means the backend is idle.
                    return state.ContainsKey("busyAny") && (bool)state["busyAny"];
                }
            } catch {
                return true;
            }
        }
        /// <summary>
        /// Async void, so the close is cancelled synchronously before the first await, because
        /// FormClosing has already decided the outcome by the time an await resumes. Cleanup then
        /// sets allowClose and calls Close again, and that second call passes through. While an
        /// update is under way, closing waits for the backend's exit handler instead.
        /// </summary>
        async void OnClosing(object sender, FormClosingEventArgs e) {
            if (allowClose) return;
            e.Cancel = true;
            if (updating) return;
            if (shuttingDown) return;
            shuttingDown = true;
            if (!trayExitApproved && backend != null && !backend.HasExited && await IsBusy() &&
                WelvitiaDialog.Show(this, "Завершить работу?", "Сейчас WELVITIA выполняет задачу. Если закрыть приложение, работа остановится. Готовые файлы останутся сохранены.",
                    null, "Завершить", "Продолжить") != DialogResult.Yes) {
                // Choosing to continue clears the flag, so a later close attempt asks again.
                shuttingDown = false;
                return;
            }
            timer.Stop();
            // Native actions are disposed before the backend stops, so no more actions arrive
            // while it shuts down.
            nativeActions.Dispose();
            await StopBackend();
            allowClose = true;
            Close();
        }
        void SendBackendLine(string line) {
            // Throws until StartAsync has created the stdin writer. Callers either check for a
            // running backend first or catch the exception.
            if (backendInput == null) throw new IOException("Канал приложения ещё не готов.");
            backendInput.WriteLine(line);
        }
        /// <summary>
        /// Sends quit and then closes stdin, so the backend also sees end of input. The host waits
        /// 10 seconds for a clean exit, then kills the process and waits another 3 seconds. The
        /// waits run on the thread pool, which keeps the UI thread responsive.
        /// </summary>
        async Task StopBackend() {
            try {
                if (backend != null && !backend.HasExited) {
                    try { SendBackendLine("quit"); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                    finally {
                        try { if (backendInput != null) backendInput.Close(); } catch (IOException) { }
                    }
                    bool exited = await Task.Run(() => backend.WaitForExit(10000));
                    if (!exited) {
                        backend.Kill();
                        await Task.Run(() => backend.WaitForExit(3000));
                    }
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception error) { Log("Stop: " + error.Message); }
        }
        /// <summary>
        /// Each entry has an ISO 8601 UTC timestamp. Write errors are swallowed, so logging can be
        /// called from any catch block without raising a new exception.
        /// </summary>
        void Log(string message) {
            try { File.AppendAllText(Path.Combine(profile, "desktop.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }

    }
}
