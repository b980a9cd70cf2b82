/*
 * Reads and checks the installer's embedded metadata, picks and checks the install folder,
 * verifies installed files by size and SHA-256 hash, and parses a copy-progress file.
 * InstallerJson does the JSON work for both the metadata and the saved state. InstallationState
 * captures the per-user uninstall registry key and up to three shortcut files before changes, and
 * Restore puts them back afterwards. ApplicationFiles copies the managed files to a backup folder,
 * runs the caller's install and verify steps, and on failure copies every backed-up file back. If
 * that recovery itself fails, it throws ApplicationRollbackException. The capture and backup must
 * happen before install for any restore to have data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PrinoTix;
using PathIo=System.IO.Path;

namespace BelriRel {
    /// <summary>
    /// Static checks shared by install and verification; nothing here holds state between calls.
    /// </summary>
    public static class InstallerEngine {
        /// <summary>
        /// The ten relative paths, with forward slashes, that metadata may list. ReadInfo requires
        /// exactly one record per path, and Uninstall.exe is never among them.
        /// </summary>
        static readonly string[] Allowed=new[]{"WELVITIA.Desktop.exe","WELVITIA.Desktop.exe.config","WELVITIA.Update.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","welvitia.ico","backend/welvitia-backend.exe","licenses/WebView2-LICENSE.txt","licenses/WebView2-NOTICE.txt"};
        /// <summary>
        /// Gives 64 lowercase hex characters with the dashes removed, the same form the record
        /// regex demands, so a plain string comparison decides a match.
        /// </summary>
        static string Hash(string file){ using(var s=File.OpenRead(file))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
        // knowledge: the worker direct-transfer boundary makes installer info describe an already-verified runtime when that specific stream exists.
        public static PayloadInfo ReadInfo(){var a=Assembly.GetExecutingAssembly();var worker=a.GetManifestResourceStream("WelvitiaWorkerInfo");var direct=worker!=null;using(var s=worker??a.GetManifestResourceStream("WelvitiaPayloadInfo")){if(s==null)throw new InvalidDataException("Installer metadata missing");PayloadInfo info;try{info=InstallerJson.Deserialize<PayloadInfo>(s);}catch(SerializationException ex){throw new InvalidDataException("Invalid installer metadata",ex);}if(info==null||!Regex.IsMatch(info.version??"","^\\d+\\.\\d+\\.\\d+$")||!Regex.IsMatch(info.runtimeSha256??"","^[a-f0-9]{64}$")||((!direct||!string.IsNullOrEmpty(info.payloadSha256))&&!Regex.IsMatch(info.payloadSha256??"","^[a-f0-9]{64}$"))||info.files==null||info.files.Length!=Allowed.Length)throw new InvalidDataException("Invalid installer metadata");if(info.releaseSequence<0)throw new InvalidDataException("Invalid release sequence");var keys=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in info.files){if(f==null||Array.IndexOf(Allowed,f.path)<0||f.size<1||!keys.Add(f.path)||!Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid application file record");}return info;}}
        /// <summary>
        /// A "/D=" argument takes everything after it, joined with spaces, as the folder, so it
        /// must come last and may contain unquoted spaces. For example, args "/S /D=C:\My Apps"
        /// give "C:\My Apps". Without it, the registered location or %LOCALAPPDATA%\WELVITIA is used,
        /// and every result still passes ValidateDestination.
        /// </summary>
        public static string ResolveDestination(string[] args,string registered){for(var i=0;i<args.Length;i++)if(args[i].StartsWith("/D=",StringComparison.OrdinalIgnoreCase))return ValidateDestination(string.Join(" ",args,i,args.Length-i).Substring(3));return ValidateDestination(string.IsNullOrWhiteSpace(registered)?PathIo.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WELVITIA"):registered);}
        /// <summary>
        /// Reads InstallLocation from the 64-bit per-user view. A missing key or a non-string value
        /// leaves it null, which falls back to the default folder.
        /// </summary>
        public static string ParseDestination(string[] args){string registered=null;using(var root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))using(var key=root.OpenSubKey(InstallationState.Registration))if(key!=null)registered=key.GetValue("InstallLocation") as string;return ResolveDestination(args,registered);}
        /// <summary>
        /// The path must start with a drive letter and a separator, so "C:" and "C:foo" fail.
        /// Segments ending in a space or dot, other than "." and "..", are refused. After
        /// normalising, a UNC path or a bare drive root is refused: "D:\..\" becomes "D:\", trims
        /// to "D:" and equals its root. Every existing ancestor, each managed file and each file's
        /// parent folder must not be a reparse point. The trimmed full path is returned.
        /// </summary>
        public static string ValidateDestination(string input){if(string.IsNullOrWhiteSpace(input))throw new InvalidDataException("Empty installation directory");if(!Regex.IsMatch(input,"^[A-Za-z]:[\\\\/]"))throw new InvalidDataException("Installation directory must be an absolute local path");var rest=input.Substring(3);foreach(var part in rest.Split(new[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries)){if(part!="."&&part!=".."&&(part.EndsWith(" ",StringComparison.Ordinal)||part.EndsWith(".",StringComparison.Ordinal)))throw new InvalidDataException("Ambiguous installation directory");}string root;try{root=PathIo.GetFullPath(input).TrimEnd(PathIo.DirectorySeparatorChar);}catch(Exception ex){throw new InvalidDataException("Invalid installation directory",ex);}if(root.StartsWith("\\\\",StringComparison.Ordinal)||root==PathIo.GetPathRoot(root).TrimEnd(PathIo.DirectorySeparatorChar))throw new InvalidDataException("Unsafe installation directory");for(var d=new DirectoryInfo(root);d!=null;d=d.Parent)if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Installation directory is a link");foreach(var relative in PrinoTix.ApplicationFiles.Files){var f=PathIo.Combine(root,relative.Replace('/',PathIo.DirectorySeparatorChar));var parent=PathIo.GetDirectoryName(f);if(((File.Exists(f)||Directory.Exists(f))&&(File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)||(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0))throw new InvalidDataException("Application destination is a link");}return root;}
        /// <summary>
        /// The folder is checked again before any file is read. Size is compared before hashing, so
        /// a wrong length fails without reading the whole file. An empty records array returns
        /// without touching the disk.
        /// </summary>
        public static void VerifyInstallation(string root,FileRecord[] records){root=ValidateDestination(root);foreach(var r in records){if(r==null||Array.IndexOf(Allowed,r.path)<0||r.size<1||!Regex.IsMatch(r.sha256??"","^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid application file record");var f=PathIo.Combine(root,r.path.Replace('/',PathIo.DirectorySeparatorChar));if(!File.Exists(f)||(File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0||new FileInfo(f).Length!=r.size||Hash(f)!=r.sha256)throw new InvalidDataException("Application file verification failed: "+r.path);}}
        /// <summary>
        /// Accepts only "copy|done|total" with total 11, the length of ApplicationFiles.Files, and
        /// 0 ≤ done ≤ 11. For example, "copy|4|11" gives about 0.364. Any other text, a missing
        /// file (an IOException) or denied access gives -1.
        /// </summary>
        public static double ReadProgress(string file){try{var p=File.ReadAllText(file).Trim().Split('|');int done,total;return p.Length==3&&p[0]=="copy"&&int.TryParse(p[1],out done)&&int.TryParse(p[2],out total)&&total==11&&done>=0&&done<=total?(double)done/total:-1;}catch(IOException){return -1;}catch(UnauthorizedAccessException){return -1;}}
    }
    /// <summary>
    /// JSON helpers built on DataContractJsonSerializer, creating a new serializer for every call.
    /// </summary>
    public static class InstallerJson {
        /// <summary>
        /// string[] and byte[] are declared as known types so object-typed fields such as
        /// Value.data can carry multi-string and binary registry values.
        /// </summary>
        static DataContractJsonSerializer Serializer<T>(){return new DataContractJsonSerializer(typeof(T),new[]{typeof(string[]),typeof(byte[])});}
        /// <summary>
        /// Detects a byte-order mark, reads all the text and re-encodes it as UTF-8 for the
        /// serializer. leaveOpen is true, so the caller still owns and disposes the stream.
        /// </summary>
        public static T Deserialize<T>(Stream stream){using(var reader=new StreamReader(stream,Encoding.UTF8,true,1024,true))using(var buffer=new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadToEnd())))return (T)Serializer<T>().ReadObject(buffer);}
        /// <summary>
        /// The cast selects the Stream overload instead of calling this string overload again.
        /// </summary>
        public static T Deserialize<T>(string text){using(var buffer=new MemoryStream(Encoding.UTF8.GetBytes(text)))return Deserialize<T>((Stream)buffer);}
        /// <summary>
        /// Returns the serializer's UTF-8 output as a string.
        /// </summary>
        public static string Serialize<T>(T value){using(var buffer=new MemoryStream()){Serializer<T>().WriteObject(buffer,value);return Encoding.UTF8.GetString(buffer.ToArray());}}
    }
    /// <summary>
    /// Snapshot of one registry key and a set of shortcut files. Restore returns both to the
    /// captured state, including deleting what did not exist then.
    /// </summary>
    public sealed class InstallationState {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; both ParseDestination and CaptureCurrent open this key.
        /// </summary>
        public const string Registration=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELVITIA";
        /// <summary>
        /// existed decides whether Restore rewrites the key's values or deletes the key entirely.
        /// </summary>
        readonly string keyName;readonly bool existed;readonly List<Value>values=new List<Value>();readonly List<Shortcut>shortcuts=new List<Shortcut>();
        /// <summary>
        /// Only the real registration key or a WELVITIA.StateValidation key with a 32-hex suffix is
        /// accepted, which limits what Restore may delete.
        /// </summary>
        static void CheckKey(string name){if(name!=Registration&&!Regex.IsMatch(name??"","^Software\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Uninstall\\\\WELVITIA\\.StateValidation\\.[a-f0-9]{32}$"))throw new InvalidDataException("Invalid application registration snapshot");}
        /// <summary>
        /// data is read without expanding environment names, so expandable strings are written back
        /// unchanged; kind keeps the original registry type.
        /// </summary>
        [DataContract]sealed class Value{[DataMember(Order=0)]public string name;[DataMember(Order=1)]public object data;[DataMember(Order=2)]public RegistryValueKind kind;}
        /// <summary>
        /// Shape of installation-state.json written by Save.
        /// </summary>
        [DataContract]sealed class Snapshot{[DataMember(Order=0)]public string key;[DataMember(Order=1)]public bool existed;[DataMember(Order=2)]public List<Value>values;[DataMember(Order=3)]public List<ShortcutSnapshot>shortcuts;}
        /// <summary>
        /// backup is the copy's file name inside the save folder, or null when the shortcut was
        /// absent at capture.
        /// </summary>
        [DataContract]sealed class ShortcutSnapshot{[DataMember(Order=0)]public string path;[DataMember(Order=1)]public string backup;[DataMember(Order=2)]public int attributes;[DataMember(Order=3)]public DateTime created;[DataMember(Order=4)]public DateTime modified;}
        /// <summary>
        /// bytes null marks a shortcut that did not exist when captured.
        /// </summary>
        sealed class Shortcut{public string path;public byte[]bytes;public FileAttributes attributes;public DateTime created,modified;}
        /// <summary>
        /// The key name is checked before any registry access. Every value is copied together with
        /// its kind.
        /// </summary>
        InstallationState(string keyName,string[]links){CheckKey(keyName);this.keyName=keyName;using(var root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))using(var key=root.OpenSubKey(keyName)){existed=key!=null;if(key!=null)foreach(var name in key.GetValueNames())values.Add(new Value{name=name,data=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames),kind=key.GetValueKind(name)});}
            // Only files named WELVITIA.lnk are captured. A missing shortcut is recorded with null
            // bytes so that Restore deletes any shortcut created later.
            foreach(var link in links){var full=PathIo.GetFullPath(link);if(PathIo.GetFileName(full)!="WELVITIA.lnk")throw new InvalidDataException("Invalid application shortcut snapshot");var item=new Shortcut{path=full};if(File.Exists(full)){if((File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Application shortcut is a link");var info=new FileInfo(full);item.bytes=File.ReadAllBytes(full);item.attributes=info.Attributes;item.created=info.CreationTimeUtc;item.modified=info.LastWriteTimeUtc;}shortcuts.Add(item);}}
        /// <summary>
        /// Capture reads the registry and files immediately, so it must run before the changes it
        /// will undo.
        /// </summary>
        public static InstallationState Capture(string keyName,string[]links){return new InstallationState(keyName,links);}
        /// <summary>
        /// Covers the desktop, the Start menu programs folder and the Startup folder, each under
        /// the same file name.
        /// </summary>
        public static InstallationState CaptureCurrent(){return Capture(Registration,new[]{PathIo.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"WELVITIA.lnk"),PathIo.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"WELVITIA.lnk"),PathIo.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"WELVITIA.lnk")});}
        /// <summary>
        /// Only present shortcuts get numbered copies: present, absent, present gives
        /// shortcut-0.lnk, null, shortcut-1.lnk. The JSON is written last, after the copies.
        /// </summary>
        public void Save(string directory){Directory.CreateDirectory(directory);var rows=new List<ShortcutSnapshot>();var n=0;foreach(var shortcut in shortcuts){var backup=shortcut.bytes==null?null:"shortcut-"+n+++".lnk";if(backup!=null)File.WriteAllBytes(PathIo.Combine(directory,backup),shortcut.bytes);rows.Add(new ShortcutSnapshot{path=shortcut.path,backup=backup,attributes=(int)shortcut.attributes,created=shortcut.created.ToUniversalTime(),modified=shortcut.modified.ToUniversalTime()});}File.WriteAllText(PathIo.Combine(directory,"installation-state.json"),InstallerJson.Serialize(new Snapshot{key=keyName,existed=existed,values=values,shortcuts=rows}));}
        /// <summary>
        /// Registry and shortcut failures are gathered separately, so one failure does not stop the
        /// rest. Values missing from the snapshot are deleted before the captured ones are
        /// rewritten. Read-only is cleared before overwriting, and attributes are set last so
        /// timestamps are written while the file is still writable. Any gathered error is rethrown
        /// as one AggregateException.
        /// </summary>
        public void Restore(){var errors=new List<Exception>();try{using(var root=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64)){if(existed){using(var key=root.CreateSubKey(keyName)){var names=new HashSet<string>();foreach(var v in values)names.Add(v.name);foreach(var n in key.GetValueNames())if(!names.Contains(n))key.DeleteValue(n,false);foreach(var v in values)key.SetValue(v.name,v.data,v.kind);}}else{CheckKey(keyName);root.DeleteSubKeyTree(keyName,false);}}}catch(Exception ex){errors.Add(ex);}foreach(var shortcut in shortcuts){try{if(File.Exists(shortcut.path)&&(File.GetAttributes(shortcut.path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Application shortcut became a link");if(shortcut.bytes==null){if(File.Exists(shortcut.path))File.Delete(shortcut.path);}else{Directory.CreateDirectory(PathIo.GetDirectoryName(shortcut.path));if(File.Exists(shortcut.path))File.SetAttributes(shortcut.path,File.GetAttributes(shortcut.path)&~FileAttributes.ReadOnly);File.WriteAllBytes(shortcut.path,shortcut.bytes);File.SetCreationTimeUtc(shortcut.path,shortcut.created);File.SetLastWriteTimeUtc(shortcut.path,shortcut.modified);File.SetAttributes(shortcut.path,shortcut.attributes);}}catch(Exception ex){errors.Add(ex);}}if(errors.Count>0)throw new AggregateException("Application registration or shortcuts could not be restored; backup retained",errors);}
    }
}
namespace PrinoTix {
    /// <summary>
    /// Derives from IOException, so handlers for I/O errors also catch a failed recovery.
    /// </summary>
    public sealed class ApplicationRollbackException : IOException {
        /// <summary>
        /// BackupDirectory is also copied into Data, where the original exception records it too.
        /// </summary>
        public readonly Exception OriginalException;public readonly System.Collections.ObjectModel.ReadOnlyCollection<Exception>RollbackErrors;public readonly string BackupDirectory;
        /// <summary>
        /// The message reads, for example, "Application update failed: X. Recovery reported 2
        /// error(s). Recovery backup: D:\b". The inner exception lists the original failure first.
        /// </summary>
        internal ApplicationRollbackException(Exception original,List<Exception> errors,string backup):base("Application update failed: "+original.Message+". Recovery reported "+errors.Count+" error(s). Recovery backup: "+backup,Combine(original,errors)){OriginalException=original;RollbackErrors=errors.AsReadOnly();BackupDirectory=backup;Data["BackupDirectory"]=backup;}
        /// <summary>
        /// Places the original failure ahead of the rollback errors in the combined exception.
        /// </summary>
        static AggregateException Combine(Exception original,List<Exception>errors){var all=new List<Exception>();all.Add(original);all.AddRange(errors);return new AggregateException(all);}
    }
    /// <summary>
    /// Copies to the backup folder never overwrite, so a backup folder that already holds one of
    /// these files makes the call throw before install runs.
    /// </summary>
    public static class ApplicationFiles {
        /// <summary>
        /// Eleven entries: the ten metadata paths plus Uninstall.exe, which ReadProgress relies on
        /// as its total.
        /// </summary>
        public static readonly string[] Files=new[]{"WELVITIA.Desktop.exe","WELVITIA.Desktop.exe.config","WELVITIA.Update.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","welvitia.ico","backend/welvitia-backend.exe","licenses/WebView2-LICENSE.txt","licenses/WebView2-NOTICE.txt","Uninstall.exe"};
        // knowledge: failures restore every changed managed file and retain an explicit backup instead of pretending recovery completed.
        public static void ReplaceWithRollback(string root,string backup,Action install,Action verify,Action rollback=null,Func<Exception,bool>untouchedFailure=null){var backupPath=PathIo.GetFullPath(backup);Directory.CreateDirectory(backupPath);foreach(var relative in Files){var source=PathIo.Combine(root,relative);var target=PathIo.Combine(backupPath,relative);if(File.Exists(source)){Directory.CreateDirectory(PathIo.GetDirectoryName(target));File.Copy(source,target,false);}}try{install();verify();}catch(Exception original){original.Data["BackupDirectory"]=backupPath;
// If untouchedFailure returns true, the original is rethrown with no restore. Otherwise the
// rollback callback runs first, then each file is copied back or, if it had no backup, deleted as
// newly added. Each file's error is collected without stopping the others. With no errors, the
// original exception is rethrown with its stack intact.
if(untouchedFailure!=null&&untouchedFailure(original))throw;var errors=new List<Exception>();if(rollback!=null){try{rollback();}catch(Exception ex){errors.Add(ex);}}foreach(var relative in Files){var backed=PathIo.Combine(backupPath,relative);var target=PathIo.Combine(root,relative);try{if(File.Exists(backed)){Directory.CreateDirectory(PathIo.GetDirectoryName(target));File.Copy(backed,target,true);}else if(File.Exists(target))File.Delete(target);}catch(Exception ex){errors.Add(new IOException("Could not restore application file: "+target,ex));}}if(errors.Count>0)throw new ApplicationRollbackException(original,errors,backupPath);throw;}}
    }
}
