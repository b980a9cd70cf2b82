/*
 * Shows a small borderless, topmost dark menu for the tray with a title and two buttons. Clicking
 * a button, pressing Escape or moving focus away hides it, and a button click hides it before
 * calling its action. ShowAtCursor places the menu so it stays inside the working area of the
 * screen under the cursor.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinoTix {
 public sealed class WelvitiaTrayMenu:Form {
  [DllImport("dwmapi.dll",PreserveSig=true)]
  static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
  public WelvitiaTrayMenu(string name,Action open,Action exit){
   FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;
   AutoScaleMode=AutoScaleMode.Dpi;
   BackColor=Color.FromArgb(23,23,23);ForeColor=Color.FromArgb(235,235,235);
   Font=new Font("Segoe UI",9f);ClientSize=new Size(196,106);Padding=new Padding(6);
   TopMost=true;
   var label=new Label{Text=name,Location=new Point(12,9),Size=new Size(172,18),
    Font=new Font("Segoe UI",9f,FontStyle.Bold)};Controls.Add(label);
   var openButton=WelvitiaDialog.Button("Открыть WELVITIA",BackColor,ForeColor);
   openButton.SetBounds(6,31,184,30);openButton.AccessibleName="Открыть WELVITIA";
   var exitButton=WelvitiaDialog.Button("Завершить WELVITIA",BackColor,Color.FromArgb(210,210,210));
   exitButton.SetBounds(6,69,184,30);exitButton.AccessibleName="Завершить WELVITIA";
   // Hiding first means the menu is gone before the open or exit action runs.
   openButton.Click+=(_,__)=>{Hide();open();};
   exitButton.Click+=(_,__)=>{Hide();exit();};
   Controls.Add(openButton);Controls.Add(exitButton);
   Deactivate+=(_,__)=>Hide();
   KeyPreview=true;KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Escape)Hide();};
  }
  protected override void OnHandleCreated(EventArgs e){
   base.OnHandleCreated(e);
   // Only a missing DLL or entry point is caught; the return code is ignored.
   try{
    // Rounded corners and border colour on Windows 11 (ignored on older Windows).
    int round=2;DwmSetWindowAttribute(Handle,33,ref round,4);
    int border=3158064;DwmSetWindowAttribute(Handle,34,ref border,4);
   }catch(DllNotFoundException){}catch(EntryPointNotFoundException){}
  }
  public void ShowAtCursor(){
   var point=Cursor.Position;
   var work=Screen.FromPoint(point).WorkingArea;
   // With the cursor at (1900,1000), a 0–1920 by 0–1040 work area and a 196x106 menu, the menu
   // goes to (1704,894), so its bottom-right corner sits on the cursor.
   Location=new Point(Math.Max(work.Left,Math.Min(point.X-Width,work.Right-Width)),
    Math.Max(work.Top,Math.Min(point.Y-Height,work.Bottom-Height)));
   Show();Activate();
  }
  protected override void OnPaint(PaintEventArgs e){
   base.OnPaint(e);
   // The divider uses 96-DPI layout values scaled to the current DPI, placing it at y=65, between
   // the buttons that end at 61 and start at 69.
   float scale=DeviceDpi/96f;
   using(var line=new Pen(Color.FromArgb(42,42,42)))e.Graphics.DrawLine(line,12*scale,65*scale,Width-12*scale,65*scale);
  }
 }
}
