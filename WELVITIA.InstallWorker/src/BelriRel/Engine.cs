/*
 * Reads and checks the installer metadata embedded in the assembly, resolves and checks the
 * installation directory, verifies installed files by size and SHA-256, parses a progress file,
 * and snapshots the uninstall registration and shortcuts so they can be put back. ReadInfo
 * deserializes through InstallerJson and then runs ValidateRecords. VerifyInstallation runs
 * ValidateDestination and ValidateRecords before hashing each file with Hash. InstallationState is
 * captured first; Save writes the snapshot to disk and Restore writes it back into the registry
 * and the shortcut files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
namespace BelriRel {
 /// <summary>
 /// One manifest entry: a '/'-separated path relative to the installation root, a lowercase hex
 /// SHA-256 and a byte size, all checked by ValidateRecords.
 /// </summary>
 [DataContract]
 public sealed class FileRecord {
  [DataMember(Order=0)] public string path;
  [DataMember(Order=1)] public string sha256;
  [DataMember(Order=2)] public long size;
 }
 [DataContract]
 public sealed class PayloadInfo {
  [DataMember(Order=0)] public string version;
  [DataMember(Order=1)] public string payloadSha256;
  [DataMember(Order=2)] public string runtimeSha256;
  [DataMember(Order=3)] public FileRecord[] files;
  /// <summary>
  /// A zero value is left out of serialized JSON; ReadInfo rejects negatives.
  /// </summary>
  [DataMember(Order=4,EmitDefaultValue=false)] public int releaseSequence;
  /// <summary>
  /// A manifest listing electron-files.txt makes the worker's "runtime" operation succeed without
  /// the native runtime check.
  /// </summary>
  public bool UsesElectron{get{return files!=null&&files.Any(entry=>entry.path=="electron-files.txt");}}
 }
 /// <summary>
 /// Code becomes the process exit code returned by WorkerProgram.Main.
 /// </summary>
 public sealed class SetupFailure : Exception { public readonly int Code; public SetupFailure(int code,string message):base(message){Code=code;} }
 public static class InstallerEngine {
  /// <summary>
  /// Fixed application files. ValidateRecords accepts these, office and electron files, and the two
  /// list files; in complete mode every entry here must be present.
  /// </summary>
  static readonly string[] Allowed={"WELVITIA.Desktop.exe","WELVITIA.Desktop.exe.config","WELVITIA.Update.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","welvitia.ico","backend/welvitia-backend.exe","licenses/WebView2-LICENSE.txt","licenses/WebView2-NOTICE.txt"};
  /// <summary>
  /// Lowercase hex without dashes, the same form the manifest hashes must match, so a plain string
  /// comparison works.
  /// </summary>
  static string Hash(string file){using(FileStream input=File.OpenRead(file))using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Worker metadata is preferred over payload metadata, and only worker metadata may leave
  /// payloadSha256 null or empty. The version must be three numeric parts ("1.2.3" passes, "1.2"
  /// fails) and hashes must be 64 lowercase hex digits. Deserialization errors are rethrown as
  /// InvalidDataException, and the file list is checked in complete mode.
  /// </summary>
  public static PayloadInfo ReadInfo(){Assembly assembly=Assembly.GetExecutingAssembly();Stream workerInfo=assembly.GetManifestResourceStream("WelvitiaWorkerInfo");bool worker=workerInfo!=null;using(Stream input=workerInfo??assembly.GetManifestResourceStream("WelvitiaPayloadInfo")){if(input==null)throw new InvalidDataException("Installer metadata missing");PayloadInfo info;try{info=InstallerJson.Deserialize<PayloadInfo>(input);}catch(SerializationException e){throw new InvalidDataException("Invalid installer metadata",e);}if(info==null||!Regex.IsMatch(info.version??"","^\\d+\\.\\d+\\.\\d+$")||!Regex.IsMatch(info.runtimeSha256??"","^[a-f0-9]{64}$")||((!worker||!string.IsNullOrEmpty(info.payloadSha256))&&!Regex.IsMatch(info.payloadSha256??"","^[a-f0-9]{64}$")))throw new InvalidDataException("Invalid installer metadata");if(info.releaseSequence<0)throw new InvalidDataException("Invalid release sequence");ValidateRecords(info.files);return info;}}
  /// <summary>
  /// The first "/D=" argument wins, and it and all later arguments are rejoined with spaces. For
  /// example {"install","/D=C:\My","Apps"} gives "C:\My Apps". Otherwise the registered location is
  /// used, or LocalApplicationData\WELVITIA when that is blank; every result goes through
  /// ValidateDestination.
  /// </summary>
  public static string ResolveDestination(string[] args,string registered){for(int i=0;i<args.Length;i++)if(args[i].StartsWith("/D=",StringComparison.OrdinalIgnoreCase))return ValidateDestination(string.Join(" ",args,i,args.Length-i).Substring(3));return ValidateDestination(string.IsNullOrWhiteSpace(registered)?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELVITIA"):registered);}
  /// <summary>
  /// Reads InstallLocation from the 64-bit HKCU view; a missing key or a non-string value leaves it
  /// null.
  /// </summary>
  public static string ParseDestination(string[] args){string registered=null;using(RegistryKey users=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))using(RegistryKey state=users.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELVITIA"))if(state!=null)registered=state.GetValue("InstallLocation") as string;return ResolveDestination(args,registered);}
  /// <summary>
  /// Returns the full path without a trailing separator, or throws InvalidDataException.
  /// </summary>
  public static string ValidateDestination(string input){
   if(string.IsNullOrWhiteSpace(input))throw new InvalidDataException("Empty installation directory");
   // Requires a drive letter followed by a separator, so drive-relative "C:app" and UNC input fail
   // here.
   if(!Regex.IsMatch(input,"^[A-Za-z]:[\\\\/]"))throw new InvalidDataException("Installation directory must be an absolute local path");
   // Windows path normalization drops trailing spaces and dots, so a segment like "app." or "app "
   // would name a different folder than written.
   string rest=input.Substring(3);foreach(string part in rest.Split(new[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries))if(part!="."&&part!=".."&&(part.EndsWith(" ",StringComparison.Ordinal)||part.EndsWith(".",StringComparison.Ordinal)))throw new InvalidDataException("Ambiguous installation directory");
   // GetFullPath collapses "." and ".." segments before the checks that follow.
   string full;try{full=Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar);}catch(Exception e){throw new InvalidDataException("Invalid installation directory",e);}
   // Rejects UNC results and bare drive roots; "C:\" trims to "C:", which equals its trimmed root.
   if(full.StartsWith("\\\\",StringComparison.Ordinal)||full==Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar))throw new InvalidDataException("Unsafe installation directory");
   // Walks every existing ancestor up to the drive root and refuses any symbolic link or junction
   // along the way.
   for(DirectoryInfo walk=new DirectoryInfo(full);walk!=null;walk=walk.Parent)if(walk.Exists&&(walk.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Installation directory is a link");
    // Guard only application destinations. Unrelated existing children do not
    // prevent a legitimate installation.
    foreach(string managed in PrinoTix.ApplicationFiles.Files){
     // Managed names use '/' and are converted to the platform separator.
     string target=Path.Combine(full,managed.Replace('/',Path.DirectorySeparatorChar));
     string parent=Path.GetDirectoryName(target);
     // Attributes are read only after an existence check; both the destination itself and its
     // immediate parent must not be reparse points.
     if(((File.Exists(target)||Directory.Exists(target))&&(File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)||(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0))throw new InvalidDataException("Application destination is a link");
    }
    return full;
   }
  /// <summary>
  /// Allows 1 to 30000 records, each non-null with a unique path (case-insensitive) and a 64-digit
  /// lowercase hash. Fixed files need at least one byte, while office and electron files may be
  /// empty. With complete set, every Allowed file must be present. Any office entry then also
  /// requires backend/office-files.txt and soffice.com, and any electron entry requires
  /// electron-files.txt, package.json, main.mjs, icudtl.dat and resources.pak.
  /// </summary>
  static void ValidateRecords(FileRecord[] records,bool complete=true){if(records==null||records.Length==0||records.Length>30000)throw new InvalidDataException("Invalid application manifest");var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);bool office=false,electron=false;foreach(FileRecord entry in records){if(entry==null)throw new InvalidDataException("Missing application file record");bool isOffice=PrinoTix.ApplicationFiles.IsOfficeFile(entry.path),isElectron=PrinoTix.ApplicationFiles.IsElectronFile(entry.path);if(((!isOffice&&!isElectron&&entry.path!="backend/office-files.txt"&&entry.path!="electron-files.txt"&&Array.IndexOf(Allowed,entry.path)<0)||entry.size<((isOffice||isElectron)?0L:1L)||!seen.Add(entry.path)||!Regex.IsMatch(entry.sha256??"","^[a-f0-9]{64}$")))throw new InvalidDataException("Invalid application file record");office=office||isOffice||entry.path=="backend/office-files.txt";electron=electron||isElectron||entry.path=="electron-files.txt";}if(complete&&(!Allowed.All(seen.Contains)||((office&&(!seen.Contains("backend/office-files.txt")||!seen.Contains("backend/office/program/soffice.com")))||(electron&&(!seen.Contains("electron-files.txt")||!seen.Contains("resources/app/package.json")||!seen.Contains("resources/app/packages/desktop/main.mjs")||!seen.Contains("icudtl.dat")||!seen.Contains("resources.pak"))))))throw new InvalidDataException("Incomplete application manifest");}
  /// <summary>
  /// By default a partial record set is accepted and only the listed files are checked. The size
  /// comparison runs before hashing, so a wrong length fails without reading the file. In complete
  /// mode the files found on disk, minus Uninstall.exe, must match the manifest paths exactly.
  /// </summary>
  public static void VerifyInstallation(string root,FileRecord[] records,bool complete=false){root=ValidateDestination(root);ValidateRecords(records,complete);PrinoTix.ApplicationFiles.CheckPaths(root,records.Select(entry=>entry.path));foreach(FileRecord entry in records){string file=Path.Combine(root,entry.path.Replace('/',Path.DirectorySeparatorChar));if(!File.Exists(file)||(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||new FileInfo(file).Length!=entry.size||Hash(file)!=entry.sha256)throw new InvalidDataException("Application file verification failed: "+entry.path);}if(complete){var installed=PrinoTix.ApplicationFiles.InstalledFiles(root,false);installed.Remove("Uninstall.exe");if(!installed.SetEquals(records.Select(entry=>entry.path)))throw new InvalidDataException("Application file list mismatch");}}
  /// <summary>
  /// Accepts only "copy|current|11" with 0 ≤ current ≤ 11; "copy|4|11" gives about 0.364. Any other
  /// content, and IO or access errors, give -1.
  /// </summary>
  public static double ReadProgress(string file){
   try{string[] parts=File.ReadAllText(file).Trim().Split('|');int current,total;if(parts.Length!=3||parts[0]!="copy"||!int.TryParse(parts[1],out current)||!int.TryParse(parts[2],out total)||total!=11||current<0||current>total)return -1;return (double)current/total;}catch(IOException){return -1;}catch(UnauthorizedAccessException){return -1;}
  }
}
 /// <summary>
 /// The string[] and byte[] known types let object-typed registry data (multi-string and binary
 /// values) round-trip through Value.data.
 /// </summary>
 public static class InstallerJson{
  static DataContractJsonSerializer Serializer<T>(){return new DataContractJsonSerializer(typeof(T),new[]{typeof(string[]),typeof(byte[])});}
  /// <summary>
  /// The whole stream is read with BOM detection and re-encoded as UTF-8 for the serializer;
  /// leaveOpen keeps the caller's stream open.
  /// </summary>
  public static T Deserialize<T>(Stream stream){using(StreamReader reader=new StreamReader(stream,Encoding.UTF8,true,1024,true))using(MemoryStream memory=new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadToEnd())))return (T)Serializer<T>().ReadObject(memory);}
  public static T Deserialize<T>(string text){using(MemoryStream memory=new MemoryStream(Encoding.UTF8.GetBytes(text)))return Deserialize<T>(memory);}
  /// <summary>
  /// Returns the JSON as a UTF-8 decoded string.
  /// </summary>
  public static string Serialize<T>(T value){using(MemoryStream memory=new MemoryStream()){Serializer<T>().WriteObject(memory,value);return Encoding.UTF8.GetString(memory.ToArray());}}
 }
 /// <summary>
 /// Snapshot of the uninstall registration and the WELVITIA.lnk shortcuts, used to put them back after
 /// a failed setup.
 /// </summary>
 public sealed class InstallationState {
  public const string Registration=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELVITIA";
  readonly string keyName;
  readonly bool existed;
  readonly List<Value> values=new List<Value>();
  readonly List<Shortcut> shortcuts=new List<Shortcut>();
  /// <summary>
  /// Only the real registration key or a "WELVITIA.StateValidation." key with a 32-hex suffix is
  /// accepted, which bounds what Restore may delete.
  /// </summary>
  static void CheckKey(string name){if(name!=Registration&&!Regex.IsMatch(name??"","^Software\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Uninstall\\\\WELVITIA\\.StateValidation\\.[a-f0-9]{32}$"))throw new InvalidDataException("Invalid application registration snapshot");}
  /// <summary>
  /// Values are read without expanding environment names, so expandable strings are restored
  /// exactly as stored.
  /// </summary>
  InstallationState(string keyName,string[] links){
   CheckKey(keyName);this.keyName=keyName;
   using(RegistryKey users=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))using(RegistryKey key=users.OpenSubKey(keyName)){existed=key!=null;if(key!=null)foreach(string name in key.GetValueNames())values.Add(new Value{name=name,data=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames),kind=key.GetValueKind(name)});}
   // Each path must end in WELVITIA.lnk. An absent shortcut keeps bytes null, which tells Restore
   // to delete whatever appears there later.
   foreach(string link in links){string full=Path.GetFullPath(link);if(Path.GetFileName(full)!="WELVITIA.lnk")throw new InvalidDataException("Invalid application shortcut snapshot");Shortcut shortcut=new Shortcut{path=full};if(File.Exists(full)){if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Application shortcut is a link");FileInfo info=new FileInfo(full);shortcut.bytes=File.ReadAllBytes(full);shortcut.attributes=info.Attributes;shortcut.created=info.CreationTimeUtc;shortcut.modified=info.LastWriteTimeUtc;}shortcuts.Add(shortcut);}
  }
  public static InstallationState Capture(string keyName,string[] links){return new InstallationState(keyName,links);}
  /// <summary>
  /// Covers the desktop, Start menu Programs and Startup folders.
  /// </summary>
  public static InstallationState CaptureCurrent(){return Capture(Registration,new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"WELVITIA.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"WELVITIA.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"WELVITIA.lnk")});}
  public void Save(string directory){
   Directory.CreateDirectory(directory);var saved=new List<ShortcutSnapshot>();int index=0;
   // The backup index counts only existing shortcuts: present, absent, present gives
   // shortcut-0.lnk, null, shortcut-1.lnk.
   foreach(Shortcut shortcut in shortcuts){string backup=shortcut.bytes==null?null:"shortcut-"+(index++)+".lnk";if(backup!=null)File.WriteAllBytes(Path.Combine(directory,backup),shortcut.bytes);saved.Add(new ShortcutSnapshot{path=shortcut.path,backup=backup,attributes=(int)shortcut.attributes,created=shortcut.created.ToUniversalTime(),modified=shortcut.modified.ToUniversalTime()});}
   File.WriteAllText(Path.Combine(directory,"installation-state.json"),InstallerJson.Serialize(new Snapshot{key=keyName,existed=existed,values=values,shortcuts=saved}));
  }
  /// <summary>
  /// Every registry and shortcut step is attempted even after one fails, and the collected errors
  /// are thrown together at the end.
  /// </summary>
  public void Restore(){
   var errors=new List<Exception>();
   // An existing key gets extra values removed and the snapshot values rewritten with their
   // original kinds; a key that did not exist is deleted with its subtree, with no error if it is
   // already gone.
   try{using(RegistryKey users=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64)){if(existed){using(RegistryKey key=users.CreateSubKey(keyName)){var kept=new HashSet<string>(values.Select(value=>value.name));foreach(string name in key.GetValueNames())if(!kept.Contains(name))key.DeleteValue(name,false);foreach(Value value in values)key.SetValue(value.name,value.data,value.kind);}}else{CheckKey(keyName);users.DeleteSubKeyTree(keyName,false);}}}catch(Exception e){errors.Add(e);}
   // ReadOnly is cleared before overwriting, because WriteAllBytes would fail on a read-only file.
   // Timestamps are set after the write, which would change them, and attributes come last because
   // ReadOnly would block the earlier steps.
   foreach(Shortcut shortcut in shortcuts){try{if(File.Exists(shortcut.path)&&(File.GetAttributes(shortcut.path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Application shortcut became a link");if(shortcut.bytes==null){if(File.Exists(shortcut.path))File.Delete(shortcut.path);}else{Directory.CreateDirectory(Path.GetDirectoryName(shortcut.path));if(File.Exists(shortcut.path))File.SetAttributes(shortcut.path,File.GetAttributes(shortcut.path)&~FileAttributes.ReadOnly);File.WriteAllBytes(shortcut.path,shortcut.bytes);File.SetCreationTimeUtc(shortcut.path,shortcut.created);File.SetLastWriteTimeUtc(shortcut.path,shortcut.modified);File.SetAttributes(shortcut.path,shortcut.attributes);}}catch(Exception e){errors.Add(e);}}
   if(errors.Count>0)throw new AggregateException("Application registration or shortcuts could not be restored; backup retained",errors);
  }
  [DataContract]
  sealed class Value {
   [DataMember(Order=0)] public string name;
   [DataMember(Order=1)] public object data;
   [DataMember(Order=2)] public RegistryValueKind kind;
  }
  [DataContract]
  sealed class Snapshot {
   [DataMember(Order=0)] public string key;
   [DataMember(Order=1)] public bool existed;
   [DataMember(Order=2)] public List<Value> values;
   [DataMember(Order=3)] public List<ShortcutSnapshot> shortcuts;
  }
  /// <summary>
  /// A null backup means the shortcut did not exist when captured; attributes are stored as the
  /// integer FileAttributes value.
  /// </summary>
  [DataContract]
  sealed class ShortcutSnapshot {
   [DataMember(Order=0)] public string path;
   [DataMember(Order=1)] public string backup;
   [DataMember(Order=2)] public int attributes;
   [DataMember(Order=3)] public DateTime created;
   [DataMember(Order=4)] public DateTime modified;
  }
  /// <summary>
  /// In-memory capture; null bytes means the shortcut was absent.
  /// </summary>
  sealed class Shortcut {
   public string path;
   public byte[] bytes;
   public FileAttributes attributes;
   public DateTime created;
   public DateTime modified;
  }
 }
}
