/*
 * Backs up a fixed list of application files, runs a caller's install and verify steps, and
 * restores the backup if either step throws. The backup is made before install runs. If install or
 * verify fails, each listed file is copied back from the backup, or deleted if it was not in the
 * backup. The first failure is then rethrown, or wrapped in an ApplicationRollbackException if
 * restoring reported errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace PrinoTix {
 public static class ApplicationFiles {
  /// <summary>
  /// Paths are relative to the install root, so a folder part such as backend/ is kept in both the
  /// backup and the restore.
  /// </summary>
  public static readonly string[] Files=new[]{"WELVITIA.Desktop.exe","WELVITIA.Desktop.exe.config","WELVITIA.Update.exe","Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","welvitia.ico","backend/welvitia-backend.exe","licenses/WebView2-LICENSE.txt","licenses/WebView2-NOTICE.txt","Uninstall.exe"};

  public static void ReplaceWithRollback(string root,string backup,Action install,Action verify,Action rollback=null,Func<Exception,bool> untouchedFailure=null){
   string backupFull=Path.GetFullPath(backup);
   Directory.CreateDirectory(backupFull);
   foreach(string f in Files){
    string c=Path.Combine(root,f),b=Path.Combine(backupFull,f);
    // Because overwrite is false, a file already in the backup folder makes this copy throw, and
    // install never runs.
    if(File.Exists(c)){Directory.CreateDirectory(Path.GetDirectoryName(b));File.Copy(c,b,false);}
   }
   try{
    install();
    verify();
   }catch(Exception original){
    original.Data["BackupDirectory"]=backupFull;
    // A true answer means the install root is still as it was, so the failure is rethrown with no
    // restore.
    if(untouchedFailure!=null&&untouchedFailure(original))throw;
    var rollbackErrors=new List<Exception>();
    if(rollback!=null){try{rollback();}catch(Exception e){rollbackErrors.Add(e);}}
    foreach(string f in Files){
     string source=Path.Combine(backupFull,f),target=Path.Combine(root,f);
     try{
      // A file missing from the backup did not exist before install, so any copy install left
      // behind is removed.
      if(File.Exists(source)){Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(source,target,true);}
      else if(File.Exists(target))File.Delete(target);
     }catch(Exception e){rollbackErrors.Add(new IOException("Could not restore application file: "+target,e));}
    }
    // Each file is tried even after an earlier one fails, so every error is gathered here.
    if(rollbackErrors.Count>0)throw new ApplicationRollbackException(original,rollbackErrors,backupFull);
    throw;
   }
  }
 }
}
