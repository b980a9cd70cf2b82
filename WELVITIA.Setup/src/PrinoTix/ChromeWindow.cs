/*
 * Builds a dark window that keeps the native Windows frame styles but draws its own caption: a
 * strip with back and forward buttons, a title label, and minimize, maximize and close buttons,
 * placed above a Content panel that derived forms fill. WndProc reshapes the non-client area, hit
 * testing and maximized bounds, and DWM attributes set dark colors and corner rounding. When
 * DPI-aware metrics or frame colors are unavailable, a legacy path suppresses native frame
 * painting instead. Window commands are posted as system commands so that WndProc and
 * SetBoundsCore can record the normal bounds in restoreTarget and reapply them after a minimize or
 * maximize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinoTix;

public class ChromeWindow : Form
{
    /// <summary>
    /// True when user32 exports GetSystemMetricsForDpi. With the base UsesLegacyFrame, a missing
    /// export forces the legacy path, and ExtendCaption returns early on that path, so it calls
    /// this function only when the function exists.
    /// </summary>
    private static readonly bool HasDpiFrameMetrics = GetProcAddress(GetModuleHandle("user32.dll"), "GetSystemMetricsForDpi") != IntPtr.Zero;
    /// <summary>
    /// Starts true, so before a handle exists the legacy decision depends only on
    /// HasDpiFrameMetrics; OnHandleCreated sets the real value from the DWM call result.
    /// </summary>
    private bool hasFrameColors = true;
    protected readonly Panel Content = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The 42 is an unscaled height; OnLayout replaces it with a DPI-scaled height on every layout
    /// pass.
    /// </summary>
    private readonly Panel caption = new OpaquePanel { Height = 42 };
    protected readonly Button Back, Forward;
    private readonly Label frameTitle;
    private bool showFrameTitle = true;
    private readonly Button minimize, maximize, close;
    private Button? frameHovered, framePressed;
    /// <summary>
    /// The Bounds recorded while the window was still in its normal state; SetBoundsCore
    /// substitutes it during a restore.
    /// </summary>
    private Rectangle restoreTarget;
    /// <summary>
    /// restoringNative holds only for the duration of one native restore call. restoreFromMinimized
    /// remembers a minimize that started from the normal state. clearRestoreQueued makes sure at
    /// most one deferred reset of restoreFromMinimized is pending.
    /// </summary>
    private bool restoringNative, restoreFromMinimized, clearRestoreQueued;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, int wParam, int lParam);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref Margins margins);
    public bool UsesSmoothWindowCorners { get; private set; }
    /// <summary>
    /// Legacy mode applies if either capability is missing. For example, (true, false) gives true,
    /// because frame colors could not be set.
    /// </summary>
    internal static bool NeedsLegacyFrame(bool dpiMetrics, bool frameColors) => !dpiMetrics || !frameColors;
    protected virtual bool UsesLegacyFrame => NeedsLegacyFrame(HasDpiFrameMetrics, hasFrameColors);
    public bool ShowFrameTitle
    {
        get => showFrameTitle;
        set
        {
            showFrameTitle = value;
            // The null check covers a setter call made before the constructor has assigned
            // frameTitle.
            if (frameTitle != null) frameTitle.Visible = value;
        }
    }

    public ChromeWindow()
    {
        BackColor = Color.FromArgb(23, 23, 23);
        ForeColor = Color.FromArgb(220, 220, 220);
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FormBorderStyle = FormBorderStyle.Sizable;
        Padding = new Padding(4, 1, 4, 4);
        KeyPreview = true;
        Content.BackColor = BackColor;
        Content.Padding = Padding.Empty;
        // The Fill dock from the initializer is undone here, because OnLayout positions Content by
        // hand below the caption.
        Content.Dock = DockStyle.None;
        Controls.Add(Content);
        Controls.Add(caption);

        var nav = new OpaqueFlowPanel { Dock = DockStyle.Left, Width = 190, WrapContents=false, Padding = new Padding(6, 3, 0, 0) };
        Back = MakeButton("back", "Назад (Alt+←)", 34); Forward = MakeButton("forward", "Вперёд (Alt+→)", 34);
        Back.Enabled = Forward.Enabled = false;
        nav.Controls.Add(Back); nav.Controls.Add(Forward);
        var title = new OpaqueLabel {
            Text = "WELVITIA", AutoSize = false, Width = 95, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10, FontStyle.Bold), Margin = Padding.Empty
        };
        frameTitle = title;
        nav.Controls.Add(title);
        var controls = new OpaqueFlowPanel { Dock = DockStyle.Right, Width = 156, WrapContents=false, Padding=Padding.Empty};
        minimize = MakeCaptionButton("minimize", "Свернуть"); maximize = MakeCaptionButton("maximize", "Развернуть"); close = MakeCaptionButton("close", "Закрыть");
        // Posting the minimize system command, rather than setting WindowState, routes it through
        // WndProc, so restoreTarget is captured before the window leaves the normal state. The
        // close button does the same with the close command.
        minimize.Click += (_,_) => PostMessage(Handle, 0x112, new IntPtr(0xF020), IntPtr.Zero);
        maximize.Click += (_,_) => ToggleMaximize();
        close.Click += (_,_) => PostMessage(Handle, 0x112, new IntPtr(0xF060), IntPtr.Zero);
        controls.Controls.Add(minimize); controls.Controls.Add(maximize); controls.Controls.Add(close);
        caption.Controls.Add(nav);
        caption.Controls.Add(controls);

        // Releasing capture and sending a non-client left-button-down with the caption hit code
        // hands the drag to the system's move loop, so snapping and dragging work as they do on a
        // native title bar.
        MouseEventHandler drag = (sender,e)=> { if(e.Button==MouseButtons.Left){ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0);} };
        caption.MouseDown += drag; title.MouseDown += drag; caption.DoubleClick += (_,_) => ToggleMaximize(); title.DoubleClick += (_,_) => ToggleMaximize();
        // On every resize, any stale hover or press state is cleared, the maximize button's glyph
        // and accessible name are switched to restore or maximize, and the corner rounding is
        // recomputed.
        Resize += (_,_) => { ResetCaptionPointer(); WelvitiaDialog.SetIcon(maximize, WindowState == FormWindowState.Maximized ? "restore" : "maximize"); maximize.AccessibleName = WindowState == FormWindowState.Maximized ? "Восстановить" : "Развернуть"; UpdateCorners(); };

    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The caption spans the whole client width; page content keeps the
        // side and bottom padding insets below the caption.
        if (caption == null || Content == null) return;
        // The caption height scales with the monitor DPI. For example, at 144 DPI, 42 × 144 / 96 =
        // 63 pixels; at 96 DPI it stays 42.
        int captionHeight = (int)Math.Round(42 * DeviceDpi / 96f);
        caption.SetBounds(0, 0, ClientSize.Width, captionHeight);
        // Math.Max keeps the width and height from going negative when the client area is smaller
        // than the padding plus the caption.
        Content.SetBounds(
            Padding.Left,
            captionHeight,
            Math.Max(0, ClientSize.Width - Padding.Horizontal),
            Math.Max(0, ClientSize.Height - captionHeight - Padding.Bottom));
    }

    private Button? CaptionButtonAt(Point point)
    {
        // The right bound is the client width. This keeps points in the right-hand frame border
        // from counting as a button.
        if (close == null || point.Y < 0 || point.Y >= caption.Height || point.X >= ClientSize.Width) return null;
        // The buttons are checked from right to left, and the first button whose left edge is at
        // or left of the point wins. Example at 96 DPI with a client width of 800: the controls
        // panel starts at 644, so the left edges are 644, 696 and 748. X = 760 gives close, X =
        // 700 gives maximize, and X = 600 gives null.
        foreach (var button in new[] { close, maximize, minimize })
        {
            if (point.X >= PointToClient(button.PointToScreen(Point.Empty)).X) return button;
        }
        return null;
    }

    /// <summary>
    /// Clears the highlight on the previously hovered button only when the hover moves to a
    /// different button, then applies hover and pressed state to the new one.
    /// </summary>
    private void FramePointer(Button? hovered, bool pressed)
    {
        if (frameHovered != null && frameHovered != hovered)
            WelvitiaDialog.SetFramePointer(frameHovered, false, false);
        frameHovered = hovered;
        if (hovered != null) WelvitiaDialog.SetFramePointer(hovered, true, pressed);
    }

    private void ResetCaptionPointer()
    {
        bool captured = framePressed != null;
        framePressed = null;
        FramePointer(null, false);
        foreach (var button in new[] { minimize, maximize, close })
            if (button != null) WelvitiaDialog.ResetCaptionPointer(button);
        // Capture is released only if it was taken for a caption-button press, so a capture held
        // for another purpose is left alone.
        if (captured && Capture) Capture = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A button shows as pressed only while the pointer is over the same button that was armed
        // on mouse down. Dragging off the button shows it as merely hovered.
        FramePointer(CaptionButtonAt(e.Location), framePressed != null && framePressed == CaptionButtonAt(e.Location));
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        FramePointer(null, false);
        base.OnMouseLeave(e);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Arm the caption button under the pointer; the click fires on release.
            framePressed = CaptionButtonAt(e.Location);
            if (framePressed != null) { Capture = true; FramePointer(framePressed, true); }
        }
        base.OnMouseDown(e);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        Button? releasedOver = CaptionButtonAt(e.Location), pressed = framePressed;
        framePressed = null;
        // The pressed state is cleared and capture released before base.OnMouseUp runs, so
        // handlers see the caption in its idle state.
        Capture = false; FramePointer(releasedOver, false);
        base.OnMouseUp(e);
        // Click only when released over the same caption button that was pressed.
        if (e.Button == MouseButtons.Left && pressed != null && pressed == releasedOver) pressed.PerformClick();
    }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        if (!Capture)
        {
            FramePointer(frameHovered, false);
            // framePressed is cleared on a later message-loop turn, and only if capture has not
            // been taken again in the meantime. This keeps a press alive across a brief capture
            // change.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { if (!Capture) framePressed = null; }));
        }
        base.OnMouseCaptureChanged(e);
    }
    private void RoundControl(Control control,int radius)
    {
        if (control.Width<2||control.Height<2) return;
        // The diameter is twice the radius scaled by DPI, capped by the shorter side. Example:
        // radius 8 at 144 DPI gives 8 × 2 × 144 / 96 = 24, and on a 20-pixel-high control d
        // becomes 20.
        int d=Math.Min(Math.Min(control.Width,control.Height),radius*2*DeviceDpi/96);
        using var p=new GraphicsPath();
        p.AddArc(0,0,d,d,180,90);p.AddArc(control.Width-d,0,d,d,270,90);
        p.AddArc(control.Width-d,control.Height-d,d,d,0,90);p.AddArc(0,control.Height-d,d,d,90,90);p.CloseFigure();
        // The old region is disposed only after the new one is assigned, so the control is never
        // left without a region in between.
        var old=control.Region;control.Region=new Region(p);if(old!=null)old.Dispose();
    }
    private void UpdateCorners()
    {
        if(!IsHandleCreated || WindowState==FormWindowState.Minimized) return;
        // The corner preference value is 1 when maximized and 2 otherwise.
        int pref=WindowState==FormWindowState.Maximized?1:2;
        // A zero HRESULT means DWM accepted the preference. Any other result, or a missing DLL or
        // entry point, falls back to clipping with a Region.
        try{UsesSmoothWindowCorners=DwmSetWindowAttribute(Handle,33,ref pref,4)==0;}catch(DllNotFoundException){UsesSmoothWindowCorners=false;}catch(EntryPointNotFoundException){UsesSmoothWindowCorners=false;}
        // The Region is dropped when DWM rounds the corners or when the window is maximized, so a
        // maximized window fills its area with square corners.
        if(UsesSmoothWindowCorners || WindowState==FormWindowState.Maximized)
        {
            var old=Region;Region=null;if(old!=null)old.Dispose();
        }
        else RoundControl(this,8);
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateCorners();
        int noBackdrop=0;
        try
        {
            DwmSetWindowAttribute(Handle,3,ref noBackdrop,4);
            int dark=1;DwmSetWindowAttribute(Handle,20,ref dark,4);
            // COLORREF on Win32 is 0x00BBGGRR.
            int captionColor=0x00242424;hasFrameColors=DwmSetWindowAttribute(Handle,34,ref captionColor,4)==0;
            int lightText=0x00171717;DwmSetWindowAttribute(Handle,35,ref lightText,4);
        }catch(DllNotFoundException){hasFrameColors=false;}catch(EntryPointNotFoundException){hasFrameColors=false;}
        if (UsesLegacyFrame)
        {
            try{int ncRendering=1;DwmSetWindowAttribute(Handle,2,ref ncRendering,4);}
            catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
        }
        // These flags force the frame to be recalculated, which reruns the non-client size
        // calculation under the legacy rules, without moving, resizing, reordering or activating
        // the window.
        if(UsesLegacyFrame)SetWindowPos(Handle,IntPtr.Zero,0,0,0,0,0x0020|0x0004|0x0002|0x0001|0x0010);
        ExtendCaption();
    }
    private void ExtendCaption()
    {
        if(!IsHandleCreated||UsesLegacyFrame)return;
        try
        {
            // The top margin is the sum of three system metrics taken at the window's DPI. It
            // extends the DWM frame into the client area by that height.
            var margins=new Margins{Top=GetSystemMetricsForDpi(4,(uint)DeviceDpi)+GetSystemMetricsForDpi(33,(uint)DeviceDpi)+GetSystemMetricsForDpi(92,(uint)DeviceDpi)};
            DwmExtendFrameIntoClientArea(Handle,ref margins);
        }catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
    }
    /// <summary>
    /// Activation re-applies the frame extension, and so do handle creation and DPI changes.
    /// </summary>
    protected override void OnActivated(EventArgs e) { base.OnActivated(e); ExtendCaption(); }
    protected override void OnDeactivate(EventArgs e) { ResetCaptionPointer(); base.OnDeactivate(e); }
    protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); UpdateCorners(); ExtendCaption(); }
    /// <summary>
    /// The whole form background is cleared to BackColor without calling the base method.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.Clear(BackColor);}
    private Button MakeButton(string glyph,string label,int width)
    {
        var button=WelvitiaDialog.IconButton(glyph,BackColor,ForeColor);
        button.Size=new Size(width,34);button.Margin=Padding.Empty;button.AccessibleName=label;
        return button;
    }
    private Button MakeCaptionButton(string glyph,string label)
    {
        var button=WelvitiaDialog.CaptionButton(glyph,BackColor,ForeColor);
        button.Size=new Size(52,42);button.Margin=Padding.Empty;button.AccessibleName=label;
        return button;
    }
    private void ToggleMaximize()
    {
        // The command is chosen from the current state: restore when maximized, maximize
        // otherwise. Posting it lets WndProc record restoreTarget first.
        PostMessage(Handle, 0x112, new IntPtr(WindowState == FormWindowState.Maximized ? 0xF120 : 0xF030), IntPtr.Zero);
    }
    public void RestoreWindow()
    {
        PostMessage(Handle, 0x112, new IntPtr(0xF120), IntPtr.Zero);
    }

    protected void SetCloseEnabled(bool enabled) => close.Enabled = enabled;

    protected override void SetBoundsCore(int x, int y, int width, int height,
        BoundsSpecified specified)
    {
        // While restoring from minimized or maximized, apply the bounds that
        // were captured before the window left its normal state.
        bool externalRestore = restoreFromMinimized && IsHandleCreated &&
            !IsIconic(Handle) && !IsZoomed(Handle);
        // An empty restoreTarget means nothing has been captured yet, so the requested bounds pass
        // through unchanged.
        if ((restoringNative || externalRestore) && !restoreTarget.IsEmpty)
        {
            x = restoreTarget.X; y = restoreTarget.Y;
            width = restoreTarget.Width; height = restoreTarget.Height;
        }
        base.SetBoundsCore(x, y, width, height, specified);
        // Clear the restore flag once the pending messages have been handled.
        if (externalRestore && !clearRestoreQueued)
        {
            clearRestoreQueued = true;
            // The deferred reset lets the messages already queued for this restore still see
            // restoreFromMinimized before it goes false.
            BeginInvoke(new Action(() => { restoreFromMinimized = false; clearRestoreQueued = false; }));
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // Keep native WS_CAPTION|WS_SYSMENU|WS_THICKFRAME|WS_MINIMIZEBOX|WS_MAXIMIZEBOX
            // so Windows can animate, maximize, and snap the window.
            parameters.Style |= unchecked((int)(0x00C00000 | 0x00080000 | 0x00040000 | 0x00020000 | 0x00010000));
            return parameters;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // During a window-position change, if the form still reports Normal while the native
        // window is minimized, the current Bounds are kept as the bounds to restore to.
        if (m.Msg == 0x46 && WindowState == FormWindowState.Normal && IsIconic(Handle))
        {
            // Capture the restore bounds while the window is still minimized.
            restoreTarget = Bounds;
            restoreFromMinimized = true;
        }
        // This catches a restore from minimized that did not come through this form's own
        // commands, for example from the taskbar. While base.WndProc runs, restoringNative makes
        // SetBoundsCore apply restoreTarget.
        bool externalRestoreShow = m.Msg == 0x47 && WindowState == FormWindowState.Minimized &&
            !IsIconic(Handle) && !IsZoomed(Handle);
        if (externalRestoreShow)
        {
            restoringNative = true;
            try { base.WndProc(ref m); }
            finally { restoringNative = false; }
            return;
        }
        if (m.Msg == 0x112)
        {
            // Capture the restore bounds before a minimize or maximize command.
            int code = m.WParam.ToInt32() & 0xFFF0;
            if (code == 0xF020 || code == 0xF030)
            {
                if (WindowState == FormWindowState.Normal) restoreTarget = Bounds;
            }
            // Remember a minimize started from the normal state.
            if (code == 0xF020)
                restoreFromMinimized = WindowState == FormWindowState.Normal;
            if (code == 0xF020 || code == 0xF030)
            {
                // Minimize and maximize go straight to DefWndProc, bypassing base.WndProc.
                DefWndProc(ref m);
                return;
            }
            if (code == 0xF120)
            {
                // Supply the captured restore rectangle only while the native
                // maximized state is being restored.
                restoringNative = WindowState == FormWindowState.Maximized;
                try { DefWndProc(ref m); }
                finally { restoringNative = false; }
                return;
            }
        }
        if (UsesLegacyFrame)
        {
            // In legacy mode, non-client painting is swallowed, and activation returns 1 without
            // default handling, so the native frame is never drawn over the custom caption.
            if(m.Msg == 0x85 || m.Msg == 0x86) { m.Result = m.Msg == 0x86 ? new IntPtr(1) : IntPtr.Zero; return; }

        }
        if (m.Msg == 0x83)
        {
            // When wParam is zero, returning without default handling makes the client area cover
            // the whole window rectangle.
            if (m.WParam == IntPtr.Zero) { m.Result = IntPtr.Zero; return; }
            if (!UsesLegacyFrame)
            {
                // The proposed rectangle's top is saved, the default handling is allowed to
                // compute the side and bottom borders, and the top is then put back. This removes
                // the native caption while keeping the resize borders.
                int top = Marshal.ReadInt32(m.LParam, 4);
                DefWndProc(ref m);
                Marshal.WriteInt32(m.LParam, 4, top);
            }
            // When maximized, the client rectangle is forced to the monitor's working area, so the
            // window neither overhangs the screen nor covers the taskbar.
            if (m.WParam != IntPtr.Zero && IsZoomed(Handle))
            {
                var work=Screen.FromHandle(Handle).WorkingArea;
                Marshal.WriteInt32(m.LParam,0,work.Left);Marshal.WriteInt32(m.LParam,4,work.Top);
                Marshal.WriteInt32(m.LParam,8,work.Right);Marshal.WriteInt32(m.LParam,12,work.Bottom);
            }
            m.Result = IntPtr.Zero; return;
        }
        if (m.Msg == 0x24)
        {
            base.WndProc(ref m);
            var info=(MinMaxInfo)Marshal.PtrToStructure(m.LParam,typeof(MinMaxInfo));
            var screen=Screen.FromHandle(Handle);
            var work=screen.WorkingArea;
            // The maximized position is relative to the monitor's top-left corner, and the
            // maximized size is the working area size. Base handling runs first, so the other
            // fields keep their default values.
            info.MaxPosition=new Point(work.Left-screen.Bounds.Left,screen.WorkingArea.Top-screen.Bounds.Top);info.MaxSize=screen.WorkingArea.Size;
            Marshal.StructureToPtr(info,m.LParam,false);
            return;
        }
        if (m.Msg == 0x84)
        {
            // The screen coordinates are packed as two signed 16-bit values. The casts to short
            // keep negative coordinates on monitors left of or above the primary one.
            long value=m.LParam.ToInt64();var client=PointToClient(new Point((short)(value &0xffff),(short)((value>>16)&0xffff)));
            // Points over a caption button report client area, so the form's own mouse handlers
            // receive the press.
            if (CaptionButtonAt(client) != null) { m.Result = new IntPtr(1); return; }
            // The border is at least 5 pixels and grows with DPI. For example, at 144 DPI it is 6
            // × 1.5 = 9 pixels.
            int border=Math.Max(5,(int)(6*DeviceDpi/96f));bool left=client.X<border,right=client.X>=ClientSize.Width-border,top=client.Y<border,bottom=client.Y>=ClientSize.Height-border;
            // Corners take priority over edges: the top-left corner gives 13, the bottom-right
            // corner gives 17, the plain left edge gives 10, and anything else gives 0.
            int edge = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
            // Maximized frames cannot produce the resize cursors.
            m.Result = (IntPtr)(WindowState==FormWindowState.Normal && edge!=0 ? edge : 1); return;
        }
        base.WndProc(ref m);
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        // Show the keyboard focus state on the caption buttons when Tab or Shift+Tab is pressed.
        if (key == Keys.Tab || key == (Keys.Tab | Keys.Shift))
            foreach (var button in new[] { minimize, maximize, close })
                WelvitiaDialog.CaptionKeyboardFocus(button);
        // Alt+Left and Alt+Right navigate back and forward.
        if (key == (Keys.Alt | Keys.Left)) { if (Back.Enabled) Back.PerformClick(); return true; }
        // Both Alt+arrow shortcuts return true even when the button is disabled, so the key is
        // consumed either way.
        if (key == (Keys.Alt | Keys.Right)) { if (Forward.Enabled) Forward.PerformClick(); return true; }
        return base.ProcessCmdKey(ref msg, key);
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Margins { public int Left, Right, Top, Bottom; }
    /// <summary>
    /// The sequential Point fields mirror the native structure's five POINT members in order.
    /// MaxSize only reinterprets the second member as a Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public Point Reserved,MaxSizePoint,MaxPosition,MinTrackSize,MaxTrackSize;
        public Size MaxSize {get=>new Size(MaxSizePoint.X,MaxSizePoint.Y);set=>MaxSizePoint=new Point(value.Width,value.Height);}
    }
    private sealed class OpaquePanel : Panel
    {
        public OpaquePanel() { BackColor = Color.FromArgb(23,23,23); SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); }
        /// <summary>
        /// Fills the background opaquely with BackColor instead of letting the parent show through.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { using var brush=new SolidBrush(BackColor); e.Graphics.FillRectangle(brush,ClientRectangle); }
    }
    private sealed class OpaqueFlowPanel : FlowLayoutPanel
    {
        public OpaqueFlowPanel() { BackColor = Color.FromArgb(23,23,23); SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true); }
        protected override void OnPaintBackground(PaintEventArgs e) { using var brush=new SolidBrush(BackColor); e.Graphics.FillRectangle(brush,ClientRectangle); }
    }
    private sealed class OpaqueLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint the titlebar color directly instead of relying on BackColor.
            e.Graphics.Clear(Color.FromArgb(23,23,23));
            using var brush=new SolidBrush(ForeColor);
            using var format=new StringFormat { Alignment=StringAlignment.Center, LineAlignment=StringAlignment.Center };
            e.Graphics.DrawString(Text,Font,brush,ClientRectangle,format);
        }
    }
}
