using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
  /// <summary>
  /// Represents an activity record for a deleted entry or a deleted link to an entry on a Obnevio repository.
  /// </summary>  
  public sealed class DeleteEntryActivity : ActivityRecord
  {
    /// <summary>
    /// Gets the deleted entry's ID on the repository.
    /// </summary>
    public int EntryId { get; private set; }

    /// <summary>
    /// Gets the deleted entry's type.
    /// </summary>
    public EntryType EntryType { get; private set; }

    /// <summary>
    /// Gets the deleted entry's UUID on the repository.
    /// </summary>
    public Guid EntryUuid { get; private set; }

    /// <summary>
    /// Gets the ID of the deleted entry's parent folder on the repository.
    /// </summary>
    public int ParentId { get; private set; }

    /// <summary>
    /// Gets the path of the parent folder of the deleted entry on the repository.
    /// </summary>
    public string ParentPath { get; private set; }

    /// <summary>
    /// Gets the UUID of the deleted entry's parent folder on the repository.
    /// </summary>
    public Guid ParentUuid { get; private set; }

    /// <summary>
    /// Gets the path of the deleted entry on the repository.
    /// </summary>
    public string Path { get; private set; }

    /// <summary>
    /// Gets the target's UUID if the deleted entry is a shortcut (link to existing entry) type;
    /// otherwise, the deleted entry UUID. 
    /// </summary>
    public Guid TargetUuid { get; private set; }

    /// <summary>
    /// Gets the target's ID if the deleted entry is a shortcut (link to existing entry) type;
    /// otherwise, the deleted entry ID.
    /// </summary>
    public int TargetId { get; private set; }

    internal override void FromXml(XmlReader reader)
    {
      // Any element other than enschange in the repository namespace is ignored and leaves every
      // property at its default.
      if ((reader.LocalName != "enschange") || (reader.NamespaceURI != "http://obnevio.com/namespaces/cr/"))
        return;

      if (reader.MoveToFirstAttribute())
      {
        do
        {
          if (reader.LocalName == "uuid")
          {
            this.EntryUuid = XmlConvert.ToGuid(reader.Value);
          }
          else if (reader.LocalName == "path")
          {
            // ParentPath is derived from the same attribute, so the two paths always stay
            // consistent.
            this.Path = ProtocolUtil.ToUserPath(reader.Value);
            this.ParentPath = EntryPath.GetFolderPath(this.Path);
          }
          else if (reader.LocalName == "tocid")
          {
            this.EntryId = XmlConvert.ToInt32(reader.Value);
          }
          else if (reader.LocalName == "parentuuid")
          {
            this.ParentUuid = XmlConvert.ToGuid(reader.Value);
          }
          else if (reader.LocalName == "parentid")
          {
            this.ParentId = XmlConvert.ToInt32(reader.Value);
          }
          else if (reader.LocalName == "etype")
          {
            // The number is cast without a range check, so an unknown code yields an EntryType
            // value with no named member.
            this.EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
          }
          else if (reader.LocalName == "targetuuid")
          {
            this.TargetUuid = XmlConvert.ToGuid(reader.Value);
          }
          else if (reader.LocalName == "targetid")
          {
            this.TargetId = XmlConvert.ToInt32(reader.Value);
          }

        } while (reader.MoveToNextAttribute());

        // Defaults are applied only after all attributes are read, because targetid and targetuuid
        // may come before or after the entry's own id and uuid.
        if (this.TargetUuid == Guid.Empty)
          this.TargetUuid = this.EntryUuid;
        if (this.TargetId == 0)
          this.TargetId = this.EntryId;
      }
    }

    internal override void ParseFromNotification(Notification notification)
    {
      base.ParseFromNotification(notification);

      this.EntryUuid = notification.OldUuid;
      this.EntryId = notification.OldId;
      this.Path = notification.OldEntryPath;
      this.ParentPath = EntryPath.GetFolderPath(this.Path);
      this.EntryType = notification.EntryType;
      // Only shortcuts carry a separate target; every other type uses its own id and uuid as the
      // target, as FromXml does when the target attributes are missing.
      if (this.EntryType == EntryType.Shortcut)
      {
        this.TargetUuid = notification.TargetUuid;
        this.TargetId = notification.TargetId;
      }
      else
      {
        this.TargetId = this.EntryId;
        this.TargetUuid = this.EntryUuid;
      }
    }
  }
}
