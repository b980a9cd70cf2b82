/*
 * Draws a full-client startup splash with an animated logo, a status line, a detail line and a
 * progress indicator, redrawn from a background thread. While motion is stopped the thread waits
 * on motionWake. While motion runs it paces itself on composition passes and posts one frame at a
 * time to the UI thread through BeginInvoke, using frameQueued to keep a second frame from being
 * queued. UpdateMotion starts or stops it through CanAnimate, which combines the system motion
 * preferences read in RefreshMotion with the visibility of the control and its host form. OnPaint
 * reads motionClock to place the logo entrance and the sweeping highlight.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PrinoTix
{
    public sealed class BrandSplash : Control {
        /// <summary>
        /// Blocks until the next desktop composition pass, which serves as the frame clock; a
        /// nonzero result makes the thread sleep 16 ms instead.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        /// <summary>
        /// Used only by RefreshMotion to read one boolean system setting.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint action, uint parameter, [MarshalAs(UnmanagedType.Bool)] out bool value, uint flags);

        private readonly Image logo;
        /// <summary>
        /// Built on the first light-theme paint from logo and disposed with the control.
        /// </summary>
        private Bitmap lightLogo;
        private bool lightTheme;
        /// <summary>
        /// Returns early when the theme is unchanged to avoid a repaint; BackColor fills the
        /// rounded card in OnPaint, while the area around it is cleared with a separate colour.
        /// </summary>
        public void SetLightTheme(bool light) { if (lightTheme == light) return; lightTheme = light; BackColor=light?Color.FromArgb(247,245,252):Color.FromArgb(17,17,17); Invalidate(); }

        private readonly Thread animation;
        private readonly AutoResetEvent motionWake = new AutoResetEvent(false);
        private readonly Stopwatch motionClock = new Stopwatch();
        private volatile bool motionRunning;
        /// <summary>
        /// 1 while a posted frame has not finished; cleared by the frame's finally block or when
        /// BeginInvoke throws, so at most one frame is pending.
        /// </summary>
        private int frameQueued;
        /// <summary>
        /// Swapped to 1 once by Dispose so cleanup runs a single time; the thread loop exits when
        /// it reads 1.
        /// </summary>
        private int animationDisposed;
        private readonly Font statusFont = new Font("Segoe UI", 11.5f);
        private readonly Font detailFont = new Font("Segoe UI", 9.5f);
        private Form host;
        /// <summary>
        /// Preference part of the decision only, set in RefreshMotion; CanAnimate adds the
        /// visibility checks.
        /// </summary>
        private bool motionAllowed;
        private bool highContrast;
        private string status = "Запускаем WELVITIA";
        private string detail = "Подготавливаем окно приложения";

        internal bool MotionAllowed { get { return motionAllowed; } }
        public BrandSplash() {
            Dock = DockStyle.Fill; BackColor = Color.FromArgb(17, 17, 17); TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Copied into a new Bitmap so the stream and decoded image can be disposed; if the
            // resource is absent, logo stays null and OnPaint skips the logo.
            using (Stream source = typeof(BrandSplash).Assembly.GetManifestResourceStream("WelvitiaLogo")) if (source != null) using (Image artwork = Image.FromStream(source)) logo = new Bitmap(artwork);
            // status and detail already hold the defaults here, so the AccessibleName comparison
            // is what lets this first call set the accessible name.
            AccessibleRole = AccessibleRole.StatusBar; SetStatus(status, detail);
            // Frames are queued only if motion still runs, disposal has not started and no frame
            // is pending. The frame delegate is created once and reused; on the UI thread it
            // invalidates only the animated regions and paints at once with Update. BeginInvoke
            // throws InvalidOperationException when no handle exists, so the flag is cleared and
            // the next pass retries.
            animation = new Thread(delegate() { Action frame = null; while (Volatile.Read(ref animationDisposed) == 0) { if (!motionRunning) motionWake.WaitOne(); else { if (DwmFlush() != 0) Thread.Sleep(16); if (motionRunning && Volatile.Read(ref animationDisposed) == 0 && Interlocked.Exchange(ref frameQueued, 1) == 0) try { if (frame == null) frame = delegate { try { if (CanAnimate()) { InvalidateMotion(); Update(); } } finally { Interlocked.Exchange(ref frameQueued, 0); } }; BeginInvoke(frame); } catch (InvalidOperationException) { Interlocked.Exchange(ref frameQueued, 0); } } } });
            // A background thread does not keep the process alive at exit.
            animation.IsBackground = true; animation.Name = "WELVITIA startup compositor"; animation.Start();
            // This static event holds a reference to the control until Dispose removes the
            // handler.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += PreferencesChanged;
        }
        /// <summary>
        /// A blank heading falls back to the default title and a null description becomes empty.
        /// </summary>
        public void SetStatus(string heading, string description) {
            heading = String.IsNullOrWhiteSpace(heading) ? "Запускаем WELVITIA" : heading;
            description = description ?? "";
            if (status == heading && detail == description && AccessibleName == "WELVITIA — " + heading) return;
            status = heading; detail = description; AccessibleName = "WELVITIA — " + status; AccessibleDescription = detail;
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
            Invalidate();
        }
        /// <summary>
        /// The event can arrive off the UI thread, so the refresh is marshalled; the exception from
        /// a handle lost between the check and the call is swallowed.
        /// </summary>
        private void PreferencesChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e) { if (IsHandleCreated && !IsDisposed) try { BeginInvoke(new Action(RefreshMotion)); } catch (InvalidOperationException) { } }
        private void RefreshMotion() {
            if (IsDisposed) return; highContrast = SystemInformation.HighContrast;
            // Motion is allowed only with high contrast off, UI effects on, and the setting query
            // both succeeding and returning true.
            bool clientAnimation; motionAllowed = !highContrast && SystemInformation.UIEffectsEnabled && SystemParametersInfo(0x1042, 0, out clientAnimation, 0) && clientAnimation;
            UpdateMotion(); Invalidate();
        }
        /// <summary>
        /// A hidden or minimized host form stops frames even while the control itself is visible.
        /// </summary>
        private bool CanAnimate() { return motionAllowed && Enabled && Visible && IsHandleCreated && !IsDisposed && host != null && host.Visible && host.WindowState != FormWindowState.Minimized; }
        private void StopMotion() { motionRunning = false; motionClock.Stop(); }
        /// <summary>
        /// Geometry mirrors OnPaint. For the first 750 ms, past PaintLogo's 720 ms entrance, the
        /// logo area is invalidated with 3 px padding, reaching one logo height above it and 2.3
        /// heights tall, because pieces drop in from above. The progress strip gets 2 px padding.
        /// Example at 96 DPI in 500×400: logoTop = 400·0.48 − 84 = 108; strip rectangle (164, 278,
        /// 172, 7) around the bar at (166, 280, 168, 3).
        /// </summary>
        private void InvalidateMotion() {
            float scale = DeviceDpi / 96f, logoTop = Height * 0.48f - 84 * scale;
            float width = Math.Min(264 * scale, Math.Max(1, Width - 96 * scale)), height;
            if (motionClock.Elapsed.TotalMilliseconds < 750) {
                // Without a logo an 80 px height is assumed.
                height = logo == null ? 80 * scale : width * logo.Height / logo.Width;
                Invalidate(Rectangle.Ceiling(new RectangleF((Width - width) / 2 - 3 * scale, logoTop - height - 3 * scale, width + 6 * scale, height * 2.3f + 6 * scale)));
            }
            Invalidate(Rectangle.Ceiling(new RectangleF((Width - 168 * scale) / 2 - 2 * scale, logoTop + 170 * scale, 172 * scale, 7 * scale)));
        }
        /// <summary>
        /// Stopwatch.Start resumes rather than restarts, so a paused animation continues where it
        /// stopped.
        /// </summary>
        private void UpdateMotion() { if (animation == null || animationDisposed != 0) return; if (CanAnimate()) { motionClock.Start(); motionRunning = true; motionWake.Set(); } else StopMotion(); }
        private void HostVisibilityChanged(object sender, EventArgs e) { UpdateMotion(); }
        /// <summary>
        /// The old host is unhooked before the form now containing the control is hooked, so
        /// handlers do not accumulate; Resize catches minimize and restore.
        /// </summary>
        protected override void OnParentChanged(EventArgs e) { if (host != null) { host.Resize -= HostVisibilityChanged; host.VisibleChanged -= HostVisibilityChanged; } base.OnParentChanged(e); host = FindForm(); if (host != null) { host.Resize += HostVisibilityChanged; host.VisibleChanged += HostVisibilityChanged; } UpdateMotion(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RefreshMotion(); }
        protected override void OnHandleDestroyed(EventArgs e) { StopMotion(); base.OnHandleDestroyed(e); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateMotion(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); UpdateMotion(); Invalidate(); }
        /// <summary>
        /// Smootherstep 6p⁵ − 15p⁴ + 10p³ of the clamped progress; elapsed 220, start 60, duration
        /// 320 gives p = 0.5 and a result of 0.5.
        /// </summary>
        private static float LogoEase(double elapsed, double start, double duration) { double progress = Math.Max(0, Math.Min(1, (elapsed - start) / duration)); return (float)(progress * progress * progress * (progress * (progress * 6 - 15) + 10)); }
        /// <summary>
        /// Keyframes at progress 0, .62, .82 and 1 give scale 0, 1.08, .97, 1 and squash 0, 1,
        /// −.45, 1, each segment eased by smoothstep. Example progress .72: segment 1, local .5,
        /// scale 1.025, squash .275. Squash ends at 1, so the resting shape includes the squash
        /// terms.
        /// </summary>
        private static float LogoJelly(double elapsed, double start, double duration, out float squash) {
            float progress=(float)Math.Max(0,Math.Min(1,(elapsed-start)/duration));float[] p={0,.62f,.82f,1},s={0,1.08f,.97f,1},q={0,1,-.45f,1};
            int i=progress<p[1]?0:progress<p[2]?1:2;float local=(progress-p[i])/(p[i+1]-p[i]);local=local*local*(3-2*local);
            squash=q[i]+(q[i+1]-q[i])*local;return s[i]+(s[i+1]-s[i])*local;
        }
        /// <summary>
        /// Without animation elapsed is fixed at 720 ms, the rest frame. The main piece and its
        /// jelly run from 60 to 380 ms; the lower-right piece's jelly runs from 420 to 720 ms.
        /// </summary>
        internal static void PaintLogo(Graphics graphics, Image artwork, RectangleF bounds, double elapsed, bool animate) {
            elapsed=animate?Math.Min(elapsed,720):720;float draw=LogoEase(elapsed,60,320);float fillSquash,holeSquash;
            float fillScale=LogoJelly(elapsed,60,320,out fillSquash),holeScale=LogoJelly(elapsed,420,300,out holeSquash);
            const float split=.44f,slotX=.43f,bodyBottom=.75f;
            // The right 56% and top 75% of the artwork slide in from 22% of the width further left
            // as draw goes from 0 to 1.
            RectangleF fill=new RectangleF(bounds.Left+bounds.Width*(split-.22f*(1-draw)),bounds.Top,bounds.Width*(1-split),bounds.Height*bodyBottom);
            graphics.DrawImage(artwork,fill,new RectangleF(artwork.Width*split,0,artwork.Width*(1-split),artwork.Height*bodyBottom),GraphicsUnit.Pixel);
            if(draw>0){
                float hole=draw*(1+.035f*fillSquash),holeHeight=draw*(1-.09f*fillSquash);
                // The left 43% grows about its own centre with draw and drops from above while
                // fillScale is below 1.
                RectangleF destination=new RectangleF(bounds.Left+bounds.Width*slotX*(1-hole)/2,bounds.Top+bounds.Height*((1-holeHeight)/2-.8f*(1-fillScale)),bounds.Width*slotX*hole,bounds.Height*holeHeight);
                // The clip stops just left of the sliding piece's current edge so the two never
                // overlap, and reaches one height above the bounds to leave room for the drop.
                GraphicsState companion=graphics.Save();graphics.SetClip(new RectangleF(bounds.Left,bounds.Top-bounds.Height,bounds.Width*(split-.22f*(1-draw)-.008f),bounds.Height*2.2f),CombineMode.Intersect);
                float coverage=LogoEase(elapsed,60,96);
                // Matrix33 scales alpha, fading this piece in from 60 to 156 ms.
                using(ImageAttributes attributes=new ImageAttributes()){ColorMatrix matrix=new ColorMatrix();matrix.Matrix33=coverage;attributes.SetColorMatrix(matrix);
                    // The three points are the destination's upper-left, upper-right and
                    // lower-left corners.
                    graphics.DrawImage(artwork,new[]{new PointF(destination.Left,destination.Top),new PointF(destination.Right,destination.Top),new PointF(destination.Left,destination.Bottom)},new RectangleF(0,0,artwork.Width*slotX,artwork.Height),GraphicsUnit.Pixel,attributes);}
                graphics.Restore(companion);}
            if(holeScale>0){
                // The clip is the lower-right cell's final place, so the piece appears to slide in
                // from above.
                GraphicsState quarter=graphics.Save();graphics.SetClip(new RectangleF(bounds.Left+bounds.Width*split,bounds.Top+bounds.Height*bodyBottom,bounds.Width*(1-split),bounds.Height*(1-bodyBottom)),CombineMode.Intersect);
                float width=bounds.Width*(1-split),height=bounds.Height*(1-bodyBottom);float scale=1+.025f*holeSquash,holeHeight=1-.08f*holeSquash;
                // At holeScale 0 the piece sits one cell height above its cell; at 1 it rests in
                // place.
                RectangleF destination=new RectangleF(bounds.Left+bounds.Width*split+width*(1-scale)/2,bounds.Top+bounds.Height*bodyBottom-height*(1-holeScale),width*scale,height*holeHeight);
                graphics.DrawImage(artwork,destination,new RectangleF(artwork.Width*split,artwork.Height*bodyBottom,artwork.Width*(1-split),artwork.Height*(1-bodyBottom)),GraphicsUnit.Pixel);
                graphics.Restore(quarter);}
        }
        /// <summary>
        /// The 0.5 inset puts the 1 px outline on whole pixels; the card is drawn only when the
        /// control is larger than the corner radius.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var clear = new SolidBrush(highContrast ? SystemColors.Window : lightTheme?Color.FromArgb(232,227,250):Color.FromArgb(23,23,23))) e.Graphics.FillRectangle(clear, ClientRectangle); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; float scale = DeviceDpi / 96f; float radius = 16 * scale; var card = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1); if (card.Width > radius && card.Height > radius) using (var path = new GraphicsPath()) { path.AddArc(card.Left, card.Top, radius, radius, 180, 90); path.AddArc(card.Right - radius, card.Top, radius, radius, 270, 90); path.AddArc(card.Right - radius, card.Bottom - radius, radius, radius, 0, 90); path.AddArc(card.Left, card.Bottom - radius, radius, radius, 90, 90); path.CloseFigure(); using (var fill = new SolidBrush(highContrast ? SystemColors.Window : BackColor)) e.Graphics.FillPath(fill, path); using (var pen = new Pen(highContrast ? SystemColors.WindowText : Color.FromArgb(18, 255, 255, 255))) e.Graphics.DrawPath(pen, path); }
            float logoTop = Height * 0.48f - 84 * scale;
            // High contrast multiplies the logo's RGB by the WindowText colour, keeps alpha and
            // skips animation. Otherwise animate is false when motion is disallowed or the control
            // is disabled, so the rest frame is shown.
            if (logo != null) { float width = Math.Min(264 * scale, Math.Max(1, Width - 96 * scale)), height = width * logo.Height / logo.Width; var target = new RectangleF((Width - width) / 2, logoTop, width, height); e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic; if (highContrast) { Color contrast = SystemColors.WindowText; var accessibleLogo = new ColorMatrix(new[] { new float[] { contrast.R / 255f, 0, 0, 0, 0 }, new float[] { 0, contrast.G / 255f, 0, 0, 0 }, new float[] { 0, 0, contrast.B / 255f, 0, 0 }, new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } }); using (var attributes = new ImageAttributes()) { attributes.SetColorMatrix(accessibleLogo); e.Graphics.DrawImage(logo, Rectangle.Round(target), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes); } } else { if (lightTheme && lightLogo == null) lightLogo=BrandArtwork.ForLightTheme(logo);PaintLogo(e.Graphics, lightTheme?lightLogo:logo, target, motionClock.Elapsed.TotalMilliseconds, motionAllowed && Enabled); } }
            Color text = highContrast ? SystemColors.WindowText : lightTheme?Color.FromArgb(48,38,79):Color.FromArgb(232, 232, 232), muted = highContrast ? SystemColors.WindowText : lightTheme?Color.FromArgb(84,77,101):Color.FromArgb(153, 153, 153);
            // Capped at 420 px, with 24 px margins on each side and a minimum of 1.
            int textWidth = (int)Math.Min(420 * scale, Math.Max(1, Width - 48 * scale));
            var titleBounds = new Rectangle((Width - textWidth) / 2, (int)(logoTop + 94 * scale), textWidth, (int)(27 * scale));
            var detailBounds = new Rectangle((Width - textWidth) / 2, (int)(logoTop + 124 * scale), textWidth, (int)(36 * scale));
            TextRenderer.DrawText(e.Graphics, status, statusFont, titleBounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, detail, detailFont, detailBounds, muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            var progress = new RectangleF((Width - 168 * scale) / 2, logoTop + 172 * scale, 168 * scale, 3 * scale);
            // Static three dots 9 px apart replace the moving highlight.
            if (!motionAllowed || !Enabled) using (var paint = new SolidBrush(text)) foreach (float x in new float[] { -9, 0, 9 }) e.Graphics.FillEllipse(paint, Width / 2f + x * scale - 1.5f * scale, progress.Top, 3 * scale, 3 * scale);
            else {
                using (var track = new SolidBrush(lightTheme?Color.FromArgb(205,191,234):Color.FromArgb(53, 53, 53))) e.Graphics.FillRectangle(track, progress);
                double cycle = motionClock.Elapsed.TotalMilliseconds % 2400 / 2400;
                // Cosine easing over a 2400 ms cycle sweeps the 40 px segment right and back: at
                // 600 ms it is centred, at 1200 ms it reaches the right end.
                float segment = 40 * scale, offset = progress.Left + (progress.Width - segment) * (float)((1 - Math.Cos(cycle * Math.PI * 2)) / 2);
                var previousClip = e.Graphics.Save(); e.Graphics.SetClip(progress);
                using (var brush = new LinearGradientBrush(new RectangleF(offset, progress.Top, segment, progress.Height), Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)) { brush.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, text), Color.FromArgb(245, text), Color.FromArgb(0, text) }, Positions = new[] { 0, 0.5f, 1 } }; e.Graphics.FillRectangle(brush, offset, progress.Top, segment, progress.Height); }
                e.Graphics.Restore(previousClip);
            }
        }
        /// <summary>
        /// Setting the event after StopMotion wakes a waiting thread so it can see the flag and
        /// exit. The event is disposed only if the thread ends within 100 ms, so a running thread
        /// never waits on a disposed handle.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && Interlocked.Exchange(ref animationDisposed, 1) == 0) { Microsoft.Win32.SystemEvents.UserPreferenceChanged -= PreferencesChanged; if (host != null) { host.Resize -= HostVisibilityChanged; host.VisibleChanged -= HostVisibilityChanged; } StopMotion(); motionWake.Set(); if (animation.Join(100)) motionWake.Dispose(); statusFont.Dispose(); detailFont.Dispose(); if (logo != null) logo.Dispose(); if (lightLogo!=null) lightLogo.Dispose(); } base.Dispose(disposing); }
    }
}
