/*
 * A flat WinForms button that paints its own rounded face and animates a spring-driven scale and a
 * hover tint. Mouse, keyboard, focus and enable events set the hover and pressed flags and call
 * Animate. Animate either snaps the state to rest, when motion is not allowed, or starts a 16 ms
 * timer whose ticks call Step until the values settle. OnPaint reads the shared x, y and tint
 * fields to scale and colour the face. Callers create buttons with Create and place them with
 * SetVisualBounds, which adds the bleed margin around the requested rectangle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelriRel {

public sealed class InstallerActionButton : Button {

  private readonly Timer timer=new Timer { Interval=16 };
  private readonly Stopwatch clock=new Stopwatch();
  /// <summary>
  /// x and y are the horizontal and vertical scale factors, 1 at rest, and vx and vy are their
  /// velocities; tint runs from 0 to 1 and controls the hover colour blend.
  /// </summary>
  private double x=1,y=1,vx,vy,tint;
  private bool hover,pressed,disposed;
  [DllImport("user32.dll",EntryPoint="SystemParametersInfo")]
  private static extern bool SystemParametersInfo(uint action,uint parameter,[MarshalAs(UnmanagedType.Bool)] out bool value,uint flags);
  /// <summary>
  /// Evaluated afresh on each Animate and Step call, so a form being minimized or the system
  /// setting being turned off stops the animation on the next tick.
  /// </summary>
  private bool MotionAllowed { get { bool enabled; return Visible && Enabled && !SystemInformation.HighContrast && SystemInformation.UIEffectsEnabled && SystemParametersInfo(4162,0,out enabled,0) && enabled && FindForm()!=null && FindForm().WindowState!=FormWindowState.Minimized; } }
  /// <summary>
  /// 8 pixels at 96 DPI, scaled and rounded up; at 144 DPI it is 12. The face is inset by this
  /// margin, so a scale above 1 still has room to draw.
  /// </summary>
  private int Bleed { get { return (int)Math.Ceiling(8*DeviceDpi/96.0); } }

  public InstallerActionButton() {
    SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
    FlatStyle=FlatStyle.Flat;
    FlatAppearance.BorderSize=0;
    UseVisualStyleBackColor=false;
    Cursor=Cursors.Hand;
    // Elapsed time is capped at 1/30 s, so a tick delayed by 200 ms advances the spring by only
    // about 33 ms and cannot make it jump.
    timer.Tick+=(s,e)=>{ Step(Math.Min(clock.Elapsed.TotalSeconds,1.0/30.0)); clock.Restart();};
  }

  public static Button Create(string text,Color background,Color foreground) {
    return new InstallerActionButton { Text=text,BackColor=background,ForeColor=foreground };
  }

  public static void SetVisualBounds(Button button,int left,int top,int width,int height) {
    // The cast throws InvalidCastException for a Button not made by this class.
    InstallerActionButton actionButton=(InstallerActionButton)button;
    int bleed=actionButton.Bleed;
    // For example, left 100 and width 120 with bleed 8 give bounds at 92 with width 136.
    actionButton.SetBounds(left-bleed,top-bleed,width+(bleed*2),height+(bleed*2));
  }

  private void Animate() {
    if(disposed) { return; }
    if(!MotionAllowed) {
      // Without motion the button jumps straight to the final look, with the tint matching hover.
      x=y=1; vx=vy=0; tint=hover?1:0;
      timer.Stop(); clock.Reset(); Invalidate(); return;
    }
    // The clock restarts with the timer, so the first tick measures time from now and not from the
    // last run.
    if(!timer.Enabled) { clock.Restart(); timer.Start(); }
    Invalidate();
  }

  private void Step(double dt) {
    if(!MotionAllowed) { Animate(); return; }
    // Pressed targets PressX and PressY, hover targets HoverScale on both axes, and otherwise the
    // target is 1; stiffness and damping follow the same three states.
    double tx=pressed?SettingsSwitchStyle.PressX:(hover?SettingsSwitchStyle.HoverScale:1);
    double ty=pressed?SettingsSwitchStyle.PressY:tx;
    double stiffness=pressed?SettingsSwitchStyle.PressStiffness:(hover?SettingsSwitchStyle.HoverStiffness:SettingsSwitchStyle.ReturnStiffness);
    double damping=pressed?SettingsSwitchStyle.PressDamping:(hover?SettingsSwitchStyle.HoverDamping:SettingsSwitchStyle.ReturnDamping);
    double substep=dt/2;
    // Two half steps of a damped spring, each updating the velocity first and then the position
    // with the new velocity; the y stiffness is also multiplied by YStiffness.
    for(int i=0;i<2;i++) {
      vx+=((tx-x)*stiffness-vx*damping)*substep;
      vy+=((ty-y)*stiffness*SettingsSwitchStyle.YStiffness-vy*damping)*substep;
      x+=vx*substep; y+=vy*substep;
    }
    double target=hover?1:0;
    // Exponential easing: at dt 1/60 the tint closes 20% of the remaining gap per tick, and the
    // factor is capped at 1 so it cannot overshoot.
    tint+=(target-tint)*Math.Min(1,dt*12);
    // Once everything is within tiny thresholds, values snap to the target and the timer stops, so
    // idle buttons stop repainting.
    if(Math.Abs(x-tx)<.00015 && Math.Abs(y-ty)<.00015 && Math.Abs(vx)<.001 && Math.Abs(vy)<.001 && Math.Abs(tint-target)<.001) {
      x=tx; y=ty; vx=vy=0; tint=target; timer.Stop(); clock.Reset();
    }
    Invalidate();
  }

  protected override void OnMouseEnter(EventArgs e) { hover=true; Animate(); base.OnMouseEnter(e); }
  /// <summary>
  /// Leaving also clears pressed, so releasing the mouse outside does not leave the face squashed.
  /// </summary>
  protected override void OnMouseLeave(EventArgs e) { hover=false; pressed=false; Animate(); base.OnMouseLeave(e); }
  protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if(e.Button==MouseButtons.Left) { pressed=true; Animate(); } }
  protected override void OnMouseUp(MouseEventArgs e) { pressed=false; Animate(); base.OnMouseUp(e); }
  protected override void OnMouseCaptureChanged(EventArgs e) { if(!Capture) { pressed=false; } Animate(); base.OnMouseCaptureChanged(e); }
  protected override void OnKeyDown(KeyEventArgs e) { if(e.KeyCode==Keys.Space||e.KeyCode==Keys.Return) { pressed=true; Animate(); } base.OnKeyDown(e); }
  protected override void OnKeyUp(KeyEventArgs e) { pressed=false; Animate(); base.OnKeyUp(e); }
  protected override void OnLostFocus(EventArgs e) { pressed=false; Animate(); base.OnLostFocus(e); }
  protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
  protected override void OnEnabledChanged(EventArgs e) { if(!Enabled) { hover=pressed=false; } Animate(); base.OnEnabledChanged(e); }
  protected override void OnVisibleChanged(EventArgs e) { Animate(); base.OnVisibleChanged(e); }

  /// <summary>
  /// Per-channel linear blend that returns an opaque colour; for a red of 40 blended toward 48 at
  /// .35, the result is 42 after truncation.
  /// </summary>
  private static Color Mix(Color a,Color b,double value) { return Color.FromArgb((int)(a.R+(b.R-a.R)*value),(int)(a.G+(b.G-a.G)*value),(int)(a.B+(b.B-a.B)*value)); }
  /// <summary>
  /// Fills the bleed margin with the parent's colour, or dark grey when there is no parent.
  /// </summary>
  protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent==null?Color.FromArgb(23,23,23):Parent.BackColor); }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics graphics=e.Graphics;
    graphics.Clear(Parent==null?Color.FromArgb(23,23,23):Parent.BackColor);
    graphics.SmoothingMode=SmoothingMode.AntiAlias;
    bool highContrast=SystemInformation.HighContrast;
    GraphicsState state=graphics.Save();
    // Translating to the centre, scaling and translating back scales the face about its centre.
    graphics.TranslateTransform((float)Width/2,(float)Height/2);
    graphics.ScaleTransform((float)x,(float)y);
    graphics.TranslateTransform((float)-Width/2,(float)-Height/2);
    int bleed=Bleed;
    RectangleF rect=new RectangleF(bleed+1,bleed+1,Width-(bleed*2)-3,Height-(bleed*2)-3);
    // The corner radius is 16 px at 96 DPI, capped at half the height, so short buttons become
    // pill-shaped.
    float radius=Math.Min((float)16*DeviceDpi/96,rect.Height/2),arc=radius*2;
    using(GraphicsPath path=new GraphicsPath()) {
      path.AddArc(rect.Left,rect.Top,arc,arc,180,90);
      path.AddArc(rect.Right-arc,rect.Top,arc,arc,270,90);
      path.AddArc(rect.Right-arc,rect.Bottom-arc,arc,arc,0,90);
      path.AddArc(rect.Left,rect.Bottom-arc,arc,arc,90,90);
      path.CloseFigure();
      // Hover blends up to 35% toward white or dark grey, depending on the brightness of
      // BackColor; pressed then blends 65% further, and disabled blends 65% toward dark.
      Color backgroundColor=highContrast?SystemColors.ButtonFace:Mix(BackColor,BackColor.GetBrightness()>.5?Color.White:Color.FromArgb(48,48,48),tint*.35);
      if(pressed && !highContrast) {
        backgroundColor=Mix(backgroundColor,BackColor.GetBrightness()>.5?Color.FromArgb(202,202,202):Color.FromArgb(62,62,62),.65);
      }
      if(!Enabled) { backgroundColor=highContrast?SystemColors.ButtonFace:Mix(backgroundColor,Color.FromArgb(23,23,23),.65); }
      using(SolidBrush fill=new SolidBrush(backgroundColor)) { graphics.FillPath(fill,path); }
      if(Focused && ShowFocusCues) {
        Color focusColor=highContrast?SystemColors.Highlight:BackColor.GetBrightness()>.5?Color.FromArgb(60,60,60):Color.FromArgb(220,220,220);
        using(Pen focus=new Pen(focusColor,2*(float)DeviceDpi/96)) { graphics.DrawPath(focus,path); }
      }
      using(SolidBrush brush=new SolidBrush(!Enabled?SystemColors.GrayText:highContrast?SystemColors.ControlText:ForeColor))
      using(StringFormat format=new StringFormat { Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center,
          Trimming=StringTrimming.EllipsisCharacter }) { graphics.DrawString(Text,Font,brush,rect,format); }
    }
    // Restores the state saved before the scale transform.
    graphics.Restore(state);
  }

  protected override void Dispose(bool disposing) {
    // Setting disposed stops a later Animate from touching the disposed timer.
    if(disposing && !disposed) { disposed=true; timer.Stop(); timer.Dispose(); clock.Stop(); }
    base.Dispose(disposing);
  }
}
}
