/*
 * Builds a fixed layout of labels, a progress bar, a diagnostics box, a switch and one button
 * inside ChromeWindow's Content, and keeps a single InstallerState field that drives everything
 * shown. SetState is the one place that writes that field; it refreshes the heading, detail, bar,
 * button text and enabled flags together, and the button's Click handler reads the same field to
 * choose which event to raise. The constructor ends by calling SetState(Welcome), so the first
 * texts come from the default branches of Title and Detail.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PrinoTix;

namespace BelriRel {

/// <summary>
/// The setup window: version, destination, a heading and detail for the state, a progress bar,
/// the autostart switch, the worker's details and one action button whose text and event follow
/// the state. SetState and SetDiagnostic may be called from any thread; they run on the window's.
/// </summary>
public sealed class InstallerWindow : ChromeWindow {

  /// <summary>
  /// Shared grey for the detail text, the version and folder label, and the diagnostics box.
  /// </summary>
  private static readonly Color Muted=Color.FromArgb(153,153,153);
  private readonly Label heading=new Label { Location=new Point(40,34),Size=new Size(560,46),Font=new Font("Segoe UI",19F,FontStyle.Bold) };
  private readonly Label detail=new Label { Location=new Point(42,84),Size=new Size(556,44),Font=new Font("Segoe UI",10.5F),ForeColor=Muted };
  /// <summary>
  /// With Maximum at 100, SetState turns a fraction from 0 to 1 into Value by multiplying by 100.
  /// </summary>
  private readonly ProgressBar progress=new ProgressBar { Location=new Point(42,196),Size=new Size(556,6),Maximum=100 };
  /// <summary>
  /// Stays hidden until SetDiagnostic receives non-empty text.
  /// </summary>
  private readonly TextBox diagnostic=new TextBox { Location=new Point(42,266),Size=new Size(556,116),Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.FixedSingle,
    BackColor=Color.FromArgb(15,15,15),ForeColor=Muted,Font=new Font("Consolas",9F),Visible=false,AccessibleName="Технические подробности" };
  private readonly AutoStartSwitch autoStart=new AutoStartSwitch { Location=new Point(42,218) };
  private readonly Button action;
  /// <summary>
  /// Written only by SetState on the window's thread. The Click handler reads it, so a click raises
  /// the event for the state that is current at that moment.
  /// </summary>
  private InstallerState state;

  public event EventHandler InstallRequested,RuntimeRequested,OpenRequested;
  /// <summary>
  /// Reads the switch each time it is called, so the caller gets its value at that moment rather
  /// than the value from construction.
  /// </summary>
  public bool AutoStart { get { return autoStart.Checked; } }

  public InstallerWindow(string version,string destination,bool startup) {
    Text="Установка WELVITIA";
    Size=new Size(680,540);
    MinimumSize=new Size(640,520);
    StartPosition=FormStartPosition.CenterScreen;
    Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    // ChromeWindow's Back and Forward buttons are hidden here.
    Back.Visible=false;
    Forward.Visible=false;
    // AutoEllipsis trims a long destination path instead of letting the text run past the label.
    var about=new Label { Location=new Point(42,138),Size=new Size(556,44),Font=new Font("Segoe UI",9.5F),ForeColor=Muted,AutoEllipsis=true,
      Text="Версия "+version+Environment.NewLine+"Папка установки: "+destination };
    autoStart.Checked=startup;
    var autoStartLabel=new Label { Location=new Point(96,220),Size=new Size(500,22),Font=new Font("Segoe UI",10F),Text="Запускать WELVITIA при входе в Windows" };
    // The switch draws no text of its own, so it takes its accessible name from the label beside
    // it.
    autoStart.AccessibleName=autoStartLabel.Text;
    action=InstallerActionButton.Create("Установить",Color.FromArgb(236,236,236),Color.FromArgb(20,20,20));
    action.Font=new Font("Segoe UI",10.5F,FontStyle.Bold);
    Content.Controls.AddRange(new Control[] { heading,detail,about,progress,autoStart,autoStartLabel,diagnostic,action });
    InstallerActionButton.SetVisualBounds(action,42,400,220,44);
    // The event follows the state at the time of the click.
    action.Click+=(s,e)=>{ EventHandler handler=state==InstallerState.NeedsRuntime?RuntimeRequested:state==InstallerState.Complete?OpenRequested:InstallRequested; if(handler!=null) handler(this,EventArgs.Empty); };
    // For Welcome, Title and Detail fall through to their default texts, the bar is hidden and the
    // button reads "Установить".
    SetState(InstallerState.Welcome);
  }

  /// <summary>
  /// Welcome has no case of its own and takes the default title.
  /// </summary>
  private static string Title(InstallerState state) {
    switch(state) {
      case InstallerState.Preparing: return "Подготавливаем установку";
      case InstallerState.Installing: return "Устанавливаем WELVITIA";
      case InstallerState.Verifying: return "Проверяем установку";
      case InstallerState.Complete: return "WELVITIA готова";
      case InstallerState.Failed: return "Не удалось установить WELVITIA";
      case InstallerState.NeedsRuntime: return "Нужен компонент Windows";
      case InstallerState.Busy: return "Закройте WELVITIA";
      default: return "Установка WELVITIA";
    }
  }

  private static string Detail(InstallerState state) {
    switch(state) {
      case InstallerState.Preparing: return "Проверяем, что WELVITIA закрыта и всё готово к установке.";
      case InstallerState.Installing: return "Сохраняем и проверяем файлы приложения.";
      case InstallerState.Verifying: return "Проверяем файлы приложения.";
      case InstallerState.Complete: return "Можно открыть приложение и продолжить работу.";
      case InstallerState.Failed: return "Повторите попытку. Если ошибка повторится, обратитесь в поддержку и приложите подробности.";
      case InstallerState.NeedsRuntime: return "Для окна WELVITIA нужен Microsoft WebView2. Установите его, и установка WELVITIA продолжится.";
      case InstallerState.Busy: return "WELVITIA открыта или уже идёт другая установка. Закройте приложение и повторите попытку.";
      default: return "WELVITIA будет установлена в папку ниже. Ваши данные хранятся отдельно от файлов приложения.";
    }
  }

  /// <summary>
  /// A progress below 0 runs the marquee; 1 fills the bar. The bar shows only while setup works
  /// and when it is complete.
  /// </summary>
  public void SetState(InstallerState state,string title=null,string detail=null,double progress=-1) {
    // Off the window's thread, the call is posted and returns without waiting. If BeginInvoke
    // throws InvalidOperationException, for example when the window has no handle, the update is
    // dropped.
    if(InvokeRequired) { try { BeginInvoke(new Action(()=>SetState(state,title,detail,progress))); } catch(InvalidOperationException) { } return; }
    // Updates that arrive after the window closes are ignored.
    if(IsDisposed) { return; }
    this.state=state;
    heading.Text=title??Title(state);
    this.detail.Text=detail??Detail(state);
    // The bar is hidden in Welcome, Failed, NeedsRuntime and Busy.
    this.progress.Visible=state==InstallerState.Preparing||state==InstallerState.Installing||state==InstallerState.Verifying||state==InstallerState.Complete;
    // The default of -1 selects the marquee. Otherwise 0.25 gives Value 25, and 1.5 is capped by
    // Math.Min to 100. Negative values never reach the Continuous branch, so no lower bound is
    // needed.
    if(progress<0) { this.progress.Style=ProgressBarStyle.Marquee; }
    else { this.progress.Style=ProgressBarStyle.Continuous; this.progress.Value=(int)Math.Round(Math.Min(1,progress)*100); }
    bool working=state==InstallerState.Preparing||state==InstallerState.Installing||state==InstallerState.Verifying;
    // Failed and Busy both offer a retry. Welcome and any other state keep "Установить", which the
    // Click handler maps to InstallRequested.
    action.Text=state==InstallerState.NeedsRuntime?"Установить компонент":state==InstallerState.Complete?"Открыть WELVITIA":state==InstallerState.Failed||state==InstallerState.Busy?"Повторить":"Установить";
    action.AccessibleName=action.Text;
    action.Enabled=!working;
    // The switch can be changed in Welcome, Failed, NeedsRuntime and Busy. It is locked while
    // setup works and after completion.
    autoStart.Enabled=!working&&state!=InstallerState.Complete;
  }

  /// <summary>
  /// An empty text hides the box.
  /// </summary>
  public void SetDiagnostic(string text) {
    // Marshals the call the same way SetState does, with the same fallback when BeginInvoke fails.
    if(InvokeRequired) { try { BeginInvoke(new Action(()=>SetDiagnostic(text))); } catch(InvalidOperationException) { } return; }
    if(IsDisposed) { return; }
    // Null is treated as empty, so passing null also hides the box.
    diagnostic.Text=text??"";
    diagnostic.Visible=diagnostic.Text.Length>0;
  }

  /// <summary>
  /// The switch is drawn from SettingsSwitchStyle: a red track when off and a green one when on,
  /// with the knob at the left or right margin.
  /// </summary>
  private sealed class AutoStartSwitch : CheckBox {
    public AutoStartSwitch() {
      // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole control, so the default
      // check box is never drawn. Double buffering keeps the repaint from flickering.
      SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
      Size=new Size((int)SettingsSwitchStyle.Width,(int)SettingsSwitchStyle.Height);
      Cursor=Cursors.Hand;
    }
    /// <summary>
    /// Repaints on each toggle so the track colour and knob position follow Checked.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics graphics=e.Graphics;
      // Clears to the parent's background so the corners outside the rounded track blend in. A
      // dark colour is used when there is no parent.
      graphics.Clear(Parent==null?Color.FromArgb(23,23,23):Parent.BackColor);
      graphics.SmoothingMode=SmoothingMode.AntiAlias;
      // Drawn at the 96 DPI size and scaled to the control, which the window's DPI scaling sizes.
      float scale=Math.Min(Width/(float)SettingsSwitchStyle.Width,Height/(float)SettingsSwitchStyle.Height);
      // The track is one pixel shorter than its scaled height so the arcs stay inside the
      // control's bounds. The knob diameter is scaled by the same factor.
      float height=(float)SettingsSwitchStyle.Height*scale-1,knob=(float)SettingsSwitchStyle.Knob*scale;
      Color color=Checked?SettingsSwitchStyle.Green:SettingsSwitchStyle.Red;
      // A disabled switch keeps its colour, but at alpha 90, so it looks dimmed.
      if(!Enabled) { color=Color.FromArgb(90,color); }
      using(GraphicsPath track=new GraphicsPath()) {
        // The left half-circle sweeps from 90 to 270 degrees. The right one starts a track height
        // before the scaled width and sweeps the other half. CloseFigure then joins them into a
        // pill shape.
        track.AddArc(0,0,height,height,90,180);
        track.AddArc((float)SettingsSwitchStyle.Width*scale-1-height,0,height,height,270,180);
        track.CloseFigure();
        using(SolidBrush fill=new SolidBrush(color)) { graphics.FillPath(fill,track); }
      }
      // The knob's x comes from SettingsSwitchStyle's Right or Left margin at the same scale, and
      // (height-knob)/2 centres it vertically.
      float left=(float)(Checked?SettingsSwitchStyle.Right:SettingsSwitchStyle.Left)*scale;
      using(SolidBrush brush=new SolidBrush(Color.White)) { graphics.FillEllipse(brush,left,(height-knob)/2,knob,knob); }
      // The focus rectangle is drawn only when the control has focus and Windows asks for focus
      // cues.
      if(Focused&&ShowFocusCues) { using(Pen focus=new Pen(Color.FromArgb(220,220,220))) { graphics.DrawRectangle(focus,0,0,Width-1,Height-1); } }
    }
  }
}
}
