/*
 * Shows a borderless topmost popup with the app name and two buttons, each hiding the popup before
 * running the caller's open or exit action. It hides on deactivation or Escape, is placed at the
 * cursor by ShowAtCursor, and is recoloured by SetLightTheme, which passes a corner setting and
 * border colour to DWM once a handle exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace PrinoTix
{
    public sealed partial class WelvitiaTrayMenu : Form {
        /// <summary>
        /// The result is ignored; a missing library or entry point is caught in
        /// ApplyWindowAppearance.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        private readonly Button show;
        private readonly Button quit;
        private Color divider;
        private Color border;

        public WelvitiaTrayMenu(string name, Action open, Action exit, bool light) {
            FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; StartPosition=FormStartPosition.Manual; AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",9); ClientSize=new Size(196,106); Padding=new Padding(6); TopMost=true;
            var summary=new Label{Text=name,Location=new Point(12,9),Size=new Size(172,18),Font=new Font("Segoe UI",9,FontStyle.Bold)};
            Controls.Add(summary);
            show=WelvitiaDialog.Button("Открыть WELVITIA", BackColor, ForeColor); show.SetBounds(6,31,184,30);show.AccessibleName="Открыть WELVITIA";
            quit=WelvitiaDialog.Button("Завершить WELVITIA", BackColor, ForeColor); quit.SetBounds(6,69,184,30);quit.AccessibleName="Завершить WELVITIA";
            // Hiding first closes the menu before the action runs.
            show.Click += delegate { Hide(); open(); }; quit.Click += delegate { Hide(); exit(); };
            // KeyPreview lets Escape reach the form while a button has focus.
            Controls.Add(show);Controls.Add(quit); Deactivate+=delegate{Hide();};KeyPreview=true;KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Escape)Hide();};
            SetLightTheme(light);
        }
        public void SetLightTheme(bool light) {
            BackColor=light?Color.FromArgb(247,245,252):Color.FromArgb(23,23,23);ForeColor=light?Color.FromArgb(48,38,79):Color.FromArgb(235,235,235);show.BackColor=quit.BackColor=BackColor;show.ForeColor=ForeColor;quit.ForeColor=light?Color.FromArgb(84,77,101):Color.FromArgb(210,210,210);
            // Before the handle exists, OnHandleCreated applies the window attributes instead.
            divider=light?Color.FromArgb(205,191,234):Color.FromArgb(42,42,42);border=light?divider:Color.FromArgb(48,48,48);if(IsHandleCreated)ApplyWindowAppearance();Invalidate();
        }
        private void ApplyWindowAppearance() {
            // Attribute 33 gets value 2; attribute 34 gets the border colour as a Win32 colour
            // value.
            try { int rounded=2; DwmSetWindowAttribute(Handle,33,ref rounded,4);int edge=ColorTranslator.ToWin32(border);DwmSetWindowAttribute(Handle,34,ref edge,4); }
            catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyWindowAppearance(); }
        /// <summary>
        /// The lower-right corner goes to the cursor, clamped to the working area. Example: cursor
        /// (1900, 1050), area 1920×1040, size 196×106 gives (1704, 934).
        /// </summary>
        public void ShowAtCursor() { Point p=Cursor.Position; Rectangle area=Screen.FromPoint(p).WorkingArea; Location=new Point(Math.Max(area.Left,Math.Min(p.X-Width,area.Right-Width)),Math.Max(area.Top,Math.Min(p.Y-Height,area.Bottom-Height))); Show(); Activate(); }
        /// <summary>
        /// The divider sits at 65 px, between the buttons, scaled by DPI.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);float scale=DeviceDpi/96f;using(Pen pen=new Pen(divider))e.Graphics.DrawLine(pen,12*scale,65*scale,Width-12*scale,65*scale);}
    }
}
