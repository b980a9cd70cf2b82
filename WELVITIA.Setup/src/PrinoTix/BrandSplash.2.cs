/*
 * Draws a full-size startup splash with a rounded panel, an embedded logo, a status heading and
 * detail line, and a sliding highlight bar. Motion permission and high contrast are cached in
 * fields. They are refreshed when the handle is created and, through BeginInvoke, whenever system
 * preferences change. UpdateMotion then starts or stops the timer and clock according to
 * CanAnimate, which also follows the host form's visibility and minimized state through handlers
 * that are rewired whenever the parent changes. Timer ticks only invalidate, and OnPaint computes
 * the bar position from the clock's elapsed time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinoTix {
public sealed class BrandSplash : Control {
  /// <summary>
  /// logo stays null when the resource is missing, and painting then skips it.
  /// </summary>
  private readonly Image logo; private readonly Timer animation=new Timer { Interval=16 };
  private readonly Stopwatch motionClock=new Stopwatch();
  private readonly Font statusFont=new Font("Segoe UI",11.5f),detailFont=new Font("Segoe UI",9.5f);
  private Form host; private bool motionAllowed,highContrast; private string status="Запускаем WELVITIA",detail="Подготавливаем окно приложения";
  [DllImport("user32.dll",EntryPoint="SystemParametersInfo",SetLastError=true)][return:MarshalAs(UnmanagedType.Bool)] private static extern bool SystemParametersInfo(uint action,uint parameter,[MarshalAs(UnmanagedType.Bool)] out bool value,uint flags);
  internal bool MotionAllowed { get { return motionAllowed; } }

  public BrandSplash() {
    Dock=DockStyle.Fill; BackColor=Color.FromArgb(17,17,17); TabStop=false;
    SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    // Image.FromStream needs its stream for the image's lifetime, so the image is copied into a
    // standalone Bitmap before the stream is disposed.
    using(Stream png=typeof(BrandSplash).Assembly.GetManifestResourceStream("WelvitiaLogo"))
      if(png!=null)
        using(Image image=Image.FromStream(png)) logo=new Bitmap(image);
    // AccessibleName is still unset here, so the change check in SetStatus fails and the initial
    // accessible name is applied.
    AccessibleRole=AccessibleRole.StatusBar; SetStatus(status,detail);
    // Each tick rechecks CanAnimate, so the timer stops itself once the host is hidden or
    // minimized.
    animation.Tick+=(s,e)=>{ if(!CanAnimate()) { StopMotion(); return; } Invalidate(); };
    // A static event that holds a reference to this control; Dispose removes the handler.
    Microsoft.Win32.SystemEvents.UserPreferenceChanged+=PreferencesChanged;
  }

  public void SetStatus(string heading,string description) {
    // A blank heading falls back to the default text, and a null description becomes empty.
    heading=string.IsNullOrWhiteSpace(heading)?"Запускаем WELVITIA":heading; description=description??"";
    // Skips the work only when the text and the accessible name are already current.
    if(status==heading && detail==description && AccessibleName=="WELVITIA — "+heading) { return; } status=heading; detail=description;
    AccessibleName="WELVITIA — "+status; AccessibleDescription=detail;
    if(IsHandleCreated) { AccessibilityNotifyClients(AccessibleEvents.NameChange,-1); }
    Invalidate();
  }

  private void PreferencesChanged(object sender,Microsoft.Win32.UserPreferenceChangedEventArgs e) {
    if(IsHandleCreated && !IsDisposed) {
      // The event can arrive on another thread, so the refresh is marshalled to the UI thread; a
      // handle destroyed between the check and the call raises InvalidOperationException, which is
      // ignored.
      try { BeginInvoke(new Action(RefreshMotion)); } catch(InvalidOperationException) { }
    }
  }

  private void RefreshMotion() {
    if(IsDisposed) { return; }
    highContrast=SystemInformation.HighContrast;
    // Motion is off in high contrast, when UI effects are off, or when the query fails; otherwise
    // it takes the value the query reports.
    bool raw; motionAllowed=highContrast||!SystemInformation.UIEffectsEnabled||!SystemParametersInfo(0x1042,0,out raw,0)?false:raw;
    UpdateMotion(); Invalidate();
  }

  private bool CanAnimate() { return motionAllowed&&Enabled&&Visible&&IsHandleCreated&&!IsDisposed&&host!=null&&host.Visible&&host.WindowState!=FormWindowState.Minimized; }
  private void StopMotion() { animation.Stop(); motionClock.Stop(); }
  /// <summary>
  /// Start resumes the stopwatch without resetting it, so the bar continues from its phase after a
  /// pause.
  /// </summary>
  private void UpdateMotion() { if(CanAnimate()) { motionClock.Start(); animation.Start(); } else StopMotion(); }
  private void HostVisibilityChanged(object sender,EventArgs e) { UpdateMotion(); }

  protected override void OnParentChanged(EventArgs e) {
    // Handlers on the old host are removed before looking up the new one, so no form stays
    // subscribed twice or after the control leaves it.
    if(host!=null) { host.Resize-=HostVisibilityChanged; host.VisibleChanged-=HostVisibilityChanged; }
    base.OnParentChanged(e); host=FindForm();
    if(host!=null) { host.Resize+=HostVisibilityChanged; host.VisibleChanged+=HostVisibilityChanged; }
    UpdateMotion();
  }
  protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RefreshMotion(); }
  protected override void OnHandleDestroyed(EventArgs e) { StopMotion(); base.OnHandleDestroyed(e); }
  protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateMotion(); }
  protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); UpdateMotion(); Invalidate(); }

  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); e.Graphics.Clear(highContrast?SystemColors.Window:Color.FromArgb(23,23,23)); e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    // The half-pixel inset places the 1-pixel edge on pixel centres.
    float dpi=(float)DeviceDpi/96,radius=16*dpi; RectangleF rect=new RectangleF(.5f,.5f,Width-1,Height-1);
    // AddArc takes the size of the bounding box, so passing radius as the width gives corners of 8
    // px radius at 96 DPI.
    if(rect.Width>radius && rect.Height>radius) using(System.Drawing.Drawing2D.GraphicsPath path=new System.Drawing.Drawing2D.GraphicsPath()) {
      path.AddArc(rect.Left,rect.Top,radius,radius,180,90); path.AddArc(rect.Right-radius,rect.Top,radius,radius,270,90);
      path.AddArc(rect.Right-radius,rect.Bottom-radius,radius,radius,0,90); path.AddArc(rect.Left,rect.Bottom-radius,radius,radius,90,90); path.CloseFigure();
      using(SolidBrush fill=new SolidBrush(highContrast?SystemColors.Window:BackColor)) e.Graphics.FillPath(fill,path);
      using(Pen edge=new Pen(highContrast?SystemColors.WindowText:Color.FromArgb(18,255,255,255))) e.Graphics.DrawPath(edge,path);
    }
    // The logo is at most 264 px wide at 96 DPI and keeps 48 px side margins; a window 600 px wide
    // uses min(264, 504) = 264.
    float top=Height*.48f-84*dpi,size=Math.Min(264*dpi,Math.Max(1,Width-96*dpi));
    if(logo!=null) {
      float height=size*logo.Height/logo.Width; RectangleF imageRectangle=new RectangleF((Width-size)/2,top,size,height);
      e.Graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
      if(highContrast) {
        Color c=SystemColors.WindowText;
        // Multiplies each colour channel by the matching WindowText channel and keeps alpha, so
        // white logo pixels become exactly the system text colour.
        var matrix=new System.Drawing.Imaging.ColorMatrix(new[] {
          new[]{c.R/255f,0,0,0,0}, new[]{0,c.G/255f,0,0,0}, new[]{0,0,c.B/255f,0,0},
          new[]{0,0,0,1f,0}, new[]{0,0,0,0,1f}
        });
        using(var attributes=new System.Drawing.Imaging.ImageAttributes()) {
          attributes.SetColorMatrix(matrix);
          e.Graphics.DrawImage(logo,Rectangle.Round(imageRectangle),0,0,logo.Width,logo.Height,GraphicsUnit.Pixel,attributes);
        }
      } else e.Graphics.DrawImage(logo,imageRectangle);
    }
    Color title=highContrast?SystemColors.WindowText:Color.FromArgb(232,232,232),body=highContrast?SystemColors.WindowText:Color.FromArgb(153,153,153);
    // Text is at most 420 px wide with 24 px side margins; the heading sits 94 px and the
    // description 124 px below the logo top, scaled by DPI.
    int textWidth=(int)Math.Min(420*dpi,Math.Max(1,Width-48*dpi)); Rectangle heading=new Rectangle((Width-textWidth)/2,(int)(top+94*dpi),textWidth,(int)(27*dpi)),description=new Rectangle((Width-textWidth)/2,(int)(top+124*dpi),textWidth,(int)(36*dpi));
    TextRenderer.DrawText(e.Graphics,status,statusFont,heading,title,TextFormatFlags.NoPadding|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    TextRenderer.DrawText(e.Graphics,detail,detailFont,description,body,TextFormatFlags.NoPadding|TextFormatFlags.WordBreak|TextFormatFlags.HorizontalCenter);
    RectangleF track=new RectangleF((Width-168*dpi)/2,top+172*dpi,168*dpi,3*dpi);
    // With motion off or the control disabled, three static dots replace the moving bar.
    if(!motionAllowed || !Enabled) {
      using(SolidBrush dot=new SolidBrush(title)) foreach(float offset in new[]{-9f,0,9f}) e.Graphics.FillEllipse(dot,Width/2f+offset*dpi-1.5f*dpi,track.Top,3*dpi,3*dpi);
      return;
    }
    using(SolidBrush trackBrush=new SolidBrush(Color.FromArgb(53,53,53))) e.Graphics.FillRectangle(trackBrush,track);
    // The phase repeats every 2.4 s, and the cosine moves the bar from left to right and back; at
    // 600 ms the phase is .25 and the factor .5, so the 40 px bar sits 64 px into the 168 px
    // track.
    double phase=(motionClock.Elapsed.TotalMilliseconds%2400)/2400; float bar=40*dpi,x=track.Left+(track.Width-bar)*(float)(1-Math.Cos(phase*Math.PI*2))/2;
    // The clip keeps the gradient inside the track.
    System.Drawing.Drawing2D.GraphicsState graphicsState=e.Graphics.Save(); e.Graphics.SetClip(track);
    using(System.Drawing.Drawing2D.LinearGradientBrush progress=new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(x,track.Top,bar,track.Height),Color.Transparent,Color.Transparent,System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) {
      // Alpha goes 0, 245, 0 across the bar, so it fades in and out at both ends.
      progress.InterpolationColors=new System.Drawing.Drawing2D.ColorBlend { Colors=new[]{Color.FromArgb(0,232,232,232),Color.FromArgb(245,232,232,232),Color.FromArgb(0,232,232,232)}, Positions=new[]{0,.5f,1} };
      e.Graphics.FillRectangle(progress,x,track.Top,bar,track.Height);
    }
    e.Graphics.Restore(graphicsState);
  }

  protected override void Dispose(bool disposing) {
    if(disposing) {
      // Removing the static handler lets the control be collected after disposal.
      Microsoft.Win32.SystemEvents.UserPreferenceChanged-=PreferencesChanged;
      if(host!=null) { host.Resize-=HostVisibilityChanged; host.VisibleChanged-=HostVisibilityChanged; }
      StopMotion(); animation.Dispose(); statusFont.Dispose(); detailFont.Dispose(); if(logo!=null) logo.Dispose();
    }
    base.Dispose(disposing);
  }
}
}
