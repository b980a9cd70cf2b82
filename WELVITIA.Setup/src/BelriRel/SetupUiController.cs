/*
 * Validates the setup command line, runs the worker and the runtime bootstrapper as hidden child
 * processes with captured output, and drives the installer state through callbacks.
 * SetupUiOptions.Parse must succeed first. SetupUiController.Install then calls the worker for
 * close-check and a runtime probe, may run a checksum-verified bootstrapper followed by a second
 * probe, and finally calls install, stopping at the first failing step. Process launching and hash
 * checking reach the controller as delegates, so the controller itself starts no process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace BelriRel {
 public sealed class SetupUiOptions {
  public string Source,Worker,Bootstrap,Destination; public bool Startup;
  /// <summary>
  /// Prefixes match case-insensitively, so "/source=x" counts for "/SOURCE=". A second match
  /// throws, as does a value that is absent, empty or whitespace. For "/STARTUP=1" the result is
  /// "1".
  /// </summary>
  static string Option(string[] args,string prefix){ string value=null; foreach(var arg in args){ if(arg.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)){ if(value!=null) throw new InvalidDataException("Duplicate setup option"); value=arg.Substring(prefix.Length);}} if(string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Missing setup option: "+prefix); return value; }
  /// <summary>
  /// Relative paths are rejected before normalizing, so the existence check only sees an absolute
  /// full path to a file.
  /// </summary>
  static string FullFile(string input){ if(!Path.IsPathRooted(input)) throw new InvalidDataException("Setup component path must be absolute"); var value=Path.GetFullPath(input); if(!File.Exists(value)) throw new InvalidDataException("Setup component missing: "+value); return value; }
  /// <summary>
  /// Electron payloads allow exactly four arguments, with no /BOOTSTRAP= and Bootstrap left null;
  /// all others need five, and /D= must come last. Source must already exist as a directory, and
  /// Worker must name, case-insensitively, the same file as the assembly that defines
  /// InstallerEngine.
  /// </summary>
  public static SetupUiOptions Parse(string[] args,bool usesElectron=false){ if(args==null||args.Length!=(usesElectron?4:5)||!args[args.Length-1].StartsWith("/D=",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid setup options or destination"); var startup=Option(args,"/STARTUP="); if(startup!="0"&&startup!="1") throw new InvalidDataException("Invalid startup choice"); var options=new SetupUiOptions{Source=InstallerEngine.ValidateDestination(Option(args,"/SOURCE=")),Worker=FullFile(Option(args,"/WORKER=")),Bootstrap=usesElectron?null:FullFile(Option(args,"/BOOTSTRAP=")),Destination=InstallerEngine.ValidateDestination(Option(args,"/D=")),Startup=startup=="1"}; if(!Directory.Exists(options.Source)) throw new InvalidDataException("Staged application missing"); if(!string.Equals(options.Worker,Path.GetFullPath(typeof(InstallerEngine).Assembly.Location),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Worker does not match the installer metadata assembly"); return options; } }
 public sealed class SetupUiProcessResult { public readonly int Code; public readonly string Output; public SetupUiProcessResult(int code,string output){Code=code;Output=output??"";} }
 public static class SetupUiProcessRunner {
  /// <summary>
  /// This is one cap, counted in characters, for stdout and stderr together; Fail clips diagnostics
  /// to the same size.
  /// </summary>
  public const int OutputLimit=16384;
  /// <summary>
  /// Both streams append into one builder under the lock, in chunks of up to 1024 characters whose
  /// order between the streams depends on timing. Past the cap, reading continues and the extra
  /// characters are dropped, so the child never stalls on a full pipe; the truncation marker is
  /// added once.
  /// </summary>
  sealed class Capture{ readonly StringBuilder text=new StringBuilder(); bool truncated; public void Drain(StreamReader stream){ var buffer=new char[1024]; int n; while((n=stream.Read(buffer,0,buffer.Length))>0){ lock(text){ var available=Math.Min(n,OutputLimit-text.Length); if(available>0) text.Append(buffer,0,available); if(available<n) truncated=true; } } } public override string ToString(){ lock(text) return text.ToString()+(truncated?"\n[output truncated]":""); } }
  /// <summary>
  /// This follows the Windows command-line quoting rules: backslashes are doubled only when a quote
  /// or the closing quote follows them, and a quote gets one more backslash. For example a\"b
  /// becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". An empty value still yields "", and a NUL
  /// character throws.
  /// </summary>
  public static string Quote(string value){ if(value==null||value.IndexOf('\0')>=0) throw new InvalidDataException("Invalid setup process argument"); var result=new StringBuilder("\""); var backslashes=0; foreach(var ch in value){ if(ch=='\\') backslashes++; else if(ch=='"'){ result.Append('\\',backslashes*2+1).Append(ch); backslashes=0;} else {result.Append('\\',backslashes).Append(ch);backslashes=0;} } return result.Append('\\',backslashes*2).Append('"').ToString(); }
  public static SetupUiProcessResult Run(string executable,string[] args){ var joined=new StringBuilder(); foreach(var arg in args){ if(joined.Length>0) joined.Append(' '); joined.Append(Quote(arg)); }
   var start=new ProcessStartInfo(executable,joined.ToString()) { UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(Path.GetFullPath(executable)) };
   // Only the worker executable is read as UTF-8 and given BELRIREL_DETAILS=utf8; the bootstrapper
   // keeps the default encodings.
   if(string.Equals(Path.GetFileName(executable),"WELVITIA.InstallWorker.exe",StringComparison.OrdinalIgnoreCase)) { start.StandardOutputEncoding=System.Text.Encoding.UTF8; start.StandardErrorEncoding=System.Text.Encoding.UTF8; start.EnvironmentVariables["BELRIREL_DETAILS"]="utf8"; }
   // Each pipe is drained on its own task while the process runs, and both tasks are awaited after
   // exit so the returned output is complete.
   using(var process=Process.Start(start)) { if(process==null) throw new IOException("Setup process could not start"); var output=new Capture(); var outTask=System.Threading.Tasks.Task.Factory.StartNew(()=>output.Drain(process.StandardOutput),System.Threading.Tasks.TaskCreationOptions.LongRunning); var errTask=System.Threading.Tasks.Task.Factory.StartNew(()=>output.Drain(process.StandardError),System.Threading.Tasks.TaskCreationOptions.LongRunning); process.WaitForExit(); System.Threading.Tasks.Task.WaitAll(outTask,errTask); return new SetupUiProcessResult(process.ExitCode,output.ToString()); } }
  /// <summary>
  /// The expected hash must be 64 lowercase hex characters, and this is checked before the file is
  /// opened. The file's SHA-256 is then compared in the same lowercase form.
  /// </summary>
  public static void VerifyBootstrap(string file,string expected){ if(!Regex.IsMatch(expected??"","^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid Microsoft runtime checksum"); using(var stream=File.OpenRead(file))using(var sha=SHA256.Create()) { if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant()!=expected) throw new InvalidDataException("Microsoft runtime checksum mismatch"); } }
 }
 public sealed class SetupUiController {
  readonly SetupUiOptions options; readonly Func<string,string[],SetupUiProcessResult> run; readonly Action<InstallerState,string,string,double> report; readonly Action<string> diagnostic; readonly Action verifyBootstrap; bool failed;
  /// <summary>
  /// Completed is checked before failed, so the code is 0 after success even if an earlier attempt
  /// failed, and 1 after any failure. It is 2 when neither happened, as when the window closes
  /// before installing.
  /// </summary>
  public InstallerState State {get;private set;} public bool Completed {get; private set;} public int ExitCode {get{return Completed?0:failed?1:2;}}
  public SetupUiController(SetupUiOptions options,PayloadInfo info,Func<string,string[],SetupUiProcessResult> run,Action<InstallerState,string,string,double> report,Action<string> diagnostic,Action verifyBootstrap){ this.options=options; this.run=run; this.report=report; this.diagnostic=diagnostic; this.verifyBootstrap=verifyBootstrap; State=InstallerState.Welcome; }
  /// <summary>
  /// Progress is 1 only for Complete and -1 for every other state.
  /// </summary>
  void Set(InstallerState state,string title=null,string detail=null){ State=state; report(state,title,detail,state==InstallerState.Complete?1:-1); }
  /// <summary>
  /// Worker code 7 and 4 get their own states and everything else is Failed. Details are clipped to
  /// OutputLimit characters, as captured output is.
  /// </summary>
  void Fail(int code,string details){ failed=true; diagnostic((details??"").Length<=SetupUiProcessRunner.OutputLimit?(details??""):(details??"").Substring(0,SetupUiProcessRunner.OutputLimit)+"\n[output truncated]"); Set(code==7?InstallerState.Busy:code==4?InstallerState.NeedsRuntime:InstallerState.Failed); }
  /// <summary>
  /// A probe code of 4 means the runtime is missing. Without a bootstrapper that is a plain
  /// failure, and without the runtime request it becomes NeedsRuntime so the user can retry with
  /// it. Otherwise the bootstrapper runs once its checksum passes. Bootstrapper codes 0 and 3010,
  /// the Windows success-with-restart code, are accepted, any other maps to 4, and the runtime must
  /// then probe 0. Exceptions use a SetupFailure's code, or 1 for any other exception, with the
  /// full exception text as details.
  /// </summary>
  public void Install(bool runtime,bool startup){ if(Completed) return; try{ diagnostic(""); Set(InstallerState.Preparing); var close=run(options.Worker,new[]{"close-check","/D="+options.Destination}); if(close.Code!=0) {Fail(close.Code,close.Output);return;} var probe=run(options.Worker,new[]{"runtime"}); if(probe.Code!=0&&probe.Code!=4) {Fail(probe.Code,probe.Output);return;} if(probe.Code!=0){ if(options.Bootstrap==null) {Fail(1,probe.Output);return;} if(!runtime){Fail(4,probe.Output);return;} verifyBootstrap(); Set(InstallerState.Preparing,"Устанавливаем компонент Windows","Microsoft WebView2 нужен для окна WELVITIA."); var boot=run(options.Bootstrap,new[]{"/silent","/install"}); if(boot.Code!=0&&boot.Code!=3010) {Fail(4,boot.Output);return;} probe=run(options.Worker,new[]{"runtime"}); if(probe.Code!=0) {Fail(probe.Code,probe.Output);return;} } Set(InstallerState.Installing,"Устанавливаем WELVITIA","Сохраняем и проверяем файлы приложения."); var install=run(options.Worker,new[]{"install","/SOURCE="+options.Source,"/STARTUP="+(startup?"1":"0"),"/D="+options.Destination}); if(install.Code!=0) {Fail(install.Code,install.Output);return;} Completed=true; Set(InstallerState.Complete,"WELVITIA готова","Можно открыть приложение и продолжить работу."); }catch(Exception exception){ var setup=exception as SetupFailure; Fail(setup==null?1:setup.Code,exception.ToString()); } }
 }
}
