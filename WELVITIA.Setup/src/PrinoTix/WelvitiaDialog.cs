/*
 * Builds a borderless modal message dialog with a header, a heading and message, a footer of
 * action buttons and an optional collapsible details box. It also supplies static factories that
 * create custom-painted buttons. Show constructs the dialog, picks a start position from whether
 * an owner was given, and returns the DialogResult set by whichever button or key closed it. Each
 * button is a private DialogButton whose hoverAmount and pressAmount values move toward 0 or 1 on
 * a timer and drive the painted fill. The static Set…/Reset…/CaptionKeyboardFocus helpers let
 * outside code push hover, press and focus state into buttons made by these factories. Those
 * helpers cast to DialogButton, so passing any other Button throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

namespace PrinoTix
{
    public sealed class WelvitiaDialog : Form
    {
        private static readonly Color Surface = Color.FromArgb(23, 23, 23);
        private static readonly Color Muted = Color.FromArgb(153, 153, 153);
        private static readonly Color Border = Color.FromArgb(53, 53, 53);
        private readonly string title;
        private readonly string body;
        private readonly string details;
        /// <summary>
        /// Created for every dialog but only added to Controls when technical text is present.
        /// </summary>
        private readonly System.Windows.Forms.TextBox diagnostic = new System.Windows.Forms.TextBox();
        /// <summary>
        /// Stays null unless technical is non-blank.
        /// </summary>
        private readonly System.Windows.Forms.Button expand;
        private readonly System.Windows.Forms.Panel footer = new System.Windows.Forms.Panel();

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, int wParam, int lParam);

        /// <summary>
        /// Result mapping: with no cancel text, every way of closing returns OK. With cancel text,
        /// the primary button returns Yes and the close button, secondary button and Escape return
        /// Cancel.
        /// </summary>
        public WelvitiaDialog(string heading, string message, string technical = null, string accept = "Понятно", string cancel = null)
        {
            title = heading; body = message; details = technical;
            Text = "WELVITIA — " + heading; Font = new Font("Segoe UI", 10F); BackColor = Surface; ForeColor = Color.FromArgb(238, 238, 238);
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi; ClientSize = new Size(560, 300);
            Padding = new Padding(1); ShowInTaskbar = false; KeyPreview = true; MinimumSize = new Size(560, 300);
            AccessibleName = heading; AccessibleDescription = message;

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Surface };
            var brand = new Label { Text = "WELVITIA", Location = new Point(26, 19), AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.FromArgb(224, 224, 224) };
            var close = Button("×", Surface, Muted); close.Font = new Font("Segoe UI", 18F); close.Width = 54; close.Dock = DockStyle.Right; close.AccessibleName = "Закрыть";
            close.Click += (sender, e) => { DialogResult = cancel == null ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel; Close(); };
            // Bound to both the header panel and the brand label and only reacts to the left
            // button. It releases mouse capture before sending the form's own handle a message.
            MouseEventHandler drag = (sender, e) => { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } }; header.MouseDown += drag; brand.MouseDown += drag;
            header.Controls.Add(brand); header.Controls.Add(close);
            // Draws a separator on the header's bottom pixel row, inset 26 px from both edges.
            header.Paint += (sender, e) => { using var pen = new Pen(Border); e.Graphics.DrawLine(pen, 26, 57, header.Width - 26, 57); }; Controls.Add(header);

            var label = new Label { Text = heading, Location = new Point(28, 82), Size = new Size(504, 60), Font = new Font("Segoe UI", 19F, FontStyle.Bold), ForeColor = ForeColor };
            var text = new Label { Text = message, Location = new Point(30, 149), Size = new Size(498, 65), Font = new Font("Segoe UI", 10.5F), ForeColor = Muted };
            Controls.Add(label); Controls.Add(text);

            footer.Dock = DockStyle.Bottom; footer.Height = 70; footer.Padding = new Padding(26, 12, 26, 18);
            // With RightToLeft flow, the control added first (primary) sits at the far right and
            // the secondary button lands to its left, separated by its 9 px right margin.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var primary = Button(accept, Color.FromArgb(236, 236, 236), Color.FromArgb(20, 20, 20)); primary.Size = new Size(128, 40); primary.Margin = Padding.Empty;
            primary.Click += (sender, e) => { DialogResult = cancel == null ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Yes; Close(); };
            actions.Controls.Add(primary); AcceptButton = primary;
            if (cancel != null)
            {
                var secondary = Button(cancel, Color.FromArgb(37, 37, 37), ForeColor); secondary.Size = new Size(128, 40); secondary.Margin = new Padding(0, 0, 9, 0);
                secondary.Click += (sender, e) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
                actions.Controls.Add(secondary); CancelButton = secondary;
            }
            else CancelButton = close;
            footer.Controls.Add(actions); Controls.Add(footer);

            // Blank or whitespace-only technical text skips the details box and its toggle
            // entirely.
            if (!string.IsNullOrWhiteSpace(technical))
            {
                expand = Button("Подробности", Surface, Muted); expand.Location = new Point(26, 13); expand.Size = new Size(170, 38); expand.TextAlign = ContentAlignment.MiddleLeft;
                // The box spans y 230–375, which fits above the 70 px footer only when the client
                // height is 470 (470 − 70 = 400). Below 470 it overlaps the footer, which is why
                // the toggle resizes the form.
                diagnostic.Location = new Point(30, 230); diagnostic.Size = new Size(500, 145); diagnostic.Multiline = true; diagnostic.ReadOnly = true;
                diagnostic.ScrollBars = ScrollBars.Vertical; diagnostic.BorderStyle = BorderStyle.FixedSingle; diagnostic.BackColor = Color.FromArgb(15, 15, 15);
                diagnostic.ForeColor = Muted; diagnostic.Font = new Font("Consolas", 9F); diagnostic.Text = technical; diagnostic.Visible = false;
                diagnostic.TabStop = true; diagnostic.AccessibleName = "Технические подробности";
                // Toggles between the collapsed height of 300 and the expanded height of 470 and
                // swaps the button caption to match.
                expand.Click += (sender, e) => { bool show = !diagnostic.Visible; diagnostic.Visible = show; ClientSize = new Size(ClientSize.Width, show ? 470 : 300); expand.Text = show ? "Скрыть подробности" : "Подробности"; Invalidate(); };
                Controls.Add(diagnostic); footer.Controls.Add(expand); expand.BringToFront();
            }
            // KeyPreview is on, so Escape reaches this handler even while a child control has
            // focus.
            KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = cancel == null ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel; Close(); } };
        }

        /// <summary>
        /// Always returns a DialogButton, which the other factories and helpers rely on when they
        /// cast. The hover color is (42,42,42) only for a Transparent background, otherwise
        /// (190,190,190).
        /// </summary>
        public static Button Button(string text, Color background, Color foreground)
        {
            var button = new DialogButton { Text = text, FlatStyle = FlatStyle.Flat, BackColor = background, ForeColor = foreground, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = background == Color.Transparent ? Color.FromArgb(42, 42, 42) : Color.FromArgb(190, 190, 190);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(145, 145, 145);
            return button;
        }

        /// <summary>
        /// Empty text plus a non-null Icon makes OnPaint draw a vector glyph instead of text.
        /// </summary>
        public static Button IconButton(string icon, Color background, Color foreground)
        {
            var button = (DialogButton)Button("", background, foreground); button.Icon = icon; return button;
        }
        /// <summary>
        /// IsCaption switches to a DPI-scaled corner radius and shows the focus ring only after
        /// keyboard interaction.
        /// </summary>
        public static Button CaptionButton(string icon, Color background, Color foreground)
        {
            var button = (DialogButton)IconButton(icon, background, foreground); button.IsCaption = true; return button;
        }
        /// <summary>
        /// These flags are OR-ed with the button's own mouse state in the animation target. A
        /// caption press also drops keyboard focus display. Animate runs in every case.
        /// </summary>
        public static void SetFramePointer(Button button, bool hover, bool pressed)
        {
            var item = (DialogButton)button; item.FrameHover = hover; item.FramePressed = pressed;
            if (item.IsCaption && pressed) item.CaptionKeyboardFocus = false; item.Animate();
        }
        /// <summary>
        /// Clears both the button's own and the external hover/press flags. Non-caption buttons are
        /// left untouched.
        /// </summary>
        public static void ResetCaptionPointer(Button button)
        {
            var item = (DialogButton)button; if (!item.IsCaption) return; item.ClearCaptionPointer();
        }
        /// <summary>
        /// Marks a caption button as keyboard-focused so its focus ring can be drawn. Other buttons
        /// ignore the call.
        /// </summary>
        public static void CaptionKeyboardFocus(Button button)
        {
            var item = (DialogButton)button; if (!item.IsCaption) return;
            item.CaptionKeyboardFocus = true; item.Invalidate();
        }
        public static void SetIcon(Button button, string icon)
        {
            ((DialogButton)button).Icon = icon; button.Invalidate();
        }

        /// <summary>
        /// The 1 px form Padding leaves room for this outer frame. The second line repeats the
        /// header separator one pixel lower, across the form surface.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var frame = new Pen(Border); e.Graphics.DrawRectangle(frame, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1); e.Graphics.DrawLine(frame, 26, 58, ClientSize.Width - 26, 58);
        }

        /// <summary>
        /// The dialog is disposed when the method returns. With no owner it centers on the screen
        /// instead of its parent.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string heading, string message, string technical = null, string accept = "Понятно", string cancel = null)
        {
            using var dialog = new WelvitiaDialog(heading, message, technical, accept, cancel);
            if (owner == null) dialog.StartPosition = FormStartPosition.CenterScreen;
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }

        private sealed class DialogButton : Button
        {
            public string Icon;
            public bool IsCaption;
            public bool FrameHover;
            public bool FramePressed;
            public bool CaptionKeyboardFocus;
            private bool hover;
            private bool pressed;
            /// <summary>
            /// Animation progress in the range 0–1, where 0 is idle and 1 is fully hovered or
            /// pressed.
            /// </summary>
            private float hoverAmount;
            private float pressAmount;
            private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 15 };
            private readonly Stopwatch clock = new Stopwatch();
            public DialogButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Each tick advances by real elapsed time: a full hover ramp takes 140 ms and a
                // press ramp 75 ms. At a 15 ms tick, hover moves about 0.107 per tick. The timer
                // stops once both values reach their targets, so idle buttons do no work.
                animation.Tick += (sender, e) =>
                {
                    float elapsed = (float)clock.Elapsed.TotalMilliseconds; clock.Restart();
                    hoverAmount = Approach(hoverAmount, (hover || FrameHover) && Enabled ? 1 : 0, elapsed / 140);
                    pressAmount = Approach(pressAmount, (pressed || FramePressed) && Enabled ? 1 : 0, elapsed / 75);
                    Invalidate();
                    if (hoverAmount == ((hover || FrameHover) && Enabled ? 1 : 0) && pressAmount == ((pressed || FramePressed) && Enabled ? 1 : 0)) { animation.Stop(); clock.Stop(); }
                };
            }
            /// <summary>
            /// Moves by at most step and never overshoots. For example, current .95, target 1, step
            /// .107 gives exactly 1, which lets the tick's equality test end the animation.
            /// </summary>
            private static float Approach(float current, float target, float step) { return current < target ? Math.Min(target, current + step) : Math.Max(target, current - step); }
            private static Color Blend(Color a, Color b, float amount)
            {
                // Linear interpolation per channel. Alpha is not carried, so the result is always
                // opaque.
                return Color.FromArgb((int)(a.R + (b.R - a.R) * amount), (int)(a.G + (b.G - a.G) * amount), (int)(a.B + (b.B - a.B) * amount));
            }

            public void Animate()
            {
                // With UI effects off or high contrast on, the values jump straight to their
                // targets instead of animating.
                if (!SystemInformation.UIEffectsEnabled || SystemInformation.HighContrast)
                {
                    hoverAmount = (hover || FrameHover) && Enabled ? 1 : 0; pressAmount = (pressed || FramePressed) && Enabled ? 1 : 0; animation.Stop(); clock.Stop(); Invalidate(); return;
                }
                // The clock restarts only when the timer is idle, so the first tick measures from
                // now rather than from a stale stop time.
                if (!animation.Enabled) { clock.Restart(); animation.Start(); }
            }

            public void ClearCaptionPointer()
            {
                hover = false; pressed = false; FrameHover = false; FramePressed = false; Animate();
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                // Restores the pressed look when the pointer comes back while the button still
                // holds capture with the left button down.
                hover = true; pressed = Capture && (Control.MouseButtons & MouseButtons.Left) != 0; Animate(); base.OnMouseEnter(e);
            }
            protected override void OnMouseLeave(EventArgs e)
            {
                hover = false; pressed = false; Animate(); base.OnMouseLeave(e);
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (IsCaption && e.Button == MouseButtons.Left) CaptionKeyboardFocus = false;
                base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { pressed = true; Animate(); }
            }
            protected override void OnMouseUp(MouseEventArgs e)
            {
                pressed = false; Animate(); base.OnMouseUp(e);
            }
            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                // Losing capture, for example to another window, cancels the pressed look even
                // without a mouse-up.
                if (!Capture) { pressed = false; Animate(); } base.OnMouseCaptureChanged(e);
            }
            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Any key on a caption button turns keyboard focus display on. Only Space and
                // Return show the pressed look.
                if (IsCaption) { CaptionKeyboardFocus = true; Invalidate(); }
                if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { pressed = true; Animate(); }
                base.OnKeyDown(e);
            }
            protected override void OnKeyUp(KeyEventArgs e)
            {
                pressed = false; Animate(); base.OnKeyUp(e);
            }
            protected override void OnLostFocus(EventArgs e)
            {
                pressed = false; Animate(); Invalidate(); base.OnLostFocus(e);
            }
            protected override void OnGotFocus(EventArgs e)
            {
                Invalidate(); base.OnGotFocus(e);
            }
            protected override void OnEnabledChanged(EventArgs e)
            {
                // Disabled buttons animate back to idle, and the tick also targets 0 while Enabled
                // is false.
                if (!Enabled) { hover = false; pressed = false; }
                Animate(); base.OnEnabledChanged(e);
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing) { animation.Dispose(); clock.Stop(); }
                base.Dispose(disposing);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Clearing with the parent's color lets the rounded corners blend into whatever
                // panel the button sits on.
                e.Graphics.Clear(Parent == null ? Surface : Parent.BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Smoothstep 3t² − 2t³ eases both ends. For example, t = .25 gives .15625 and t =
                // .5 gives .5.
                var smoothPress = pressAmount * pressAmount * (3 - 2 * pressAmount);
                var smoothHover = hoverAmount * hoverAmount * (3 - 2 * hoverAmount);
                // The shift becomes 1 px once smoothPress reaches about .42 (1.2 × .42 rounds to
                // 1), so the pressed button shrinks 1 px on each side.
                var shift = (int)Math.Round(smoothPress * 1.2F);
                var area = new Rectangle(1 + shift, 1 + shift, Width - 3 - shift * 2, Height - 3 - shift * 2);
                // Caption buttons use 6 px scaled by DPI (9 at 144 DPI), others use 16. Both are
                // capped at half the shorter side, so a 40 px-high button has an area height of 37
                // and a cap of 18, keeping 16.
                var radius = Math.Min(IsCaption ? 6 * DeviceDpi / 96 : 16, Math.Min(area.Width, area.Height) / 2);
                using (var path = new GraphicsPath())
                {
                    path.AddArc(area.Left, area.Top, radius * 2, radius * 2, 180, 90);
                    path.AddArc(area.Right - radius * 2, area.Top, radius * 2, radius * 2, 270, 90);
                    path.AddArc(area.Right - radius * 2, area.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                    path.AddArc(area.Left, area.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                    path.CloseFigure();
                    // Light backgrounds move toward white on hover and dark ones toward
                    // (48,48,48). Press then blends toward a mid grey. A disabled state overrides
                    // both with a fixed mix toward Surface.
                    Color fill = Blend(BackColor, BackColor.GetBrightness() > .5F ? Color.White : Color.FromArgb(48, 48, 48), smoothHover);
                    fill = Blend(fill, BackColor.GetBrightness() > .5F ? Color.FromArgb(202, 202, 202) : Color.FromArgb(62, 62, 62), smoothPress);
                    if (!Enabled) fill = Blend(BackColor, Surface, .65F);
                    using (var brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
                    // Caption buttons show the ring only when CaptionKeyboardFocus is set, so
                    // mouse clicks leave no ring.
                    if (Focused && ShowFocusCues && (!IsCaption || CaptionKeyboardFocus)) using (var pen = new Pen(Color.FromArgb(102, 170, 145))) e.Graphics.DrawPath(pen, path);
                }
                // Text drawing is used only when no icon is set.
                if (Icon == null) { TextRenderer.DrawText(e.Graphics, Text, Font, area, Enabled ? ForeColor : Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine); return; }
                // Glyphs scale with DPI: radiusIcon is 5 px at 96 DPI, giving a 10 px icon, and
                // pens are drawn 1 px wide per 96 DPI.
                var scale = DeviceDpi / 96F; var center = new PointF(area.Left + area.Width / 2F, area.Top + area.Height / 2F); var radiusIcon = 5F * scale;
                using (var pen = new Pen(Enabled ? ForeColor : Muted, scale))
                {
                    // Any icon name not matched below draws an arrow, pointing left for "back" and
                    // right otherwise.
                    if (Icon == "minimize") e.Graphics.DrawLine(pen, center.X - radiusIcon, center.Y, center.X + radiusIcon, center.Y);
                    else if (Icon == "maximize") e.Graphics.DrawRectangle(pen, center.X - radiusIcon, center.Y - radiusIcon, radiusIcon * 2, radiusIcon * 2);
                    else if (Icon == "restore") { e.Graphics.DrawLines(pen, new[] { new PointF(center.X - radiusIcon + 3 * scale, center.Y - radiusIcon), new PointF(center.X + radiusIcon, center.Y - radiusIcon), new PointF(center.X + radiusIcon, center.Y + radiusIcon - 3 * scale) }); e.Graphics.DrawRectangle(pen, center.X - radiusIcon, center.Y - radiusIcon + 3 * scale, 7 * scale, 7 * scale); }
                    else if (Icon == "close") { e.Graphics.DrawLine(pen, center.X - radiusIcon, center.Y - radiusIcon, center.X + radiusIcon, center.Y + radiusIcon); e.Graphics.DrawLine(pen, center.X + radiusIcon, center.Y - radiusIcon, center.X - radiusIcon, center.Y + radiusIcon); }
                    else { int sign = Icon == "back" ? -1 : 1; e.Graphics.DrawLine(pen, center.X - radiusIcon, center.Y, center.X + radiusIcon, center.Y); e.Graphics.DrawLines(pen, new[] { new PointF(center.X, center.Y - radiusIcon), new PointF(center.X + sign * radiusIcon, center.Y), new PointF(center.X, center.Y + radiusIcon) }); }
                }
            }
        }
    }
}
