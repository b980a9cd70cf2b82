/*
 * Draws a full-window startup splash with the embedded logo, a one-line status heading, a wrapped
 * detail line and a loading bar whose highlight slides back and forth while motion is allowed.
 * Motion permission is read from system settings when the handle is created and on every
 * user-preference change. The 16 ms timer is started or stopped whenever the control or its parent
 * form changes visibility, enabled state, size or parent. The namespace also holds the program
 * entry point and three field-only classes.
 */
namespace PrinoTix {
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

public sealed class BrandSplash : Control {
    readonly Image logo;
    /// <summary>
    /// Each tick only invalidates; the loader position comes from motionClock, so a late or skipped
    /// tick never shifts the animation phase.
    /// </summary>
    readonly Timer animation = new Timer { Interval = 16 };
    /// <summary>
    /// StopMotion pauses this clock and a later Start resumes from the same elapsed time, so the
    /// segment continues where it halted instead of jumping.
    /// </summary>
    readonly System.Diagnostics.Stopwatch motionClock = new System.Diagnostics.Stopwatch();
    readonly Font statusFont = new Font("Segoe UI", 11.5f);
    readonly Font detailFont = new Font("Segoe UI", 9.5f);
    /// <summary>
    /// The form found on the last parent change; its Resize and VisibleChanged handlers must be
    /// detached before it is replaced or the control is disposed.
    /// </summary>
    Form host;
    /// <summary>
    /// Stays false until RefreshMotion runs at handle creation, so the static dots are painted
    /// until then.
    /// </summary>
    bool motionAllowed;
    bool highContrast;
    string status = "Запускаем WELVITIA";
    string detail = "Подготавливаем окно приложения";

    internal bool MotionAllowed { get { return motionAllowed; } }

    public BrandSplash() {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(17, 17, 17);
        TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        using (Stream stream = typeof(BrandSplash).Assembly.GetManifestResourceStream("WelvitiaLogo")) {
            // The resource image is copied into a new Bitmap so the stream can be closed, since
            // GDI+ needs the source stream for an image's lifetime; a missing resource leaves logo
            // null and OnPaint skips the mark.
            if (stream != null) using (Image source = Image.FromStream(stream)) logo = new Bitmap(source);
        }
        AccessibleRole = AccessibleRole.StatusBar;
        // The initial call is not skipped because AccessibleName is not yet set, so the accessible
        // name and description get filled in here.
        SetStatus(status, detail);
        animation.Tick += delegate {
            // Conditions are rechecked on every tick, so the timer stops even when no event
            // reports that the form was hidden or minimized.
            if (!CanAnimate()) { StopMotion(); return; }
            Invalidate();
        };
        // A static event keeps a reference to this control; Dispose unsubscribes so the control
        // can be collected.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += PreferencesChanged;
    }
    public void SetStatus(string heading, string description) {
        heading = string.IsNullOrWhiteSpace(heading) ? "Запускаем WELVITIA" : heading;
        description = description ?? "";
        // Returning early when nothing changed avoids repeated screen-reader notifications and
        // needless repaints.
        if (status == heading && detail == description && AccessibleName == "WELVITIA — " + heading) return;
        status = heading;
        detail = description;
        AccessibleName = "WELVITIA — " + status;
        AccessibleDescription = detail;
        // Notifying clients needs a window handle, so changes made before the handle exists only
        // update the properties.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        Invalidate();
    }
    void PreferencesChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e) {
        if (!IsHandleCreated || IsDisposed) return;
        // BeginInvoke moves the refresh onto the control's UI thread; if the handle is gone by
        // then, the InvalidOperationException is swallowed and nothing changes.
        try { BeginInvoke(new Action(RefreshMotion)); }
        catch (InvalidOperationException) { }
    }
    void RefreshMotion() {
        if (IsDisposed) return;
        highContrast = SystemInformation.HighContrast;
        bool systemAllows;
        // Motion needs high contrast off, UI effects on, and the client-area animation setting
        // both read successfully and enabled; a failed call counts as off, and it is made only
        // when the first two checks pass.
        motionAllowed = !highContrast && SystemInformation.UIEffectsEnabled && SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out systemAllows, 0) && systemAllows;
        UpdateMotion();
        Invalidate();
    }
    bool CanAnimate() {
        // Animation also needs a parent form that is visible and not minimized, so a splash
        // without a form never animates.
        return motionAllowed && Enabled && Visible && IsHandleCreated && !IsDisposed && host != null && host.Visible && host.WindowState != FormWindowState.Minimized;
    }
    void StopMotion() {
        animation.Stop();
        motionClock.Stop();
    }
    void UpdateMotion() {
        // Starting an already running clock or timer has no effect, so repeated calls from many
        // events are harmless.
        if (CanAnimate()) { motionClock.Start(); animation.Start(); } else StopMotion();
    }
    void HostVisibilityChanged(object sender, EventArgs e) { UpdateMotion(); }
    protected override void OnParentChanged(EventArgs e) {
        // Handlers are removed from the previous form first; FindForm may then return null when
        // the control is detached.
        if (host != null) { host.Resize -= HostVisibilityChanged; host.VisibleChanged -= HostVisibilityChanged; }
        base.OnParentChanged(e);
        host = FindForm();
        if (host != null) { host.Resize += HostVisibilityChanged; host.VisibleChanged += HostVisibilityChanged; }
        UpdateMotion();
    }
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // The first read of system settings happens here, which also starts motion when allowed.
        RefreshMotion();
    }
    protected override void OnHandleDestroyed(EventArgs e) {
        // The timer stops before the handle goes away, so no tick invalidates a control without a
        // window.
        StopMotion();
        base.OnHandleDestroyed(e);
    }
    protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        UpdateMotion();
    }
    protected override void OnEnabledChanged(EventArgs e) {
        base.OnEnabledChanged(e);
        UpdateMotion();
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // The clear colour shows only in the corners outside the rounded card filled below.
        e.Graphics.Clear(highContrast ? SystemColors.Window : Color.FromArgb(23, 23, 23));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // For example, at 144 DPI scale is 1.5, so the corner radius is 24 px.
        float scale = DeviceDpi / 96f;
        float radius = 16f * scale;
        // The half-pixel offset puts the 1-px border on pixel centres, so it is drawn crisp.
        RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        if (card.Width > radius && card.Height > radius) using (GraphicsPath path = new GraphicsPath()) {
            path.AddArc(card.Left, card.Top, radius, radius, 180, 90);
            path.AddArc(card.Right - radius, card.Top, radius, radius, 270, 90);
            path.AddArc(card.Right - radius, card.Bottom - radius, radius, radius, 0, 90);
            path.AddArc(card.Left, card.Bottom - radius, radius, radius, 90, 90);
            path.CloseFigure();
            using (SolidBrush brush = new SolidBrush(highContrast ? SystemColors.Window : BackColor)) e.Graphics.FillPath(brush, path);
            using (Pen pen = new Pen(highContrast ? SystemColors.WindowText : Color.FromArgb(18, 255, 255, 255))) e.Graphics.DrawPath(pen, path);
        }
        // Everything below is placed relative to top, which sits 84 scaled pixels above 48% of the
        // height.
        float top = Height * .48f - 84f * scale;
        // At scale 1 and width 300, size is min(264, 204) = 204; the floor of 1 keeps very narrow
        // controls from getting a zero or negative size.
        float size = Math.Min(264f * scale, Math.Max(1, Width - 96f * scale));
        if (logo != null) {
            // The height keeps the logo's aspect ratio.
            float height = size * logo.Height / logo.Width;
            RectangleF mark = new RectangleF((Width - size) / 2, top, size, height);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            if (highContrast) {
                Color foreground = SystemColors.WindowText;
                // Each colour channel is multiplied by WindowText's channel and alpha is kept, so
                // white logo pixels take the text colour and black stay black.
                ColorMatrix matrix = new ColorMatrix(new[] {
                    new[] { foreground.R / 255f, 0, 0, 0, 0 },
                    new[] { 0, foreground.G / 255f, 0, 0, 0 },
                    new[] { 0, 0, foreground.B / 255f, 0, 0 },
                    new[] { 0, 0, 0, 1f, 0 },
                    new[] { 0, 0, 0, 0, 1f }
                });
                using (ImageAttributes attributes = new ImageAttributes()) {
                    attributes.SetColorMatrix(matrix);
                    e.Graphics.DrawImage(logo, Rectangle.Round(mark), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes);
                }
            } else e.Graphics.DrawImage(logo, mark);
        }
        Color primary = highContrast ? SystemColors.WindowText : Color.FromArgb(232, 232, 232);
        Color secondary = highContrast ? SystemColors.WindowText : Color.FromArgb(153, 153, 153);
        // The text box is at most 420 scaled pixels wide and keeps 24 scaled pixels of margin on
        // each side.
        int textWidth = (int)Math.Min(420f * scale, Math.Max(1, Width - 48f * scale));
        Rectangle statusBounds = new Rectangle((Width - textWidth) / 2, (int)(top + 94f * scale), textWidth, (int)(27f * scale));
        Rectangle detailBounds = new Rectangle((Width - textWidth) / 2, (int)(top + 124f * scale), textWidth, (int)(36f * scale));
        TextRenderer.DrawText(e.Graphics, status, statusFont, statusBounds, primary,
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(e.Graphics, detail, detailFont, detailBounds, secondary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        RectangleF loader = new RectangleF((Width - 168f * scale) / 2, top + 172f * scale, 168f * scale, 3f * scale);
        // Without motion, or when disabled, three 3-px dots at -9, 0 and +9 scaled pixels from the
        // centre replace the bar and track.
        if (!motionAllowed || !Enabled) {
            using (SolidBrush brush = new SolidBrush(primary)) foreach (float offset in new[] { -9f, 0, 9f })
                e.Graphics.FillEllipse(brush, Width / 2f + offset * scale - 1.5f * scale, loader.Top, 3f * scale, 3f * scale);
            return;
        }
        using (SolidBrush track = new SolidBrush(Color.FromArgb(53, 53, 53))) e.Graphics.FillRectangle(track, loader);
        // phase runs from 0 to 1 over each 2.4 s cycle.
        double phase = (motionClock.Elapsed.TotalMilliseconds % 2400.0) / 2400.0;
        float segmentWidth = 40f * scale;
        // (1 - cos)/2 goes 0 to 1 and back to 0, so the segment eases right in 1.2 s and back; at
        // phase 0.25, scale 1, it sits 64 px in, halfway along the 128 px of travel.
        float left = loader.Left + (loader.Width - segmentWidth) * (float)((1.0 - Math.Cos(phase * Math.PI * 2)) / 2);
        GraphicsState state = e.Graphics.Save();
        // Clipping keeps the segment inside the bar; Restore brings back the earlier clip.
        e.Graphics.SetClip(loader);
        using (LinearGradientBrush segment = new LinearGradientBrush(new RectangleF(left, loader.Top, segmentWidth, loader.Height), Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)) {
            // The end colours passed to the constructor are replaced by this blend: transparent
            // edges and a nearly opaque middle give a fading highlight.
            segment.InterpolationColors = new ColorBlend {
                Colors = new[] { Color.FromArgb(0, 232, 232, 232), Color.FromArgb(245, 232, 232, 232), Color.FromArgb(0, 232, 232, 232) },
                Positions = new[] { 0f, 0.5f, 1f }
            };
            e.Graphics.FillRectangle(segment, left, loader.Top, segmentWidth, loader.Height);
        }
        e.Graphics.Restore(state);
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= PreferencesChanged;
            // Detaching here stops the parent form from keeping handler references to a disposed
            // control.
            if (host != null) { host.Resize -= HostVisibilityChanged; host.VisibleChanged -= HostVisibilityChanged; }
            StopMotion();
            animation.Dispose();
            statusFont.Dispose();
            detailFont.Dispose();
            if (logo != null) logo.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Query code for the client-area animation setting, read into a BOOL by RefreshMotion.
    /// </summary>
    const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint parameter, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] out bool value, uint flags);
}

/// <summary>
/// With --check-runtime, exit codes are 0 for a found runtime, 2 for a missing one and 3 for any
/// other error. A second copy hands off to the running one and exits. In the primary copy,
/// --activate-existing exits with 4 and opens no window. The data folder comes from PRINOTIX_HOME,
/// or .prinotix in the user profile if that is unset, and is created if missing.
/// </summary>
internal static class Program { [STAThread] static void Main(string[] args) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); DesktopInstance instance = null; try { try { if (args.Length == 1 && args[0] == "--check-runtime") { Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); Environment.ExitCode = 0; return; } instance = new DesktopInstance(false); if (!instance.IsPrimary) { instance.ActivateExisting(); return; } if (args.Length == 1 && args[0] == "--activate-existing") { Environment.ExitCode = 4; return; } string home = Environment.GetEnvironmentVariable("PRINOTIX_HOME"); if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".prinotix"); home = Path.GetFullPath(home); Directory.CreateDirectory(home); Application.Run(new MainWindow(home, instance.Activation)); } catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { if (args.Length == 1 && args[0] == "--check-runtime") { Environment.ExitCode = 2; return; } WelvitiaDialog.Show(null, "Нужен компонент Windows", "Запустите установщик WELVITIA ещё раз. Он поможет установить Microsoft WebView2, необходимый для приложения.", null, "Понятно", null); Environment.ExitCode = 2; } catch (Exception error) { if (args.Length == 1 && args[0] == "--check-runtime") { Environment.ExitCode = 3; return; } WelvitiaDialog.Show(null, "Не удалось открыть WELVITIA", "Попробуйте запустить приложение ещё раз. Если ошибка повторится, обратитесь в поддержку.", error.Message, "Понятно", null); Environment.ExitCode = 1; } } finally { if (instance != null) instance.Dispose(); } } }
/// <summary>
/// Public fields with no logic or checks; both start null.
/// </summary>
public sealed class DesktopReady { public string url; public SiteProxySettings siteProxy; }
/// <summary>
/// Four string identifiers that default to null; nothing here validates them.
/// </summary>
public sealed class CompletionTarget { public string accountIdentity; public string chatId; public string runId; public string questionId; }
/// <summary>
/// Pairs an id and outcome with a CompletionTarget; target stays null unless a caller assigns it.
/// </summary>
public sealed class CompletionNotice { public string id; public string outcome; public CompletionTarget target; }
}
