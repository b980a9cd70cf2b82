/*
 * Reports an update whose restore also failed, keeping the first failure, each restore error and
 * the backup folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace PrinoTix {
 public sealed class ApplicationRollbackException : IOException {
  public readonly Exception OriginalException;
  public readonly ReadOnlyCollection<Exception> RollbackErrors;
  public readonly string BackupDirectory;
  /// <summary>
  /// The message, the Data entry and the fields all carry the backup path, so a caller can find it
  /// by any of these routes.
  /// </summary>
  internal ApplicationRollbackException(Exception original,List<Exception> errors,string backup):
   base("Application update failed: "+original.Message+". Recovery reported "+errors.Count+" error(s). Recovery backup: "+backup,Combine(original,errors)){
   OriginalException=original;
   RollbackErrors=errors.AsReadOnly();
   BackupDirectory=backup;
   Data["BackupDirectory"]=backup;
  }
  /// <summary>
  /// The original failure comes first in the aggregate, followed by the restore errors in the order
  /// they were recorded.
  /// </summary>
  static AggregateException Combine(Exception original,List<Exception> errors){var all=new List<Exception>();all.Add(original);all.AddRange(errors);return new AggregateException(all);}
 }
}
