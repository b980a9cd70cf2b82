/*
 * Command-line entry point for the worker, running one of runtime, close-check, check, install or
 * uninstall. Except for runtime, the destination is resolved first, and the application must not
 * be running before check, install or uninstall. Install and uninstall take a per-user named mutex
 * and a parent-process watcher, then hand a check callback to WorkerTransaction. Any failure
 * writes a temp log and returns the SetupFailure code or 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
namespace BelriRel {
 internal static class WorkerProgram {
  /// <summary>
  /// Returns the rest of the first argument with the prefix (case-insensitive), or null.
  /// </summary>
  static string Option(string[] args,string prefix){foreach(string p in args)if(p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return p.Substring(prefix.Length);return null;}
  /// <summary>
  /// Exit codes are 0 for success, 4 when runtime is missing, 7 when another setup holds the mutex,
  /// and 1 for other failures. WaitOne(0) never waits, and an abandoned mutex counts as acquired.
  /// /STARTUP= maps "1" and "0" to true and false, and absence to null.
  /// </summary>
  [STAThread] static int Main(string[] args){bool details=Environment.GetEnvironmentVariable("BELRIREL_DETAILS")=="utf8";if(details)Console.OutputEncoding=new UTF8Encoding(false);try{if(args.Length==0)throw new InvalidDataException("Worker operation required");if(args[0]=="runtime")return InstallerEngine.ReadInfo().UsesElectron||NativeSetupChecks.HasRuntime()?0:4;string root=InstallerEngine.ParseDestination(args);if(args[0]=="close-check"){NativeSetupChecks.CloseAndWait(root);return 0;}NativeSetupChecks.AssertNotRunning(root);if(args[0]=="check")return 0;if(args[0]!="install"&&args[0]!="uninstall")throw new InvalidDataException("Unknown Worker operation");string parentArg=Option(args,"/PARENT=");int parent;if(parentArg==null)parent=NativeSetupChecks.ParentProcessId();else if(!int.TryParse(parentArg,out parent))throw new InvalidDataException("Invalid setup parent");string user=WindowsIdentity.GetCurrent().User.Value;using(SetupParent setupParent=new SetupParent(parent)){using(Mutex mutex=new Mutex(false,"Local\\WELVITIA.Setup."+user)){bool acquired;try{acquired=mutex.WaitOne(0);}catch(AbandonedMutexException){acquired=true;}if(!acquired)throw new SetupFailure(7,"Установка WELVITIA уже выполняется.");try{var shortcuts=WindowsInstallationIntegration.CurrentUser();Action check=()=>{setupParent.Check();NativeSetupChecks.AssertNotRunning(root);};if(args[0]=="install"){string startup=Option(args,"/STARTUP=");if(startup!=null&&startup!="0"&&startup!="1")throw new InvalidDataException("Invalid startup choice");WorkerTransaction.Install(root,Option(args,"/SOURCE="),InstallerEngine.ReadInfo(),startup==null?(bool?)null:startup=="1",shortcuts,check);}else WorkerTransaction.Uninstall(root,shortcuts,check);}finally{mutex.ReleaseMutex();}}}return 0;}
 catch(Exception e){
  // A GUID makes each failure log file unique in the temp folder.
  string log=Path.Combine(Path.GetTempPath(),"WELVITIA-install-"+Guid.NewGuid().ToString("N")+".log");
  // Appends the backup and rollback details that exceptions attach through Data.
  StringBuilder sb=new StringBuilder(e.ToString());foreach(string key in new[]{"BackupDirectory","StateRollbackFailure"})if(e.Data[key]!=null)sb.AppendLine().Append(key).Append(": ").Append(e.Data[key]);
  if(details){Console.Error.WriteLine(e.Message);if(e.Data["BackupDirectory"]!=null)Console.Error.WriteLine("Резервная копия: "+e.Data["BackupDirectory"]);if(e.InnerException!=null)Console.Error.WriteLine(e.InnerException.Message);}
  // A failed log write is ignored, so the exit code is still returned.
  try{File.WriteAllText(log,sb.ToString(),Encoding.UTF8);if(details)Console.Error.WriteLine("Файл журнала: "+log);else Console.Error.WriteLine("Диагностика: "+log);}catch(IOException){}catch(UnauthorizedAccessException){}SetupFailure f=e as SetupFailure;return f!=null?f.Code:1;
 }
}}}
