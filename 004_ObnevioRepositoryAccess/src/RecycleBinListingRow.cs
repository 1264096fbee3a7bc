using System;
using System.Globalization;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
   /// <summary>
   /// Represents a row in deleted entries listing.
   /// </summary>
   [Serializable()]
   public class RecycleBinListingRow
   {
      /// <summary>
      /// The session is not serialized, so after deserialization it is null and every member that
      /// formats through the locale or sends a request would throw until a new row is built with a
      /// session.
      /// </summary>
      [NonSerialized]
      private Session session;

      internal RecycleBinListingRow(Session session)
      {
         this.session = session;
      }

      /// <summary>
      /// The store id becomes FileId, which selects a page or electronic document only when the
      /// object type matches.
      /// </summary>
      public static RecycleBinListingRow ConstructRow(int entryId, long storeId, RecycleBinObjectType objType, Session session)
      {
         return new RecycleBinListingRow(session) { EntryId = entryId, ObjectType = objType, FileId = storeId };
      }

      public static RecycleBinListingRow ConstructRow(Guid entryUuid, long storeId, RecycleBinObjectType objType, Session session)
      {
         return new RecycleBinListingRow(session) { EntryUuid = entryUuid, ObjectType = objType, FileId = storeId };
      }

      public static RecycleBinListingRow ConstructRow(Guid entryUuid, Session session)
      {
         // A store id of zero marks a whole deleted entry, with no page or document file targeted.
         return ConstructRow(entryUuid, 0, RecycleBinObjectType.DeletedEntry, session);
      }

      public static RecycleBinListingRow ConstructRow(int entryId, Session session)
      {
         return ConstructRow(entryId, 0, RecycleBinObjectType.DeletedEntry, session);
      }

      #region Public Properties

      /// <summary>
      /// Extension of the deleted document. Set only when it is a document and extensions are enabled.
      /// </summary>
      public string Extension { get; internal set; }

      /// <summary>
      /// Name of the user who deleted this item.
      /// </summary>
      public string DeleterName { get; internal set; }

      /// <summary>
      /// Sid of the user who deleted this item.
      /// </summary>
      public SecurityIdentifier DeleterSid { get; internal set; }

      /// <summary>
      /// Time the item was deleted. Represented by UTC time.
      /// </summary>
      public DateTime DeletedTimeUtc
      {
         get { return deletedTime_; }
      }

      /// <summary>
      /// Time the item was deleted. Represented by server local time.
      /// </summary>
      public DateTime DeletedTime
      {
         get
         {
            // MinValue means the time was never set; it is returned unconverted so an unset value
            // is not shifted by a time zone offset.
            if (deletedTime_ == DateTime.MinValue) return deletedTime_;
            return session.GetSessionLocale().ToLocalTime(deletedTime_);
         }
      }

      /// <summary>
      /// Formatted deletion time of the item, in short date and long time format, in the server time zone.
      /// </summary>
      public string DeletedTimeAsString
      {
         get { return session.GetSessionLocale().Format(DeletedTime, LocaleFormat.ShortDateTime); }
      }


      /// <summary>
      /// Time the item was created. Represented by UTC time.
      /// </summary>
      public DateTime CreatedTimeUtc
      {
         get { return createdTime_; }
      }

      /// <summary>
      /// Time the item was created. Represented by server local time.
      /// </summary>
      public DateTime CreatedTime
      {
         get
         {
            // MinValue means the creation time was never set; it is returned as is rather than
            // converted to server local time.
            if (createdTime_ == DateTime.MinValue) return createdTime_;
            return session.GetSessionLocale().ToLocalTime(createdTime_);
         }
      }

      /// <summary>
      /// Formatted creation time of the entry, in short date and long time format, in the server time zone.
      /// </summary>
      public string CreatedTimeAsString
      {
         get { return session.GetSessionLocale().Format(CreatedTime, LocaleFormat.ShortDateTime); }
      }

      /// <summary>
      /// The entry type, can be document or folder.
      /// </summary>
      public EntryType EntryType { get; internal set; }

      /// <summary>
      /// The formatted entry type in current localization.
      /// </summary>
      public string EntryTypeAsString
      {
         get
         {
            // A known extension takes precedence, so documents show their native file type rather
            // than the generic document label.
            if (!String.IsNullOrEmpty(Extension))
            {
               return EntryListingBase.GetNativeFileType(Extension);
            }
            else
            {
               switch (EntryType)
               {
                  case EntryType.Document: return Resources.IDS_ENTRY_TYPE_DOCUMENT;
                  case EntryType.Folder: return Resources.IDS_ENTRY_TYPE_FOLDER;
                  case EntryType.RecordSeries: return Resources.IDS_ENTRY_TYPE_RECSERIES;
                  // Entry types with no label of their own, including any added later, fall back
                  // to the unknown label.
                  default: return Resources.IDS_ENTRY_TYPE_UNKNOWN;
               }
            }
         }
      }

      /// <summary>
      /// The UUID of the entry.
      /// </summary>
      public Guid EntryUuid { get; internal set; }

      /// <summary>
      /// The filesize of the item in number of bytes. Only present when the item is a deleted document.
      /// </summary>
      public long FileSize { get; internal set; }

      /// <summary>
      /// The formatted size of the item in bytes (i.e. 1,234). Only present when the item is a deleted document.
      /// </summary>
      public string FileSizeAsString
      {
         get { return session.GetSessionLocale().Format(FileSize, LocaleFormat.GeneralNumber); }
      }

      /// <summary>
      /// The deleted entry ID.
      /// </summary>
      public int EntryId { get; internal set; }

      /// <summary>
      /// The formatted entry id, with invariant culture.
      /// </summary>
      public string EntryIdAsString
      {
         // The invariant culture keeps the id free of group separators, so it stays usable as a
         // key or in URLs.
         get { return EntryId.ToString(CultureInfo.InvariantCulture); }
      }

      /// <summary>
      /// The parent path of the deleted entry.
      /// </summary>
      public string ParentPath { get; internal set; }

      /// <summary>
      /// The name of the deleted entry.
      /// </summary>
      public string Name { get; internal set; }

      /// <summary>
      /// The page number if the item is a document page.
      /// </summary>
      public int PageNumber { get; internal set; }

      /// <summary>
      /// The formatted page number.
      /// </summary>
      public string PageNumberAsString
      {
         get { return session.GetSessionLocale().Format(PageNumber, LocaleFormat.GeneralNumber); }
      }

      /// <summary>
      /// The record pages deleted. Zero if this value is not a record page.
      /// </summary>
      public int PageCount { get; internal set; }

      /// <summary>
      /// The formatted record pages deleted. Zero if this value is not a record page.
      /// </summary>
      public string PageCountAsString
      {
         get { return session.GetSessionLocale().Format(PageCount, LocaleFormat.GeneralNumber); }
      }

      /// <summary>
      /// The element file identifier.
      /// </summary>
      public long FileId { get; internal set; }

      /// <summary>
      /// The type of this deleted listing row.
      /// </summary>
      public RecycleBinObjectType ObjectType { get; internal set; }

      /// <summary>
      /// The MIME type of the deleted document. Only present when the item is a deleted document.
      /// </summary>
      public string EdocMimeType { get; internal set; }


      /// <summary>
      /// Permanently removes the item (document, folder, page, supporting data file etc.) from the database.
      /// </summary>
      /// <returns>True if the purge goes through. False if the current user does not have the privilege to purge the item.</returns>
      public bool Purge()
      {
         HttpUrl url = new HttpUrl("/+LF/recyclebin");
         if (EntryId > 0) url.AddPathComponent(EntryId);
         else url.AddPathComponent(EntryUuid);

         // A page or electronic document is purged by naming its file id in the query; any other
         // object type purges the whole entry by id alone.
         if (ObjectType == RecycleBinObjectType.DeletedPage)
         {
            url.InsertQuery("pg", FileId);
         }
         else if (ObjectType == RecycleBinObjectType.DeletedEdoc)
         {
            url.InsertQuery("edocid", FileId);
         }

         try
         {
            RecycleBin.SendPurgeRequest(url, session);
         }
         catch (ObnevioRepositoryException ex)
         {
            // Error 0x2329 is treated as the user lacking the purge privilege and is reported as
            // false; any other repository error propagates to the caller.
            if (ex.ErrorCode == 0x2329)
            {
               return false;
            }
            else
            {
               throw;
            }
         }

         return true;
      }

      /// <summary>
      /// Restore the item to its original location.
      /// </summary>
      public void Restore()
      {
         // The original location is rebuilt from the stored parent path and name, so both must be
         // set for this overload to pass the path check.
         RestorePage(EntryPath.Make(ParentPath, Name), PageRestoreOption.Default, 0);
      }

      /// <summary>
      /// Restore the item to a specified path.
      /// </summary>
      public void Restore(string path)
      {
         // An explicit destination is sent with the Original option, while restoring in place uses
         // Default.
         RestorePage(path, PageRestoreOption.Original, 0);
      }

      /// <summary>
      /// Restore the document pages deleted to a specified path, and with specified option.
      /// </summary>
      public void RestorePage(string path, PageRestoreOption option)
      {
         RestorePage(path, option, 0);
      }

      /// <summary>
      /// Restore the document pages deleted to a specified path, and with specified option.
      /// </summary>
      public void RestorePage(string path, PageRestoreOption option, long location)
      {
         // Paths must be rooted with a backslash; a null path is rejected here before StartsWith
         // could throw.
         if (path == null || !path.StartsWith("\\")) throw new ArgumentException("Entry path is invalid.", "path");
         // Target needs a location of zero or more; negative values are rejected before any
         // request is sent.
         if (option == PageRestoreOption.Target && (location < 0)) throw new ArgumentException("No location specified.");

         RecycleBin.SendRestoreRequest(GetUriPath(path, option, location), path, false, session);
      }

      /// <summary>
      /// Restore the item to its original location, in an asynchronous operation.
      /// </summary>
      public LongOperation RestoreAsync()
      {
         return RestorePageAsync(EntryPath.Make(ParentPath, Name), PageRestoreOption.Default, 0);
      }

      /// <summary>
      /// Restore the item to a specified path, in an asynchronous operation.
      /// </summary>
      public LongOperation RestoreAsync(string path)
      {
         return RestorePageAsync(path, PageRestoreOption.Original, 0);
      }

      /// <summary>
      /// Restore the document pages deleted to a specified path, and with specified option, in an asynchronous operation.
      /// </summary>
      public LongOperation RestorePageAsync(string path, PageRestoreOption option)
      {
         return RestorePageAsync(path, option, 0);
      }

      /// <summary>
      /// Restore the document pages deleted to a specified path, and with specified option, in an asynchronous operation.
      /// </summary>
      public LongOperation RestorePageAsync(string path, PageRestoreOption option, long location)
      {
         // The same checks as the synchronous restore are applied, so invalid input fails before
         // any request starts.
         if (path == null || !path.StartsWith("\\")) throw new ArgumentException("Entry path is invalid.", "path");
         if (option == PageRestoreOption.Target && (location < 0)) throw new ArgumentException("No location specified.");

         // The request is sent with the asynchronous flag set, and the returned value is wrapped
         // so the caller can track the long operation.
         return new LongOperation(RecycleBin.SendRestoreRequest(GetUriPath(path, option, location), path, true, session), session);
      }

      #endregion

      #region Private Methods

      private HttpUrl GetUriPath(string path, PageRestoreOption option, long location)
      {
         HttpUrl url = new HttpUrl("/+LF/recyclebin");
         // Rows built from a UUID have an entry id of zero, so the UUID identifies the item in the
         // URL instead.
         if (EntryId > 0) url.AddPathComponent(EntryId);
         else url.AddPathComponent(EntryUuid);
         // Only reached when the path is null or empty, which the public restore methods reject
         // first.
         if (String.IsNullOrEmpty(path)) url.InsertQuery("docid", EntryId);
         // A file id of zero, as set by the shorter ConstructRow overloads, means the whole entry
         // is restored, not one page or file.
         if (FileId > 0)
         {
            if (ObjectType == RecycleBinObjectType.DeletedPage) url.InsertQuery("pg", FileId);
            if (ObjectType == RecycleBinObjectType.DeletedEdoc) url.InsertQuery("edocid", FileId);
         }

         // Every option value that is not negative is sent as its integer code in the "method"
         // query.
         if (option >= 0) url.InsertQuery("method", (int)option);
         // Only the Target option sends a page location; for every other option the location
         // argument is ignored.
         if (option == PageRestoreOption.Target) url.InsertQuery("pgid", location);
         return url;
      }

      #endregion

      #region Private Fields

      /// <summary>
      /// Both times hold UTC values that are set internally; the public properties derive the local
      /// and formatted forms from them.
      /// </summary>
      internal DateTime deletedTime_;
      internal DateTime createdTime_;

      #endregion
   }
}
