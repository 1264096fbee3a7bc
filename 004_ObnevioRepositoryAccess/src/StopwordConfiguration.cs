using System;
using System.Collections.Generic;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    ///  Provides a <see cref="System.Collections.Generic.IEnumerable{T}"/>
    ///  representation of the server stopword configuration.
    /// </summary>
    [Serializable()]
    public sealed class StopwordConfiguration : MarshalByRefObject
    {
        /// <summary>
        /// Constructs a stopword configuration object with en (English) as default language.
        /// </summary>
        /// <param name="session">The session associated with the stopword configuration.</param>
        public StopwordConfiguration(Session session)
        {
            // Refresh runs in the constructor, so building this object without an authenticated
            // session throws NoConnectionException rather than returning an empty list.
            this.Session = session;
            Refresh();
        }

        /// <summary>
        /// Constructs a stopword configuration object with the specified language.
        /// </summary>
        /// <param name="language">The language of the stopword configuration.</param>
        /// <param name="session">The session associated with the stopword configuration.</param>
        public StopwordConfiguration(string language, Session session)
        {
            // Only this overload rejects a null or empty language; the other one keeps the "en"
            // default, and GetUri leaves out the lang query only when lang is empty.
            if (string.IsNullOrEmpty(language))
            {
                throw new ArgumentNullException("language");
            }

            lang = language;
            this.Session = session;
            Refresh();
        }

        #region Fields

        /// <summary>
        /// The pending-changes flag is not serialized, so after deserialization it reads false and
        /// Save does nothing until another edit is made.
        /// </summary>
        [NonSerialized]
        private bool isModified;

        /// <summary>
        /// A HashSet uses default ordinal comparison, so "The" and "the" count as two stopwords,
        /// and a duplicate add returns false without marking the list modified.
        /// </summary>
        private HashSet<string> words = new HashSet<string>();

        private string lang = "en";
        #endregion Fields

        #region Properties

        /// <summary>
        /// The language of the stopword configuration.
        /// </summary>
        public string Language
        {
            get
            {
                return lang;
            }
        }

        /// <summary>
        /// The session object associated with the stopword configuration.
        /// </summary>
        public Session Session
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the stopword configuration
        /// is connected to a repository.
        /// </summary>
        /// <value>
        /// A value indicating whether the stopword configuration is
        /// connected to an Enterprise Repository.
        /// </value>
        public bool IsConnected
        {
            get { return Session != null && Session.IsAuthenticated; }
        }

        /// <summary>
        /// List of stopwords.
        /// </summary>
        public IEnumerable<string> Stopwords
        {
            get
            {
                // This hands out the live set, not a copy, so enumerating it while adding or
                // removing words throws.
                return words;
            }
        }

        /// <summary>
        /// Number of stopwords.
        /// </summary>
        public int StopwordCount
        {
            get
            {
                return words.Count;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Adds one stopword to the stopword configuration.
        /// </summary>
        /// <param name="stopword">The text of the stopword.</param>
        /// <returns>Whether this operation actually added a stopword.</returns>
        /// <exception cref="ArgumentException"><paramref name="stopword"/>
        /// is null or empty.</exception>
        public bool AddStopword(string stopword)
        {
            if (string.IsNullOrEmpty(stopword))
            {
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "stopword");
            }

            // isModified is set only when the set really changes; setting it on every call would
            // trigger a Save PUT with no effect.
            bool added = words.Add(stopword);

            if (added)
            {
                isModified = true;
            }

            return added;
        }

        /// <summary>
        /// Adds stopwords to the stopword configuration.
        /// </summary>
        /// <param name="stopwords">An enumeration of stopwords to add.</param>
        /// <returns>The number of stopwords added to the stopword configuration.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="stopwords"/>
        /// is null.</exception>
        public int AddStopwords(IEnumerable<string> stopwords)
        {
            if (stopwords == null)
            {
                throw new ArgumentNullException("stopwords");
            }

            int count = 0;

            foreach (string word in stopwords)
            {
                // Empty strings are skipped here, while AddStopword throws on them; a null element
                // throws NullReferenceException on Length, and words added before it stay in the
                // set.
                if (word.Length != 0 && words.Add(word))
                {
                    ++count;
                }
            }

            if (count > 0)
            {
                isModified = true;
            }

            return count;
        }

        /// <summary>
        /// Removes a specified stopword from the stopword configuration.
        /// </summary>
        /// <param name="stopword">The text of the stopword.</param>
        /// <returns>Whether the stopword was actually removed.</returns>
        /// <exception cref="ArgumentException"><paramref name="stopword"/>
        /// is null or empty.</exception>
        public bool RemoveStopword(string stopword)
        {
            if (string.IsNullOrEmpty(stopword))
            {
                throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "stopword");
            }

            bool removed = words.Remove(stopword);

            if (removed)
            {
                isModified = true;
            }

            return removed;
        }

        /// <summary>
        /// Removes all stopwords from the stopword configuration.
        /// </summary>
        public void ClearStopwords()
        {
            // The check keeps an already empty list from being marked modified and rewritten on
            // the server.
            if (words.Count > 0)
            {
                words.Clear();
                isModified = true;
            }
        }

        /// <summary>
        /// Resets the stopword configuration to default using current item language,
        /// then refreshes it using the newly reset server stopword configuration.
        /// The stopword configuration will be updated immediately on the server
        /// (without needing to call Save method) if it is connected to an Enterprise
        /// Repository server.
        /// </summary>
        /// <exception cref="NoConnectionException">The stopword configuration is
        /// not connected to an Enterprise Repository.</exception>
        /// <exception cref="ServerException">Server failed to save the changes.</exception>
        public void ResetToDefault()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            HttpUrl uri = GetUri();
            using (HttpRequest request = Session.CreateRequest(uri))
            {
                request.Method = "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // The body has only a reset-stopword marker and no word list, so the server
                // restores its own defaults and local edits are dropped.
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "stopword-configuration", "http://obnevio.com/namespaces/cr/");

                writer.WriteElementString("LF", "reset-stopword", "http://obnevio.com/namespaces/cr/", "");

                writer.WriteEndElement(); // stopword-configuration
                writer.Close();

                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The reply is loaded first, but the Refresh below fetches the list again and
                    // also clears isModified, which this path does not do.
                    FromXml(reader);
                    reader.Close();
                }
            }

            Refresh();
        }

        /// <summary>
        /// Refreshes the stopword configuration.
        /// </summary>
        public void Refresh()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            HttpUrl uri = GetUri();
            using (HttpRequest request = Session.CreateRequest(uri))
            using (HttpResponse response = Session.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw ProtocolUtil.DecodeError(response);
                }

                XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                FromXml(reader);
                reader.Close();
            }

            // isModified is cleared only after a successful load; if the request fails it keeps
            // its old value.
            isModified = false;
        }

        /// <summary>
        /// Updates the stopword configuration onto the server.
        /// </summary>
        public void Save()
        {
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // only do something if the particular setting has changed
            if (!isModified)
            {
                return;
            }

            // update the stopword configuration

            HttpUrl uri = GetUri();
            using (HttpRequest request = Session.CreateRequest(uri))
            {
                request.Method = "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "stopword-configuration", "http://obnevio.com/namespaces/cr/");

                writer.WriteStartElement("LF", "stopwords", "http://obnevio.com/namespaces/cr/");
                // The whole set is sent, so the server list is replaced, not merged; an empty set
                // clears the server list for this language.
                foreach (string word in words)
                {
                    writer.WriteElementString("LF", "stopword", "http://obnevio.com/namespaces/cr/", word);
                }
                writer.WriteEndElement(); // stopwords

                writer.WriteEndElement(); // stopword-configuration
                writer.Close();

                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }
                }
            }

            // This line is reached only when the server answers OK, so after a failed PUT the
            // changes are still pending and Save can be retried.
            isModified = false;
        }
        #endregion Public Methods

        #region Helper Methods

        private HttpUrl GetUri()
        {
            HttpUrl uri = new HttpUrl("/+LF/stopword");

            if (!string.IsNullOrEmpty(lang))
            {
                uri.InsertQuery("lang", lang);
            }

            return uri;
        }

        private void FromXml(XmlReader reader)
        {
            // The set is cleared before the root element is checked, so a malformed reply throws
            // and leaves the list empty rather than stale.
            this.words.Clear();

            if (!reader.ReadToFollowing("stopword-configuration", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            // Every stopword element after the root is read, at any depth, and duplicates fold
            // together in the set.
            while (reader.ReadToFollowing("stopword", "http://obnevio.com/namespaces/cr/"))
            {
                this.words.Add(reader.ReadString());
            }
        }

        #endregion Helper Methods
    }
}
