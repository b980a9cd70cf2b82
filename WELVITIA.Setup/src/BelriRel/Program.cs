/*
 * Shows the setup window for the payload from InstallerEngine.ReadInfo and hands its install,
 * runtime and open buttons to a SetupUiController, whose Install runs on a thread-pool task. A 200
 * ms timer checks the parent process, and the controller's ExitCode becomes the process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace BelriRel {
 /// <summary>
 /// The working flag drops clicks while an install runs, and Completed blocks reruns; the runtime
 /// button passes true so the controller may install the runtime. If parent.Check throws, the
 /// process exits with 2 at once, and any exception escaping setup goes to stderr and returns 8.
 /// </summary>
 internal static class SetupUiProgram { [STAThread] static int Main(string[] args){ try { var info=InstallerEngine.ReadInfo(); var options=SetupUiOptions.Parse(args,info.UsesElectron); var parent=new SetupParent(NativeSetupChecks.ParentProcessId()); try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); using(var window=new InstallerWindow(info.version,options.Destination,options.Startup)) using(var timer=new Timer{Interval=200}) { var controller=new SetupUiController(options,info,SetupUiProcessRunner.Run,window.SetState,window.SetDiagnostic,()=>SetupUiProcessRunner.VerifyBootstrap(options.Bootstrap,info.runtimeSha256)); var working=false; Action<bool> install=async runtime=>{ if(working||controller.Completed) return; working=true; var startup=window.AutoStart; window.SetState(InstallerState.Preparing); try { await System.Threading.Tasks.Task.Run(()=>controller.Install(runtime,startup)); } finally { working=false; } }; window.InstallRequested+=(s,a)=>install(false); window.RuntimeRequested+=(s,a)=>install(true); window.OpenRequested+=(s,a)=>{ if(!controller.Completed) return; try { Process.Start(new ProcessStartInfo(Path.Combine(options.Destination,"WELVITIA.Desktop.exe")){UseShellExecute=false,WorkingDirectory=options.Destination}); window.Close(); } catch(Exception exception) {PrinoTix.WelvitiaDialog.Show(window,"Не удалось открыть WELVITIA","Запустите приложение через ярлык на рабочем столе. Если ошибка повторится, обратитесь в поддержку.",exception.Message,"Понятно",null);} }; timer.Tick+=(s,a)=>{ try{parent.Check();}catch{Environment.Exit(2);} }; timer.Start(); Application.Run(window); timer.Stop(); return controller.ExitCode; } } finally { parent.Dispose(); } } catch(Exception exception) { try{Console.Error.WriteLine(exception);}catch(IOException){} return 8; } } }
}
