using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Represents a LF client parameter collection.
    /// </summary>
    public sealed class LfDbParameterCollection : DbParameterCollection
    {
        #region Fields

        private List<LfDbParameter> list = new List<LfDbParameter>();
        private int size;

        #endregion

        #region Constructors

        internal LfDbParameterCollection()
             : this(-1)
        {
        }

        /// <summary />
        public LfDbParameterCollection(string commandText)
            : this()
        {
            if (string.IsNullOrEmpty(commandText))
            {
                // With empty text the capacity stays -1 from the chained constructor, so the
                // collection is not fixed-size.
                return;
            }

            ParseBindVariables(commandText);
            // The capacity becomes the number of distinct names found, which makes the collection
            // fixed-size. After that, adding a parameter with a new name throws, even though Add
            // would have returned an existing index for a name already present.
            size = list.Count;
        }

        /// <summary>
        /// A size of -1 means unlimited. Any other value makes IsFixedSize true and caps Count for
        /// Add, AddRange and Insert.
        /// </summary>
        internal LfDbParameterCollection(int size)
        {
            this.size = size;
        }

        #endregion

        #region Properties

        public override int Count
        {
            get { return list.Count; }
        }

        /// <summary>
        /// Gets the capacity of the parameter collection.
        /// </summary>
        /// <remarks>
        /// -1 if the size of the parameter collection is not fixed.
        /// </remarks>
        public int Capacity
        {
            get { return size; }
        }

        public override bool IsFixedSize
        {
            get { return size != -1; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the parameter at the specified index.
        /// </summary>
        /// <returns>
        /// The parameter at the specified 
        /// <paramref name="index"/>.
        /// </returns>
        /// <param name="index">The zero-based index of the parameter to be returned.</param>
        public LfDbParameter this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                // Only null is rejected here. The index setter does not check for a duplicate
                // name, so it can store the same name twice.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                list[index] = value;
            }
        }

        /// <summary>
        /// Gets the parameter with the specified name.
        /// </summary>
        /// <returns>
        /// The parameter with the specified 
        /// name.
        /// </returns>
        /// <param name="parameterName">The name of the parameter to be returned.</param>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// The 
        /// specified 
        /// name is not a valid 
        /// parameter name.
        /// </exception>
        public LfDbParameter this[string parameterName]
        {
            get
            {
                int index = IndexOf(parameterName);
                if (index == -1)
                {
                    throw new ArgumentOutOfRangeException("parameterName");
                }

                return this[index];
            }
            set
            {
                int index = IndexOf(parameterName);
                if (index == -1)
                {
                    throw new ArgumentOutOfRangeException("parameterName");
                }

                this[index] = value;
            }
        }

        public override object SyncRoot
        {
            get { return null; }
        }

        #endregion

        #region Methods - Public

        public int Add(string parameterName, LfDbType type, object parameterValue)
        {
            LfDbParameter parameter = new LfDbParameter(parameterName);
            parameter.Value = parameterValue;
            parameter.LfDbType = type;
            return Add(parameter);
        }

        /// <summary>
        /// Adds the specified <see cref="LfDbParameter"/> object to 
        /// the <see cref="LfDbParameterCollection"/>.
        /// </summary>
        /// <returns>
        /// The index of the new <see cref="LfDbParameter"/> object.
        /// </returns>
        /// <param name="parameter">The <see cref="LfDbParameter"/> to add to the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="parameter"/> is a null reference (Nothing in Visual Basic).</exception>
        public int Add(LfDbParameter parameter)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException("parameter");
            }

            if (IsFixedSize)
            {
                // The capacity is checked before the duplicate lookup, so a full collection throws
                // even when the parameter is already present and nothing would be added.
                if (Count + 1 > size)
                {
                    throw new InvalidOperationException("Collection is full.");
                }
            }

            // Parameters are unique by name, compared without regard to case. For an existing name
            // the index of the stored parameter is returned and the passed instance is not kept.
            int index = IndexOf(parameter);
            if (index == -1)
            {
                list.Add(parameter);
                return Count - 1;
            }
            return index;
        }

        public override int Add(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (IsFixedSize)
            {
                if (Count + 1 > size)
                {
                    throw new InvalidOperationException("Collection is full.");
                }
            }

            LfDbParameter parameter = (LfDbParameter)value;
            int index = IndexOf(parameter);

            if (index == -1)
            {
                list.Add(parameter);
                return Count - 1;
            }
            return index;
        }

        /// <summary>
        /// Adds an array of items with the specified values to the <see cref="LfDbParameterCollection"/>.
        /// </summary>
        /// <param name="values">An array of values of type <see cref="LfDbParameter"/> to add to the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="values"/> is a null reference (Nothing in Visual Basic).</exception>
        public override void AddRange(Array values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            if (IsFixedSize)
            {
                // The check counts every element of values, duplicates included. With capacity 3,
                // Count 2 and two values, it throws even if one of them is already present.
                if (Count + values.Length > size)
                {
                    throw new InvalidOperationException("Collection is full.");
                }
            }

            foreach (object value in values)
            {
                // Each element must be an LfDbParameter, or the cast throws. Elements already
                // added stay in the collection.
                LfDbParameter parameter = (LfDbParameter)value;
                Add(parameter);
            }
        }

        /// <summary>
        /// Removes all items from the collection.
        /// </summary>
        public override void Clear()
        {
            list.Clear();
        }

        /// <summary>
        /// Indicates whether a <see cref="LfDbParameter"/> with the specified value is contained in the collection.
        /// </summary>
        /// <returns>
        /// true if the <see cref="LfDbParameter"/> is in the collection; otherwise false.
        /// </returns>
        /// <param name="value">The <see cref="LfDbParameter"/> object value of the 
        /// <see cref="LfDbParameter"/> to locate.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="value"/> is a null reference (Nothing in Visual Basic).</exception>
        public override bool Contains(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            LfDbParameter parameter = (LfDbParameter)value;
            if (IndexOf(parameter.ParameterName) != -1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Indicates whether a <see cref="LfDbParameter"/> with the specified name exists in the collection.
        /// </summary>
        /// <returns>
        /// true if the <see cref="LfDbParameter"/> is in the collection; otherwise false.
        /// </returns>
        /// <param name="value">The name of 
        /// the <see cref="LfDbParameter"/> object to find.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="value"/> is a null reference (Nothing in Visual Basic).</exception>
        public override bool Contains(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (IndexOf(value) != -1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies <see cref="LfDbParameter"/> objects from the 
        /// <see cref="LfDbParameterCollection"/> to the specified array.
        /// </summary>
        /// <param name="array">An <see cref="T:System.Array"/> to which to copy the <see cref="LfDbParameter"/> objects in the collection.</param>
        /// <param name="index">The starting index of the <paramref name="array"/>.</param>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index"/> is negative.</exception>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="array"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="T:System.ArgumentException"><paramref name="array"/> is multidimensional.-or- The number of elements in the 
        /// <see cref="LfDbParameterCollection"/> is greater than the available space from 
        /// <paramref name="index"/> to the end of the destination <paramref name="array"/>.</exception>
        public override void CopyTo(Array array, int index)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", "Index must be non-negative");
            }
            if (array.Rank != 1)
            {
                throw new ArgumentException("array must be one-dimensional", "array");
            }
            // Checks the room in the destination before copying, so a failed call writes nothing
            // into array.
            if (array.Length < index + list.Count)
            {
                throw new ArgumentException("The number of elements in the source collection is greater than the space available in the destination array.");
            }

            for (int i = 0, count = list.Count; i < count; i++)
            {
                array.SetValue(list[i], index);
                index++;
            }
        }

        public void CopyTo(LfDbParameter[] array)
        {
            list.CopyTo(array);
        }

        public void CopyTo(LfDbParameter[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public void CopyTo(int index, LfDbParameter[] array, int arrayIndex, int count)
        {
            list.CopyTo(index, array, arrayIndex, count);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.IEnumerator"/> that iterates through the collection.
        /// </returns>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// Gets the <see cref="LfDbParameter"/> object at the specified index in the collection.
        /// </summary>
        /// <returns>
        /// The <see cref="LfDbParameter"/> object at the specified index in the collection.
        /// </returns>
        /// <param name="index">The zero-based index of the parameter to retrieve.</param>
        protected override DbParameter GetParameter(int index)
        {
            return list[index];
        }

        /// <summary>
        /// Gets the <see cref="LfDbParameter"/> object with the specified name.
        /// </summary>
        /// <returns>
        /// The <see cref="LfDbParameter"/> object with the specified name.
        /// </returns>
        /// <param name="parameterName">The name of the parameter to retrieve.</param>
        protected override DbParameter GetParameter(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index == -1)
            {
                throw new ArgumentOutOfRangeException("parameterName");
            }

            return list[index];
        }

        /// <summary>
        /// Gets the location of the <see cref="LfDbParameter"/> in the collection with a specific value.
        /// </summary>
        /// <returns>
        /// The zero-based location of the <see cref="LfDbParameter"/> in the collection. 
        /// </returns>
        /// <param name="value">The <see cref="System.Object"/> value of the <see cref="LfDbParameter"/> object in the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="value"/> is a null reference (Nothing in Visual Basic).</exception>
        public override int IndexOf(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            LfDbParameter parameter = (LfDbParameter)value;
            return IndexOf(parameter.ParameterName);
        }

        /// <summary>
        /// Gets the location of the <see cref="LfDbParameter"/> in the collection with a specific parameter name.
        /// </summary>
        /// <returns>
        /// The zero-based location of the <see cref="LfDbParameter"/> in the collection. 
        /// </returns>
        /// <param name="parameterName">The name of the <see cref="LfDbParameter"/> object in the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="parameterName"/> is a null reference (Nothing in Visual Basic).</exception>
        public override int IndexOf(string parameterName)
        {
            if (parameterName == null)
            {
                throw new ArgumentNullException("parameterName");
            }

            for (int index = 0; index < list.Count; index++)
            {
                // Comparison is ordinal and ignores case, so "ID" and "id" are the same parameter.
                // Returns the first match.
                if (string.Equals(list[index].ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Inserts a <see cref="LfDbParameter"/> object into the collection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which value should be inserted.</param>
        /// <param name="value">The <see cref="LfDbParameter"/> object to be inserted into the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="value"/> is a null reference (Nothing in Visual Basic).</exception>
        public override void Insert(int index, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (IsFixedSize)
            {
                if (Count + 1 > size)
                {
                    throw new InvalidOperationException("Collection is full.");
                }
            }

            LfDbParameter parameter = (LfDbParameter)value;
            // Unlike Add, Insert does not check for duplicate names, so it can store two
            // parameters with the same name. IndexOf then finds only the first one.
            list.Insert(index, parameter);
        }

        /// <summary>
        /// Removes the specified <see cref="LfDbParameter"/> object from the collection.
        /// </summary>
        /// <param name="value">The <see cref="LfDbParameter"/> object value to remove from the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="value"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="value"/> is not found in the collection.</exception>
        public override void Remove(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            LfDbParameter parameter = (LfDbParameter)value;
            int index = IndexOf(parameter.ParameterName);
            if (index == -1)
            {
                throw new ArgumentOutOfRangeException("value");
            }
            RemoveAt(index);
        }

        /// <summary>
        /// Removes by reference equality through List&lt;T&gt;.Remove, not by name, and returns
        /// false when the instance is absent.
        /// </summary>
        public bool Remove(LfDbParameter item)
        {
            return list.Remove(item);
        }

        /// <summary>
        /// Removes the <see cref="LfDbParameter"/> object at the specified index from the collection.
        /// </summary>
        /// <param name="index">The zero-based index of the <see cref="LfDbParameter"/> object to remove.</param>
        public override void RemoveAt(int index)
        {
            list.RemoveAt(index);
        }

        /// <summary>
        /// Removes the <see cref="LfDbParameter"/> object at the specified parameter name from the collection.
        /// </summary>
        /// <param name="parameterName">The name of the <see cref="LfDbParameter"/> object to remove from the collection.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="parameterName"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="parameterName"/> is not found in the collection.</exception>
        public override void RemoveAt(string parameterName)
        {
            if (parameterName == null)
            {
                throw new ArgumentNullException("parameterName");
            }

            int index = IndexOf(parameterName);
            if (index == -1)
            {
                throw new ArgumentOutOfRangeException("parameterName");
            }

            RemoveAt(index);
        }

        /// <summary>
        /// Sets the <see cref="LfDbParameter"/> object at the specified index to a new value.
        /// </summary>
        /// <param name="index">The zero-based index in the collection to change.</param>
        /// <param name="value">The new <see cref="LfDbParameter"/> value.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="value"/> is a null reference (Nothing in Visual Basic).</exception>
        protected override void SetParameter(int index, DbParameter value)
        {
            LfDbParameter parameter = (LfDbParameter)value;
            this[index] = parameter;
        }

        /// <summary>
        /// Sets the <see cref="LfDbParameter"/> object at the specified parameter name to a new value.
        /// </summary>
        /// <param name="parameterName">The name of the <see cref="LfDbParameter"/> object in the collection to set.</param>
        /// <param name="value">The new <see cref="LfDbParameter"/> value.</param>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="parameterName"/> is not found in the collection.</exception>
        protected override void SetParameter(string parameterName, DbParameter value)
        {
            int index = IndexOf(parameterName);
            if (index == -1)
            {
                throw new ArgumentOutOfRangeException("parameterName");
            }

            LfDbParameter parameter = (LfDbParameter)value;
            this[index] = parameter;
        }

        #endregion

        #region Methods - Private

        private void ParseBindVariables(string commandText)
        {
            char[] sqlchar = commandText.ToCharArray();
            int start = -1;
            int i = 0;
            ParseState state = ParseState.None;

            while (i < sqlchar.Length)
            {
                switch (state)
                {
                    case ParseState.None:
                        if (sqlchar[i] == ':')
                        {
                            state = ParseState.PossibleVariables;
                        }
                        else if (sqlchar[i] == '"')
                        {
                            state = ParseState.QuotedString;
                        }
                        else if (sqlchar[i] == '\'')
                        {
                            state = ParseState.LiteralString;
                        }
                        else if (sqlchar[i] == '/')
                        {
                            state = ParseState.PossibleComment;
                        }
                        break;
                    case ParseState.LiteralString:
                        if (sqlchar[i] == '\'')
                        {
                            state = ParseState.PossibleLiternalStringEnd;
                        }
                        break;
                    case ParseState.PossibleLiternalStringEnd:
                        // After a closing quote, a second quote is an escaped quote and the
                        // literal goes on. Any other character is consumed while leaving the
                        // literal, so a ':' right after a closing quote does not start a variable.
                        state = (sqlchar[i] == '\'') ? ParseState.LiteralString : ParseState.None;
                        break;
                    case ParseState.QuotedString:
                        if (sqlchar[i] == '"')
                        {
                            state = ParseState.PossibleQuotedStringEnd;
                        }
                        break;
                    case ParseState.PossibleQuotedStringEnd:
                        state = (sqlchar[i] == '"') ? ParseState.QuotedString : ParseState.None;
                        break;
                    case ParseState.PossibleComment:
                        // A '/' not followed by '*' ends comment detection and the current
                        // character is re-examined in None, so in "/:x" the ':' starts a
                        // variable. Line comments ("--") are not recognised.
                        if (sqlchar[i] != '*')
                        {
                            state = ParseState.None;
                            continue;
                        }
                        state = ParseState.Comment;
                        break;
                    case ParseState.Comment:
                        if (sqlchar[i] == '*')
                        {
                            state = ParseState.PossibleCommentEnd;
                        }
                        break;
                    case ParseState.PossibleCommentEnd:
                        state = (sqlchar[i] == '/') ? ParseState.None : ParseState.Comment;
                        break;
                    // Only a letter, an underscore or a double quote right after ':' (or after
                    // '.') starts a name. Otherwise, as in "::" or ": 1", the colon is ignored and
                    // start is reset so that a partly read dotted name is dropped.
                    case ParseState.PossibleVariables:
                        if (char.IsLetter(sqlchar[i]) || sqlchar[i] == '_' || sqlchar[i] == '"')
                        {
                            state = ParseState.Variables;
                            // The continue leaves i unchanged so the same character is examined
                            // again in Variables, where it becomes the first character of the
                            // name.
                            continue;
                        }
                        start = -1;
                        state = ParseState.None;
                        break;
                    case ParseState.Variables:
                        // start is set only for the first segment, so a dotted name such as ":a.b"
                        // is recorded from 'a' through 'b' as one parameter named "a.b". The
                        // leading ':' is never part of the name.
                        if (start < 0)
                        {
                            start = i;
                        }
                        if (sqlchar[i] != '"')
                        {
                            state = ParseState.IdentifierSegment;
                            // Re-examine this character as the first identifier character. A
                            // leading digit cannot get here because PossibleVariables admits only
                            // letters, '_' and '"'.
                            continue;
                        }
                        state = ParseState.QuotedSegment;
                        break;
                    case ParseState.IdentifierSegment:
                        if (char.IsLetterOrDigit(sqlchar[i]) || sqlchar[i] == '_')
                        {
                            state = ParseState.IdentifierSegment;
                        }
                        else
                        {
                            state = ParseState.PossibleVariablesEnd;
                            // The terminating character is not consumed, so it can end the name
                            // and still be checked in None, e.g. as ':' opening the next variable
                            // or '\'' opening a literal.
                            continue;
                        }
                        break;
                    case ParseState.QuotedSegment:
                        if (sqlchar[i] == '"')
                        {
                            state = ParseState.PartialQuotedSegment;
                        }
                        break;
                    case ParseState.PartialQuotedSegment:
                        if (sqlchar[i] != '"')
                        {
                            state = ParseState.PossibleVariablesEnd;
                            // A single closing quote ends the quoted segment. A doubled quote ("")
                            // is an escaped quote and the segment goes on. The character after the
                            // closing quote is re-examined without being consumed.
                            continue;
                        }
                        state = ParseState.QuotedSegment;
                        break;
                    case ParseState.PossibleVariablesEnd:
                        // A '.' continues the name with another segment. Anything else ends it,
                        // and the name runs from start up to but not including i. For ":id)" the
                        // name is "id".
                        if (sqlchar[i] == '.')
                        {
                            state = ParseState.PossibleVariables;
                        }
                        else
                        {
                            // Add ignores a name already present, comparing without regard to
                            // case, so ":Id" and ":ID" used twice give one parameter. Value is
                            // null and the type is Unknown until the caller sets them.
                            Add(commandText.Substring(start, i - start), LfDbType.Unknown, null);
                            state = ParseState.None;
                            start = -1;
                            continue;
                        }
                        break;
                }
                i++;
            }

            // A name that runs to the end of the text is never ended inside the loop, so it is
            // added here. For "where x = :id" the name is "id". A trailing ':' or '.' also leaves
            // start set, so text such as ":a." adds "a.".
            if (start >= 0)
            {
                Add(commandText.Substring(start, commandText.Length - start), LfDbType.Unknown, null);
            }
        }

        #endregion

        #region Enum

        private enum ParseState
        {
            None,
            PossibleVariables,
            Variables,
            QuotedSegment,
            IdentifierSegment,
            PartialQuotedSegment,
            PossibleVariablesEnd,

            QuotedString,
            PossibleQuotedStringEnd,
            LiteralString,
            PossibleLiternalStringEnd,

            PossibleComment,
            Comment,
            PossibleCommentEnd
        }

        #endregion
    }
}
