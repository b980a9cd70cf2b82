/*
 * Embeds WebView2 site views in a WinForms panel and lays them out over a host UI view, using
 * snapshots that a script in that UI returns. Each SyncAsync call reads the snapshot, creates or
 * reuses the view for the active tab id, applies its numbered command, then sets bounds, clip,
 * zoom, visibility and focus. HandleAction serves agent requests on the same views, one at a time
 * per tab id, and returns a page snapshot produced by a supplied script. The sites dictionary and
 * the scope string are shared by both paths: a scope change removes every view and drops the
 * environment. Publish sends each site's state back to the UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PrinoTix {
public sealed class NativeSiteBrowser : IDisposable {
    /// <summary>
    /// Per-tab state. Sequence starts at -1 until a UI sequence number is taken; RetryAt of
    /// DateTime.MinValue means no retry is scheduled.
    /// </summary>
    private sealed class Site {
        /// <summary>
        /// Navigation holds the id of the latest allowed navigation, so events from older
        /// navigations can be ignored.
        /// </summary>
        public WebView2 View; public ulong Navigation; public string Id, Url, Error = ""; public long Sequence = -1;
        public bool AgentOwned, AgentPending, Displayed, Loading, Focus, Broken, ContentReady, NavigationFailed, SafeGet;
        public bool DocumentResponse;
        /// <summary>
        /// Stays true once any non-GET document request is seen for the current URL, and is cleared
        /// only by a new UI command other than focus.
        /// </summary>
        public bool UnsafeNavigation;
        public Rectangle Clip; public DateTime Started, Used, RetryAt;
        public int Retries;
    }
    public WebView2 ActiveView { get; private set; }
    public string LastFailure { get; private set; }
    /// <summary>
    /// Counts every basic-auth challenge seen by any view, while ProxyAuthenticated counts the ones
    /// answered with proxy credentials; both are written into LastFailure on navigation failure.
    /// </summary>
    public int ProxyChallenges { get; private set; }
    public int ProxyAuthenticated { get; private set; }
    /// <summary>
    /// Keyed by tab id; a view is in this dictionary only after Create has attached its handlers.
    /// </summary>
    private readonly Dictionary<string, Site> sites = new Dictionary<string, Site>();
    private readonly Panel parent; private readonly WebView2 ui; private readonly string profile;
    private readonly Func<string> origin; private readonly Action<string> openExternal;
    /// <summary>
    /// Lets only one Create run at a time, so concurrent callers cannot build two environments or
    /// two views for the same id.
    /// </summary>
    private readonly SemaphoreSlim creationQueue = new SemaphoreSlim(1, 1);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// One semaphore per tab id, so agent actions on one tab run in order while other tabs proceed.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> agentQueues = new Dictionary<string, SemaphoreSlim>();
    /// <summary>
    /// Scope is the account namespace reported by the UI; the environment is created lazily for it
    /// and reset to null whenever scope changes.
    /// </summary>
    private string scope; private CoreWebView2Environment environment; private bool syncing, disposed; private SiteProxySettings proxy;
    /// <summary>
    /// geometryChanged delays showing a view for 60 ms after its bounds change.
    /// </summary>
    private DateTime geometryChanged, networkChanged;
    private Rectangle geometry;
    public NativeSiteBrowser(Panel parent, WebView2 ui, string profile, Func<string> origin, Action<string> openExternal) { this.parent = parent; this.ui = ui; this.profile = profile; this.origin = origin; this.openExternal = openExternal; }
    public void ConfigureProxy(SiteProxySettings value) {
        if (value == null) return;
        Uri uri;
        if (!Uri.TryCreate(value.url, UriKind.Absolute, out uri) || uri.Scheme != "http" || uri.Host != "127.0.0.1" ||
            uri.UserInfo.Length != 0 || uri.Port < 1024 || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" ||
            value.user != "welvitia" || value.password == null || value.password.Length != 64 || !value.password.All(Uri.IsHexDigit))
            throw new InvalidDataException("Недопустимый маршрут браузера");
        proxy = value;
    }
    /// <summary>
    /// Checks that the host UI has loaded, that the scheme, host and port of its source equal
    /// origin(), and that its path is / or /index.html. Every script exchange with the UI is gated
    /// on this check.
    /// </summary>
    private bool TrustedUi() {
        Uri uri;
        return !disposed && ui.CoreWebView2 != null && Uri.TryCreate(ui.CoreWebView2.Source, UriKind.Absolute, out uri) &&
            uri.GetLeftPart(UriPartial.Authority) == origin() && (uri.AbsolutePath == "/" || uri.AbsolutePath == "/index.html");
    }
    private bool Allowed(string value) {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0) return false;
        if (uri.Scheme != "https" && uri.Scheme != "http") return false;
        Uri originUri;
        return !Uri.TryCreate(origin(), UriKind.Absolute, out originUri) || !uri.IsLoopback || uri.Port != originUri.Port;
    }
    /// <summary>
    /// Returns 0 for a missing key, an unparsable value, NaN or infinity. The value goes through an
    /// invariant-culture string, so deserialized ints and decimals both parse; "12.5" gives 12.5.
    /// </summary>
    private static double Number(Dictionary<string, object> data, string key) {
        object value;
        double result;
        return data.TryGetValue(key, out value) && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result) && !double.IsNaN(result) && !double.IsInfinity(result) ? result : 0;
    }
    /// <summary>
    /// A missing key gives an empty string, and so does a null value, through Convert.ToString.
    /// </summary>
    private static string Text(Dictionary<string, object> data, string key) {
        object value;
        return data.TryGetValue(key, out value) ? Convert.ToString(value) : "";
    }
    /// <summary>
    /// Only a real boolean true counts; the string "true" gives false.
    /// </summary>
    private static bool Flag(Dictionary<string, object> data, string key) {
        object value;
        return data.TryGetValue(key, out value) && value is bool && (bool)value;
    }
    /// <summary>
    /// Skips the send when the UI check fails, the view is disposed, or the site is no longer the
    /// one registered under its id, so a replaced or removed site cannot overwrite the state of its
    /// successor. Script failures are swallowed.
    /// </summary>
    private async Task Publish(Site site) {
        Site current;
        if (!TrustedUi() || site.View.IsDisposed || !sites.TryGetValue(site.Id, out current) || current != site) return;
        // Scope travels with the state so the UI can tell which account the update belongs to.
        var state = new { scope = scope, id = site.Id, seq = site.Sequence, url = site.Url, loading = site.Loading, error = site.Error, canGoBack = site.View.CoreWebView2 != null && site.View.CoreWebView2.CanGoBack, canGoForward = site.View.CoreWebView2 != null && site.View.CoreWebView2.CanGoForward };
        try {
            await ui.CoreWebView2.ExecuteScriptAsync("window.WelvitiaNativeBrowser?.receive(" + json.Serialize(state) + ")");
        } catch {}
    }
    /// <summary>
    /// Runs under creationQueue. It returns the existing site if another caller created the id
    /// first, and returns null if disposal or a scope change happened while awaiting. After any
    /// such await the scope is checked again before state is committed.
    /// </summary>
    private async Task<Site> Create(string id, string url, CancellationToken token = default(CancellationToken)) {
        string expectedScope = scope;
        Site added = null;
        await creationQueue.WaitAsync(token);
        try {
            token.ThrowIfCancellationRequested();
            if (disposed || scope != expectedScope) return null;
            Site existing;
            if (sites.TryGetValue(id, out existing)) return existing;
            // The hard limit of 12 covers agent-created views as well; SyncAsync evicts earlier,
            // at 6.
            if (sites.Count >= 12) throw new InvalidOperationException("Закройте ненужные вкладки.");
            if (environment == null) {
                string hash;
                // A SHA-256 hex digest gives each scope of up to 256 characters its own fixed
                // 64-character folder, so accounts never share browser data; System and Routed
                // folders also separate direct and proxied setups.
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(expectedScope))).Replace("-", "");
                var options = proxy == null ? null : new CoreWebView2EnvironmentOptions("--proxy-server=" + proxy.url + " --disable-quic");
                var created = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "SiteBrowser", hash, proxy == null ? "System" : "Routed"), options);
                // The scope can change while the environment is being created; in that case the
                // new environment is discarded instead of being stored under the new scope.
                if (disposed || scope != expectedScope) return null;
                environment = created;
            }
            var site = new Site { Id = id, Url = url, Loading = true, Started = DateTime.UtcNow, Used = DateTime.UtcNow };
            // Captured so the check after initialisation can detect an environment reset by a
            // scope change during the await.
            var siteEnvironment = environment;
            try {
                // added is set before any await so the finally block can dispose the view if it
                // never reaches the dictionary.
                site.View = new WebView2(); site.View.Visible = false; site.View.DefaultBackgroundColor = parent.BackColor; site.View.AccessibleName = "Сайт в боковой панели"; site.View.TabStop = true; added = site;
                parent.Controls.Add(site.View);
                var options = siteEnvironment.CreateCoreWebView2ControllerOptions();
                options.ProfileName = "Sites";
                // The named profile runs in private mode, so cookies and storage do not persist on
                // disk between sessions.
                options.IsInPrivateModeEnabled = true;
                await site.View.EnsureCoreWebView2Async(siteEnvironment, options);
                token.ThrowIfCancellationRequested();
                if (disposed || scope != expectedScope || environment != siteEnvironment || site.View.IsDisposed) return null;
                var core = site.View.CoreWebView2;
                // Host objects, web messages, dev tools, status bar and context menus are all
                // switched off, so pages get no channel to the host application.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                // Every permission request (camera, location and so on) is denied without
                // prompting.
                core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.BasicAuthenticationRequested += delegate(object sender, CoreWebView2BasicAuthenticationRequestedEventArgs e) {
                    ProxyChallenges++;
                    Uri authenticationUri;
                    // Credentials are supplied only when the challenge comes from the configured
                    // proxy authority and carries the expected realm text; any other challenge is
                    // counted but left unanswered.
                    if (proxy != null && Uri.TryCreate(e.Uri, UriKind.Absolute, out authenticationUri) && authenticationUri.GetLeftPart(UriPartial.Authority) == proxy.url && e.Challenge.Contains("WELVITIA private browser route")) {
                        ProxyAuthenticated++;
                        e.Response.UserName = proxy.user; e.Response.Password = proxy.password;
                    }
                };
                // about:blank is ignored and disallowed URLs are cancelled. Otherwise all
                // per-navigation flags are reset and the view is hidden until the new page reports
                // ready.
                core.NavigationStarting += async delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                    if (disposed || site.View.IsDisposed || e.Uri == "about:blank") return;
                    if (!Allowed(e.Uri)) { e.Cancel = true; return; }
                    site.Navigation = e.NavigationId;
                    site.Url = e.Uri;
                    site.Loading = true;
                    site.ContentReady = false;
                    site.DocumentResponse = false;
                    site.NavigationFailed = false;
                    site.SafeGet = false;
                    site.Error = "";
                    site.Started = DateTime.UtcNow;
                    site.View.Visible = false;
                    await Publish(site);
                };
                // Marks that the current URL got a 2xx or 3xx response (a 302 counts, a 404 does
                // not). DOMContentLoaded requires this before the page counts as ready.
                core.WebResourceResponseReceived += delegate(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e) {
                        if (!disposed && !site.View.IsDisposed && e.Request.Uri == site.Url && e.Response.StatusCode >= 200 && e.Response.StatusCode < 400) site.DocumentResponse = true;
                    };
                // Only the current navigation, not already failed and with a successful document
                // response, makes the page ready; a ready page also clears the retry schedule.
                core.DOMContentLoaded += async delegate(object sender, CoreWebView2DOMContentLoadedEventArgs e) {
                        if (disposed || site.View.IsDisposed || e.NavigationId != site.Navigation || site.NavigationFailed || !site.DocumentResponse) return;
                        site.ContentReady = true;
                        site.Loading = false;
                        site.Error = "";
                        site.Retries = 0;
                        site.RetryAt = DateTime.MinValue;
                        await Publish(site);
                };
                // A failure counts only if the content never became ready, so a page that reached
                // DOMContentLoaded stays shown even if the navigation later reports an error.
                core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                    if (disposed || site.View.IsDisposed || e.NavigationId != site.Navigation) return;
                    site.Loading = false;
                    site.NavigationFailed = !e.IsSuccess && !site.ContentReady;
                    site.Error = site.NavigationFailed ? "Сайт не ответил. Проверьте адрес и соединение, затем повторите загрузку." : "";
                    if (site.NavigationFailed) LastFailure = "Site navigation failed: " + e.WebErrorStatus + "; proxy challenges=" + ProxyChallenges + ", authenticated=" + ProxyAuthenticated;
                    // Automatic retries apply only to UI-owned tabs whose last document request
                    // was a plain GET, not to cancellations or certificate errors, and at most
                    // five times. Retries indexes the delay table and then increments: the first
                    // failure waits 2 s, the fifth waits 30 s, and a sixth gets no retry.
                    // SyncAsync performs the retry.
                    if (!site.AgentOwned && site.NavigationFailed && site.SafeGet && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && e.WebErrorStatus != CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect && e.WebErrorStatus != CoreWebView2WebErrorStatus.CertificateExpired && e.WebErrorStatus != CoreWebView2WebErrorStatus.CertificateIsInvalid && site.Retries < 5) {
                        site.RetryAt = DateTime.UtcNow.AddSeconds(new[] { 2, 5, 10, 20, 30 }[site.Retries++]);
                    }
                    // After redirects the final allowed source becomes the site's URL.
                    if (e.IsSuccess && Allowed(core.Source)) site.Url = core.Source;
                    await Publish(site);
                };
                // Renderer failure marks the site Broken; SyncAsync rebuilds it when the UI sends
                // a new sequence, and an agent navigate rebuilds it at once.
                core.ProcessFailed += async delegate {
                    site.Broken = true;
                    site.Loading = false;
                    site.Error = "Просмотр сайта прервался. Нажмите «Повторить», чтобы открыть его снова.";
                    await Publish(site);
                };
                core.HistoryChanged += async delegate {
                    if (Allowed(core.Source)) site.Url = core.Source;
                    await Publish(site);
                };
                // New windows never open inside the app; only user-initiated windows with allowed
                // URLs are passed to openExternal.
                core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                    e.Handled = true;
                    if (e.IsUserInitiated && Allowed(e.Uri)) openExternal(e.Uri);
                };
                // Every request from every context goes through the handler below.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                        if (disposed || site.View.IsDisposed) return;
                        // Only the document request for the current URL updates the GET
                        // bookkeeping, because automatic retries resend a request only when it was
                        // a GET.
                        if (e.ResourceContext == CoreWebView2WebResourceContext.Document && e.Request.Uri == site.Url) {
                            site.UnsafeNavigation |= e.Request.Method != "GET";
                            site.SafeGet = e.Request.Method == "GET" && !site.UnsafeNavigation;
                        }
                        Uri target, welvitia;
                        // Requests to the app's own loopback port, including subresources that
                        // Allowed never saw, get an empty 403 response.
                        if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out target) && Uri.TryCreate(origin(), UriKind.Absolute, out welvitia) && target.IsLoopback && target.Port == welvitia.Port) e.Response = siteEnvironment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Forbidden", "Content-Type: text/plain");
                    };
                // The site is registered before Navigate so the event handlers above find it
                // current when Publish runs.
                sites[id] = site;
                core.Navigate(url);
                return site;
            } catch {
                Site current;
                // Unregisters a site that failed after registration, so the finally block below
                // disposes its view.
                if (added != null && sites.TryGetValue(id, out current) && current == added) sites.Remove(id);
                throw;
            }
        } finally {
            // Disposes any view that was built but never registered, including the null-return
            // paths after initialisation.
            if (added != null && !sites.Values.Contains(added)) { parent.Controls.Remove(added.View); added.View.Dispose(); }
            creationQueue.Release();
        }
    }
    /// <summary>
    /// Clears ActiveView if it pointed at the removed view, then detaches and disposes it.
    /// </summary>
    private void Remove(string key) {
        Site site;
        if (!sites.TryGetValue(key, out site)) return;
        if (ActiveView == site.View) ActiveView = null;
        sites.Remove(key);
        parent.Controls.Remove(site.View);
        site.View.Dispose();
    }
    /// <summary>
    /// For GET-loaded sites that failed without content and are idle, resets the retry count and
    /// schedules a retry 250 ms later; the navigation itself happens in the next SyncAsync for the
    /// active site.
    /// </summary>
    public void NetworkChanged() {
        networkChanged = DateTime.UtcNow;
        foreach (Site site in sites.Values) if (site.SafeGet && !site.ContentReady && !site.Loading) { site.Retries = 0; site.RetryAt = networkChanged.AddMilliseconds(250); }
    }
    /// <summary>
    /// A call made while another sync is awaiting returns at once, so steps never interleave.
    /// </summary>
    public async Task SyncAsync() {
        if (syncing || disposed) return;
        syncing = true;
        try {
            if (!TrustedUi()) {
                foreach (Site site in sites.Values) site.View.Visible = false;
                ActiveView = null;
                return;
            }
            string raw = await ui.CoreWebView2.ExecuteScriptAsync("window.WelvitiaNativeBrowser?.snapshot() ?? null");
            // A null snapshot means the UI has no browser bridge or no state, so every view is
            // hidden.
            if (raw == "null") { foreach (Site site in sites.Values) site.View.Visible = false; ActiveView = null; return; }
            var data = json.Deserialize<Dictionary<string, object>>(raw);
            string next = Text(data, "scope");
            // A scope longer than 256 characters ends the pass without applying anything.
            if (next.Length > 256) return;
            // A new scope drops every view and the environment, so the next Create builds a fresh
            // data folder for that account.
            if (scope != next) {
                foreach (string key in sites.Keys.ToArray()) Remove(key);
                scope = next;
                environment = null;
            }
            string[] keys = data.ContainsKey("keys") ? ((System.Collections.IEnumerable)data["keys"]).Cast<object>().Select(Convert.ToString).ToArray() : new string[0];
            // Only views that have been displayed and are missing from the UI's key list are
            // removed; agent-created views never shown survive.
            foreach (string key in sites.Keys.ToArray()) if (!keys.Contains(key) && sites[key].Displayed) Remove(key);
            object rawActive;
            if (!data.TryGetValue("active", out rawActive) || rawActive == null) { foreach (Site site in sites.Values) site.View.Visible = false; ActiveView = null; return; }
            var active = (Dictionary<string, object>)rawActive;
            string id = Text(active, "id"), url = Text(active, "url");
            // An invalid active entry ends the pass without hiding anything.
            if (id.Length < 1 || id.Length > 256 || url.Length > 8192 || !Allowed(url)) return;
            foreach (var pair in sites) if (pair.Key != id) pair.Value.View.Visible = false;
            Site existing;
            // A broken view is rebuilt only when the UI sends a sequence different from the one
            // the view last took.
            if (sites.TryGetValue(id, out existing) && existing.Broken && existing.Sequence != (long)Number(active, "seq")) Remove(id);
            if (!sites.TryGetValue(id, out existing)) {
                // At 6 or more views the least recently used one is evicted before creating; with
                // 6 present, the count returns to 6 after creation.
                if (sites.Count >= 6) Remove(sites.OrderBy(pair => pair.Value.Used).First().Key);
                Site site = await Create(id, url, default(CancellationToken));
                if (site == null) return;
                site.Sequence = (long)Number(active, "seq");
                existing = site;
            }
            existing.Displayed = true;
            existing.Used = DateTime.UtcNow;
            ActiveView = existing.View;
            if (existing.View.CoreWebView2 == null) return;
            long sequence = (long)Number(active, "seq");
            // Agent-created views start at sequence -1; setting 0 and publishing tells the UI that
            // the tab exists.
            if (existing.AgentOwned && existing.Sequence < 0) { existing.Sequence = 0; await Publish(existing); }
            // Each UI sequence number applies its command once. While an agent action is pending
            // the number is not consumed, so the command is applied after the agent finishes.
            if (sequence != existing.Sequence && !existing.AgentPending) {
                existing.Sequence = sequence;
                if (Text(active, "command") != "focus") { existing.UnsafeNavigation = false; existing.Retries = 0; existing.RetryAt = DateTime.MinValue; }
                // For commands other than navigate, a differing URL is loaded first; for example,
                // a back command arriving with a new URL loads that URL before going back.
                if (Text(active, "command") != "navigate" && url != existing.Url) existing.View.CoreWebView2.Navigate(url);
                switch (Text(active, "command")) {
                    case "navigate":
                        // Skipped when the view already shows the URL, unless the last load
                        // failed.
                        if (existing.View.CoreWebView2.Source != url || existing.NavigationFailed) existing.View.CoreWebView2.Navigate(url);
                        break;
                    case "back": if (existing.View.CoreWebView2.CanGoBack) existing.View.CoreWebView2.GoBack(); break;
                    case "forward": if (existing.View.CoreWebView2.CanGoForward) existing.View.CoreWebView2.GoForward(); break;
                    case "reload": existing.Error = ""; existing.View.CoreWebView2.Reload(); break;
                    case "focus": existing.Focus = true; break;
                }
            }
            if (existing.View.CoreWebView2 == null) return;
            // Runs the retry scheduled by NavigationCompleted or NetworkChanged once its time
            // arrives and nothing is loading.
            if (!existing.AgentOwned && existing.SafeGet && existing.RetryAt != DateTime.MinValue && DateTime.UtcNow >= existing.RetryAt && !existing.Loading) {
                existing.RetryAt = DateTime.MinValue;
                existing.View.CoreWebView2.Navigate(existing.Url);
            }
            // After 60 s of loading the navigation is stopped and an error is shown instead of
            // waiting further.
            if (existing.Loading && (DateTime.UtcNow - existing.Started).TotalSeconds > 60) {
                existing.View.CoreWebView2.Stop();
                existing.Loading = false;
                existing.Error = "Сайт долго не отвечает. Повторите загрузку или откройте его в браузере.";
                await Publish(existing);
            }
            // A second snapshot taken after the awaits confirms that the same tab and sequence are
            // still active; otherwise the view stays hidden rather than being placed with stale
            // coordinates.
            var currentData = json.Deserialize<Dictionary<string, object>>(await ui.CoreWebView2.ExecuteScriptAsync("(()=>{const s=window.WelvitiaNativeBrowser?.snapshot();return s?{scope:s.scope,active:s.active}:null})()"));
            if (currentData == null || Text(currentData, "scope") != scope || !currentData.ContainsKey("active") || currentData["active"] == null) { existing.View.Visible = false; return; }
            var currentActive = (Dictionary<string, object>)currentData["active"];
            if (Text(currentActive, "id") != id || (long)Number(currentActive, "seq") != existing.Sequence) { existing.View.Visible = false; return; }
            active = currentActive;
            // Converts UI CSS pixels to device pixels: at 144 DPI the scale is 1.5, so x = 100
            // gives 150.
            double scale = ui.DeviceDpi / 96.0;
            int left = (int)Math.Round(Number(active, "x") * scale), top = (int)Math.Round(Number(active, "y") * scale), width = (int)Math.Round(Number(active, "width") * scale), height = (int)Math.Round(Number(active, "height") * scale);
            // Out-of-range geometry leaves the bounds unchanged.
            if (width < 16 || height < 16 || width > 10000 || height > 10000 || Math.Abs(left) > 10000 || Math.Abs(top) > 10000) return;
            var bounds = new Rectangle(ui.Left + left, ui.Top + top, width, height);
            // A bounds change hides the view and starts the 60 ms settle period checked below.
            bool resizing = geometry != bounds; if (resizing) { geometry = bounds; geometryChanged = DateTime.UtcNow; existing.View.Visible = false; }
            existing.View.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            object rawClip;
            if (active.TryGetValue("clip", out rawClip)) {
                var clipData = (Dictionary<string, object>)rawClip;
                // Converts the clip from UI coordinates to view-local ones, rounding inward
                // (ceiling for left and top, floor for right and bottom), so the region never
                // exceeds the visible area. At scale 1.5 with left 150, a clip x of 10.3 gives
                // ceil(15.45) - 150 = -134, which the intersect below raises to 0.
                var clipBounds = Rectangle.FromLTRB((int)Math.Ceiling(Number(clipData, "x") * scale) - left, (int)Math.Ceiling(Number(clipData, "y") * scale) - top, (int)Math.Floor(Number(clipData, "right") * scale) - left, (int)Math.Floor(Number(clipData, "bottom") * scale) - top);
                clipBounds = Rectangle.Intersect(clipBounds, existing.View.ClientRectangle);
                // The region is replaced only when it changes, and the old region is disposed
                // after the new one is assigned.
                if (existing.Clip != clipBounds) { existing.Clip = clipBounds; var oldRegion = existing.View.Region; existing.View.Region = new Region(clipBounds); if (oldRegion != null) oldRegion.Dispose(); }
            }
            // Zoom is clamped to 0.25 through 5; a missing zoom reads as 0 and becomes 0.25.
            double zoom = Math.Max(0.25, Math.Min(5, Number(active, "zoom"))); if (Math.Abs(existing.View.ZoomFactor - zoom) > 0.0001) existing.View.ZoomFactor = zoom;
            // Shown only when the UI marks it visible and not resizing, the geometry has been
            // stable for 60 ms, loading is finished and there is no error.
            bool show = Flag(active, "visible") && !Flag(active, "resizing") && (DateTime.UtcNow - geometryChanged).TotalMilliseconds >= 60 && !existing.Loading && string.IsNullOrEmpty(existing.Error);
            bool wasVisible = existing.View.Visible;
            existing.View.Visible = show;
            if (show && !wasVisible) existing.View.BringToFront();
            // A focus request is consumed once and takes effect only if the UI allows it and the
            // app's form already holds focus.
            if (show && existing.Focus) {
                existing.Focus = false;
                if (Flag(active, "focusAllowed") && parent.FindForm().ContainsFocus) existing.View.Focus();
            }
        } catch (Exception error) {
            LastFailure = error.ToString();
            // Views whose core never initialised are marked broken and given an error so the UI
            // can offer a reload.
            foreach (Site site in sites.Values) if (!site.View.IsDisposed) { site.View.Visible = false; if (site.View.CoreWebView2 == null) { site.Loading = false; site.Broken = true; site.Error = "Не удалось запустить просмотр сайта. Повторите загрузку."; Publish(site); } }
            ActiveView = null;
        } finally { syncing = false; }
    }
    /// <summary>
    /// Reads the account namespace from the UI's localStorage and JSON-decodes the script result;
    /// returns null when the UI check fails.
    /// </summary>
    public async Task<string> CurrentScope() { if (!TrustedUi()) return null; return json.Deserialize<string>(await ui.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('welvitia_keyns')")); }
    /// <summary>
    /// Throws on cancellation or when the UI's current account is not the one the action was
    /// started for.
    /// </summary>
    private async Task Verify(string expected, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        string current = await CurrentScope();
        if (current != expected) throw new InvalidOperationException("Аккаунт изменился или окно закрыто.");
    }
    /// <summary>
    /// Tab ids must start with the chat id and a colon: for chat "c1", "c1:3" passes but "c10:3" is
    /// rejected. Actions for one tab run in order under its own semaphore.
    /// </summary>
    public async Task<object> HandleAction(string expected, string chat, Dictionary<string, object> args, CancellationToken token) {
        string id = Text(args, "tabId");
        if (!id.StartsWith(chat + ":", StringComparison.Ordinal) || id.Length > 256) throw new InvalidDataException("Вкладка не относится к этому чату.");
        SemaphoreSlim queue;
        if (!agentQueues.TryGetValue(id, out queue)) { queue = new SemaphoreSlim(1, 1); agentQueues[id] = queue; }
        await queue.WaitAsync(token);
        try {
            await Verify(expected, token);
            // Brings the browser to the verified account, dropping views that belong to any other
            // scope.
            if (scope != expected) { foreach (string key in sites.Keys.ToArray()) Remove(key); scope = expected; environment = null; }
            string action = Text(args, "action");
            // Lists only this chat's tabs, whether or not the UI has displayed them.
            if (action == "tabs") return new { tabs = sites.Values.Where(s => s.Id.StartsWith(chat + ":", StringComparison.Ordinal)).Select(s => new { id = s.Id, url = s.Url, loading = s.Loading }).ToArray() };
            if (action == "close") { Remove(id); return new { closed = true }; }
            Site site; sites.TryGetValue(id, out site);
            if (action == "navigate") {
                string url = Text(args, "url");
                if (!Allowed(url)) throw new InvalidDataException("Этот адрес недоступен для просмотра внутри приложения.");
                // A broken or uninitialised view is replaced before navigating.
                if (site != null && (site.Broken || site.View.IsDisposed || site.View.CoreWebView2 == null)) { Remove(id); site = null; }
                if (site == null) site = await Create(id, url, token);
                if (site == null) throw new InvalidOperationException("Не удалось создать вкладку.");
                // Loading is set before Navigate so WaitForPage cannot return on the previous page
                // before NavigationStarting fires.
                if (site.Url != url || site.NavigationFailed || (!site.Loading && site.View.CoreWebView2.Source != url)) { site.Loading = true; site.View.CoreWebView2.Navigate(url); }
                // Marks the tab as agent-driven, which turns off automatic retries for it.
                site.AgentOwned = true;
            } else if (site == null) {
                throw new InvalidOperationException("Вкладка закрыта. Используйте navigate.");
            }
            if (site.View.IsDisposed || site.View.CoreWebView2 == null) throw new InvalidOperationException("Просмотр сайта прервался. Откройте страницу заново через navigate.");
            // Blocks SyncAsync from applying UI commands during the action and cancels any
            // scheduled retry.
            site.AgentPending = true;
            site.RetryAt = DateTime.MinValue;
            var core = site.View.CoreWebView2;
            // Cancellation can fire off the UI thread, so Stop is marshalled through the panel's
            // BeginInvoke.
            CancellationTokenRegistration cancellation = token.Register(delegate {
                try {
                    parent.BeginInvoke(new System.Action(delegate { if (!site.View.IsDisposed) core.Stop(); }));
                } catch {}
            });
            try {
                if (action == "back" && core.CanGoBack) core.GoBack();
                if (action == "reload") core.Reload();
                await WaitForPage(site, expected, token);
                // Input actions run the caller's script, which must return a JSON object; an error
                // key in it or a null result fails the action. The short delay and second wait let
                // any navigation the action triggers begin and finish.
                if (action == "click" || action == "fill" || action == "press") {
                    string result = await core.ExecuteScriptAsync(Text(args, "script"));
                    var data = json.Deserialize<Dictionary<string, object>>(result);
                    if (data != null && data.ContainsKey("__welvitia_browser_error")) throw new InvalidOperationException(Text(data, "__welvitia_browser_error"));
                    if (result == "null") throw new InvalidOperationException("Страница не подтвердила действие.");
                    await Task.Delay(200, token);
                    await WaitForPage(site, expected, token);
                }
                // The account is checked on both sides of the snapshot so content from another
                // account is never returned.
                await Verify(expected, token);
                string snapshotJson = await core.ExecuteScriptAsync(Text(args, "snapshotScript"));
                await Verify(expected, token);
                if (snapshotJson == "null") throw new InvalidOperationException("Страница не подтвердила снимок.");
                var snapshot = json.Deserialize<Dictionary<string, object>>(snapshotJson);
                if (snapshot != null && snapshot.ContainsKey("__welvitia_browser_error")) throw new InvalidOperationException(Text(snapshot, "__welvitia_browser_error"));
                await Publish(site);
                return snapshot;
            } finally { site.AgentPending = false; cancellation.Dispose(); }
        } finally { queue.Release(); }
    }
    /// <summary>
    /// Polls every 50 ms, up to 600 times (about 30 s), checking the account on each pass. It fails
    /// fast on a closed tab or a load error, and succeeds once loading ends after at least one
    /// navigation on an allowed source.
    /// </summary>
    private async Task WaitForPage(Site site, string expected, CancellationToken token) {
        for (int i = 0; i < 600; i++) {
            await Verify(expected, token);
            if (site.View.IsDisposed) throw new InvalidOperationException("Вкладка закрыта.");
            if (!site.Loading && !string.IsNullOrEmpty(site.Error)) throw new IOException(site.Error);
            if (!site.Loading && site.Navigation > 0 && Allowed(site.View.CoreWebView2.Source)) return;
            await Task.Delay(50, token);
        }
        throw new TimeoutException("Сайт ещё загружается. Повторите чтение страницы.");
    }
    /// <summary>
    /// Handles keys only while the active site view holds focus. Alt+Left and Alt+Right are
    /// consumed even without history, and Ctrl+L or F6 moves focus to the address field in the UI.
    /// </summary>
    public bool HandleShortcut(Keys key) {
        if (ActiveView == null || !ActiveView.ContainsFocus || ActiveView.CoreWebView2 == null) return false;
        if (key == (Keys.Alt | Keys.Left)) {
            if (ActiveView.CoreWebView2.CanGoBack) ActiveView.CoreWebView2.GoBack();
            return true;
        }
        if (key == (Keys.Alt | Keys.Right)) {
            if (ActiveView.CoreWebView2.CanGoForward) ActiveView.CoreWebView2.GoForward();
            return true;
        }
        if ((key == (Keys.Control | Keys.L) || key == Keys.F6) && TrustedUi()) {
            ui.Focus();
            ui.CoreWebView2.ExecuteScriptAsync("document.querySelector('.native-site-browser .sp-url')?.focus()");
            return true;
        }
        return false;
    }
    /// <summary>
    /// Setting disposed first makes pending event handlers and Create calls return early, then
    /// every view is removed and disposed.
    /// </summary>
    public void Dispose() { disposed = true; foreach (string key in sites.Keys.ToArray()) Remove(key); environment = null; }
}
}
