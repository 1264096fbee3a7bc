using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    ///     A name-object map for user-defined attributes.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Attributes are name-value pairs for user defined information about
    ///         some trustee on the repository server. Examples of attributes include
    ///         <c>Employee ID</c> for a user or <c>Cost Code</c> for a group; any
    ///         descriptive meaning can be assigned to an attribute by an administrator.
    ///     </para>
    ///     <para>
    ///         This class is a dictionary that maps an attribute name to its value. Attribute
    ///         names are case-insensitive when obtaining the attribute value. Attribute names
    ///         must be fewer than 256 characters and attribute values may be up to to 256
    ///         characters. The choice of which case to use when setting an attribute name is
    ///         up to the application.
    ///     </para>
    ///     <para>
    ///         Since attribute names are case-insensitive, a distinct name in one case is
    ///         equivalent to a name with a different case. For example, if the item contains
    ///         the attribute `<c>first name</c>`, the case differient name `<c>First Name</c>`
    ///         cannot be added to that item.
    ///     </para>
    ///     <para>
    ///     As a <see cref="ObnevioObject"/>, this object also performs the various duties
    ///     required. For example, it can become a cache of the trustee it represents. When
    ///     enumerating the collection, it represents the state of the trustee it represents
    ///     as of the last time it was refreshed. Updates made to the object's collection are
    ///     not automatically sent to the trustee. To send changes, call the
    ///     <see cref="ObnevioObject.Save"/> method. To update the collection to the most
    ///     recent state of the trustee, call the <see cref="ObnevioObject.Refresh()"/>
    ///     method.
    ///     </para>
    /// </remarks>
    [Serializable]
    public sealed class TrusteeAttributeCollection
        : ObnevioObject, ICollection, IDictionary<string, string>
    {
        /// <summary>
        /// Change flags for one attribute. Deleted entries stay in the map until Save so they can
        /// be sent as removals; IsNew marks entries not yet known to the server.
        /// </summary>
        [Serializable]
        private class AttributeValue
        {
            public bool IsDeleted;
            public bool IsModified;
            public bool IsNew;
            public string Value;
        }

        #region constructors

        internal TrusteeAttributeCollection(Session session)
        {
            mySession = session;
        }
        internal TrusteeAttributeCollection(SecurityIdentifier trusteeSid, Session session)
        {
            this.trusteeSid = trusteeSid;
            this.mySession = session;
        }
        #endregion


        #region ObnevioObject

        public override bool IsModified
        {
            get { return IsPending; }
        }

        public override bool IsNew
        {
            // With no SID, the collection is not tied to a trustee, so Refresh and Save refuse to
            // run.
            get { return trusteeSid == null; }
        }

        [NonSerialized]
        private SecurityIdentifier trusteeSid;

        /// <summary>
        /// Names compare without regard to case, so "first name" and "First Name" are one entry.
        /// </summary>
        private Dictionary<string, AttributeValue> map = new Dictionary<string, AttributeValue>(16, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets or sets a filter to use when enumerating Attributes. Use this to limit 
        /// the number of attributes returned if you know the specific attributes you want
        /// to enumerate and don't want to download all attributes.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gets the SID of the user or group to which these attributes belong.
        /// </summary>
        public SecurityIdentifier TrusteeIdentifier
        {
            get
            {
                return trusteeSid;
            }
            internal set
            {
                trusteeSid = value;
            }
        }

        /// <summary>
        /// Updates the cache and attributes of the object to the state on the repository server.
        /// </summary>
        /// <param name="keepChanges"> If <b>False</b>, the cache is cleared of any updates. If
        ///     <b>True</b>, changes to the collection are preserved while the cache
        ///     is updated. Pending changes in the cache are lost. </param>
        /// <exception cref="IOException"> The refresh operation failed due to an error. </exception>
        public override void Refresh(bool keepChanges)
        {
            // New trustee is not tied to an actual user yet
            if (IsNew)
            {
                throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // The server state is built into a new map and swapped in at the end, so a failure
            // part way through leaves the old map and count in place.
            Dictionary<string, AttributeValue> attribs = new Dictionary<string, AttributeValue>(16, StringComparer.OrdinalIgnoreCase);
            HttpUrl url = GetUri();

            if (!string.IsNullOrEmpty(Filter))
            {
                url.InsertQuery("filter", Filter);
            }

            // set up http request
            using (HttpRequest request = Session.CreateRequest(url))
            {
                request.Method = "PROPFIND";
                request.Headers.Add("Depth", "0");

                request.ContentType = "application/xml; charset=\"utf-8\"";

                // get handle to request stream
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement(
                    "D",
                    "propfind",
                    "DAV:");
                writer.WriteAttributeString(
                    "xmlns",
                    "LF",
                    null,
                    "http://obnevio.com/namespaces/cr/");
                // ask for all custom attributes
                writer.WriteElementString("lfprops", "http://obnevio.com/namespaces/cr/", "");

                // close writer
                writer.Close();

                // send request, receive response
                using (HttpResponse httpResponse = Session.SendRequest(request))
                {
                    // PROPFIND answers with 207 Multi-Status, so a plain 200 is treated as an
                    // error too.
                    if ((int)httpResponse.StatusCode != 207)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    if (httpResponse.ContentLength == 0)
                    {
                        // should have returned properties
                        throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    // get reader for response stream
                    XmlReader reader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());

                    // ptr to value of current attribute
                    if (reader.ReadToFollowing("lfprops", "http://obnevio.com/namespaces/cr/"))
                    {
                        while (reader.ReadToFollowing(
                            "prop",
                            "http://obnevio.com/namespaces/cr/"))
                        {
                            // An empty prop element ends the whole read, and any attributes after
                            // it are dropped.
                            if (reader.IsEmptyElement)
                            {
                                break;
                            }

                            string AttribName = null;
                            AttributeValue ptrAttribVal = new AttributeValue();
                            AttribName = reader.GetAttribute("name");

                            // A prop without a name attribute is skipped. One without a value
                            // element is kept with a null value.
                            if (AttribName != null)
                            {
                                // reader should be at <lf:prop name="AttribName">
                                if (reader.ReadToDescendant("v", "http://obnevio.com/namespaces/cr/"))
                                {
                                    // reader should be <lf:v>
                                    string val = reader.ReadString();
                                    ptrAttribVal.Value = XmlUtil.UnEscapeXML(val);
                                }

                                // Add throws if the server returns two names that differ only in
                                // case.
                                attribs.Add(AttribName, ptrAttribVal);
                            }
                        }
                    }
                }
            }

            // Local changes are replayed over the fresh server data. count starts from the server
            // total and moves with each deletion or addition carried over.
            if (keepChanges)
            {
                // keep pending changes
                count = attribs.Count;
                foreach (KeyValuePair<string, AttributeValue> pair in map)
                {
                    // only interested if record was deleted, modified, or added
                    if (!(pair.Value.IsDeleted || pair.Value.IsModified || pair.Value.IsNew))
                    {
                        continue;
                    }

                    // get ptr to corresponding record, if any
                    AttributeValue ptrVal;
                    attribs.TryGetValue(pair.Key, out ptrVal);

                    // A local deletion of an attribute already gone from the server is dropped
                    // without any count change.
                    if (pair.Value.IsDeleted)
                    {
                        // if record still exists, flag as deleted
                        if (ptrVal != null)
                        {
                            ptrVal.IsDeleted = true;
                            --count;
                        }
                    }
                    else if (pair.Value.IsModified)
                    {
                        // if record still exists, set new value
                        if (ptrVal != null)
                        {
                            ptrVal.Value = pair.Value.Value;
                            ptrVal.IsModified = true;
                        }
                        else
                        {
                            // add attribute
                            attribs.Add(pair.Key, pair.Value);
                            count++;
                        }
                    }
                    else
                    {
                        // else, it was flagged as new

                        if (ptrVal != null)
                        {
                            // if record exists, update if necessary
                            if (ptrVal.Value != pair.Value.Value)
                            {
                                ptrVal.IsModified = true;
                                ptrVal.Value = pair.Value.Value;
                            }
                        }
                        else
                        {
                            // add record
                            attribs.Add(pair.Key, pair.Value);
                            count++;
                        }
                    }
                }
            }
            else
            {
                // discard pending changes
                count = attribs.Count;
                // Discarding changes only needs the pending flag cleared; the entries and their
                // flags go when the map is replaced below.
                ClearPending();
            }

            // finally, update object's properties
            map = attribs;
        }

        /// <summary>
        ///     Sends changes made to this object to the server, if any.
        /// </summary>
        /// <exception cref="IOException"> The save operation failed. </exception>
        /// <seealso cref="ObnevioObject.Save"></seealso>
        public override void Save()
        {
            // This object was not retrieved by way of Trustee.GetAttributes() or the trustee
            // was deleted
            if (IsNew)
            {
                throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            List<KeyValuePair<string, AttributeValue>> toRemove = new List<KeyValuePair<string, AttributeValue>>();
            List<KeyValuePair<string, AttributeValue>> toUpdated = new List<KeyValuePair<string, AttributeValue>>();
            // Assemble change request
            foreach (KeyValuePair<string, AttributeValue> attrib in map)
            {
                if (attrib.Value.IsDeleted)
                {
                    toRemove.Add(attrib);
                }
                // A deleted entry is sent only as a removal. Add or the indexer on a deleted entry
                // clears IsDeleted, so no entry is in both lists.
                if (attrib.Value.IsModified || attrib.Value.IsNew)
                {
                    toUpdated.Add(attrib);
                }
            }

            // Don't send empty request
            if (toRemove.Count == 0 && toUpdated.Count == 0)
            {
                return;
            }

            // Create request channel
            using (HttpRequest request = Session.CreateRequest(GetUri()))
            {
                //set up http request
                request.Method = "PROPPATCH";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                // get handle to request stream
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());

                writer.WriteStartElement(
                    "D",
                    "propertyupdate",
                    "DAV:");
                writer.WriteAttributeString(
                    "xmlns",
                    "LF",
                    null,
                    "http://obnevio.com/namespaces/cr/");
                writer.WriteAttributeString(
                    "xmlns",
                    "F",
                    null,
                    "http://obnevio.com/namespaces/cr/fields/");

                // For LDAP trustees the account's distinguished name goes on the root element as
                // well as the SID in the URL.
                if (AccountReference.IsLdapAccountSid(TrusteeIdentifier))
                {
                    string distinguishedname = new AccountReference(TrusteeIdentifier, Session).AccountName;
                    writer.WriteAttributeString(
                        "distinguishedname",
                        distinguishedname);
                }

                if (toUpdated.Count > 0)
                {
                    writer.WriteStartElement("set", "DAV:");
                    foreach (KeyValuePair<string, AttributeValue> pair in toUpdated)
                    {
                        writer.WriteStartElement("prop", "DAV:");
                        writer.WriteElementString(
                            XmlUtil.ToWebDavName(pair.Key), "http://obnevio.com/namespaces/cr/fields/", XmlUtil.EscapeXML(pair.Value.Value));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                if (toRemove.Count > 0)
                {
                    writer.WriteStartElement("remove", "DAV:");
                    foreach (KeyValuePair<string, AttributeValue> pair in toRemove)
                    {
                        writer.WriteStartElement("prop", "DAV:");
                        writer.WriteStartElement(XmlUtil.ToWebDavName(pair.Key), "http://obnevio.com/namespaces/cr/fields/");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();

                // close writer
                writer.Close();

                // send request, receive response
                using (HttpResponse httpResponse = Session.SendRequest(request))
                {
                    // PROPPATCH also answers with 207. Each inner response is then checked, so one
                    // failed property fails the whole save.
                    if ((int)httpResponse.StatusCode != 207)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    // check error status in each response tag
                    ProtocolUtil.CheckMultiStatusError(httpResponse);
                }
            }

            // Mark attributes as unmodified
            for (int i = 0; i < toUpdated.Count; ++i)
            {
                toUpdated[i].Value.IsModified = false;
                toUpdated[i].Value.IsNew = false;
            }

            // Remove all attributes marked for deletion
            foreach (KeyValuePair<string, AttributeValue> attrib in toRemove)
            {
                map.Remove(attrib.Key);
            }
            // Removed entries were already taken off count when Remove was called.

            ClearPending();
        }
        #endregion


        #region IDictionary Members

        /// <summary>
        ///     Gets the <see cref="IEqualityComparer"/> object used when comparing attribute
        ///     names for equality.
        /// </summary>
        public IEqualityComparer<string> Comparer
        {
            get
            {
                return map.Comparer;
            }
        }

        /// <summary>
        ///     Gets the number of attributes in the object's local cache.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
        }
        private int count;


        private HttpUrl GetUri()
        {
            HttpUrl tmpUri = null;
            // The URL path depends on the SID kind: Windows, LDAP, then any other account SID.
            if (AccountReference.IsWindowsAccountSid(trusteeSid))
            {
                tmpUri = new HttpUrl("/+LF/winacct");
            }
            else if (AccountReference.IsLdapAccountSid(trusteeSid))
            {
                tmpUri = new HttpUrl("/+LF/ldapacct");
            }
            else if (AccountReference.IsAccountSid(trusteeSid))
            {
                tmpUri = new HttpUrl("/+LF/trustee");
            }
            tmpUri.InsertQuery("sid", trusteeSid.Value);
            return tmpUri;
        }

        /// <summary>
        ///     Gets a collection containing all of the objects's attribute names. Users can
        ///     safely enumerate this collection.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                return map.Keys;
            }
        }

        /// <summary>
        ///     Gets a collection containing all of the objects's attribute values. Users can
        ///     safely enumerate this collection.
        /// </summary>
        public ICollection<string> Values
        {
            get
            {
                // The array is sized by count and filled with non-deleted values, so count must
                // equal the number of live entries.
                string[] vals = new string[count];
                int j = 0;

                foreach (KeyValuePair<string, AttributeValue> pair in map)
                {
                    if (!pair.Value.IsDeleted)
                    {
                        vals[j++] = pair.Value.Value;
                    }
                }
                return vals;
            }
        }

        /// <summary>
        ///     Get or set the attribute's value.
        /// </summary>
        /// <param name="key"> Attribute's name. </param>
        /// <returns> If name is not found in the local cache. If name exists, its value.
        /// </returns>
        /// <exception cref="ArgumentNullException"> Key is <b>null</b>. </exception>
        public string this[string key]
        {
            get
            {
                string val;
                if (TryGetValue(key, out val))
                {
                    return val;
                }

                throw new KeyNotFoundException();
            }
            // Setting a name that is deleted but not yet saved revives it as a modification, as
            // Add does.
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                AttributeValue ptrOldVal;
                // A new name is added and counted; an existing one is only marked modified.
                if (!map.TryGetValue(key, out ptrOldVal))
                {
                    map.Add(key, ptrOldVal = new AttributeValue());
                    ptrOldVal.IsNew = true;
                    ++count;
                }
                else
                {
                    if (ptrOldVal.IsDeleted)
                    {
                        ptrOldVal.IsDeleted = false;
                        ++count;
                    }
                    ptrOldVal.IsModified = true;
                }

                ptrOldVal.Value = value;
                SetPending();
            }
        }


        /// <summary>
        ///     Adds an attribute to the object's local cache. An attribute with name <b>key</b>
        ///     and value <b>value</b> will be added to the object's local cache.
        /// </summary>
        /// <param name="key"> The name of the new attribute. </param>
        /// <param name="value"> The new attribute's value. </param>
        /// <exception cref="ArgumentException"> If another attribute with the same name already
        ///     exists. </exception>
        /// <exception cref="ArgumentNullException"> If name or value are null. </exception>
        public void Add(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (key.Length == 0)
            {
                throw new ArgumentException("Attribute name must not be empty.", "key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            AttributeValue ptrOldVal;
            // Re-adding a name that is deleted but not yet saved revives the entry as a
            // modification instead of a new entry.
            if (map.TryGetValue(key, out ptrOldVal))
            {
                if (!ptrOldVal.IsDeleted)
                {
                    throw new ArgumentException("Key already exists in collection.");
                }

                ptrOldVal.IsDeleted = false;
                ptrOldVal.IsModified = true;
            }
            else
            {
                ptrOldVal = new AttributeValue();
                ptrOldVal.IsNew = true;
                map.Add(key, ptrOldVal);
            }

            ptrOldVal.Value = value;
            ++count;
            SetPending();
        }

        /// <summary>
        ///     Determines whether the local cache contains a specific attribute name.
        /// </summary>
        /// <param name="key"> Name of attribute that is sought. </param>
        /// <returns> <b>True</b> if the attribute name exists in the cache, <b>False</b>
        ///     otherwise. </returns>
        public bool ContainsKey(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            AttributeValue val;
            return map.TryGetValue(key, out val) && !val.IsDeleted;
        }

        /// <summary>
        ///     Removes an attribute from the object's local cache.
        /// </summary>
        /// <param name="key"> The attribute to be removed. </param>
        /// <returns> This function always returns <b>True</b> since the local cache supports
        ///     re-adding attributes. Clients should not rely on the return value. </returns>
        public bool Remove(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            AttributeValue ptrItem;
            if (map.TryGetValue(key, out ptrItem) && !ptrItem.IsDeleted)
            {
                // An unsaved new entry is dropped outright, since the server never had it. A saved
                // one is flagged so Save sends its removal.
                if (ptrItem.IsNew)
                {
                    map.Remove(key);
                }
                else
                {
                    ptrItem.IsDeleted = true;
                }
                --count;
                SetPending();
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Gets the attribute's value, given its name.
        /// </summary>
        /// <param name="key"> Name of attribute whose value is sought. </param>
        /// <param name="val"> Address to store attribute's value. </param>
        /// <returns> <b>True</b> if the attribute was present in the local cache, <b>False</b>
        ///     otherwise. </returns>
        public bool TryGetValue(string key, out string val)
        {
            val = null;

            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            AttributeValue value;
            if (map.TryGetValue(key, out value) && !value.IsDeleted)
            {
                val = value.Value;
                return true;
            }

            return false;
        }

        #endregion


        #region IDictionary<string, string> Members

        /// <summary>
        ///     Adds an attribute to the object's local cache. An attribute with the name and
        ///     value specified in a <see cref="KeyValuePair{T1,T2}"/> is added to the local
        ///     cache. Attribute names are <b>case-insensitive</b>. Two attributes whose name
        ///     differ in cases are considered to be the <b>same</b> attribute.
        /// </summary>
        /// <param name="item"> A <see cref="KeyValuePair{T1,T2}"/> holding the name of the
        ///     attribute to add and the attribute's value. This attribute will be added to
        ///     the local cache. </param>
        /// <exception cref="ArgumentException"> There is already an attribute in the collection
        ///     with that name. The check is performed in a <b>case-insensitive</b> manner.
        /// </exception>
        public void Add(KeyValuePair<string, string> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        ///     Removes all attributes from the object's local cache. <b>There must not be any
        ///     posted transactions.</b>
        /// </summary>
        public void Clear()
        {
            // A copy is enumerated because entries are removed from the map inside the loop.
            foreach (KeyValuePair<string, AttributeValue> pair in new List<KeyValuePair<string, AttributeValue>>(map))
            {
                AttributeValue value = pair.Value;
                if (!value.IsDeleted)
                {
                    if (value.IsNew)
                    {
                        map.Remove(pair.Key);
                    }
                    else
                    {
                        value.IsDeleted = true;
                    }
                }
            }
            // Every live entry is now gone from the visible view, so the count is set to zero
            // directly.
            count = 0;
            SetPending();
        }

        /// <summary>
        ///     Determines whether the collection contains a specific attribute name and value
        ///     pair. The check is performed in a <b>case-insensitive</b> manner.
        /// </summary>
        /// <param name="item"> <see cref="KeyValuePair{T1,T2}"/> holding the name and value
        ///     of the attribute to search for. </param>
        /// <returns> <b>True</b> if an attribute with the name and value specified in item
        ///     exists in the local cache, <b>False</b> otherwise. </returns>
        public bool Contains(KeyValuePair<string, string> item)
        {
            string val;
            return TryGetValue(item.Key, out val) && item.Value == val;
        }

        /// <summary>
        ///     Copies this object's attributes to an array starting at the specified index.
        /// </summary>
        /// <param name="array"> <see cref="KeyValuePair{T1,T2}"/>[] array to which the attributes
        ///     are copied. </param>
        /// <param name="arrayIndex"> An <b>integer</b> in the object's local cache. </param>
        /// <exception cref="ArgumentNullException"> <i>array</i> is null. </exception>
        /// <exception cref="ArgumentOutOfRangeException"> <i>index</i> is less than zero,
        ///     negative, or the copy will go beyond the capacity of the array. </exception>
        public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // Space is checked against live entries only, e.g. index 2 with 3 attributes needs an
            // array length of at least 5.
            if (arrayIndex < 0 || (arrayIndex + count) > array.Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            foreach (KeyValuePair<string, AttributeValue> pair in map)
            {
                if (!pair.Value.IsDeleted)
                {
                    array[arrayIndex++] = new KeyValuePair<string, string>(pair.Key, pair.Value.Value);
                }
            }
        }

        /// <summary>
        ///     Gets a <b>Boolean</b> value that indicates whether the <see cref="IDictionary{T1,T2}"/>
        ///     object is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        ///     Removes an attribute from the object's local cache. Input parameters contain
        ///     the name and value of the attribute to be removed.
        /// </summary>
        /// <param name="item"> The <see cref="KeyValuePair{T1,T2}"/> to remove from the local
        ///     cache. </param>
        /// <returns> This function always returns <b>True</b> since the local cache supports
        ///     the property of re-added attributes. Clients should not rely on the return value.
        /// </returns>
        public bool Remove(KeyValuePair<string, string> item)
        {
            AttributeValue attrib;
            if (map.TryGetValue(item.Key, out attrib) && !attrib.IsDeleted && item.Value == attrib.Value)
            {
                if (attrib.IsNew)
                {
                    map.Remove(item.Key);
                }
                else
                {
                    attrib.IsDeleted = true;
                }
                --count;
                SetPending();
                return true;
            }
            return false;
        }

        #endregion

        #region IEnumerable<KeyValuePair<string, string>> Members

        /// <summary>
        ///     Returns an object that is used to enumerate over this object's attributes. No
        ///     alteration to the object's attributes is permitted during the lifetime of the
        ///     returned <b>IEnumerator</b> object.
        /// </summary>
        /// <returns> A <see cref="IEnumerator{T}"/> of <see cref="KeyValuePair{T1,T2}"/>.
        /// </returns>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Wraps the map's enumerator, so changing the map while enumerating throws just as
            // Dictionary does.
            return new Enumerator(((Dictionary<string, AttributeValue>)map).GetEnumerator());
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ICollection Members

        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (array.Rank != 1)
            {
                throw new ArgumentException("Array must be one dimensional.", "array");
            }

            if (index < 0 || (index + count) > array.Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            foreach (KeyValuePair<string, AttributeValue> pair in map)
            {
                if (!pair.Value.IsDeleted)
                {
                    array.SetValue(new KeyValuePair<string, string>(pair.Key, pair.Value.Value), index++);
                }
            }
        }

        int ICollection.Count
        {
            get { return Count; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        #region Enumerator helper class

        private class Enumerator : IEnumerator<KeyValuePair<string, string>>
        {
            private IEnumerator<KeyValuePair<string, AttributeValue>> e;
            private KeyValuePair<string, AttributeValue> currentSource;

            public Enumerator(IEnumerator<KeyValuePair<string, AttributeValue>> source)
            {
                e = source;
            }

            #region IEnumerator<KeyValuePair<string,string>> Members

            public KeyValuePair<string, string> Current
            {
                get
                {
                    return new KeyValuePair<string, string>(currentSource.Key, currentSource.Value.Value);
                }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
            }

            #endregion

            #region IEnumerator Members

            object IEnumerator.Current { get { return Current; } }

            /// <summary>
            /// Skips entries flagged deleted, so callers see only live attributes.
            /// </summary>
            public bool MoveNext()
            {
                while (e.MoveNext())
                {
                    currentSource = e.Current;
                    if (!currentSource.Value.IsDeleted)
                    {
                        return true;
                    }
                }
                return false;
            }

            public void Reset()
            {
                e.Reset();
                currentSource = new KeyValuePair<string, AttributeValue>(null, null);
            }

            #endregion
        }

        #endregion
    }
}
