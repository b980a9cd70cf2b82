/*
 * Runs one desktop update from a JSON request file named by the single argument. It checks the
 * request and installer, writes a .ready marker, waits for the old host and backend to exit, then
 * takes the instance mutex. The silent installer runs under ApplicationFiles.ReplaceWithRollback.
 * Its check step confirms the version, release identity and files, then starts the new app and
 * waits for it to report in. The outcome is written as a .result or .error file next to the
 * request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PrinoTix {
 public static class DesktopUpdater {
  public static readonly string[] Files=ApplicationFiles.Files;

  public static void Verify(UpdateRequest r){
   // Size must be 1 byte to 400 MiB, the hash 64 lowercase hex characters, and the version three
   // numbers such as 1.4.2.
   if(r==null||r.size<1||r.size>400L*1024*1024||!Regex.IsMatch(r.sha256??"","^[a-f0-9]{64}$")||!Regex.IsMatch(r.version??"","^\\d+\\.\\d+\\.\\d+$"))
    throw new InvalidDataException("Invalid update request");
   if(r.releaseSequence<0)throw new InvalidDataException("Invalid release sequence");
   // The separator added at the end keeps a sibling such as desktop2 from passing the
   // case-insensitive prefix test.
   if(!Path.GetFullPath(r.installer).StartsWith(Path.Combine(Path.GetFullPath(r.profile),".welvitia","update","desktop")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("Installer outside update directory");
   using(var fs=File.OpenRead(r.installer))using(var sha=System.Security.Cryptography.SHA256.Create())
    if(fs.Length!=r.size||BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant()!=r.sha256)throw new InvalidDataException("Installer hash mismatch");
   string root=Path.GetFullPath(r.installRoot).TrimEnd(Path.DirectorySeparatorChar);
   // A drive root such as C:\ trims to C:, equals its own path root, and is refused.
   if(root==Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar)||!File.Exists(Path.Combine(root,"WELVITIA.Desktop.exe"))||!File.Exists(Path.Combine(root,"backend","welvitia-backend.exe")))
    throw new InvalidDataException("Invalid installation directory");
   // Each ancestor up to the drive root is checked, not only the install folder itself.
   for(var d=new DirectoryInfo(root);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Installation directory is a link");
   foreach(var f in Files){
    // Each listed file and its parent folder are checked, but only if they already exist.
    string p=Path.Combine(root,f),parent=Path.GetDirectoryName(p);if(File.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Application file is a link");
    if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Application directory is a link");
   }
  }
  public static void ReplaceWithRollback(string root,string backup,Action install,Action verify,Action rollback=null,Func<Exception,bool> untouchedFailure=null){
   ApplicationFiles.ReplaceWithRollback(root,backup,install,verify,rollback,untouchedFailure);
  }
  public static void VerifyInstalledRelease(UpdateRequest request,string identityJson){
   var identity=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(identityJson);
   // Any missing key or differing value gives the same mismatch error.
   if(identity==null||!identity.ContainsKey("version")||!identity.ContainsKey("releaseSequence")||
    Convert.ToString(identity["version"])!=request.version||
    Convert.ToInt32(identity["releaseSequence"])!=request.releaseSequence)
    throw new IOException("Installed release identity mismatch");
  }
  static void CheckInstalledIdentity(UpdateRequest request){
   // A release sequence of 0 skips the backend identity check.
   if(request.releaseSequence==0)return;
   var info=new ProcessStartInfo(Path.Combine(request.installRoot,"backend","welvitia-backend.exe"),"--release-identity"){
    UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true
   };
   using(var process=Process.Start(info)){
    // Output is read asynchronously before waiting, so a full pipe buffer cannot stall the child
    // until the timeout.
    var output=process.StandardOutput.ReadToEndAsync();
    if(!process.WaitForExit(10000)){process.Kill();process.WaitForExit();throw new IOException("Release identity check timed out");}
    // Output must finish within 1 s after a clean exit.
    if(process.ExitCode!=0||!output.Wait(1000))throw new IOException("Release identity check failed");
    VerifyInstalledRelease(request,output.Result);
   }
  }
  /// <summary>
  /// GetProcessById throws ArgumentException when no such process runs, which counts as already
  /// stopped.
  /// </summary>
  static void WaitFor(int id){try{using(var p=Process.GetProcessById(id))if(!p.WaitForExit(30000))throw new TimeoutException("WELVITIA has not stopped");}catch(ArgumentException){}}
  /// <summary>
  /// The launched app gets the request's profile folder through PRINOTIX_HOME.
  /// </summary>
  static Process Launch(UpdateRequest r){var i=new ProcessStartInfo(Path.Combine(r.installRoot,"WELVITIA.Desktop.exe")){UseShellExecute=false,WorkingDirectory=r.installRoot};i.EnvironmentVariables["PRINOTIX_HOME"]=r.profile;return Process.Start(i);}
  [STAThread]static int Main(string[] args){
   UpdateRequest r=null;
   string requestPath=null;
   bool acquired=false;
   Mutex gate=null;
   bool held=false;
   Process installed=null;
   UpdateProgress progress=null;
   try{
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    if(args.Length!=1)throw new ArgumentException("Update request required");
    requestPath=Path.GetFullPath(args[0]);
    r=new JavaScriptSerializer().Deserialize<UpdateRequest>(File.ReadAllText(requestPath));
    Verify(r);
    // The marker is written after the first check passes and before waiting for the running
    // processes.
    File.WriteAllText(requestPath+".ready","ready");
    WaitFor(r.hostPid);
    WaitFor(r.backendPid);
    gate=new Mutex(false,DesktopInstance.MutexName(false));
    // An abandoned mutex counts as held.
    try{held=gate.WaitOne(0);}catch(AbandonedMutexException){held=true;}
    if(!held)throw new IOException("WELVITIA was opened again; close it and retry");
    acquired=true;
    // The request is checked again after the wait, so the checks reflect the files as they are
    // now.
    progress=new UpdateProgress();progress.SetStatus("Проверяем обновление","Подготавливаем версию "+r.version);Verify(r);
    string uninstall="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WELVITIA";
    object oldVersion;
    using(var key=Registry.CurrentUser.OpenSubKey(uninstall))
     oldVersion=key==null||!string.Equals(Convert.ToString(key.GetValue("InstallLocation")),r.installRoot,StringComparison.OrdinalIgnoreCase)?null:key.GetValue("DisplayVersion");
    try{
    progress.SetStatus("Сохраняем предыдущую версию","Подготавливаем восстановление на случай ошибки");
    string root=r.installRoot,backup=Path.Combine(Path.GetDirectoryName(requestPath),"backup");
    Action install=()=>{
     progress.SetStatus("Устанавливаем обновление","Заменяем файлы приложения");
     // The installer is killed after 5 minutes.
     var p=Process.Start(new ProcessStartInfo(r.installer,"/S /D="+r.installRoot){UseShellExecute=false,CreateNoWindow=true});
     try{
      if(!p.WaitForExit(300000)){p.Kill();p.WaitForExit();throw new TimeoutException("Installation timed out");}
      if(p.ExitCode!=0)throw new IOException("Installation failed: "+p.ExitCode);
     }finally{p.Dispose();}
    };
    Action verify=()=>{
     progress.SetStatus("Проверяем установку","Проверяем файлы новой версии");
     string exe=Path.Combine(r.installRoot,"WELVITIA.Desktop.exe");
     // Windows file versions have four parts, so version 1.4.2 must appear as 1.4.2.0.
     if(FileVersionInfo.GetVersionInfo(exe).FileVersion!=r.version+".0")throw new IOException("Installed version mismatch");
     CheckInstalledIdentity(r);
     foreach(string f in Files)if(!File.Exists(Path.Combine(r.installRoot,f))) throw new IOException("Incomplete installation: "+f);
     string startup=Path.Combine(r.profile,"desktop-ready.json");
     // Removing the old startup file means only a file written by the new process can count as
     // success.
     if(File.Exists(startup))File.Delete(startup);
     // Setting held to false keeps the catch and finally blocks from releasing the mutex a second
     // time.
     gate.ReleaseMutex();held=false;gate.Dispose();gate=null;
     progress.SetStatus("Открываем WELVITIA","Запускаем обновлённое приложение");
     installed=Launch(r);
     // Up to 600 polls 100 ms apart give about 60 seconds. Success needs a startup file whose
     // hostPid equals the launched process's id.
     for(int i=0;i<600;i++){
      if(installed.HasExited)break;
      if(File.Exists(startup)){
       var info=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(startup));
       if(Convert.ToInt32(info["hostPid"])==installed.Id){
        return;
       }
      }
      Thread.Sleep(100);
     }
     // The new app is stopped so its files can be restored.
     if(!installed.HasExited){installed.Kill();installed.WaitForExit();}
     Thread.Sleep(10000);
     throw new IOException("Updated application did not start");
    };
    // This step only updates the status text; ApplicationFiles restores the files.
    Action restore=()=>progress.SetStatus("Восстанавливаем WELVITIA","Возвращаем предыдущую версию приложения");
    ReplaceWithRollback(root,backup,install,verify,restore);
    }catch{
     if(oldVersion!=null){
      using(var key=Registry.CurrentUser.OpenSubKey(uninstall,true))
       if(key!=null)key.SetValue("DisplayVersion",oldVersion);
     }
     throw;
    }
    File.WriteAllText(requestPath+".result","ok");return 0;
   }catch(Exception ex){
    if(progress!=null){progress.Dispose();progress=null;}
    if(requestPath!=null)try{File.WriteAllText(requestPath+".error",ex.ToString());}catch{}
    if(held){gate.ReleaseMutex();held=false;}
    // Relaunch happens only once the mutex has been taken, so an early failure does not start a
    // second copy.
    if(acquired&&r!=null)try{Launch(r);}catch{}
    WelvitiaDialog.Show(null,"Обновление не установлено",
     "Попробуйте обновиться ещё раз. Если ошибка повторится, обратитесь в поддержку. Ваш профиль хранится отдельно от файлов приложения.",
     ex.Message,"Понятно",null);
    return 1;
   }finally{
    if(progress!=null)progress.Dispose();
    // Released only if it is still held after the paths above.
    if(held)gate.ReleaseMutex();
    if(gate!=null)gate.Dispose();
    if(installed!=null)installed.Dispose();
   }
  }
 }
}
