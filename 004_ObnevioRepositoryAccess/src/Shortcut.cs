using System;
using System.IO;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Static helpers that create and look up shortcuts through a Session; all arguments are checked
  /// before any server call.
  /// </summary>
  public static class Shortcut
  {
    /// <summary>
    /// Creates a shortcut to an entry within an existing folder with specified name.
    /// </summary>
    /// <param name="parentFolder">folder to create shortcut in</param>
    /// <param name="name">name of shortcut</param>
    /// <param name="entryDst">target of shortcut</param>
    /// <param name="options">options for shortcut creation</param>
    /// <param name="session">runtime environment to use</param>
    /// <returns>The ID of the newly created shortcut </returns>
    public static int Create(FolderInfo parentFolder, string name, EntryInfo entryDst, EntryNameOption options, Session session)
    {
      if (parentFolder == null)
        throw new ArgumentNullException("parentFolder");
      if (!Entry.IsValidEntryName(name))
        throw new ArgumentException("Shortcut name is invalid.", "name");
      if (entryDst == null)
        throw new ArgumentNullException("entryDst");
      if (session == null)
        throw new ArgumentNullException("session");

      // The shortcut records only the target entry's Id; the target needs no other loaded data.
      ShortcutInfo shortcutInfo = new ShortcutInfo(session);
      shortcutInfo.TargetId = entryDst.Id;

      string path = EntryPath.Make(parentFolder.Path, name);
      // MakeShortcut is expected to set shortcutInfo.Id, which is returned as the new shortcut's
      // ID.
      Entry.MakeShortcut(path, shortcutInfo, options, session);
      return shortcutInfo.Id;
    }

    /// <summary>
    /// Creates a shortcut to an entry in a specified path.
    /// </summary>
    /// <param name="shortcutPath">Path to new shortcut entry</param>
    /// <param name="targetId">ID of the target entry</param>
    /// <param name="options">Options for creating the shortcut</param>
    /// <param name="session">Runtime environment to use.</param>
    /// <returns>The ID of the new shortcut.</returns>
    public static int Create(string shortcutPath, int targetId, EntryNameOption options, Session session)
    {
      // Paths must be absolute, starting with a backslash.
      if (shortcutPath == null || !shortcutPath.StartsWith(@"\"))
        throw new ArgumentException("shortcutPath path is invalid.", "shortcutPath");
      // Entry IDs start at 1, so zero and negative targets are rejected before contacting the
      // server.
      if (targetId < 1)
        throw new ArgumentOutOfRangeException("targetId");
      if (session == null)
        throw new ArgumentNullException("session");

      ShortcutInfo shortcutInfo = new ShortcutInfo(session);
      shortcutInfo.TargetId = targetId;

      Entry.MakeShortcut(shortcutPath, shortcutInfo, options, session);
      return shortcutInfo.Id;
    }

    /// <summary>
    /// Gets a ShortcutInfo that contains information about a specified shortcut.
    /// </summary>
    /// <param name="entryId">ID of shortcut to get info about</param>
    /// <param name="session">runtime environment to use</param>
    /// <returns>ShortcutInfo of the requested shortcut.</returns>
    public static ShortcutInfo GetShortcutInfo(int entryId, Session session)
    {
      if (entryId < 1)
        throw new ArgumentOutOfRangeException("entryId");
      if (session == null)
        throw new ArgumentNullException("session");

      // Built only with the Id; Refresh loads the rest from the server.
      ShortcutInfo result = new ShortcutInfo(entryId, session);
      result.Refresh(false);
      return result;
    }

    /// <summary>
    /// Gets a ShortcutInfo that contains information about a shortcut at a specified path.
    /// </summary>
    /// <param name="path">Path to the shortcut.</param>
    /// <param name="session">Runtime environment to use</param>
    /// <returns>ShortcutInfo of the requested shortcut.</returns>
    public static ShortcutInfo GetShortcutInfo(string path, Session session)
    {
      if (path == null || !path.StartsWith(@"\"))
        throw new ArgumentException("Entry path is invalid.", "path");
      if (session == null)
        throw new ArgumentNullException("session");

      ShortcutInfo result = new ShortcutInfo(path, session);
      result.Refresh(false);
      return result;
    }

    /// <summary>
    /// Gets information about a Shortcut by specified parent folder name and a shortcut entry name.
    /// <para><b>Example: </b></para>
    /// <para>1. Getting ShortcutInfo about "ShortcutName" by specifying "\\Folder1" as the parent folder and "ShortcutName" as the child entry name.</para>
    /// <para>2. Getting ShortcutInfo about "MyShortcut" by specifying "\\" as the parent folder and "MyShortcut" as the child entry name. Since "/" is treated as root folder (Repository) in this code sample, "\\" means getting the child entry of root folder.</para>
    /// </summary>
    /// <param name="parentFolder">Specifies a parent folder containing the shortcut item.</param>
    /// <param name="childName">Specifies the shortcut name that is relative to the parent folder.</param>
    /// <param name="session">runtime environment to use.</param>
    /// <returns>ShortcutInfo about the shortcut that is relative to the folder.</returns>
    public static ShortcutInfo GetShortcutInfo(FolderInfo parentFolder, string childName, Session session)
    {
      if (parentFolder == null)
        throw new ArgumentNullException("parentFolder");
      // The child name must be relative to the parent folder, so a leading backslash is rejected.
      if (string.IsNullOrEmpty(childName) || childName.StartsWith(@"\"))
        throw new ArgumentException("Entry name is invalid.", "childName");
      if (session == null)
        throw new ArgumentNullException("session");

      // Joins the parent path and child name, then uses the path lookup, including its
      // leading-backslash check.
      string path = EntryPath.Make(parentFolder.Path, childName);
      return GetShortcutInfo(path, session);
    }
  }
}
