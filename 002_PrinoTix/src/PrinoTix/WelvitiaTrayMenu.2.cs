using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinoTix {

/// <summary>
/// Borderless topmost menu that hides when it loses activation, on Escape, and before running
/// either action.
/// </summary>
public sealed class WelvitiaTrayMenu : Form {
  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);

  public WelvitiaTrayMenu(string name,Action open,Action exit) {
    FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; StartPosition=FormStartPosition.Manual; AutoScaleMode=AutoScaleMode.Dpi;
    BackColor=Color.FromArgb(23,23,23); ForeColor=Color.FromArgb(235,235,235); Font=new Font("Segoe UI",9f);
    ClientSize=new Size(196,106); Padding=new Padding(6); TopMost=true;
    Label label=new Label { Text=name,Location=new Point(12,9),Size=new Size(172,18),Font=new Font("Segoe UI",9f,FontStyle.Bold)}; Controls.Add(label);
    Button openButton=WelvitiaDialog.Button("Открыть WELVITIA",BackColor,ForeColor); openButton.SetBounds(6,31,184,30); openButton.AccessibleName="Открыть WELVITIA";
    Button exitButton=WelvitiaDialog.Button("Завершить WELVITIA",BackColor,Color.FromArgb(210,210,210)); exitButton.SetBounds(6,69,184,30); exitButton.AccessibleName="Завершить WELVITIA";
    // Hiding first means the menu is gone before open or exit runs.
    openButton.Click+=(s,e)=>{ Hide(); open(); }; exitButton.Click+=(s,e)=>{ Hide(); exit(); }; Controls.Add(openButton); Controls.Add(exitButton);
    // KeyPreview lets Escape close the menu while a button has focus.
    Deactivate+=(s,e)=>Hide(); KeyPreview=true; KeyDown+=(sender,e)=>{ if(e.KeyCode==Keys.Escape) Hide(); };
  }

  protected override void OnHandleCreated(EventArgs e) {
    base.OnHandleCreated(e);
    try {
      int rounded=2,dark=0x303030;
      // Returned errors are ignored. Where dwmapi or this export is missing, the call throws and
      // the form keeps its default frame.
      DwmSetWindowAttribute(Handle,33,ref rounded,4);
      DwmSetWindowAttribute(Handle,34,ref dark,4);
    } catch(DllNotFoundException) { } catch(EntryPointNotFoundException) { }
  }

  public void ShowAtCursor() {
    Point cursor=Cursor.Position; Rectangle workingArea=Screen.FromPoint(cursor).WorkingArea;
    // The bottom-right corner goes to the cursor, clamped to the working area. With the cursor at
    // (1900,1050), a 1920x1040 working area and a 196x106 menu, the location is (1704,934).
    Location=new Point(Math.Max(workingArea.Left,Math.Min(cursor.X-Width,workingArea.Right-Width)),Math.Max(workingArea.Top,Math.Min(cursor.Y-Height,workingArea.Bottom-Height)));
    Show(); Activate();
  }

  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e); float scale=(float)DeviceDpi/96;
    // The separator lies in the gap between the two buttons (61 to 69) and scales with DPI like
    // the autoscaled layout.
    using(Pen separator=new Pen(Color.FromArgb(42,42,42))) e.Graphics.DrawLine(separator,12*scale,65*scale,Width-12*scale,65*scale);
  }
}
}
