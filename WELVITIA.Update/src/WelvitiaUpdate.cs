/*
 * Shows an update splash: a custom-drawn control paints a logo, a status heading, detail text and
 * a sliding progress bar, and stops animating when system motion settings, high contrast or the
 * hosting form's state call for it. A loading window hosts that control and cancels every close
 * until it is told it is complete. UpdateProgress runs the window with its own message loop on a
 * dedicated STA thread. It blocks its constructor until the window has been shown, then posts
 * status changes and the final close to that thread with BeginInvoke. UpdateRequest is a plain
 * holder of update fields with no logic.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrinoTix {
public sealed class BrandSplash : Control {
/// <summary>
/// Passed to SystemParametersInfo to ask whether client-area animation is turned on in the system
/// settings.
/// </summary>
const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
/// <summary>
/// About 60 ticks per second; a tick only repaints, because the bar position comes from
/// motionClock, so late or skipped ticks do not change its speed.
/// </summary>
readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 16 };
/// <summary>
/// Stopping this clock freezes the bar where it is; Start resumes from the elapsed time it already
/// has.
/// </summary>
readonly Stopwatch motionClock = new Stopwatch();
readonly Image logo;
readonly Font statusFont = new Font("Segoe UI", 11.5f);
readonly Font detailFont = new Font("Segoe UI", 9.5f);
Form host;
string status = "Запускаем WELVITIA";
string detail = "Подготавливаем окно приложения";
bool motionAllowed;
bool highContrast;

internal bool MotionAllowed { get { return motionAllowed; } }

public BrandSplash() {
Dock = DockStyle.Fill;
BackColor = Color.FromArgb(17, 17, 17);
TabStop = false;
SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
// The pixels are copied into a new Bitmap because an image from Image.FromStream needs its stream
// kept open; if the resource is missing, logo stays null and painting skips it.
using (var stream = typeof(BrandSplash).Assembly.GetManifestResourceStream("WelvitiaLogo"))
if (stream != null) using (var image = Image.FromStream(stream)) logo = new Bitmap(image);
AccessibleRole = AccessibleRole.StatusBar;
// The first call is not skipped, because AccessibleName has not yet been set to the composed name.
SetStatus(status, detail);
// Each tick rechecks every condition, so the timer also stops itself when a change arrives without
// an event.
animation.Tick += delegate { if (!CanAnimate()) StopMotion(); else Invalidate(); };
// This static event keeps a reference to the control until Dispose removes the handler.
SystemEvents.UserPreferenceChanged += PreferencesChanged;
}

public void SetStatus(string heading, string description) {
// A null or whitespace heading falls back to the default heading, and a null description becomes
// empty.
heading = string.IsNullOrWhiteSpace(heading) ? "Запускаем WELVITIA" : heading; description = description ?? "";
if (status == heading && detail == description && AccessibleName == "WELVITIA — " + heading) return;
status = heading; detail = description; AccessibleName = "WELVITIA — " + status; AccessibleDescription = detail;
if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
Invalidate();
}

/// <summary>
/// The preference change can arrive off the UI thread, so the refresh is posted to it; the
/// exception covers a handle destroyed between the check and the call.
/// </summary>
void PreferencesChanged(object sender, UserPreferenceChangedEventArgs e) { if (IsHandleCreated && !IsDisposed) try { BeginInvoke(new Action(RefreshMotion)); } catch (InvalidOperationException) { } }

void RefreshMotion() {
if (IsDisposed) return;
highContrast = SystemInformation.HighContrast;
// Because of short-circuiting, a failed API call or any disabled setting leaves motion off.
bool animationsEnabled; motionAllowed = !highContrast && SystemInformation.UIEffectsEnabled && SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out animationsEnabled, 0) && animationsEnabled;
UpdateMotion(); Invalidate();
}
[DllImport("user32.dll", SetLastError = true)] [return: MarshalAs(UnmanagedType.Bool)]
static extern bool SystemParametersInfo(uint action, uint parameter, [MarshalAs(UnmanagedType.Bool)] out bool value, uint flags);

/// <summary>
/// The timer runs only while this control and its form are both visible and the form is not
/// minimized.
/// </summary>
bool CanAnimate() { return motionAllowed && Enabled && Visible && IsHandleCreated && !IsDisposed && host != null && host.Visible && host.WindowState != FormWindowState.Minimized; }
void StopMotion() { animation.Stop(); motionClock.Stop(); }
void UpdateMotion() { if (CanAnimate()) { motionClock.Start(); animation.Start(); } else StopMotion(); }
void HostVisibilityChanged(object sender, EventArgs e) { UpdateMotion(); }

protected override void OnParentChanged(EventArgs e) {
if (host != null) { host.Resize -= HostVisibilityChanged; host.VisibleChanged -= HostVisibilityChanged; }
// Handlers are removed from the previous form before FindForm, which can return null when the
// control is not on a form.
base.OnParentChanged(e); host = FindForm(); if (host != null) { host.Resize += HostVisibilityChanged; host.VisibleChanged += HostVisibilityChanged; } UpdateMotion();
}
/// <summary>
/// motionAllowed starts false, so the settings are first read once a handle exists.
/// </summary>
protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RefreshMotion(); }
protected override void OnHandleDestroyed(EventArgs e) { StopMotion(); base.OnHandleDestroyed(e); }
protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateMotion(); }
protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); UpdateMotion(); Invalidate(); }

protected override void OnPaint(PaintEventArgs e) {
base.OnPaint(e);
e.Graphics.Clear(highContrast ? SystemColors.Window : Color.FromArgb(23, 23, 23));
e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
// At 144 DPI the scale is 1.5, so the corner arcs are 24 pixels.
float scale = DeviceDpi / 96f;
float cardRadius = 16 * scale;
// The half-pixel inset puts the one-pixel border on pixel centers so it is not clipped at the
// right and bottom edges.
var card = new RectangleF(.5f, .5f, Width - 1, Height - 1);
// The rounded card is skipped when the control is no larger than one corner.
if (card.Width > cardRadius && card.Height > cardRadius) {
using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
path.AddArc(card.Left, card.Top, cardRadius, cardRadius, 180, 90);
path.AddArc(card.Right - cardRadius, card.Top, cardRadius, cardRadius, 270, 90);
path.AddArc(card.Right - cardRadius, card.Bottom - cardRadius, cardRadius, cardRadius, 0, 90);
path.AddArc(card.Left, card.Bottom - cardRadius, cardRadius, cardRadius, 90, 90);
path.CloseFigure();
using (var fill = new SolidBrush(highContrast ? SystemColors.Window : BackColor)) e.Graphics.FillPath(fill, path);
using (var border = new Pen(highContrast ? SystemColors.WindowText : Color.FromArgb(18, 255, 255, 255))) e.Graphics.DrawPath(border, path);
}
}
// Layout hangs from this line: at a height of 480 and scale 1, top is 146.4, the heading starts at
// 240.4, the detail at 270.4 and the bar track at 318.4.
float top = Height * .48f - 84 * scale;
// The width is at most 264 scaled pixels, leaves 48 scaled pixels on each side and never drops
// below 1.
float logoWidth = Math.Min(264 * scale, Math.Max(1, Width - 96 * scale));
if (logo != null) {
// The height follows the logo's aspect ratio.
float logoHeight = logoWidth * logo.Height / logo.Width;
var logoRect = new RectangleF((Width - logoWidth) / 2, top, logoWidth, logoHeight);
e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
if (highContrast) {
Color mask = SystemColors.WindowText;
// This diagonal matrix multiplies each color channel by the WindowText component and keeps alpha,
// so white pixels take the system text color and black pixels stay black.
var matrix = new System.Drawing.Imaging.ColorMatrix(new[] { new[] { mask.R / 255f, 0f, 0f, 0f, 0f }, new[] { 0f, mask.G / 255f, 0f, 0f, 0f }, new[] { 0f, 0f, mask.B / 255f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f } });
// The DrawImage overload that takes ImageAttributes needs an integer Rectangle, hence the
// rounding.
using (var attributes = new System.Drawing.Imaging.ImageAttributes()) { attributes.SetColorMatrix(matrix); e.Graphics.DrawImage(logo, Rectangle.Round(logoRect), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes); }
} else e.Graphics.DrawImage(logo, logoRect);
}
Color textColor = highContrast ? SystemColors.WindowText : Color.FromArgb(232, 232, 232);
Color subtleColor = highContrast ? SystemColors.WindowText : Color.FromArgb(153, 153, 153);
int statusWidth = (int)Math.Min(420 * scale, Math.Max(1, Width - 48 * scale));
var statusBounds = new Rectangle((Width - statusWidth) / 2, (int)(top + 94 * scale), statusWidth, (int)(27 * scale));
var detailBounds = new Rectangle((Width - statusWidth) / 2, (int)(top + 124 * scale), statusWidth, (int)(36 * scale));
TextRenderer.DrawText(e.Graphics, status, statusFont, statusBounds, textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
TextRenderer.DrawText(e.Graphics, detail, detailFont, detailBounds, subtleColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
var track = new RectangleF((Width - 168 * scale) / 2, top + 172 * scale, 168 * scale, 3 * scale);
// Without motion, or while disabled, three static dots replace the bar; a minimized form instead
// leaves motionAllowed true and shows the bar frozen.
if (!motionAllowed || !Enabled) {
using (var dots = new SolidBrush(textColor)) foreach (float offset in new[] { -9f, 0f, 9f }) e.Graphics.FillEllipse(dots, Width / 2f + offset * scale - 1.5f * scale, track.Top, 3 * scale, 3 * scale);
return;
}
using (var background = new SolidBrush(Color.FromArgb(53, 53, 53))) e.Graphics.FillRectangle(background, track);
// One sweep takes 2400 ms, and phase runs from 0 to 1 within it.
double phase = (motionClock.Elapsed.TotalMilliseconds % 2400) / 2400;
// Cosine easing slows the bar near both ends: at scale 1 the travel is 168 − 40 = 128, so phase 0
// gives an offset of 0, phase 0.25 gives 64, phase 0.5 gives 128, and phase 1 returns to 0.
float barWidth = 40 * scale; float left = track.Left + (track.Width - barWidth) * (float)((1 - Math.Cos(phase * Math.PI * 2)) / 2);
// The clip keeps the soft bar edges inside the track; Restore below removes it again.
var state = e.Graphics.Save(); e.Graphics.SetClip(track);
// A transparent, nearly opaque, transparent blend gives the bar faded ends.
using (var bar = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(left, track.Top, barWidth, track.Height), Color.Transparent, Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) { bar.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend { Colors = new[] { Color.FromArgb(0, 232, 232, 232), Color.FromArgb(245, 232, 232, 232), Color.FromArgb(0, 232, 232, 232) }, Positions = new[] { 0f, .5f, 1f } }; e.Graphics.FillRectangle(bar, left, track.Top, barWidth, track.Height); }
e.Graphics.Restore(state);
}

protected override void Dispose(bool disposing) {
// Removing the static and form handlers releases the references they hold; the timer, fonts and
// logo are disposed here.
if (disposing) { SystemEvents.UserPreferenceChanged -= PreferencesChanged; if (host != null) { host.Resize -= HostVisibilityChanged; host.VisibleChanged -= HostVisibilityChanged; } StopMotion(); animation.Dispose(); statusFont.Dispose(); detailFont.Dispose(); if (logo != null) logo.Dispose(); }
base.Dispose(disposing);
}
}

public class UpdateRequest {
public string installer; public string sha256; public string version; public string installRoot; public string profile; public long size; public int releaseSequence; public int hostPid; public int backendPid;
}

sealed class UpdateLoadingWindow : ChromeWindow {
readonly BrandSplash splash = new BrandSplash();
bool completed;
internal UpdateLoadingWindow() {
Text = "WELVITIA — обновление"; Size = new Size(640, 480); MinimumSize = new Size(560, 420); StartPosition = FormStartPosition.CenterScreen;
Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
// The navigation buttons are hidden, and the splash fills the content area.
Back.Visible = false; Forward.Visible = false; SetCloseEnabled(false); Content.Controls.Add(splash);
splash.SetStatus("Проверяем обновление", "WELVITIA откроется после установки");
}
internal void SetStatus(string heading, string description) { splash.SetStatus(heading, description); }
internal void Complete() { completed = true; Close(); }
/// <summary>
/// Every close, including one by the user, is cancelled until Complete sets completed, which must
/// run on the window's own thread.
/// </summary>
protected override void OnFormClosing(FormClosingEventArgs e) { if (!completed) e.Cancel = true; base.OnFormClosing(e); }
}

sealed class UpdateProgress : IDisposable {
readonly Thread thread;
UpdateLoadingWindow window;
Exception failure;
readonly ManualResetEvent started = new ManualResetEvent(false);
volatile bool stopping;
public UpdateProgress() {
thread = new Thread(delegate() {
try {
using (var loading = new UpdateLoadingWindow()) {
window = loading;
// If Dispose came before the window was shown, it may have posted nothing, so the window closes
// itself here; otherwise the waiting constructor is released.
loading.Shown += delegate { if (stopping) loading.Complete(); else started.Set(); };
Application.Run(loading);
}
} catch (Exception error) { failure = error; if (!stopping) started.Set(); }
});
// WinForms needs an STA thread; as a background thread it does not keep the process alive.
thread.Name = "WELVITIA update display"; thread.IsBackground = true; thread.SetApartmentState(ApartmentState.STA); thread.Start();
// failure is read only after started is signaled or the wait has timed out; both paths dispose
// before throwing.
if (!started.WaitOne(5000)) { Dispose(); throw new TimeoutException("Не удалось открыть окно обновления"); }
if (failure != null) { Dispose(); throw new IOException("Не удалось открыть окно обновления", failure); }
}
public void SetStatus(string heading, string description) {
// Before the thread has created the window or its handle, a status update is dropped.
var target = window; if (target == null || target.IsDisposed || !target.IsHandleCreated) return;
try { target.BeginInvoke((Action)delegate { if (!target.IsDisposed) target.SetStatus(heading, description); }); } catch (InvalidOperationException) { }
}
public void Dispose() {
// Only the first call acts; later calls return at once.
if (stopping) return;
stopping = true;
var target = window;
if (target != null && !target.IsDisposed && target.IsHandleCreated) {
// Complete, run on the window's thread, closes the form and ends Application.Run.
try { target.BeginInvoke((Action)delegate { target.Complete(); }); } catch (InvalidOperationException) { }
}
if (thread != null && thread.IsAlive) thread.Join(5000);
// The event is disposed only once the thread has ended, because a live thread can still call Set
// on it.
if (thread == null || !thread.IsAlive) started.Dispose();
}
}
}
