using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    /// <summary>A user defined token to be expanded by the server when it is requested with menu information.</summary>
    /// <remarks>Most <see cref="TokenDefinition"/>s are defined for keywords and field names and use the <see cref="TokenSource.EntryMetadata"/> <see cref="TokenSource"/> to retrieve information
    /// from the special entry when menu information is requested.</remarks>
    [Serializable]
    public sealed class TokenDefinition : ICloneable
    {
        /// <summary>
        /// Maps a locale name to its token names. Locale keys compare case-insensitively, and the
        /// empty key holds names valid for any locale.
        /// </summary>
        private Dictionary<String, List<String>> names = new Dictionary<String, List<String>>(8, StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// GetSupportedObjectTypes returns this same array instance on every call.
        /// </summary>
        private static readonly String[] supportedObjectTypes = new String[] { "PARENT", "ENTRY" };

        /// <summary>Defines the location to retrieve the token information.</summary>
        public TokenSource SourceLocation { get; set; }

        /// <summary>Used to retrieve information by names, etc.</summary>
        public object SourceValue { get; set; }

        /// <summary>The type of object from which this token is being retrieved.</summary>
        /// <remarks>
        /// For a list of supported <see cref="ObjectType"/>, see <see cref="GetSupportedObjectTypes"/>.
        /// </remarks>
        public String ObjectType { get; set; }

        /// <summary>Gets the list of object types that this class can act upon.</summary>
        /// <returns>A supported list of <see cref="TokenDefinition.ObjectType"/> objects which can be used.</returns>
        /// <remarks><para>To support custom defined tokens in the future these types might be installation defined.</para></remarks>
        public static string[] GetSupportedObjectTypes()
        {
            return supportedObjectTypes;
        }

        /// <summary>The format that the server is expected to return the data in.</summary>
        public TokenFormat Format { get; set; }

        /// <summary>Adds a token name to the list of potential names for this token.</summary>
        /// <param name="name">A token name to add for any language locale.</param>
        /// <remarks><para>Calling <code>AddName(name)</code> is equivalent to calling <code>AddName(name, "")</code>.</para>
        /// <para>The token will be matched based on locale in the order which they are evaluated by <see cref="DoesLocaleMatch"/>.  Matching a token name first in one locale
        /// will not match them in a later locale.</para>
        /// </remarks>
        public void AddName(String name) { AddName(name, ""); }

        /// <summary>Adds a token name to the list of potential names for this token.</summary>
        /// <param name="name">A token name to add</param>
        /// <param name="localeName">The generic locale this name is valid for.</param>
        /// <remarks>The token will be matched based on locale in the order which they are evaluated by <see cref="DoesLocaleMatch"/>.  Matching a token name first in one locale
        /// will not match them in a later locale.</remarks>
        public void AddName(String name, String localeName)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentException("The name argument cannot be null or empty.", "name");

            // A null locale is stored under the empty key, the same as AddName(name).
            if (localeName == null) localeName = "";

            List<String> localeNames;

            if (!names.TryGetValue(localeName, out localeNames))
            {
                names.Add(localeName, localeNames = new List<String>(1));
                localeNames.Add(name);
            }
            else
            {
                // Duplicate names within one locale are ignored. List.Contains compares
                // case-sensitively, so names that differ only in case are both kept.
                if (!localeNames.Contains(name))
                    localeNames.Add(name);
            }
        }

        /// <summary>Clears the name list of all locales.</summary>
        public void ClearNames() { names.Clear(); }

        /// <summary>Clears the name list of a single locale only.</summary>
        /// <param name="localeName">The ISO-639 name of the language locale to remove.</param>
        public void ClearNames(String localeName) { names.Remove(localeName ?? ""); }

        /// <summary>Gets the list of locales currently supported by <see cref="AddName"/></summary>
        public IEnumerator<String> Locales { get { return names.Keys.GetEnumerator(); } }

        /// <summary>Retrieves the names cached in a particular locale.</summary>
        /// <param name="localeName">The locale name to retrieve.</param>
        /// <returns>The names in the specified locale, or an empty array if not names are found.</returns>
        public String[] GetNames(String localeName)
        {
            List<String> localeNames;
            if (names.TryGetValue(localeName ?? "", out localeNames))
                return localeNames.ToArray();
            return new String[0];
        }

        /// <summary>
        /// A caller's locale matches a stored locale that is a case-insensitive prefix of it, so
        /// "en" matches "en-US". The first match in key enumeration order wins. localeName must not
        /// be null.
        /// </summary>
        internal bool DoesLocaleMatch(String localeName, out String canonicalName)
        {
            // An empty locale matches only the empty key and never falls through to prefix
            // matching.
            if (localeName.Length == 0)
            {
                canonicalName = "";
                return names.ContainsKey(localeName);
            }

            foreach (String cName in names.Keys)
            {
                // The empty key is skipped here, because every string starts with the empty string
                // and it would always match.
                if (cName.Length == 0) continue;

                if (localeName.StartsWith(cName, StringComparison.InvariantCultureIgnoreCase))
                {
                    canonicalName = cName;
                    return true;
                }
            }

            canonicalName = "";
            return false;
        }

        /// <summary>The delegate used to retrieve the value of the custom token.</summary>
        /// <param name="tokenName">The name (one of those passed to <see cref="AddName"/> which was in the locale matched).</param>
        /// <param name="argument">The argument passed to the token (i.e. <c>[$fields;MY_FIELD]</c> would pass <c>MY_FIELD</c> as the <paramref name="argument"/>).</param>
        /// <returns>The value for the token being requested (or <see langword="null"/> if there is no value/error).</returns>
        public delegate object GetTokenValue(String tokenName, String argument);

        /// <summary>The delegate used to retrieve the value of the custom token.</summary>
        /// <remarks>This property is only used when <see cref="Format"/> is set to <see cref="TokenFormat.Custom"/>.</remarks>
        public GetTokenValue CustomCallback { get;set;}

        #region ICloneable Members

        /// <summary>Performs a deep copy of the <see cref="TokenDefinition"/> object.</summary>
        /// <returns>The clone of the object.</returns>
        public object Clone()
        {
            // MemberwiseClone shares SourceValue and CustomCallback with the original. Only the
            // name dictionary and its lists are rebuilt.
            TokenDefinition clone = (TokenDefinition)this.MemberwiseClone();
            // The copy keeps the case-insensitive comparer, so lookups on the clone behave the
            // same as on the original.
            clone.names = new Dictionary<String, List<String>>(this.names.Count, StringComparer.InvariantCultureIgnoreCase);
            foreach (KeyValuePair<String, List<String>> names in this.names)
            {
                clone.names.Add(names.Key, new List<String>(names.Value));
            }
            return clone;
        }

        #endregion
    }
}
