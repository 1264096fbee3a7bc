using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Collection of field values.
    /// </summary>
    [Serializable]
    public class FieldValueCollection : ICollection<KeyValuePair<string, object>>, ICollection
    {
        #region Fields

        /// <summary>
        /// Keys ignore case, so "Title" and "title" are one field. dataFields keeps insertion order
        /// and the schema flags, and the two must stay in step.
        /// </summary>
        private Dictionary<string, object> data = new Dictionary<string, object>(8, StringComparer.InvariantCultureIgnoreCase);
        private List<DataField> dataFields = new List<DataField>();
        /// <summary>
        /// Holds fields only when this collection is a Diff result. It lists what the server should
        /// remove.
        /// </summary>
        private List<DataField> removeDataFields = new List<DataField>();
        private string template;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the value of a single field value.
        /// </summary>
        /// <param name="fieldName">The name of the field to get or set the value for.</param>
        /// <returns>The current value of the specified field.</returns>
        /// <remarks>To retrieve single-value fields, the columns must be specified by GetEntryInfo or
        /// field information updated by UpdateFields.</remarks>
        public object this[string fieldName]
        {
            get
            {
                if (fieldName == null)
                    throw new ArgumentNullException("fieldName");
                return data[fieldName];
            }
            set
            {
                // match existing field name case when updating
                if (string.IsNullOrEmpty(fieldName))
                    throw new ArgumentException("The field name cannot be null or empty.", "fieldName");
                // The dictionary's case-insensitive key keeps the existing spelling of the name. A
                // new name also gets a DataField entry, which makes it independent by default.
                if (data.ContainsKey(fieldName))
                    data[fieldName] = value;
                else
                {
                    data.Add(fieldName, value);
                    DataField df = new DataField();
                    df.Name = fieldName;

                    dataFields.Add(df);
                }
            }
        }

        /// <summary>
        /// Gets or sets the value of a single field value by ordinal.
        /// </summary>
        /// <param name="position">The zero-based ordinal of the field to get or set the value for.</param>
        /// <returns>The current value of the specified field.</returns>
        public object this[int position]
        {
            get
            {
                if (dataFields == null)
                    throw new InvalidOperationException("Field information has not been retrieved from the repository.");
                if (position < 0 || position >= dataFields.Count)
                    throw new ArgumentOutOfRangeException("position");
                // Position follows dataFields order, not dictionary order.
                return data[dataFields[position].Name];
            }
            set
            {
                if (dataFields == null)
                    throw new InvalidOperationException("Field information has not been retrieved from the repository.");
                if (position < 0 || position >= dataFields.Count)
                    throw new ArgumentOutOfRangeException("position");
                // This never adds a key. It writes under the name already recorded at that
                // position.
                data[dataFields[position].Name] = value;
            }
        }

        /// <summary>
        /// The number of field values in this collection.
        /// </summary>
        public int Count
        {
            get { return data.Count; }
        }

        /// <summary>
        /// A collection containing the field names used in this collection.
        /// </summary>
        public ICollection<string> FieldNames
        {
            get { return (ICollection<string>)data.Keys; }
        }

        #endregion

        #region FieldValueCollection Members

        #region Constructor

        /// <summary>
        /// Creates a new instance of the FieldValueCollection class.
        /// </summary>
        public FieldValueCollection()
        {
        }

        /// <summary>
        /// Creates a shallow copy of a <b>FieldValueCollection</b>
        /// </summary>
        /// <param name="fieldVals"><b>FieldValueCollection</b> to copy</param>
        public FieldValueCollection(FieldValueCollection fieldVals)
            : this()
        {
            // The DataField structs are copied. The values themselves, including arrays, are
            // shared with the source.
            foreach (DataField df in fieldVals.dataFields)
            {
                dataFields.Add(df);
            }
            foreach (KeyValuePair<string, object> item in fieldVals.data)
            {
                data.Add(item.Key, item.Value);
            }
        }

        #endregion

        #region Add

        /// <summary>
        /// Adds a field and its value to this collection specifying whether or not the field is independent.
        /// </summary>
        /// <param name="fieldName">The name of the field to add.</param>
        /// <param name="value">The value for the new field, or an array of values for a multi-value field.</param>
        /// <param name="isIndependent"><b>true</b> if the field is independent; <b>false</b> if the field is from its template.</param>
        /// <remarks>If the name already exists in this collection, the operation is ignored.</remarks>
        public void Add(string fieldName, object value, bool isIndependent)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }

            // Only one-dimensional arrays are allowed, because multi-value fields are read and
            // written as flat lists.
            Array arr = value as Array;
            if (arr != null && arr.Rank > 1)
                throw new ArgumentException("Field value arrays must be one dimensional.", "value");

            // A duplicate name, in any case, is ignored silently and does not overwrite the value.
            if (!data.ContainsKey(fieldName))
            {
                data.Add(fieldName, value);
                dataFields.Add(new DataField()
                {
                    Name = fieldName,
                    IsIndependent = isIndependent
                });
            }
        }

        /// <summary>
        /// Adds a field and its value to this collection.
        /// </summary>
        /// <param name="fieldName">The name of the field to add.</param>
        /// <param name="value">The value for the new field, or an array of values for a multi-value field.</param>
        /// <remarks>If the name already exists in this collection, the operation is ignored.</remarks>
        public void Add(string fieldName, object value)
        {
            this.Add(fieldName, value, true);
        }

        /// <summary>
        /// Appends new field values to a multi-value field. If the field does not exist, it is created.</summary>
        /// <param name="fieldName">The name of the field to update.</param>
        /// <param name="value">An array of values to be added to the existing ones. The object must be an array.</param>
        /// <remarks>
        /// <para>If the field's value is not a multi-valued field, a section in a field is being appended, a repeating
        /// section in a field is being appended, repeating values in a field are inserted, or multiple values are
        /// inserted and the field has a max count greater than one, an exception is thrown.
        /// </para>
        /// <para>
        /// This method can be used in conjunction with the 'Contains' method to check if the value is already
        /// appended and to avoid duplication.
        /// </para>
        /// </remarks>
        public void AppendValues(string fieldName, object[] value)
        {
            if (fieldName == null)
                throw new ArgumentNullException("fieldName");
            if (value == null)
                throw new ArgumentNullException("value");
            if (value.Rank > 1)
                throw new ArgumentException("Field value arrays must be one dimensional.", "value");
            if (value.Length == 0)
                return;

            object curVal;
            if (!data.TryGetValue(fieldName, out curVal))
            {
                // A single value is stored as a scalar, so a new field appended with one item is
                // not multi-value.
                if (value.Length == 1)
                    data.Add(fieldName, value[0]);
                else
                    data.Add(fieldName, value);
                DataField df = new DataField();
                df.Name = fieldName;
                dataFields.Add(df);
            }
            else if (curVal is Array)
            {
                // The cast assumes the stored array is object[]. Any other array type throws
                // InvalidCastException here.
                object[] curVals = (object[])curVal;
                int oldLen = curVals.Length;
                // Resize makes a new array, so the stored reference must be replaced. For example,
                // 2 existing plus 3 new gives 5.
                Array.Resize(ref curVals, oldLen + value.Length);
                Array.Copy(value, 0, curVals, oldLen, value.Length);
                data[fieldName] = curVals;
            }
            else
            {
                // A scalar becomes the first item of a new array, followed by the appended values.
                object[] curVals = new object[value.Length + 1];
                curVals[0] = curVal;
                Array.Copy(value, 0, curVals, 1, value.Length);
                data[fieldName] = curVals;
            }
        }
        #endregion

        /// <summary>
        /// Removes all field values from this collection.
        /// </summary>
        public void Clear()
        {
            dataFields.Clear();
            data.Clear();
        }

        /// <summary>
        /// Removes the specified field from this collection.
        /// </summary>
        /// <param name="fieldName">The name of the field to remove.</param>
        /// <returns><b>true</b> if the field was removed; otherwise <b>false</b>.</returns>
        public bool Remove(string fieldName)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }

            if (data.Remove(fieldName))
            {
                RemoveFieldInList(fieldName);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether this <see cref="FieldValueCollection"/> contains the specified field.
        /// </summary>
        /// <param name="fieldName">The name of the field to locate in the <see cref="FieldValueCollection"/>.</param>
        /// <returns><b>true</b> if the <paramref name="fieldName"/> exists in the <see cref="FieldValueCollection"/>; otherwise, <b>false</b>.</returns>
        public bool ContainsField(string fieldName)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }

            return data.ContainsKey(fieldName);
        }

        /// <summary>
        /// Determines if the specified field is a multi-value field.
        /// </summary>
        /// <param name="fieldName">The name of the field to check.</param>
        /// <returns><b>true</b> if the specified field is a multi-value field; otherwise <b>false</b>.</returns>
        public bool IsMultiValue(string fieldName)
        {
            if (fieldName == null)
                throw new ArgumentNullException("fieldName");

            // Throws KeyNotFoundException when the field is absent, unlike ContainsField.
            object val = data[fieldName];
            return val is Array;
        }

        /// <summary>
        /// Determines the index of the specified field in the collection.
        /// </summary>
        /// <param name="fieldName">The name of the field to locate.</param>
        /// <param name="isIndependent">Indicates whether the field is independent.</param>
        /// <returns>The zero-based ordinal of the field with the specified name; or -1 if no field with the specified name is in the collection.</returns>
        public int PositionOfField(string fieldName, out bool isIndependent)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }

            if (dataFields == null)
                throw new InvalidOperationException("Field information has not been retrieved from the repository.");

            for (int i = 0, n = dataFields.Count; i < n; i++)
            {
                if (string.Compare(dataFields[i].Name, fieldName, true) == 0)
                {
                    isIndependent = dataFields[i].IsIndependent;
                    return i;
                }
            }
            isIndependent = false;
            return -1;
        }

        /// <summary>
        /// Determines the index of a specified field in a collection.
        /// </summary>
        /// <param name="fieldName">The name of the field to locate in the collection.</param>
        /// <returns>The zero-based ordinal of the field with the specified name; or -1 if no field with the specified name is in the collection.</returns>
        public int PositionOfField(string fieldName)
        {
            bool isIndependent;
            return PositionOfField(fieldName, out isIndependent);
        }

        /// <summary>
        /// Determines the name of the specified field in the collection.
        /// </summary>
        /// <param name="fieldPosition">The zero-based ordinal of the field to locate.</param>
        /// <returns>The name of the field with the specified position in the collection.</returns>
        /// <exception cref="InvalidOperationException">If field information has not been retrieved from the repository.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If <paramref name="fieldPosition"/> is less than zero or not less than the number of fields in the collection.</exception>
        public string PositionToName(int fieldPosition)
        {
            if (dataFields == null)
                throw new InvalidOperationException("Field information has not been retrieved from the repository.");
            if (fieldPosition < 0 || fieldPosition >= dataFields.Count)
                throw new ArgumentOutOfRangeException("fieldPosition");
            return dataFields[fieldPosition].Name;
        }

        /// <summary>
        /// Determines if the specified field is an independent field.
        /// </summary>
        /// <param name="fieldName">The name of the field to locate in the collection.</param>
        /// <returns><b>true</b> if the specified field is independent; otherwise <b>false</b> if the field is from its template.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="fieldName"/> is null</exception>
        /// <exception cref="KeyNotFoundException">If this collection does not contain the field with the specified name</exception>
        /// <exception cref="System.InvalidOperationException">If field information has not been retrieved from the repository.</exception>
        public bool IsIndependent(string fieldName)
        {
            if (fieldName == null)
                throw new ArgumentNullException("fieldName");
            if (dataFields == null)
                throw new InvalidOperationException("Field information has not been retrieved from the repository.");

            for (int i = 0, n = dataFields.Count; i < n; i++)
            {
                if (string.Compare(dataFields[i].Name, fieldName, true) == 0)
                {
                    return dataFields[i].IsIndependent;
                }
            }
            throw new KeyNotFoundException();
        }

        internal void SetIsIndependent(string fieldName, bool isIndependent)
        {
            for (int i = 0, n = dataFields.Count; i < n; i++)
            {
                if (string.Compare(dataFields[i].Name, fieldName, true) == 0)
                {
                    DataField df = dataFields[i];
                    // DataField is a struct, so the changed copy must be written back into the
                    // list to take effect.
                    df.IsIndependent = isIndependent;
                    dataFields.RemoveAt(i);
                    dataFields.Insert(i, df);
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="fieldName">The key of the value to get.</param>
        /// <param name="value">When this method returns, contains the value associated with the specified key, if the key is found;
        /// otherwise, the default value for the type of the value parameter. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the this collection contains an element with the specified key; otherwise, <b>false</b>.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="fieldName"/> is null</exception>
        public bool TryGetValue(string fieldName, out object value)
        {
            if (fieldName == null)
                throw new ArgumentNullException("fieldName");

            return data.TryGetValue(fieldName, out value);
        }

        #region Enumerator

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns></returns>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion


        #region Diff

        // Return data-dependent fields not in other.
        internal FieldValueCollection Diff(FieldValueCollection fv2, bool hasSameTemplate)
        {
            // The result gets fields that are new or changed in this collection, and fields
            // present only in fv2 as removals. Fields whose values match are dropped from both
            // lists.
            FieldValueCollection result = new FieldValueCollection();
            foreach (DataField df in this.dataFields)
            {
                result.dataFields.Add(df);
            }
            foreach (DataField df in fv2.dataFields)
            {
                result.removeDataFields.Add(df);
            }
            // With a different template, fv2's template fields are not listed for removal. Only
            // independent ones are.
            if (!hasSameTemplate)
                result.removeDataFields.RemoveAll(delegate(DataField rule) { return !rule.IsIndependent; });
            // Both lists are sorted with the same case-insensitive order so the merge walk below
            // can pair them.
            result.dataFields.Sort(CompareDataField);
            result.removeDataFields.Sort(CompareDataField);
            int i = 0, j = 0;
            while (i < result.dataFields.Count)
            {
                if (j >= result.removeDataFields.Count)
                    break;
                int cmp = CompareDataField(result.dataFields[i], result.removeDataFields[j]);
                if (cmp == 0)
                {
                    // Equal values cancel on both sides. The loop continues without moving i or j,
                    // because the removals shift the next items into place.
                    if (CompareFieldValue(this.data[result.dataFields[i].Name], fv2.data[result.removeDataFields[j].Name]))
                    {
                        result.dataFields.RemoveAt(i);
                        result.removeDataFields.RemoveAt(j);
                        continue;
                    }
                    // A changed value is sent as an update, not a removal.
                    result.removeDataFields.RemoveAt(j);
                    result.data.Add(result.dataFields[i].Name, this.data[result.dataFields[i].Name]);
                    i++;
                }
                else if (cmp < 0)
                {
                    result.data.Add(result.dataFields[i].Name, this.data[result.dataFields[i].Name]);
                    i++;
                }
                else
                    j++;
            }
            // Remaining names have no counterpart in fv2, so they are all updates.
            while (i < result.dataFields.Count)
            {
                result.data.Add(result.dataFields[i].Name, this.data[result.dataFields[i].Name]);
                i++;
            }
            return result;
        }

        internal bool IsModified
        {
            // A Diff result is modified when it holds any update or removal.
            get { return this.dataFields.Count > 0 || this.removeDataFields.Count > 0; }
        }

        internal static int CompareDataField(DataField x, DataField y)
        {
            return string.Compare(x.Name, y.Name, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Arrays are equal when they have the same length and the same items in order. Anything
        /// else is compared with object.Equals.
        /// </summary>
        internal static bool CompareFieldValue(object x, object y)
        {
            Array arrx = x as Array;
            Array arry = y as Array;
            if (arrx != null && arry != null)
            {
                if (arrx.Length != arry.Length)
                    return false;
                for (int i = 0; i < arrx.Length; i++)
                {
                    if (!object.Equals(arrx.GetValue(i), arry.GetValue(i)))
                        return false;
                }
                return true;
            }
            else
            {
                return object.Equals(x, y);
            }
        }

        #endregion

        #region XML

        internal void RemoveDependentFields()
        {
            // The list is walked backward so that RemoveAt does not skip the item after each one
            // removed.
            for (int j = dataFields.Count - 1; j >= 0; --j)
            {
                if (!dataFields[j].IsIndependent)
                {
                    dataFields.RemoveAt(j);
                }
            }
        }

        private void RemoveFieldInList(string fieldName)
        {
            for (int i = dataFields.Count - 1; i >= 0; i--)
            {
                if (string.Compare(fieldName, dataFields[i].Name, true) == 0)
                {
                    dataFields.RemoveAt(i);
                    return;
                }
            }
        }

        internal void ToXml(XmlWriter writer)
        {
            foreach (KeyValuePair<string, object> pair in this)
            {
                IList list = pair.Value as IList;
                // A byte array is a single binary value, not a multi-value list, so it is written
                // as one element.
                if (list != null && list.Count > 0 && !(list[0] is Byte))
                {
                    ICollection childVals = (ICollection)pair.Value;
                    writer.WriteStartElement(XmlUtil.ToWebDavName(pair.Key), "http://obnevio.com/namespaces/cr/fields/");
                    foreach (object val in childVals)
                        writer.WriteElementString("v", "http://obnevio.com/namespaces/cr/", Field.ValueToString(val));
                    writer.WriteEndElement();
                }
                else
                    writer.WriteElementString(XmlUtil.ToWebDavName(pair.Key), "http://obnevio.com/namespaces/cr/fields/", Field.ValueToString(pair.Value));
            }
        }

        internal void RemovedToXml(XmlWriter writer)
        {
            foreach (DataField df in removeDataFields)
            {
                // Each removal is an empty element named after the field.
                writer.WriteElementString("F", XmlUtil.ToWebDavName(df.Name), "http://obnevio.com/namespaces/cr/fields/", "");
            }
        }

        /// <summary>
        /// Reads Repository Access XML
        /// </summary>
        /// <example>
        ///     <LF:lfprops>
        ///         <field1>value</field1>
        ///         <LF:pset name="template">
        ///             <field2>value2</field2>
        ///             <field3>value3</field3>
        ///
        ///             <field4>
        ///                 <value>value4a</value>
        ///                 <value>value4b</value>
        ///             </field4>
        ///         </LF:pset>
        ///         <LF:psetex>
        ///             <field3/>
        ///         </LF:psetex>
        ///     </LF:lfprops>
        /// </example>
        internal void FromXml(XmlReader reader)
        {
            string propname = null;
            FieldType propType = FieldType.String;
            List<string> propvals = new List<string>();

            ParseState parseState = ParseState.None;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "LF:lfprops":
                            parseState = ParseState.FieldValue;
                            break;
                        case "LF:prop":
                            propname = reader.GetAttribute("name");
                            // An empty prop inside psetex never reaches EndElement, so it is
                            // handled here.
                            if (reader.IsEmptyElement && parseState == ParseState.TemplateFields)  // an independent field in a template
                            {
                                SetIsIndependent(propname, false);
                            }
                            break;
                        case "LF:proptype":
                            // ReadString moves the reader to the end tag, and the EndElement case
                            // below relies on that.
                            propType = Field.ParseType(reader.ReadString());
                            break;
                        case "LF:propval":
                            propvals.Add(reader.ReadString());
                            break;
                        case "LF:v":
                            propvals.Add(reader.ReadString());
                            break;
                        case "LF:pset":
                            this.template = reader.GetAttribute("name");
                            break;
                        case "LF:psetex":
                            parseState = ParseState.TemplateFields;
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    switch (reader.Name)
                    {
                        case "LF:lfprops":
                            parseState = ParseState.None;
                            break;
                        case "LF:prop":

                            // Continue skips the reset below, so the state of this prop leaks into
                            // the next one.
                            if (string.IsNullOrEmpty(propname))
                                continue;
                            if (parseState == ParseState.FieldValue && propvals.Count > 0)
                            {
                                object[] vals = new object[propvals.Count];
                                for (int i = 0; i < vals.Length; i++)
                                {
                                    object val;
                                    // Every value must parse as the declared type. Otherwise the
                                    // whole response is rejected.
                                    if (FieldInfo.TryParseValue(propvals[i], propType, out val))
                                        vals[i] = val;
                                    else
                                        throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                                }
                                // One value is stored as a scalar and several as an array, which
                                // matches what IsMultiValue and AppendValues expect.
                                if (vals.Length == 1)
                                    Add(propname, vals[0]);
                                else
                                    Add(propname, vals);
                            }
                            else if (parseState == ParseState.TemplateFields)
                            {
                                SetIsIndependent(propname, false);
                            }
                            // State is reset for each prop, so the type defaults to String when
                            // proptype is absent.
                            propname = null;
                            propType = FieldType.String;
                            propvals.Clear();
                            break;
                    }
                }
            }
        }
        #endregion

        #endregion

        #region ICollection<KeyValuePair<string,object>> Members

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            this.Add(item.Key, item.Value);
        }

        void ICollection<KeyValuePair<string, object>>.Clear()
        {
            this.Clear();
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            return ((ICollection<KeyValuePair<string, object>>)this.data).Contains(item);
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)this.data).CopyTo(array, arrayIndex);
        }

        int ICollection<KeyValuePair<string, object>>.Count
        {
            get { return this.Count; }
        }

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            if (((ICollection<KeyValuePair<string, object>>)this.data).Remove(item))
            {
                RemoveFieldInList(item.Key);
                return true;
            }
            return false;
        }

        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion



        #region ICollection Members

        public void CopyTo(Array array, int index)
        {
            ((ICollection)data).CopyTo(array, index);
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return ((ICollection)data).SyncRoot; }
        }

        #endregion

        #region Internal types

        internal struct DataField
        {
            public string Name;
            public bool IsIndependent;
        }

        [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
        public struct Enumerator : IEnumerator<KeyValuePair<string, object>>, IDisposable, IEnumerator
        {
            private FieldValueCollection fvc;
            private IEnumerator<KeyValuePair<string, object>> kvenum;
            private IEnumerator<DataField> dfenum;

            internal Enumerator(FieldValueCollection fvc)
            {
                this.fvc = fvc;
                // dataFields is set at construction, so order always follows dataFields.
                if (fvc.dataFields != null)
                {
                    this.dfenum = fvc.dataFields.GetEnumerator();
                    this.kvenum = null;
                }
                else
                {
                    this.kvenum = fvc.data.GetEnumerator();
                    this.dfenum = null;
                }
            }

            public KeyValuePair<string, object> Current
            {
                get
                {
                    if (this.kvenum != null)
                        return kvenum.Current;
                    string name = dfenum.Current.Name;
                    // Each value is looked up by name through the indexer.
                    return new KeyValuePair<string, object>(name, fvc[name]);
                }
            }

            public void Dispose()
            {
                if (this.fvc != null)
                {
                    if (this.kvenum != null)
                    {
                        this.kvenum.Dispose();
                        this.kvenum = null;
                    }
                    else
                    {
                        this.dfenum.Dispose();
                        this.dfenum = null;
                    }
                    fvc = null;
                }
            }

            object IEnumerator.Current
            {
                get { return this.Current; }
            }

            public bool MoveNext()
            {
                if (this.kvenum != null)
                    return this.kvenum.MoveNext();
                else
                    return this.dfenum.MoveNext();
            }

            public void Reset()
            {
                if (this.kvenum != null)
                    this.kvenum.Reset();
                else
                    this.dfenum.Reset();
            }
        }

        enum ParseState
        {
            None,
            FieldValue,
            TemplateFields,
        }
        #endregion
    }
}
