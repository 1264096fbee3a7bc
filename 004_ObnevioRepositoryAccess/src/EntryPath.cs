using System;
using System.Collections.Generic;
using System.Text;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Defines standard operations for dealing with entry paths.
    /// </summary>
    [Serializable]
    public sealed class EntryPath
    {
        /// <summary>
        /// Only backslash separates components; forward slashes stay inside a component.
        /// </summary>
        static readonly char[] SPLITCHAR = { '\\' };
        private String[] components;
        private bool isAbsolute;

        /// <summary>
        /// Normalizes the path.
        /// </summary>
        /// <param name="path">The path to normalize.</param>
        /// <returns>The normalized path. Multiple consecutive backslashes will
        /// be replaced with a single backslash. Single-dots represent the current folder, so
        /// they will be removed. Double-dots represent the parent folder relative to the current
        /// folder, so they will cancel out with a preceding folder name (e.g. 'a\b\..' yields 'a').
        /// Trailing backslash will be removed.</returns>
        public static String Normalize(String path)
        {
            // null maps to null and blank maps to "", which are never passed to Split.
            if (path == null)
                return null;

            // Special case empty string (special case since its representation is ambiguous).
            if (path.TrimEnd(null).Length == 0)
                return "";

            // Handle leading slash (used to determine whether double-dots remain); which is stripped in-place below.
            bool isAbsolute = path.StartsWith(@"\");

            // Naive, but simple pass over path.
            string[] split = path.Split(SPLITCHAR);

            // Use a stack to remove and collapse elements.
            Stack<string> newPath = new Stack<string>(split.Length);
            // Components are trimmed only at the end, and only of spaces; leading spaces stay.
            foreach (String component in split)
            {
                // Empty components are skipped.
                if (component.Length == 0)
                    continue;

                // Path should not have white space or empty components.
                String trimmed = component.TrimEnd(' ');
                // A component made only of spaces is an error, while an empty one from a double
                // backslash is skipped.
                if (trimmed.Length == 0)
                    throw new ArgumentException("Path contains empty components.", "path");

                // Just drop single-dots; there's nothing special about them.
                if (trimmed == ".")
                    continue;

                // Example: "a\b\..\c" gives "a\c"; "..\..\a" keeps both dots; for "\..\a" the
                // leading dots are dropped, giving "\a".
                if (trimmed == "..")
                {
                    // Cancel with the element already added, if there is one; and when the stack does not
                    // contain anything but another ".." (meaning that it's a repository relative path).
                    if ((newPath.Count != 0) && (newPath.Peek() != ".."))
                        newPath.Pop();
                    // Otherwise keep the double-dots (only for repository relative paths, double-dots don't
                    // make any sense for absolute entry paths).
                    else if (!isAbsolute)
                        newPath.Push(trimmed);
                    continue;
                }

                newPath.Push(trimmed);
            }

            // Special case empty result.
            if (newPath.Count == 0)
            {
                // Paths that reduce to nothing give "\" when absolute and "." when relative, never
                // "".
                return (isAbsolute ? @"\" : ".");
            }

            // Concatenate the new path out of the remaining split strings.
            string[] newParts = new String[newPath.Count];
            // Stack enumeration runs from top to bottom, so the array is filled from the end to
            // restore path order.
            int index = newParts.Length;
            foreach (String part in newPath)
                newParts[--index] = part;

            string result = String.Join(@"\", newParts);
            return isAbsolute ? (@"\" + result) : result;
        }

        /// <summary>
        /// Splits the path at the last occurring path separator char. The split happens for a path like
        /// @"a\b" into folderPath @"a" and entryName @"b". Whereby, @"a" also could be an absolute folder path.
        ///
        /// If there is no path separator or the path is not hierarchical (e.g. only specifying the entry name
        /// "blah") the folderPath in the split return value is ".". One exception to this is the repository
        /// root folder which does not have any parent folder. Here the folderPath is @"\" again.
        ///
        /// Please use <see cref="Normalize"/> before using this operation to avoid empty folderPath or
        /// entryName values.
        /// </summary>
        /// <param name="path">Path to split.</param>
        /// <param name="folderPath">Output parameter capturing the folder path.</param>
        /// <param name="entryName">Output parameter capturing the entry name.</param>
        public static void Split(String path, out String folderPath, out String entryName)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (path.Length == 0)
                throw new ArgumentException("Path is an empty string.", path);

            // Root folder case.
            if (path.EndsWith(@"\"))
            {
                // Strips every trailing backslash; a path made only of backslashes is the root.
                path = path.TrimEnd(SPLITCHAR);
                if (path.Length == 0)
                {
                    folderPath = @"\";
                    entryName = "";
                    return;
                }
            }

            int lastChar = path.LastIndexOf('\\');
            if (lastChar == -1)
            {
                folderPath = ".";
                entryName = path;
            }
            else
            {
                // A separator at index 0 means the parent is the root, for example "\a" gives "\"
                // and "a".
                folderPath = (lastChar > 0) ? path.Substring(0, lastChar) : @"\";
                entryName = path.Substring(lastChar + 1);
            }
        }

        /// <summary>
        /// Gets the folder path used to create the entry at the specified path string, for example,
        /// specifying "\a\b\c.ext" for path will return "\a\b".
        /// </summary>
        /// <param name="path">The path from which the directory name is obtained.</param>
        /// <returns>A string containing the folder path of path; "\" if path is the root
        /// folder.</returns>
        public static String GetFolderPath(String path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (path.Length == 0)
                throw new ArgumentException("Path is an empty string.", path);

            // Root folder case.
            if (path.EndsWith(@"\"))
            {
                path = path.TrimEnd(SPLITCHAR);
                if (path.Length == 0)
                    return @"\";
            }

            int lastChar = path.LastIndexOf('\\');
            if (lastChar == -1)
                return ".";
            // Example: "\a" gives "\"; "a\b" gives "a"; "a" gives ".".
            if (lastChar == 0)
                return @"\";
            return path.Substring(0, lastChar);
        }

        /// <summary>
        /// Gets the entry name contained in an entry path string, for example, specifying "\a\b\c.ext" for
        /// path will return "c.ext".
        /// </summary>
        /// <param name="path">The path string from which to obtain the entry name.</param>
        /// <returns>A string consisting of the entry name contained in the path string.</returns>
        public static String GetEntryName(String path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (path.Length == 0)
                throw new ArgumentException("Path is an empty string.", path);

            // Root folder case.
            if (path.EndsWith(@"\"))
            {
                path = path.TrimEnd(SPLITCHAR);
                if (path.Length == 0)
                    return "";
            }

            int lastChar = path.LastIndexOf('\\');
            if (lastChar == -1)
                return path;
            return path.Substring(lastChar + 1);
        }

        /// <summary>
        /// Creates a new path from the specified folder path and relative path. The resulting path always
        /// has a leading backslash.
        /// </summary>
        /// <param name="folderPath">An absolute path.</param>
        /// <param name="relPath">A relative path.</param>
        /// <returns>A string containing the combined paths.</returns>
        public static String Make(String folderPath, String relPath)
        {
            if (folderPath == null)
                throw new ArgumentNullException("folderPath");
            if (relPath == null)
                throw new ArgumentNullException("relPath");
            String[] folder;
            folder = folderPath.Split(SPLITCHAR, StringSplitOptions.RemoveEmptyEntries);
            String[] rel;
            rel = relPath.Split(SPLITCHAR, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder absolute = new StringBuilder(32);

            // Concatenate paths, checking for special cases of . and ..
            int i = rel.Length - 1;
            // Walks rel from its end; each ".." skips the next real component to its left,
            // building the result from right to left.
            int skip = 0;
            for (; i >= 0; i--)
            {
                if (rel[i] == ".")
                    continue;
                if (rel[i] == "..")
                {
                    // A ".." with no component left in rel is carried into folder below.
                    skip++;
                    continue;
                }
                if (skip > 0)
                {
                    skip--;
                    continue;
                }
                absolute.Insert(0, rel[i]);
                absolute.Insert(0, @"\");
            }
            // Moves the index into folder; after the pass i is -1, so this starts at the last
            // folder component, and a ".." left over from rel takes folder components off.
            i += folder.Length;
            for (; i >= 0; i--)
            {
                if (folder[i] == ".")
                    continue;
                if (folder[i] == "..")
                {
                    skip++;
                    continue;
                }
                if (skip > 0)
                {
                    skip--;
                    continue;
                }
                absolute.Insert(0, folder[i]);
                absolute.Insert(0, @"\");
            }

            string ret = absolute.ToString();
            // An empty result from two empty inputs becomes "\", so the result always starts with
            // a backslash.
            if (!ret.StartsWith(@"\"))
                return @"\" + ret;

            return ret;
        }

        /// <summary>
        /// Determines whether the specified path is an absolute path.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns>true if path is an absolute path; otherwise, false.</returns>
        public static bool IsAbsolute(String path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            return path.StartsWith(@"\");
        }

        /// <summary>
        /// Compares two paths. This method does normalizes the paths before comparison.
        /// This method implements the null pattern, meaning that this method will return
        /// true if both path1 and path2 are empty strings or null, and return false if
        /// either path1 or path2 is null and the other is not.
        /// </summary>
        /// <param name="path1">The first path to compare.</param>
        /// <param name="path2">The second path to compare.</param>
        /// <returns>true if path1 is equivalent to path2 after normalization; otherwise,
        /// false.</returns>
        public static bool AreEquivalent(String path1, String path2)
        {
            if (path1 != null)
                path1 = path1.TrimEnd(null);
            if (path2 != null)
                path2 = path2.TrimEnd(null);
            // Blank and null count as equal to each other here, but neither equals a non-empty
            // path.
            if (String.IsNullOrEmpty(path1) && String.IsNullOrEmpty(path2))
                return true;
            if (String.IsNullOrEmpty(path1) || String.IsNullOrEmpty(path2))
                return false;
            // Both paths are normalized and compared ignoring case, so "\A\.\b" equals "\a\B".
            return String.Equals(Normalize(path1), Normalize(path2),
                StringComparison.OrdinalIgnoreCase);
        }

        internal static String ConvertFromUrl(String url)
        {
            return ProtocolUtil.ToUserPath(HttpUrl.EscapeUrl(url));
        }

        /// <summary>
        /// Gets a value indicating whether the current path represents the full
        /// entry path from the top of the hierarchy. If true, the path begins
        /// with a backslash (root folder) and represents the entire path to
        /// the entry; otherwise, the current path is relative to another entry.
        /// </summary>
        public Boolean Absolute
        {
            get { return isAbsolute; }
        }

        /// <summary>
        /// Gets full entry path (including all folders but excluding entry
        /// name). Note that this value is not guaranteed to be absolute; relative
        /// path elements (such as ".") may remain.
        /// </summary>
        public String FullPath
        {
            get
            {
                String path = String.Join(@"\", components);
                if (!isAbsolute)
                    return path;
                return @"\" + path;
            }
        }

        /// <summary>
        /// Gets full entry path excluding the last folder and entry name (for
        /// example, "LF" would be returned for the path "LF/doc1.txt"; "" would
        /// be returned for the path "doc1.txt").
        /// </summary>
        public String BasePath
        {
            get
            {
                if (!isAbsolute)
                    throw new InvalidOperationException("Path must be absolute.");
                // Zero or one component has the root as its base path.
                if (components.Length <= 1)
                    return @"\";
                return @"\" + String.Join(@"\", components, 0, components.Length - 1);
            }
        }

        /// <summary>
        /// Gets name of entry from the end of the entry path. Empty string is
        /// returned if no entry name exists in the path string.
        /// </summary>
        public String EntryName
        {
            get
            {
                if (components.Length == 0)
                    return "";
                return components[components.Length - 1];
            }
        }

        /// <summary>
        /// Initializes a new entry path.
        /// </summary>
        public EntryPath()
        {
            components = new String[0];
            isAbsolute = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Obnevio.RepositoryAccess.EntryPath"/>
        /// class.
        /// </summary>
        /// <param name="strPath">A String representation of the new entry path.
        /// This can consist of an absolute path, escaped with backslashes.</param>
        public EntryPath(String strPath)
        {
            if (strPath == null)
                throw new ArgumentNullException("strPath");
            // Unlike Normalize, a blank path is an error here instead of the result "".
            if (strPath.TrimEnd(null).Length == 0)
                throw new ArgumentException("Path is an empty string.", "strPath");
            
            // Determine if path is absolute (starts with backslash).
            isAbsolute = strPath.StartsWith(@"\");

            String[] split = strPath.Split(SPLITCHAR);
            Stack<String> listOfComponents = new Stack<String>(split.Length);

            foreach (String component in split)
            {
                // Empty components are skipped.
                if (component.Length == 0)
                    continue;

                // Path should not have white space or empty components.
                String trimmed = component.TrimEnd(null);
                if (trimmed.Length == 0)
                    throw new ArgumentException("Path contains empty components.", "strPath");

                // Just drop single-dots; there's nothing special about them
                if (trimmed == ".")
                    continue;

                if (trimmed == "..")
                {
                    // Cancel with the element already added, if there is one
					// don't do this if stack contains "..".
                    if ((listOfComponents.Count != 0) && (listOfComponents.Peek() != ".."))
                        listOfComponents.Pop();
                    // Keep the double-dots if it's not an absolute path.
                    else if (!isAbsolute)
                        listOfComponents.Push(trimmed);
                    continue;
                }

                listOfComponents.Push(trimmed);
            }

            // Components are stored with no "." parts and with ".." left only at the start of
            // relative paths.
            components = new String[listOfComponents.Count];
            int index = components.Length;
            foreach (String part in listOfComponents)
                components[--index] = part;
        }

        /// <summary>
        /// Initializes a new entry path by copying the path components in otherPath. Does not alter the
        /// semantics of otherPath (no new normalization).
        /// </summary>
        /// <param name="otherPath"> The path to copy.</param>
        public EntryPath(EntryPath otherPath)
        {
            // The array is cloned so the two instances never share component storage.
            components = (String[])otherPath.components.Clone();
            isAbsolute = otherPath.isAbsolute;
        }

        /// <summary>
        /// Returns the path as a URI string.
        /// </summary>
        /// <returns>The URI string of the path.</returns>
        public String ToUriString()
        {
            return new HttpUrl(this).ToString();
        }

        /// <summary>
        /// Determines if two paths are equivalent.
        /// </summary>
        /// <param name="p1">The first path to compare.</param>
        /// <param name="p2">The second path to compare.</param>
        /// <returns>true if p1 is equivalent to p2; otherwise false.</returns>
        public static Boolean operator ==(EntryPath p1, EntryPath p2)
        {
            if (Object.ReferenceEquals(p1, p2))
                return true;
            if (Object.ReferenceEquals(p1, null) || Object.ReferenceEquals(p2, null))
                return false;
            // Compares the stored components, which are already normalized, so no second parse is
            // needed.
            if ((p1.isAbsolute != p2.isAbsolute) ||
                (p1.components.Length != p2.components.Length))
                return false;
            for (int i = 0; i < p1.components.Length; i++)
                if (!String.Equals(p1.components[i], p2.components[i],
                    StringComparison.OrdinalIgnoreCase))
                    return false;
            return true;
        }

        /// <summary>
        /// Determines if two paths are different from each other.
        /// </summary>
        /// <param name="p1">The first path to compare.</param>
        /// <param name="p2">The second path to compare.</param>
        /// <returns>true if p1 is not equivalent to p2; otherwise false.</returns>
        public static Boolean operator !=(EntryPath p1, EntryPath p2)
        {
            return !(p1 == p2);
        }

        /// <summary>
        /// Compares this path with another path.
        /// </summary>
        /// <param name="strPath">The path to compare to.</param>
        /// <returns>true if this path is equivalent to strPath; otherwise
        /// false.</returns>
        public Boolean EquivalentTo(String strPath)
        {
            if (strPath == null)
                return false;
            strPath = strPath.TrimEnd(null);
            if (strPath.Length == 0)
                return false;
            return (this == new EntryPath(strPath));
        }

        /// <summary>
        /// Returns the fully qualified path.
        /// </summary>
        /// <returns>The fully qualified path.</returns>
        public override String ToString()
        {
            return FullPath;
        }

        /// <summary>
        /// Determines if this path is equivalent to another path.
        /// </summary>
        /// <param name="obj">The path to compare this path to.</param>
        /// <returns>true if this path is equivalent to obj; otherwise false.</returns>
        public override Boolean Equals(Object obj)
        {
            EntryPath other = obj as EntryPath;
            if (other == null)
                return false;
            return this == other;
        }

        /// <summary>
        /// Returns the hashcode of this path.
        /// </summary>
        /// <returns>Hashcode of the path.</returns>
        public override int GetHashCode()
        {
            // Each component is lowercased before hashing so paths equal under the
            // case-insensitive == also hash the same.
            int hashCode = (isAbsolute ? 0 : 1);
            // Hash strings, amplifying from lsb.
            // Xor folds extra bits, and upper bits are better distributed generally.
            int modifier = 1;
            foreach (String component in components) {
                // The shift cycles 1, 2, 3, 0, so components in different positions rarely cancel
                // each other in the XOR.
                hashCode ^= (component.ToLowerInvariant().GetHashCode() << (modifier++ & 0x3));
            }
            return hashCode;
        }
    }
}
