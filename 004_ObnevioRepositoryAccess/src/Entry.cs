using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
 /// <summary>
 /// Static entry points for one repository server, each a single WebDAV-style request. Public
 /// overloads check their arguments and pick an address by id, path, uuid or parent folder plus
 /// name. Internal helpers build and send the request and decode the reply.
 /// </summary>
 public static class Entry
 {
  #region public calls

  /// <summary>
  /// returns entryinfo of the specified entryid
  /// </summary>
  /// <param name="entryId">the entryid of the entry to get</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>an object representing the specified entry</returns>
  public static EntryInfo GetEntryInfo(int entryId, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (session == null)
    throw new ArgumentNullException("session");
   // -1 asks for the entry itself, with no depth header and no shortcut resolution.
   return GetFromServer(GetUri(entryId), -1, session);
  }

  /// <summary>
  /// returns the entryinfo object of the specified entry
  /// </summary>
  /// <param name="path">the path of the entry to get</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>an object representing the specified entry</returns>
  public static EntryInfo GetEntryInfo(string path, Session session)
  {
   if (path == null || !path.StartsWith("\\"))
    throw new System.ArgumentException(Resources.EIC_NOT_IDENTIFIED, "path");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFromServer(GetUri(path), -1, session);
  }

  /// <summary>
  /// gets the entryinfo object of the specified entry
  /// </summary>
  /// <param name="entryUuid">the entryuuid of the entry to get</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>an object representing the specified entry</returns>
  public static EntryInfo GetEntryInfo(Guid entryUuid, Session session)
  {
   if (entryUuid == Guid.Empty)
    throw new ArgumentException(Resources.EIC_NOT_IDENTIFIED, "entryUuid");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFromServer(GetUri(entryUuid), -1, session);
  }

  /// <summary>
  /// gets the entryinfo object of the specified entry
  /// </summary>
  /// <param name="parentFolder">the parent folder</param>
  /// <param name="childName">the name of the child</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static EntryInfo GetEntryInfo(FolderInfo parentFolder, string childName, Session session)
  {
   if (parentFolder == null)
    throw new ArgumentNullException("parentFolder");
   if (string.IsNullOrEmpty(childName))
    throw new System.ArgumentException(Resources.EIC_INVALID_NAME, "childName");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFromServer(GetUri(EntryPath.Make(parentFolder.Path, childName)), -1, session);
  }

  /// <summary>
  /// returns the target entry of the specified shortcut
  /// </summary>
  /// <param name="shortcutId">the entryid of a shortcut</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static EntryInfo GetShortcutTarget(int shortcutId, Session session)
  {
   if (shortcutId < 1)
    throw new ArgumentOutOfRangeException("shortcutId");
   if (session == null)
    throw new ArgumentNullException("session");
   // 1 makes the server resolve the shortcut and return its target rather than the shortcut.
   return GetFromServer(GetUri(shortcutId), 1, session);
  }

  /// <summary>
  /// returns the target entry of the specified shortcut
  /// </summary>
  /// <param name="shortcutPath">the path of the shortcut</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static EntryInfo GetShortcutTarget(string shortcutPath, Session session)
  {
   if (shortcutPath == null || !shortcutPath.StartsWith("\\"))
    throw new System.ArgumentException(Resources.EIC_NOT_IDENTIFIED, "shortcutPath");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFromServer(GetUri(shortcutPath), 1, session);
  }

  /// <summary>
  /// returns the target entry of the specified shortcut
  /// </summary>
  /// <param name="shortcutUuid">the entryuuid of a shortcut</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static EntryInfo GetShortcutTarget(Guid shortcutUuid, Session session)
  {
   if (shortcutUuid == Guid.Empty)
    throw new ArgumentException(Resources.EIC_NOT_IDENTIFIED, "shortcutUuid");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFromServer(GetUri(shortcutUuid), 1, session);
  }

  /// <summary>
  /// returns the target entry of the specified shortcut
  /// </summary>
  /// <param name="parentFolder">the parent folder</param>
  /// <param name="shortcutName">the name of the shortcut</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static EntryInfo GetShortcutTarget(FolderInfo parentFolder, string shortcutName, Session session)
  {
   if (parentFolder == null)
    throw new ArgumentNullException("parentFolder");
   if (string.IsNullOrEmpty(shortcutName))
    throw new System.ArgumentException(Resources.EIC_INVALID_NAME, "shortcutName");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFromServer(GetUri(EntryPath.Make(parentFolder.Path, shortcutName)), 1, session);
  }

  /// <summary>
  /// returns the value of the field in a document or folder
  /// </summary>
  /// <param name="entryId">the entryid of an entry</param>
  /// <param name="fieldName">the name of the field (for example, FieldName)</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static object GetFieldValue(int entryId, string fieldName, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (string.IsNullOrEmpty(fieldName))
    throw new System.ArgumentException("Field name argument cannot be null or empty.", "fieldName");
   if (session == null)
    throw new ArgumentNullException("session");
   var fvc = GetFieldValueFromServer(GetUri(entryId), session);
   // The whole field collection is fetched, and the indexer picks one field from it. What happens
   // for an unknown name depends on FieldValueCollection.
   return fvc[fieldName];
  }

  /// <summary>
  /// returns the value of the field in a document or folder
  /// </summary>
  /// <param name="path">the path of the entry</param>
  /// <param name="fieldName">the name of the field(for example, FieldName)</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static object GetFieldValue(string path, string fieldName, Session session)
  {
   if (path == null || !path.StartsWith("\\", StringComparison.Ordinal))
    throw new System.ArgumentException("Entry path is invalid.", "path");
   if (string.IsNullOrEmpty(fieldName))
    throw new System.ArgumentException("Field name cannot be null or empty.", "fieldName");
   if (session == null)
    throw new ArgumentNullException("session");
   var fvc = GetFieldValueFromServer(GetUri(path), session);
   return fvc[fieldName];
  }

  /// <summary>
  /// returns all the field values of the document or folder
  /// </summary>
  /// <param name="entryId">the entryid of a document or folder</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static FieldValueCollection GetFieldValues(int entryId, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFieldValueFromServer(GetUri(entryId), session);
  }

  /// <summary>
  /// returns all the field values of the document or folder
  /// </summary>
  /// <param name="path">the path of a document or folder</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns></returns>
  public static FieldValueCollection GetFieldValues(string path, Session session)
  {
   if (path == null || !path.StartsWith("\\"))
    throw new System.ArgumentException("Entry path is invalid.", "path");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetFieldValueFromServer(GetUri(path), session);
  }

  /// <summary>
  /// Deletes the entry from the Obnevio Server.
  /// </summary>
  /// <param name="entryId">the entry id of the entry to delete</param>
  /// <param name="session">The session object for the call</param>
  public static void Delete(int entryId, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (session == null)
    throw new ArgumentNullException("session");
   // The session's lock for this id, if any, supplies the If token so a locked entry can be
   // deleted.
   DeleteFromServer(GetUri(entryId), session.GetLockForId(entryId), false, session);
  }

  /// <summary>
  /// Starts a delete on the Obnevio Server and returns a LongOperation.
  /// </summary>
  /// <param name="entryId">the entry id of the entry to delete</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation.</returns>
  public static LongOperation DeleteAsync(int entryId, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (session == null)
    throw new ArgumentNullException("session");
   return DeleteFromServer(GetUri(entryId), session.GetLockForId(entryId), true, session);
  }

  /// <summary>
  /// Deletes the entry from the Obnevio Server.
  /// </summary>
  /// <param name="path">the full path of the entry to delete</param>
  /// <param name="session">The session object for the call.</param>
  public static void Delete(string path, Session session)
  {
   if (path == null || !path.StartsWith("\\"))
    throw new System.ArgumentException("Entry path is invalid.", "path");
   if (session == null)
    throw new ArgumentNullException("session");
   DeleteFromServer(GetUri(path), session.GetLockForPath(path), false, session);
  }

  /// <summary>
  /// Starts a delete on the Obnevio Server and returns a LongOperation.
  /// </summary>
  /// <param name="path">the full path of the entry to delete</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation.</returns>
  public static LongOperation DeleteAsync(string path, Session session)
  {
   if (path == null || !path.StartsWith("\\", StringComparison.Ordinal))
    throw new System.ArgumentException("Entry path is invalid.", "path");
   if (session == null)
    throw new ArgumentNullException("session");
   return DeleteFromServer(GetUri(path), session.GetLockForPath(path), true, session);
  }

  /// <summary>
  /// Copies an entry.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The entry id of the new entry</returns>
  public static int Copy(string existingPath, string newPath, Session session)
  {
   return Copy(existingPath, newPath, EntryNameOption.None, session);
  }

  /// <summary>
  /// Copies an entry.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="flag">The behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The entry id of the new entry</returns>
  public static int Copy(string existingPath, string newPath, EntryNameOption flag, Session session)
  {
   // An empty volume name means no X-LF-Volume header is sent, so the server chooses the volume.
   return Copy(existingPath, newPath, "", flag, session);
  }

  /// <summary>
  /// Copies an entry.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="targetVol">The name of the volume that the new entry will be transferred to</param>
  /// <param name="flag">The behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The entry id of the new entry</returns>
  public static int Copy(string existingPath, string newPath, string targetVol, EntryNameOption flag, Session session)
  {
   if (existingPath == null || !existingPath.StartsWith("\\", StringComparison.Ordinal))
    throw new ArgumentException("Entry path is invalid.", "existingPath");
   if (newPath == null || !newPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "newPath");
   // Only the last name part of the new path is checked. Parent folders are left to the server.
   if (!IsValidEntryName(EntryPath.GetEntryName(newPath)))
    throw new ArgumentException("Entry name is invalid.", "newPath");
   if (session == null)
    throw new ArgumentNullException("session");
   int ret;
   SendCopyRequest(GetUri(existingPath), GetUri(newPath), targetVol, flag, out ret, false, session);
   return ret;
  }

  /// <summary>
  /// Copies an entry.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="targetVol">The name of the volume that the new entry will be transferred to</param>
  /// <param name="flags">The behaviors of the copy operation when there is a name conflict</param>
  /// <param name="realPath">The path of the new entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The entry id of the new entry</returns>
  public static int Copy(string existingPath, string newPath, string targetVol, EntryNameOption flags, out string realPath, Session session)
  {
   if (existingPath == null || !existingPath.StartsWith("\\", StringComparison.Ordinal))
    throw new ArgumentException("Entry path is invalid.", "existingPath");
   if (newPath == null || !newPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "newPath");
   if (!IsValidEntryName(EntryPath.GetEntryName(newPath)))
    throw new ArgumentException("Entry name is invalid.", "newPath");
   if (session == null)
    throw new ArgumentNullException("session");
   int ret;
   SendCopyRequest(GetUri(existingPath), GetUri(newPath), targetVol, flags, out ret, false, newPath, out realPath, session);
   return ret;
  }

  /// <summary>
  /// Starts copying an entry and returns a LongOperation.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="entryId">The entry ID of the newly created entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation</returns>
  public static LongOperation CopyAsync(string existingPath, string newPath, out int entryId, Session session)
  {
   return CopyAsync(existingPath, newPath, EntryNameOption.None, out entryId, session);
  }

  /// <summary>
  /// Start copying an entry and returns a LongOperation.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="flag">The behaviors of the copy operation when there is a name conflict</param>
  /// <param name="entryId">The entry ID of the newly created entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation</returns>
  public static LongOperation CopyAsync(string existingPath, string newPath, EntryNameOption flag, out int entryId, Session session)
  {
   return CopyAsync(existingPath, newPath, "", flag, out entryId, session);
  }

  /// <summary>
  /// Starts copying an entry and returns a LongOperation.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="targetVol">The name of the volume that the new entry will be transferred to</param>
  /// <param name="flag">The behaviors of the copy operation when there is a name conflict</param>
  /// <param name="entryId">The entry ID of the newly created entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation</returns>
  public static LongOperation CopyAsync(string existingPath, string newPath, string targetVol, EntryNameOption flag, out int entryId, Session session)
  {
   if (existingPath == null || !existingPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "existingPath");
   if (newPath == null || !newPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "newPath");
   if (!IsValidEntryName(EntryPath.GetEntryName(newPath)))
    throw new ArgumentException("Entry name is invalid.", "newPath");
   if (session == null)
    throw new ArgumentNullException("session");
   return SendCopyRequest(GetUri(existingPath), GetUri(newPath), targetVol, flag, out entryId, true, session);
  }

  /// <summary>
  /// Starts copying an entry and returns a LongOperation.
  /// </summary>
  /// <param name="existingPath">The path of the entry to copy</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="targetVol">The name of the volume that the new entry will be transferred to</param>
  /// <param name="flags">The behaviors of the copy operation when there is a name conflict</param>
  /// <param name="realPath">The path of the new entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation</returns>
  public static LongOperation CopyAsync(string existingPath, string newPath, string targetVol, EntryNameOption flags, out string realPath, Session session)
  {
   if (existingPath == null || !existingPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "existingPath");
   if (newPath == null || !newPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "newPath");
   if (!IsValidEntryName(EntryPath.GetEntryName(newPath)))
    throw new ArgumentException("Entry name is invalid.", "newPath");
   if (session == null)
    throw new ArgumentNullException("session");
   int id;
   // The async form drops the new id, because it is unknown until the operation has finished.
   return SendCopyRequest(GetUri(existingPath), GetUri(newPath), targetVol, flags, out id, true, newPath, out realPath, session);
  }

  /// <summary>
  /// Moves an entry to a different path.
  /// </summary>
  /// <param name="existingEntryId">The entry id of the entry to be moved</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The full path to the new entry</returns>
  public static string Move(int existingEntryId, string newPath, Session session)
  {
   return Move(existingEntryId, newPath, EntryNameOption.None, session);
  }

  /// <summary>
  /// Moves an entry to a different path.
  /// </summary>
  /// <param name="existingEntryId">The entry id of the entry to move</param>
  /// <param name="newPath">The path of the new entry</param>
  /// <param name="flag">The behaviors of the move operation when there is a name conflict</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The full path to the new entry</returns>
  public static string Move(int existingEntryId, string newPath, EntryNameOption flag, Session session)
  {
   if (existingEntryId < 1)
    throw new ArgumentOutOfRangeException("existingEntryId");
   if (string.IsNullOrEmpty(newPath))
    throw new System.ArgumentException(Resources.EIC_INVALID_NAME, "newPath");
   if (session == null)
    throw new ArgumentNullException("session");
   // The entry is read once more so that its current lock token and id can be used in the If
   // header.
   return SendMoveRequest(existingEntryId, newPath, flag, session);
  }

  /// <summary>
  /// Migrates an entry to a different volume.
  /// </summary>
  /// <param name="entryId">The entry id of the entry to be migrated</param>
  /// <param name="destVol">The name of the destination volume</param>
  /// <param name="depth">The depth of the migration.</param>
  /// <param name="session">The session object for the call.</param>
  public static void Migrate(int entryId, string destVol, EntryDepth depth, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (string.IsNullOrEmpty(destVol))
    throw new ArgumentException("The destination volume cannot be empty.", "destVol");
   if (session == null)
    throw new ArgumentNullException("session");
   SendMigrateRequest(GetUri(entryId), destVol, null, depth, false, session);
  }

  /// <summary>
  /// Migrates an entry to a different volume.
  /// </summary>
  /// <param name="entryPath">The path of the entry to be migrated</param>
  /// <param name="destVol">The name of the destination volume</param>
  /// <param name="depth">The depth of the migration.</param>
  /// <param name="session">The session object for the call.</param>
  public static void Migrate(string entryPath, string destVol, EntryDepth depth, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "entryPath");
   if (string.IsNullOrEmpty(destVol))
    throw new ArgumentException("The destination volume cannot be empty.", "destVol");
   if (session == null)
    throw new ArgumentNullException("session");
   SendMigrateRequest(GetUri(entryPath), destVol, null, depth, false, session);
  }

  /// <summary>
  /// Starts the migration an entry and returns a LongOperation.
  /// </summary>
  /// <param name="entryId">The entry id of the entry to be migrated</param>
  /// <param name="destVol">The name of the destination volume</param>
  /// <param name="depth">The depth of the migration.</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation</returns>
  public static LongOperation MigrateAsync(int entryId, string destVol, EntryDepth depth, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (string.IsNullOrEmpty(destVol))
    throw new ArgumentException("The destination volume cannot be empty.", "destVol");
   if (session == null)
    throw new ArgumentNullException("session");
   return SendMigrateRequest(GetUri(entryId), destVol, null, depth, true, session);
  }

  /// <summary>
  /// Starts the migration an entry and returns a LongOperation.
  /// </summary>
  /// <param name="entryPath">The path of the entry to be migrated</param>
  /// <param name="destVol">The name of the destination volume</param>
  /// <param name="depth">The depth of the migration.</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the status of the operation</returns>
  public static LongOperation MigrateAsync(string entryPath, string destVol, EntryDepth depth, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "entryPath");
   if (string.IsNullOrEmpty(destVol))
    throw new ArgumentException("The destination volume cannot be empty.", "destVol");
   if (session == null)
    throw new ArgumentNullException("session");
   return SendMigrateRequest(GetUri(entryPath), destVol, null, depth, true, session);
  }

  /// <summary>
  /// Gets the tags that are assigned to the entry
  /// </summary>
  /// <param name="entryId">the entry id of the entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>a collection containing the tags assigned to the specified entry</returns>
  public static EntryTagCollection GetAssignedTags(int entryId, Session session)
  {
   // This overload throws ArgumentException, while the others throw ArgumentOutOfRangeException
   // for the same bad id.
   if (entryId < 1)
    throw new ArgumentException("New object cannot support this operation!");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetAssignTagByEntry(GetUri(entryId), session);
  }

  /// <summary>
  /// Gets the tags that are assigned to the entry
  /// </summary>
  /// <param name="path">the path of the entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>a collection containing the tags assigned to the specified entry</returns>
  public static EntryTagCollection GetAssignedTags(string path, Session session)
  {
   if (path == null || !path.StartsWith("\\"))
    throw new System.ArgumentException("Entry path is invalid.", "path");
   if (session == null)
    throw new ArgumentNullException("session");
   return GetAssignTagByEntry(GetUri(path), session);
  }

  /// <summary>
  ///  Unlock an entry.
  /// </summary>
  /// <param name="entryId">The entry id of the entry to be unlocked.</param>
  /// <param name="lockToken">The lock token</param>
  /// <param name="session">The session object for the call.</param>
  public static void Unlock(int entryId, string lockToken, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (string.IsNullOrEmpty(lockToken))
    throw new ArgumentNullException("lockToken");
   if (session == null)
    throw new ArgumentNullException("session");
   using (var httpRequest = session.CreateRequest(new HttpUrl("/+LF/entry/" + entryId.ToString(CultureInfo.InvariantCulture))))
   {
    httpRequest.Method = "UNLOCK";
    // Depth 0 and an infinite timeout go with the lock token. Only the token matters for UNLOCK,
    // but the server receives all three.
    httpRequest.Headers.Add("Lock-Token", ProtocolUtil.GetLockTokenHeader(lockToken));
    httpRequest.Headers.Add("Depth", "0");
    httpRequest.Headers.Add("Timeout", "Infinite");
    
    using(var result = session.SendRequest(httpRequest))
    {
     if (result.StatusCode != HttpStatusCode.NoContent)
     {
      // A status other than NoContent is an error unless the server code is 9240.
      var obnevioErrorCode = ProtocolUtil.DecodeErrorCode(result.GetResponseHeader("X-LF-ErrorCode"));
      // This is no error. It simply means the entry has already been unlocked.
      if (obnevioErrorCode != ObnevioResource.LFCR_E_LOCK_NOT_FOUND)
       throw ProtocolUtil.DecodeError(result);
     }
    }
   }
  }

  /// <summary>
  /// Get the access control list of the entry.
  /// 
  /// GetAccessControl will retrieve the DACL for the specified entry, but not the SACL. 
  /// ACLs are not available for new or opaque objects. The caller may need AdministerSecurity 
  /// permission to read the DACL of some entries.
  /// </summary>
  /// <param name="entryId">The entry id of the entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>An object that describes the specific entry's access control and audit rules</returns>
  public static EntrySecurity GetAccessControl(int entryId, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (session == null)
    throw new ArgumentNullException("session");
   var retVal = new EntrySecurity();
   ObnevioObjectSecurity.GetSecurityFromServer(retVal, GetUri(entryId), LFRightsSections.Common, session);
   return retVal;
  }

  /// <summary>
  /// Get the access control list of the entry.
  /// 
  /// GetAccessControl will retrieve the DACL for the specified entry, but not the SACL. 
  /// ACLs are not available for new or opaque objects. The caller may need AdministerSecurity 
  /// permission to read the DACL of some entries.
  /// </summary>
  /// <param name="entryPath">The path to the entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>An object that describes the specific entry's access control and audit rules</returns>
  public static EntrySecurity GetAccessControl(string entryPath, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\", StringComparison.Ordinal))
    throw new ArgumentException("Entry name is invalid.", "entryPath");
   if (session == null)
    throw new ArgumentNullException("session");
   var retVal = new EntrySecurity();
   ObnevioObjectSecurity.GetSecurityFromServer(retVal, GetUri(entryPath), LFRightsSections.Common, session);
   return retVal;
  }

  /// <summary>
  /// Gets the permission the current user has for the entry.
  /// </summary>
  /// <param name="entryId">The entry id of the entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The effective rights of the user represented as <see cref="EntryRights"/></returns>
  public static EntryRights GetEffectiveRights(int entryId, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (session == null)
    throw new ArgumentNullException("session");
   var retVal = new EntrySecurity();
   ObnevioObjectSecurity.GetSecurityFromServer(retVal, GetUri(entryId), LFRightsSections.CurrentUserRights, session);
   return retVal.EffectiveRights;
  }

  /// <summary>
  /// Gets the permission the current user has for the entry.
  /// </summary>
  /// <param name="entryPath">The entry path of the entry</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The effective rights of the user represented as <see cref="EntryRights"/></returns>
  public static EntryRights GetEffectiveRights(string entryPath, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\", StringComparison.Ordinal))
    throw new ArgumentException("Entry name is invalid.", "entryPath");
   if (session == null)
    throw new ArgumentNullException("session");
   var retVal = new EntrySecurity();
   ObnevioObjectSecurity.GetSecurityFromServer(retVal, GetUri(entryPath), LFRightsSections.CurrentUserRights, session);
   return retVal.EffectiveRights;
  }

  /// <summary>
  /// Gets the permission another account has for an entry.
  /// </summary>
  /// <param name="entryId">The entry id of the entry</param>
  /// <param name="ident">The security identifier of the account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The effective rights of the account represented as <see cref="EntryRights"/></returns>
  public static EntryRights GetEffectiveRights(int entryId, IdentityReference ident, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (ident == null)
    throw new ArgumentNullException("ident");
   if (session == null)
    throw new ArgumentNullException("session");
   // The translation throws if the identity cannot be mapped to a SID.
   var sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
   return GetEffectiveRights(entryId, new AccountReference(sid, session), session);
  }

  /// <summary>
  /// Gets the permission another account has for an entry.
  /// </summary>
  /// <param name="entryId">The entry id of the entry</param>
  /// <param name="lfAcct">The Obnevio account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The effective rights of the account represented as <see cref="EntryRights"/></returns>
  public static EntryRights GetEffectiveRights(int entryId, AccountReference lfAcct, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (lfAcct == null)
    throw new ArgumentNullException("lfAcct");
   if (session == null)
    throw new ArgumentNullException("session");
   var entry = new EntrySecurity();
   // false asks for the effective rights. The GetAclDisplayRights overloads pass true to get the
   // rights shown in the ACL editor instead.
   return (EntryRights)ObnevioObjectSecurity.GetOtherTrusteeRights(entry, GetUri(entryId), lfAcct, false, session);
  }

  /// <summary>
  /// Gets the permission another account has for an entry.
  /// </summary>
  /// <param name="entryPath">the entry path of the entry</param>
  /// <param name="ident">The security identifier of the account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The effective rights of the account represented as <see cref="EntryRights"/></returns>
  public static EntryRights GetEffectiveRights(string entryPath, IdentityReference ident, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\"))
    throw new System.ArgumentException("Entry path is invalid.", "entryPath");
   if (ident == null)
    throw new ArgumentNullException("ident");
   if (session == null)
    throw new ArgumentNullException("session");
   var sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
   return GetEffectiveRights(entryPath, new AccountReference(sid, session), session);
  }

  /// <summary>
  /// Gets the permission another account has for an entry.
  /// </summary>
  /// <param name="entryPath">the entry path of the entry</param>
  /// <param name="lfAcct">The Obnevio account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The effective rights of the account represented as <see cref="EntryRights"/></returns>
  public static EntryRights GetEffectiveRights(string entryPath, AccountReference lfAcct, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "entryPath");
   if (lfAcct == null)
    throw new ArgumentNullException("lfAcct");
   if (session == null)
    throw new ArgumentNullException("session");
   var entry = new EntrySecurity();
   return (EntryRights)ObnevioObjectSecurity.GetOtherTrusteeRights(entry, GetUri(entryPath), lfAcct, false, session);
  }

  /// <summary>
  /// Gets the permission this account entry on the ACL editor for an entry.
  /// </summary>
  /// <param name="entryId">The entry id of the entry</param>
  /// <param name="lfAcct">The Obnevio account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The rights this account entry has been granted or denied in the ACL editor for this entry</returns>
  public static EntryRights GetAclDisplayRights(int entryId, AccountReference lfAcct, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (lfAcct == null)
    throw new ArgumentNullException("lfAcct");
   if (session == null)
    throw new ArgumentNullException("session");
   var entry = new EntrySecurity();
   return (EntryRights)ObnevioObjectSecurity.GetOtherTrusteeRights(entry, GetUri(entryId), lfAcct, true, session);
  }

  /// <summary>
  /// Gets the permission this account entry on the ACL editor for an entry.
  /// </summary>
  /// <param name="entryId">The entry id of the entry</param>
  /// <param name="ident">The security identifier of the account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The rights this account entry has been granted or denied in the ACL editor for this entry</returns>
  public static EntryRights GetAclDisplayRights(int entryId, IdentityReference ident, Session session)
  {
   if (entryId < 1)
    throw new ArgumentOutOfRangeException("entryId");
   if (ident == null)
    throw new ArgumentNullException("ident");
   if (session == null)
    throw new ArgumentNullException("session");
   var sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
   return GetAclDisplayRights(entryId, new AccountReference(sid, session), session);
  }

  /// <summary>
  /// Gets the permission this account entry on the ACL editor for an entry.
  /// </summary>
  /// <param name="entryPath">The entry path of the entry</param>
  /// <param name="lfAcct">The Obnevio account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The rights this account entry has been granted or denied in the ACL editor for this entry</returns>
  public static EntryRights GetAclDisplayRights(string entryPath, AccountReference lfAcct, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\"))
    throw new ArgumentException("Entry path is invalid.", "entryPath");
   if (lfAcct == null)
    throw new ArgumentNullException("lfAcct");
   if (session == null)
    throw new ArgumentNullException("session");
   var entry = new EntrySecurity();
   return (EntryRights)ObnevioObjectSecurity.GetOtherTrusteeRights(entry, GetUri(entryPath), lfAcct, true, session);
  }

  /// <summary>
  /// Gets the permission this account entry on the ACL editor for an entry.
  /// </summary>
  /// <param name="entryPath">The entry path of the entry</param>
  /// <param name="ident">The security identifier of the account to check</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>The rights this account entry has been granted or denied in the ACL editor for this entry</returns>
  public static EntryRights GetAclDisplayRights(string entryPath, IdentityReference ident, Session session)
  {
   if (entryPath == null || !entryPath.StartsWith("\\", StringComparison.Ordinal))
    throw new ArgumentException("Entry path is invalid.", "entryPath");
   if (ident == null)
    throw new ArgumentNullException("ident");
   if (session == null)
    throw new ArgumentNullException("session");
   var sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
   return GetAclDisplayRights(entryPath, new AccountReference(sid, session), session);
  }

  #endregion

  #region internal calls

  /// <summary>
  /// Saves the EntryInfo object to the server.
  /// </summary>
  /// <param name="info">the EntryInfo object</param>
  /// <param name="url">the URL to which the request will be sent</param>
  /// <param name="locktoken">the locktoken of the entry</param>
  /// <param name="session">The session object for the call.</param>
  internal static MultiStatusException SaveToServer(EntryInfo info, HttpUrl url, string locktoken, Session session)
  {
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "PROPPATCH";
    httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
    // "F" asks the server to replace field values rather than keep old ones alongside the new
    // ones.
    httpRequest.Headers.Add("X-LF-KeepOldValues", "F");
    if (!String.IsNullOrEmpty(locktoken))
     httpRequest.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(locktoken));
    var reqStream = httpRequest.GetRequestStream();
    var writer = XmlWriter.Create(reqStream);
    info.WritePropertiesToXml(writer);
    // The writer must be closed before sending so the buffered XML reaches the request stream.
    writer.Close();

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != (HttpStatusCode)207)
      throw ProtocolUtil.DecodeError(httpResponse);
     if (httpResponse.ContentLength == 0)
      throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
     // A multistatus reply may still carry per-property failures. These are returned to the caller
     // rather than thrown.
     return ProtocolUtil.DecodeMultiStatusError(httpResponse);
    }
   }
  }

  /// <summary>
  /// Deletes an entry from the server, possibly with a LongOperation.
  /// </summary>
  /// <param name="url">the lftp url to which the request will be sent</param>
  /// <param name="lck">the <see cref="EntryLock"/> of the entry</param>
  /// <param name="useLongOperation">whether or not to use a LongOperation</param>
  /// <param name="session">The session object for the call. This is used to identify the server.</param>
  internal static LongOperation DeleteFromServer(HttpUrl url, EntryLock lck, bool useLongOperation, Session session)
  {
   // A null lock means no If header is sent.
   return DeleteFromServer(url, lck == null ? null : lck.LockToken, useLongOperation, session);
  }

  /// <summary>
  /// Deletes an entry from the server, possibly with a LongOperation.
  /// </summary>
  /// <param name="url">the lftp url to which the request will be sent</param>
  /// <param name="lockToken">the locktoken of the entry to delete</param>
  /// <param name="useLongOperation">whether or not to use a LongOperation</param>
  /// <param name="session">The session object for the call. This is used to identify the server.</param>
  /// <returns></returns>
  internal static LongOperation DeleteFromServer(HttpUrl url, string lockToken, bool useLongOperation, Session session)
  {
   var opId = Guid.Empty;
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "DELETE";
    if (!string.IsNullOrEmpty(lockToken))
     httpRequest.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
    if (useLongOperation)
     httpRequest.Headers.Add("X-LF-LongOperation", "T");

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     // For a delete, a multistatus reply passes through CheckMultiStatusError and NoContent counts
     // as success. Every other status throws.
     if (httpResponse.StatusCode == (HttpStatusCode)207)
     {
      // There may have been an error in a child entry.
      ProtocolUtil.CheckMultiStatusError(httpResponse);
     }
     else if (httpResponse.StatusCode != HttpStatusCode.NoContent)
      throw ProtocolUtil.DecodeError(httpResponse);
     var strOpId = httpResponse.GetResponseHeader("X-LF-OperationID");
     if (strOpId != null)
      opId = new Guid(strOpId);
    }
   }
   // A synchronous delete returns null. An async delete returns a LongOperation even if no
   // X-LF-OperationID header came back, in which case it holds Guid.Empty.
   if (!useLongOperation)
    return null;
   return new LongOperation(opId, session);
  }

  /// <summary>
  /// Sends a request to the Obnevio server to copy the entry indicated by url to newPath.
  /// </summary>
  /// <param name="url">the path of the entry to copy</param>
  /// <param name="newPath">the path of the new entry</param>
  /// <param name="targetVol">the name of the volume that the new entry will be transferred to</param>
  /// <param name="flag">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="id">the entry id of the new entry</param>
  /// <param name="useLongOperation">a boolean value specifying whether or not to use a LongOperation</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server.</param>
  internal static LongOperation SendCopyRequest(HttpUrl url, HttpUrl newPath, string targetVol, EntryNameOption flag, out int id, bool useLongOperation, Session session)
  {
   // The real path is discarded here, because these callers only want the id.
   string dummy;
   return SendCopyRequest(url, newPath, targetVol, flag, out id, useLongOperation, null, out dummy, session);
  }

  /// <summary>
  /// Sends a request to the Obnevio server to copy the entry indicated by url to newPath.
  /// </summary>
  /// <param name="url">the path of the entry to copy</param>
  /// <param name="newPath">the path of the new entry</param>
  /// <param name="targetVol">the name of the volume that the new entry will be transferred to</param>
  /// <param name="flag">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="id">the entry id of the new entry</param>
  /// <param name="useLongOperation">a boolean value specifying whether or not to use a LongOperation</param>
  /// <param name="path">the path of the new entry</param>
  /// <param name="realPath">Outputs the real path of the newly created entry</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server.</param>
  /// <returns></returns>
  internal static LongOperation SendCopyRequest(HttpUrl url, HttpUrl newPath, string targetVol, EntryNameOption flag, out int id, bool useLongOperation, string path, out string realPath, Session session)
  {
   id = 0;
   var opId = Guid.Empty;

   // Figure out which lock to use in the If: header.
   EntryInfo destInfo = null;
   // With Overwrite set, the destination is looked up first so its lock token can go in the If
   // header. A missing destination is normal and leaves destInfo null, so no destination lock is
   // sent.
   if ((flag & EntryNameOption.Overwrite) != 0)
   {
    try
    {
     destInfo = GetFromServer(newPath, -1, session);
    }
    catch (ObjectNotFoundException) { }
   }
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "COPY";

    httpRequest.Headers.Add("Destination", newPath.ToUrlString());
    httpRequest.Headers.Add("Overwrite", (flag & EntryNameOption.Overwrite) != 0 ? "T" : "F");
    httpRequest.Headers.Add("X-LF-Autorename", (flag & EntryNameOption.AutoRename) != 0 ? "T" : "F");
    if ((flag & EntryNameOption.EnableTokenSubstitution) != 0)
     httpRequest.Headers.Add("X-LF-Substitute-Tokens", "T");
    if (!String.IsNullOrEmpty(targetVol))
     httpRequest.Headers.Add("X-LF-Volume", targetVol);
    if ((flag & (EntryNameOption.IncludeAcls | EntryNameOption.FoldersOnly)) != 0)
    {
     string options = "";
     if ((flag & EntryNameOption.IncludeAcls) != 0)
      options += "IncludeACLs";
     if ((flag & EntryNameOption.FoldersOnly) != 0)
     {
      if (options.Length > 0)
       options += ", ";
      options += "FoldersOnly";
     }
     httpRequest.Headers.Add("X-LF-CopyEntryOptions", options);
    }
    if (useLongOperation)
     httpRequest.Headers.Add("X-LF-LongOperation", "T");
    if (destInfo != null && !String.IsNullOrEmpty(destInfo.LockToken))
    {
     // The tagged If form names the destination entry by id so the server applies the token to
     // that resource and not to the copy source.
     var ifHeader = "</+LF/entry/" + destInfo.Id.ToString(CultureInfo.InvariantCulture) + "> " + ProtocolUtil.GetUntaggedIfToken(destInfo.LockToken);
     httpRequest.Headers.Add("If", ifHeader);
    }

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     // On a copy, a multistatus reply always ends in an exception. The status of the first
     // response element is turned into an error, and a body with no response or no status counts
     // as malformed.
     if (httpResponse.StatusCode == (HttpStatusCode)207)
     {
      // There may have been an error in a child entry. The status code has already been decoded,
      // so we can throw the exception.
      if (httpResponse.ContentLength == 0)
       throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
      var reader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
      if (reader.ReadToFollowing("response", XmlUtil.DavNamespace))
      {
       if (!reader.ReadToDescendant("status", XmlUtil.DavNamespace))
        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
       var status = ProtocolUtil.DecodeStatus(reader.ReadString());
       throw ProtocolUtil.DecodeError(status);
      }
      else
       throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
     }
     // Created, NoContent and OK are the only successes. Any other status is decoded into a server
     // error.
     if (httpResponse.StatusCode != HttpStatusCode.Created && httpResponse.StatusCode != HttpStatusCode.NoContent &&
        (httpResponse.StatusCode != HttpStatusCode.OK))
      throw ProtocolUtil.DecodeError(httpResponse);
     var sid = httpResponse.GetResponseHeader("X-LF-ID");
     if (sid != null)
      id = Int32.Parse(sid, NumberStyles.Integer, CultureInfo.InvariantCulture);
     var sOp = httpResponse.GetResponseHeader("X-LF-OperationID");
     if (sOp != null)
      opId = new Guid(sOp);
     var realName = httpResponse.GetResponseHeader("X-LF-Realname"); // this may be null!
     // When the server gives no real name, the path the caller asked for is reported. The non-path
     // overloads pass null here, so realPath is null for them.
     realPath = string.IsNullOrEmpty(realName) ? path : EntryPath.ConvertFromUrl(realName);
    }
   }
   // The operation id is read even on synchronous calls, but a LongOperation is built only when
   // one was requested. If the header is absent, it tracks Guid.Empty.
   if (!useLongOperation)
    return null;
   return new LongOperation(opId, session);
  }

  /// <summary>
  /// Sends a request to the Obnevio Server to move the entry indicated by url to the entry specified by newPath.
  /// </summary>
  /// <param name="entryId">the entry id of the entry to move</param>
  /// <param name="destPath">the path of the new entry</param>
  /// <param name="flag">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  /// <returns>
  /// returns the full path to the new entry
  /// </returns>
  internal static string SendMoveRequest(int entryId, string destPath, EntryNameOption flag, Session session)
  {
   // This costs an extra round trip. A missing source entry fails here, before any MOVE is sent.
   var entryInfo = GetEntryInfo(entryId, session);
   return SendMoveRequest(entryInfo, destPath, flag, session);
  }

  /// <summary>
  /// Sends a request to the Obnevio Server to move the entry indicated by url to the entry specified by newPath.
  /// </summary>
  /// <param name="entry">the entry to move</param>
  /// <param name="destPath">the path of the new entry</param>
  /// <param name="flag">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  /// <returns>
  /// returns the name of the entry
  /// </returns>
  internal static string SendMoveRequest(EntryInfo entry, string destPath, EntryNameOption flag, Session session)
  {
   var realPath = destPath;

   EntryInfo destInfo = null;
   // As with copy, with Overwrite the destination's lock is fetched so that a locked destination
   // can still be replaced. A missing destination is ignored.
   if ((flag & EntryNameOption.Overwrite) != 0)
   {
    try
    {
     destInfo = GetEntryInfo(destPath, session);
    }
    catch (ObjectNotFoundException) { }
   }
   using (var httpRequest = session.CreateRequest(entry.GetUri()))
   {
    httpRequest.Method = "MOVE";

    httpRequest.Headers.Add("Destination", GetUri(destPath).ToUrlString());
    httpRequest.Headers.Add("Overwrite", (flag & EntryNameOption.Overwrite) != 0 ? "T" : "F");
    httpRequest.Headers.Add("X-LF-Autorename", (flag & EntryNameOption.AutoRename) != 0 ? "T" : "F");
    if ((flag & EntryNameOption.EnableTokenSubstitution) != 0)
     httpRequest.Headers.Add("X-LF-Substitute-Tokens", "T");

    // The source and destination tagged tokens are joined with no separator. For example, source
    // id 12 and destination id 40 give "</+LF/entry/12> <token-a></+LF/entry/40> <token-b>", in
    // the form GetUntaggedIfToken returns. When neither entry is locked, an empty If header is
    // still added.
    var lockTokens = ""; //a string concatenating the If: header.
    //the If: header contains the locktoken of the source entry and the destination entry
    if (!String.IsNullOrEmpty(entry.LockToken))
    {
     lockTokens = "</+LF/entry/" + entry.Id.ToString(CultureInfo.InvariantCulture) + "> " + ProtocolUtil.GetUntaggedIfToken(entry.LockToken);
    }
    if (destInfo != null && !String.IsNullOrEmpty(destInfo.LockToken))
    {
     lockTokens += "</+LF/entry/" + destInfo.Id.ToString(CultureInfo.InvariantCulture) + "> " + ProtocolUtil.GetUntaggedIfToken(destInfo.LockToken);
    }
    httpRequest.Headers.Add("If", lockTokens);

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode == HttpStatusCode.Created || httpResponse.StatusCode == HttpStatusCode.NoContent)
     {
      // A real name from the server wins. Without it, only token substitution or auto-rename can
      // have changed the name, so only then is the entry refreshed to read its new path.
      var respUri = httpResponse.GetResponseHeader("X-LF-Realname");
      if (respUri != null)
       realPath = EntryPath.ConvertFromUrl(respUri);
      else if ((flag & EntryNameOption.EnableTokenSubstitution) == EntryNameOption.EnableTokenSubstitution ||
         (flag & EntryNameOption.AutoRename) == EntryNameOption.AutoRename)
       // it is possible token substitution changed the name, so we need to refresh the entry to see the new name
       // it is also possible that auto rename changed the name, so we need to refresh the entry to see the new name
      {
       entry.Refresh(false);
       realPath = entry.Path;
      }
      return realPath;
     }
     // A multistatus reply that CheckMultiStatusError does not throw on falls through and returns
     // the requested destination path unchanged.
     if (httpResponse.StatusCode == (HttpStatusCode)207)
     {
      // There may have been an error in a child entry.
      ProtocolUtil.CheckMultiStatusError(httpResponse);
     }
     else
      throw ProtocolUtil.DecodeError(httpResponse);
    }
   }
   return realPath;
  }

  /// <summary>
  /// Migrates an entry to a different volume on the Obnevio Server.
  /// </summary>
  /// <param name="url">URL of the entry to migrate</param>
  /// <param name="volumeName">Name of the destination volume</param>
  /// <param name="lockToken">Lock token of the entry to be migrated, or null</param>
  /// <param name="depth">Depth of the migration</param>
  /// <param name="longOperation">Whether or not to use a LongOperation</param>
  /// <param name="session">The session object for the call.</param>
  /// <returns>A <see cref="LongOperation"/> object used to track the migration if longOperation is true.</returns>
  internal static LongOperation SendMigrateRequest(HttpUrl url, string volumeName, string lockToken, EntryDepth depth, bool longOperation, Session session)
  {
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "XMIGRATE";
    if (!string.IsNullOrEmpty(lockToken))
     httpRequest.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
    // The three depths map to "0", "1" and "infinite". Any other value throws before the request
    // is sent.
    httpRequest.Headers.Add("Depth", EntryDepthToString(depth));
    httpRequest.Headers.Add("X-LF-Volume", volumeName);
    // Unlike the other calls, migrate always sends this header and says "F" for a synchronous
    // request.
    httpRequest.Headers.Add("X-LF-LongOperation", longOperation ? "T" : "F");

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.OK)
      throw ProtocolUtil.DecodeError(httpResponse);
     // The migrate reply carries no operation id unless a long operation was started, so null is
     // returned in that case.
     if (httpResponse.Headers.ContainsKey("X-LF-OperationID"))
      return new LongOperation(new Guid(httpResponse.Headers["X-LF-OperationID"]), session);
     return null;
    }
   }
  }

  /// <summary>
  /// Gets an EntryInfo object from the server.
  /// </summary>
  /// <param name="url">the URL for the request</param>
  /// <param name="type">0 to allow <see cref="ShortcutInfo"/>, 1 for the target, 2 for another <see cref="EntryInfo"/>.</param>
  /// <param name="session">The session to use for this object.</param>
  /// <returns>The entry. The returned object may be an instance of <see cref="ShortcutInfo"/> or <see cref="FolderInfo"/>.</returns>
  internal static EntryInfo GetFromServer(HttpUrl url, int type, Session session)
  {
   EntryInfo info = null;
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "XREPORT";
    httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
    // The report and list format versions are offered in order of preference, and EntryListReader
    // must understand whichever one the server picks.
    httpRequest.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");

    // The type argument has three meanings here. 0 adds "Depth: 0". 1 asks the report to leave the
    // shortcut and resolve to its target. Any other value, such as the -1 the GetEntryInfo
    // overloads pass, sends neither.
    bool leaveShortcut = false;
    if (type == 0)
     httpRequest.Headers.Add("Depth", "0");
    else if (type == 1)
     leaveShortcut = true;

    var reqStream = httpRequest.GetRequestStream();
    var writer = XmlWriter.Create(reqStream);
    EntryInfo.PrepareReportXml(writer, leaveShortcut);
    writer.Close();

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.OK)
      throw ProtocolUtil.DecodeError(httpResponse);
     if (httpResponse.ContentLength == 0)
      throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
     List<List<ColumnValue>> rows;
     using (var listReader = new EntryListReader(httpResponse.GetResponseStream()))
     {
      if (!listReader.Parse())
       throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
      rows = listReader.GetValues();
     }
     // Only the first row is used. If the parsed list is empty, indexing it throws instead of
     // returning null.
     EntryInfo.FromReportValues(rows[0], ref info, session);
    }
   }
   return info;
  }

  /// <summary>
  /// Saves a document or folder to the server
  /// </summary>
  /// <param name="info">a document or folder object</param>
  /// <param name="options">the behaviors of the copy operation when there is a name conflict</param>
  internal static void MakeDocFolderWithLock(EntryInfo info, EntryNameOption options)
  {
   // The EntryLock is created only for its effect on info, and the object is discarded. Saving and
   // then refreshing must come after it so the saved state and the new lock token are read back.
   new EntryLock(info, options);
   if (info.IsModified)
    info.Save();
   // Refresh runs even when nothing was saved, because only the server knows the lock token just
   // granted.
   info.Refresh(false); // we need the new lock token, if any
  }

  /// <summary>
  /// Makes a document or folder.
  /// </summary>
  /// <param name="path">Thei path to the new document or folder</param>
  /// <param name="volumeName">The name of the volume, under which the document or folder will be created</param>
  /// <param name="entryType">Specifies whether a document of a folder will be created</param>
  /// <param name="lockToken">A valid server lock token, or an empty string</param>
  /// <param name="options">The options during the creation of the document or folder</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  /// <returns>Entry Id of the newly created document or folder</returns>
  internal static int MakeDocFolder(string path, string volumeName, EntryType entryType, string lockToken, EntryNameOption options, Session session)
  {
   using (var httpRequest = session.CreateRequest(GetUri(path)))
   {
    if (entryType == EntryType.Document)
    {
     httpRequest.Method = "PUT";
    }
    else if (entryType == EntryType.Folder)
    {
     httpRequest.Method = "MKCOL";
    }
    else
     throw new NotSupportedException("entryType");


    httpRequest.Headers.Add("X-LF-Autorename", (options & EntryNameOption.AutoRename) != 0 ? "T" : "F");
    // Substitution is the server default, so a header is sent only to turn it off. The same
    // applies in DoMakeRecordSeries and MakeShortcut.
    if ((options & EntryNameOption.EnableTokenSubstitution) == 0)
     httpRequest.Headers.Add("X-LF-Substitute-Tokens", "F");
    if (entryType == EntryType.Folder)
     httpRequest.Headers.Add("X-LF-CreateEntry", "folder");
    else
     httpRequest.Headers.Add("X-LF-CreateEntry", "document");
    // With HeaderOnly, the PUT creates only the entry without content. A reply without X-LF-ID is
    // treated as malformed, because the caller needs the new id.
    httpRequest.Headers.Add("X-LF-HeaderOnly", "T");
    if (!String.IsNullOrEmpty(volumeName))
     httpRequest.Headers.Add("X-LF-Volume", volumeName);
    if (!String.IsNullOrEmpty(lockToken))
     httpRequest.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.Created && httpResponse.StatusCode != HttpStatusCode.OK)
      throw ProtocolUtil.DecodeError(httpResponse);
     var entryId = httpResponse.GetResponseHeader("X-LF-ID");
     if(!string.IsNullOrEmpty(entryId))
      return Int32.Parse(entryId, NumberStyles.Integer, CultureInfo.InvariantCulture);
     // Reached only when the success status had an empty or missing id header.
     throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
    }
   }
  }

  /// <summary>
  /// Creates a record series with the RecordSeriesInfo object on the specified path
  /// </summary>
  /// <param name="path">the path for the record series</param>
  /// <param name="info">the RecordseriesInfo object</param>
  /// <param name="options">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  /// <returns>always zero</returns>
  internal static int DoMakeRecordSeries(string path, EntryInfo info, EntryNameOption options, Session session)
  {
   var url = new HttpUrl(new EntryPath(path));
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "XLFMKSERIES";
    httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
    // Record series creation has no Autorename default header. "T" is sent only when auto-rename
    // is requested, although MakeRecordSeries rejects that option before calling this method.
    if ((options & EntryNameOption.EnableTokenSubstitution) == 0)
     httpRequest.Headers.Add("X-LF-Substitute-Tokens", "F");
    if ((options & EntryNameOption.AutoRename) == EntryNameOption.AutoRename)
     httpRequest.Headers.Add("X-LF-AutoRename", "T");

    var reqStream = httpRequest.GetRequestStream();
    using (var writer = XmlWriter.Create(reqStream))
    {
     // The element is never explicitly ended. Disposing the writer closes it, so the body is a
     // single self-closing newseries element with a code attribute.
     writer.WriteStartElement("LF", "newseries", XmlUtil.LfNamespace);
     writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
     writer.WriteAttributeString("code", info.code_);
    }

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.NoContent && httpResponse.StatusCode != HttpStatusCode.Created)
      throw ProtocolUtil.DecodeError(httpResponse);
     var sid = httpResponse.GetResponseHeader("X-LF-ID");
     if (sid != null)
      info.Id = Int32.Parse(sid, NumberStyles.Integer, CultureInfo.InvariantCulture);
     // The result is always 0. The new id is stored on info when the server returns one.
     return 0;
    }
   }
  }

  /// <summary>
  /// Makes a record series with the RecordSeriesInfo object on the specified path
  /// </summary>
  /// <param name="path">the path of the record series</param>
  /// <param name="info">the RecordSeriesInfo object</param>
  /// <param name="options">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  internal static void MakeRecordSeries(string path, EntryInfo info, EntryNameOption options, Session session)
  {
   // A record series may not be auto-renamed, so this is checked before any request is sent.
   if ((options & EntryNameOption.AutoRename) != 0)
    throw new NotSupportedException("A record series cannot be created with auto rename option.");
   // The copy gets the session, but the request itself is built from the original info.
   var recInfo = new RecordSeriesInfo((RecordSeriesInfo)info);
      recInfo.mySession = session;
   DoMakeRecordSeries(path, info, options, session);
  }

  /// <summary>
  /// Makes a shortcut with the ShortcutInfo object on the specified path
  /// </summary>
  /// <param name="path">the path of the shortcut</param>
  /// <param name="info">the ShortcutInfo object</param>
  /// <param name="options">the behaviors of the copy operation when there is a name conflict</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  internal static void MakeShortcut(string path, EntryInfo info, EntryNameOption options, Session session)
  {
   // The cast throws InvalidCastException if info is not a ShortcutInfo.
   ShortcutInfo link = (ShortcutInfo)info;
   using (var httpRequest = session.CreateRequest(new HttpUrl(new EntryPath(path))))
   {
    httpRequest.Method = "XMKLINK";
    httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
    httpRequest.Headers.Add("X-LF-Autorename", (options & EntryNameOption.AutoRename) != 0 ? "T" : "F");
    if ((options & EntryNameOption.EnableTokenSubstitution) == 0)
     httpRequest.Headers.Add("X-LF-Substitute-Tokens", "F");

    httpRequest.Headers.Add("X-LF-Target", "/+LF/entry/" + link.TargetId.ToString(CultureInfo.InvariantCulture));
    // A new shortcut must not overwrite an existing entry. An existing one is re-linked in place.
    httpRequest.Headers.Add("Overwrite", (link.IsNew ? "F" : "T"));

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.Created)
      throw ProtocolUtil.DecodeError(httpResponse);
     var sid = httpResponse.GetResponseHeader("X-LF-ID");
     if (sid != null)
      link.Id = Int32.Parse(sid, NumberStyles.Integer, CultureInfo.InvariantCulture);
     var uString = httpResponse.GetResponseHeader("X-LF-UUID");
     if (uString != null && !string.IsNullOrEmpty(uString))
      link.Uuid = new Guid(uString);
     var newname = httpResponse.GetResponseHeader("X-LF-Realname");
     // Without a real name from the server, the requested path is taken as the final path.
     if (newname != null)
      link.Path = EntryPath.ConvertFromUrl(newname);
     else
      link.Path = path;
    }
   }
  }

  /// <summary>
  /// Gets the values of all template fields assigned to a document or folder.
  /// </summary>
  /// <param name="url">The url of the document or folder</param>
  /// <param name="session">The Obnevio Session object</param>
  /// <returns>A collection of field values</returns>
  internal static FieldValueCollection GetFieldValueFromServer(HttpUrl url, Session session)
  {
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "PROPFIND";
    httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
    httpRequest.Headers.Add("Depth", "0");
    var reqStream = httpRequest.GetRequestStream();
    var writer = XmlWriter.Create(reqStream);
    writer.WriteStartElement("D", "propfind", XmlUtil.DavNamespace);
    writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
    // lfprops sits outside D:prop, and pset and psetex inside it. The server reply is read by
    // FieldValueCollection.FromXml.
    writer.WriteElementString("LF", "lfprops", XmlUtil.LfNamespace, null);
    writer.WriteStartElement("D", "prop", XmlUtil.DavNamespace);
    writer.WriteElementString("LF", "pset", XmlUtil.LfNamespace, null);
    writer.WriteElementString("LF", "psetex", XmlUtil.LfNamespace, null);
    writer.WriteEndElement();
    writer.WriteEndElement();
    writer.Close();

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != (HttpStatusCode)207)
      throw ProtocolUtil.DecodeError(httpResponse);
     var fieldReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
     var fvc = new FieldValueCollection();
     fvc.FromXml(fieldReader);
     return fvc;
    }
   }
  }

  /// <summary>
  /// Removes the tag assignment from the entry.
  /// </summary>
  /// <param name="url">The URL of the tag.</param>
  /// <param name="lockToken">The lock token of the entry</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  /// <returns>True if the tag has been removed from the entry</returns>
  internal static bool UnassignTagByEntry(HttpUrl url, string lockToken, Session session)
  {
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "DELETE";
    if (!string.IsNullOrEmpty(lockToken))
     httpRequest.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     // Tag removal accepts only OK. NoContent is treated as an error.
     if(httpResponse.StatusCode != HttpStatusCode.OK)
      throw ProtocolUtil.DecodeError(httpResponse);
    }
   }
   // The result is always true. Every failure throws instead.
   return true;
  }

  /// <summary>
  /// Assigns a tag assignment to an entry.
  /// </summary>
  /// <param name="url">The URL of the tag.</param>
  /// <param name="comment">The comment of the tag assignment</param>
  /// <param name="lockToken">The lock token of the entry</param>
  /// <param name="et">An EntryTag representing the tag to be assigned to the entry</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  internal static void AssignTagByEntry(HttpUrl url, string comment, string lockToken, EntryTag et, Session session)
  {
   using (var httpRequest = session.CreateRequest(url))
   {
    httpRequest.Method = "PUT";
    httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
    if (!string.IsNullOrEmpty(lockToken))
     httpRequest.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));

    var requestStream = httpRequest.GetRequestStream();
    using (var writer = XmlWriter.Create(requestStream))
    {
     EntryTag.ToXml(writer, et);
    }

    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.OK)
      throw ProtocolUtil.DecodeError(httpResponse);
    }
   }
  }

  /// <summary>
  /// Gets all tag assignments from an entry.
  /// </summary>
  /// <param name="url">The URL of the tag.</param>
  /// <param name="session">The Session object. This is used to identify the Obnevio Server</param>
  /// <returns>A collection that contains all tag assignments of the entry</returns>
  internal static EntryTagCollection GetAssignTagByEntry(HttpUrl url, Session session)
  {
   // This changes the caller's url in place. Callers in this file always pass a freshly built url.
   url.InsertQuery("tagid", "all");
   IList<EntryTag> tags = new List<EntryTag>();
   using (var httpRequest = session.CreateRequest(url))
   {
    using (var httpResponse = session.SendRequest(httpRequest))
    {
     if (httpResponse.StatusCode != HttpStatusCode.OK)
      throw ProtocolUtil.DecodeError(httpResponse);
     var reader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
     if (!reader.EOF)
     {
      // The reader may already be positioned on the tags element, and reading forward from there
      // would skip it. So it searches only when it is not already on that element.
      if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != XmlUtil.LfNamespace || reader.LocalName != "tags")
      {
       // not already on the tags element; search for it
       if (!reader.ReadToFollowing("tags", XmlUtil.LfNamespace))
        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
      }

      // Tags are read until FromXml reports no more or the stream ends. An empty body gives an
      // empty collection.
      do
      {
       var tag = new EntryTag();
       if (!EntryTag.FromXml(reader, tag))
        break;
       tags.Add(tag);
      }
      while (!reader.EOF);
     }
     reader.Close();
    }
   }
   return new EntryTagCollection(tags);
  }

  /// <summary>
  /// Makes sure that the entry name is legal.
  /// </summary>
  /// <param name="name">the name of the entry</param>
  /// <returns>whether or not the entry name is valid</returns>
  internal static bool IsValidEntryName(string name)
  {
   if (string.IsNullOrEmpty(name))
    return false;
   // "." and ".." would act as relative path parts rather than names.
   if (name == "." || name == "..")
    return false;
   // Trailing whitespace is rejected, but leading whitespace is allowed.
   if (char.IsWhiteSpace(name[name.Length - 1]))
    return false;
   // A backslash is the path separator, so it cannot appear inside a single name.
   if (name.Any(c => (Char.IsControl(c) || (c == '\\'))))
    return false;
   return true;
  }

  /// <summary>
  /// Converts an <see cref="EntryDepth"/> value to the string value
  /// </summary>
  internal static string EntryDepthToString(EntryDepth depth)
  {
   string entryDepth;
   switch (depth)
   {
    case EntryDepth.Zero:
     entryDepth = "0";
     break;
    case EntryDepth.One:
     entryDepth = "1";
     break;
    case EntryDepth.Infinite:
     entryDepth = "infinite";
     break;
    default:
     // This rejects values cast from integers outside the three defined depths.
     throw new ArgumentException("Invalid EntryDepth value.");
   }
   return entryDepth;
  }

  #endregion

  #region internal utility functions

  /// <summary>
  /// Returns an lftp Uri for the specified path.
  /// </summary>
  /// <param name="path">path to an entry</param>
  /// <param name="entryId">id of an entry</param>
  /// <param name="version">version of an entry; pass a non-positive value to ignore</param>
  /// <returns></returns>
  internal static HttpUrl GetUri(String path, int entryId, int version)
  {
   // An id takes precedence over the path whenever it is positive. The path is used only when
   // entryId is 0 or less.
   if (entryId > 0)
    return GetUri(entryId, version);
   return GetUri(path);
  }

  /// <summary>
  /// Returns an lftp Uri for the specified path.
  /// </summary>
  /// <param name="path">the path to an entry</param>
  internal static HttpUrl GetUri(String path)
  {
   return new HttpUrl(new EntryPath(path));
  }

  /// <summary>
  /// Returns an lftp Uri for the specified entry uuid.
  /// </summary>
  /// <param name="entryUuid">the entryuuid of an entry</param>
  internal static HttpUrl GetUri(Guid entryUuid)
  {
   var retVal = new HttpUrl("/+LF/entry");
   retVal.AddPathComponent(entryUuid);
   return retVal;
  }

  /// <summary>
  /// Returns an lftp Uri for the specified entry id.
  /// </summary>
  /// <param name="entryId">the entryid of an entry</param>
  internal static HttpUrl GetUri(int entryId)
  {
   var retVal = new HttpUrl("/+LF/entry");
   retVal.AddPathComponent(entryId);
   return retVal;
  }

  /// <summary>
  /// Returns an lftp Uri for the specified entry id.
  /// </summary>
  /// <param name="entryId">The entryid of an entry</param>
  /// <param name="version">The version number of the entry. If non-positive, the latest version is returned.</param>
  internal static HttpUrl GetUri(int entryId, int version)
  {
   HttpUrl retVal;
   // For example, (7, 0) gives /+LF/entry/7, and (7, 3) gives /+LF/version/7/3.
   if (version <= 0)
   {
    // if the version is zero or less, do not specify version
    retVal = new HttpUrl("/+LF/entry");
    retVal.AddPathComponent(entryId);
   }
   else
   {
    retVal = new HttpUrl("/+LF/version");
    retVal.AddPathComponent(entryId);
    retVal.AddPathComponent(version);
   }
   return retVal;
  }

  #endregion
 }
}
