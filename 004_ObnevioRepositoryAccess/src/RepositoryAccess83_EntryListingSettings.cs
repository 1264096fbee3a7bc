using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Structure to store and access information related to the columns displayed in an
	/// <see cref="EntryListing"/> object.
	/// <para>This object supports serialization/deserialization.</para>
	/// </summary>
	[Serializable()]
	public class EntryListingBaseSettings
	{
		internal List<ColumnSpecifier> columns;
		internal List<KeyValuePair<ColumnSpecifier, SortDirection>> columnSorts;

		/// <summary>
		/// Gets or sets the direction of the primary sort column during listing WhereClause execution.
		/// </summary>
		/// <value>Uses <see cref="SortDirection.Ascending"/> if property not specified.</value>
		public SortDirection SortDirection
		{
			get
			{
				// With no sort entries the listing falls back to ascending order, matching the
				// DisplayName default of SortColumn.
				if (columnSorts.Count == 0)
				{
					return SortDirection.Ascending;
				}
				else
				{
					return columnSorts[0].Value;
				}
			}
			set
			{
				if (columnSorts.Count == 0)
				{
					// Setting a direction while nothing is sorted creates a DisplayName entry, so
					// the getter afterwards reports that same column instead of the fallback.
					columnSorts.Add(new KeyValuePair<ColumnSpecifier, SortDirection>(new ColumnSpecifier(SystemColumn.DisplayName), value));
				}
				else
				{
					// KeyValuePair is immutable, so entry 0 is replaced with the old column and
					// the new direction.
					columnSorts[0] = new KeyValuePair<ColumnSpecifier, SortDirection>(columnSorts[0].Key, value);
				}
			}
		}

		/// <summary>
		/// Gets or sets the primary sort column used when running a listing.
		/// </summary>
		/// <value>Uses the <see cref="SystemColumn.DisplayName"/> column if property not specified.</value>
		public ColumnSpecifier SortColumn
		{
			get
			{
				if (columnSorts.Count == 0)
				{
					return new ColumnSpecifier(SystemColumn.DisplayName);
				}
				else
				{
					return columnSorts[0].Key;
				}
			}
			set
			{
				// Null does not set a column; it removes every sort entry, not only the primary
				// one, returning the listing to the DisplayName default.
				if (value == null)
				{
					columnSorts.Clear();
				}
				else
				{
					if (columnSorts.Count == 0)
					{
						columnSorts.Add(new KeyValuePair<ColumnSpecifier, SortDirection>(value, SortDirection.Ascending));
					}
					else
					{
						// Replacing the primary column keeps its existing direction. The new
						// column is not checked against later entries, so it can end up listed
						// twice.
						columnSorts[0] = new KeyValuePair<ColumnSpecifier, SortDirection>(value, columnSorts[0].Value);
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets the KeyValuePair consisting of a column used during listing WhereClause execution
		/// along with their sort directions.
		/// </summary>
		public KeyValuePair<ColumnSpecifier, SortDirection> this[int index]
		{
			get { return columnSorts[index]; }
			// The indexer writes straight into the sort list with no null or duplicate checks; an
			// index outside 0 to SortColumnCount - 1 throws from the list.
			set { columnSorts[index] = value; }
		}

		/// <summary>
		/// Gets the number of columns used during listing WhereClause execution.
		/// </summary>
		public int SortColumnCount
		{
			get { return columnSorts.Count; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether or not to follow shortcuts during listing WhereClause execution.
		/// <para>Specify "true" to follow shortcuts, "false" to return them as entries.</para>
		/// </summary>
		/// <value>Defaults to "false"</value>
		/// <remarks>
		/// Only effective if <see cref="EntryListingBaseSettings.IncludeShortcuts"/> is set to "true".
		/// </remarks>
		public bool FollowShortcuts { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether or not to ignore old versions of entries during listing WhereClause execution.
		/// </summary>
		/// <value>Default to "false"</value>
		public bool OmitOldVersions { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether or not shortcuts should be returned during listing WhereClause execution.
		/// Set to <c>false</c> to NOT return shortcuts.
		/// </summary>
		/// <value>Default to "false"</value>
		public bool IncludeShortcuts { get; set; }

		/// <summary>
		/// Gets or sets whether the entries are sorted by type first.
		/// </summary>
		/// <value>Default to "false"</value>
		public bool GroupByEntryType { get; set; }

		/// <summary>
		/// Gets or sets a value indicating which entry types to list.
		/// </summary>
		public EntryTypeFilter EntryFilter { get; set; }

		/// <summary>
		/// Gets a read only list of columns to be displayed.
		/// </summary>
		public IList<ColumnSpecifier> Columns
		{
			get
			{
				// Callers get a read-only wrapper over the live list, so they see later additions
				// and removals but cannot change columns except through the methods here.
				return this.columns.AsReadOnly();
			}
		}

		/// <summary>
		/// Gets the number of columns to be displayed.
		/// </summary>
		public int ColumnCount
		{
			get
			{
				return columns.Count;
			}
		}

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="EntryListingBaseSettings"/> class.
		/// This object contains all the specifics on how to conduct a listing. The defaults
		/// are IncludeShortcuts = false,FollowShortcuts = false,
		/// EntryFilter = AllTypes, and OmitOldVersions = false.
		/// </summary>
		protected EntryListingBaseSettings()
		{
			// Column order is the display order and the basis for the one-based numbers used by
			// RemoveColumn(int) and SetSortColumn(int).
			columns = new List<ColumnSpecifier>(8);
			columnSorts = new List<KeyValuePair<ColumnSpecifier, SortDirection>>();
			// EntryFilter is set explicitly here, and IncludeShortcuts keeps its default false at
			// this level.
			EntryFilter = EntryTypeFilter.AllTypes;
			OmitOldVersions = false;
		}
		#endregion

		#region Columns
		/// <summary>
		/// Adds the specified column to be displayed to EntryListing.
		/// </summary>
		/// <param name="columnType">The column to be added to the end of the listing.</param>
		/// <returns>"true" to indicate this column was added, "false" to indicated the
		/// column was already present in the listing.</returns>
		public bool AddColumn(SystemColumn columnType)
		{
			if (columnType == SystemColumn.None)
			{
				throw new ArgumentException("System column is invalid.", "columnType");
			}
			return AddColumn(new ColumnSpecifier(columnType));
		}

		/// <summary>
		/// Adds the specified column to be displayed to EntryListing
		/// </summary>
		/// <param name="fieldName">The fieldName to add.</param>
		/// <returns>"true" to indicate this column was added, "false" to indicated the
		/// column was already present in the listing.</returns>
		public bool AddColumn(string fieldName)
		{
			if (string.IsNullOrEmpty(fieldName))
			{
				throw new ArgumentException("Field name cannot be null or empty.", "fieldName");
			}
			return AddColumn(new ColumnSpecifier(fieldName));
		}

		/// <summary>
		/// Adds the specified column to be displayed to EntryListing.
		/// </summary>
		/// <param name="fieldInfo">The fieldInfo in existence in the server.</param>
		/// <returns>"true" to indicate this column was added, "false" to indicated the
		/// column was already present in the listing.</returns>
		public bool AddColumn(FieldInfo fieldInfo)
		{
			if (fieldInfo == null)
			{
				throw new ArgumentNullException("fieldInfo");
			}
			if (fieldInfo.IsNew)
			{
				throw new ArgumentException("The field must first exist in the server.", "fieldInfo");
			}
			// Only fields already saved on the server are accepted; the column is then identified
			// by the field name alone.
			return AddColumn(fieldInfo.Name);
		}

		/// <summary>
		/// Adds the specified column to be displayed to EntryListing.
		/// </summary>
		/// <param name="column">The ColumnSpecifier in existence in the server.</param>
		/// <returns>"true" to indicate this column was added, "false" to indicated the
		/// column was already present in the listing.</returns>
		public bool AddColumn(ColumnSpecifier column)
		{
			if (column == null)
			{
				throw new ArgumentNullException("column");
			}
			// Duplicate detection relies on ColumnSpecifier equality; adding an equal column is a
			// no-op that returns false.
			if (columns.Contains(column))
			{
				return false;
			}
			columns.Add(column);
			return true;
		}

		/// <summary>
		/// Adds a collection of columns to the end of the listing if they are not preexisting
		/// in the listing.
		/// </summary>
		/// <param name="columnTypes">The collection of system columns to add to the end of the
		/// listing current column collection.</param>
		/// <returns>The number of columns added to the collection.</returns>
		public int AddColumns(IEnumerable<SystemColumn> columnTypes)
		{
			if (columnTypes == null)
			{
				throw new ArgumentNullException("columnTypes");
			}
			int numberAdded = 0;
			// Items are added one by one, so an invalid entry throws partway through and leaves
			// the columns before it already added.
			foreach (SystemColumn columnType in columnTypes)
			{
				if (AddColumn(columnType))
				{
					numberAdded++;
				}
			}
			return numberAdded;
		}

		/// <summary>
		/// Adds a collection of columns to the end of the listing if they are not preexisting
		/// in the listing.
		/// </summary>
		/// <param name="fieldNames">The collection of fieldNames to add to the end of the
		/// current column collection.</param>
		/// <returns>The number of columns added to the collection.</returns>
		public int AddColumns(IEnumerable<string> fieldNames)
		{
			if (fieldNames == null)
			{
				throw new ArgumentNullException("fieldNames");
			}
			int numberAdded = 0;
			// An empty or null name in the sequence throws from AddColumn after earlier names have
			// been added.
			foreach (string fieldName in fieldNames)
			{
				if (AddColumn(fieldName))
				{
					numberAdded++;
				}
			}
			return numberAdded;
		}

		/// <summary>
		/// Removes the column with the specified type, and whether or not this listing
		/// contains that column.
		/// </summary>
		/// <param name="columnType">The column to be removed from the listing.</param>
		/// <exception cref="ArgumentOutOfRangeException">The type is not valid.</exception>
		/// <returns>"true" to indicate this column was removed, "false" to indicated the
		/// column was not present in the listing.</returns>
		public bool RemoveColumn(SystemColumn columnType)
		{
			if (columnType == SystemColumn.None)
			{
				throw new ArgumentOutOfRangeException("columnType", "System column is invalid.");
			}
			return RemoveColumn(new ColumnSpecifier(columnType));
		}

		/// <summary>
		/// Removes the column with the specified name, and whether or not this listing
		/// contains that column.
		/// </summary>
		/// <param name="fieldName">the fieldName of the field to remove.</param>
		/// <returns>"true" to indicate this column was removed, "false" to indicated the
		/// column was not present in the listing.</returns>
		public bool RemoveColumn(string fieldName)
		{
			if (string.IsNullOrEmpty(fieldName))
			{
				throw new ArgumentException("Field Name cannot be null or empty.", "fieldName");
			}
			return RemoveColumn(new ColumnSpecifier(fieldName));
		}

		/// <summary>
		/// Removes the column with the specified value, and whether or not this listing
		/// contains that column.
		/// </summary>
		/// <param name="fieldInfo">the fieldInfo to remove.</param>
		/// <returns>"true" to indicate this column was removed, "false" to indicated the
		/// column was not present in the listing.</returns>
		public bool RemoveColumn(FieldInfo fieldInfo)
		{
			if (fieldInfo == null)
			{
				throw new ArgumentNullException("fieldInfo");
			}
			if (fieldInfo.IsNew)
			{
				throw new ArgumentException("The field must first exist in the server.", "fieldInfo");
			}
			return RemoveColumn(fieldInfo.Name);
		}

		/// <summary>
		/// Removes the column with the specified value, and whether or not this listing
		/// contains that column.
		/// </summary>
		/// <param name="column">The ColumnSpecifier to remove.</param>
		/// <returns>"true" to indicate this column was removed, "false" to indicated the
		/// column was not present in the listing.</returns>
		public bool RemoveColumn(ColumnSpecifier column)
		{
			if (column == null)
			{
				throw new ArgumentNullException("column");
			}
			return columns.Remove(column);
		}

		/// <summary>
		/// Removes the column with the specified column number.
		/// </summary>
		/// <param name="columnNumber">The one based number of the column.</param>
		/// <remarks><para>Columns "Name", "Date Created", "Date Modified",
		/// "Modified By" and "Created By" would have Column Numbers 1, 2, 3, 4, 5 respectively. If
		/// the user tries to remove Column 10 but there are only 6 columns, an
		/// <see cref="ArgumentOutOfRangeException"/> is thrown.</para></remarks>
		public void RemoveColumn(int columnNumber)
		{
			if (columnNumber < 1 || columnNumber > columns.Count)
			{
				throw new ArgumentOutOfRangeException("columnNumber");
			}
			// Column numbers are one-based; number 1 removes the first column, at list index 0.
			columns.RemoveAt(columnNumber - 1);
		}

		#endregion

		#region Sort column

		/// <summary>
		/// Sets the index of the rule whose column will be used for sorting, and sets that column's sort order to Ascending.
		/// </summary>
		/// <param name="columnType">The index of the rule whose sorting ColumnSpecifier will be sorted.</param>
		public void SetSortColumn(SystemColumn columnType)
		{
			SetSortColumn(columnType, SortDirection.Ascending);
		}

		/// <summary>
		/// Sets the index of the rule whose column will be used for sorting.
		/// </summary>
		/// <param name="columnType">The index of the rule whose sorting ColumnSpecifier will be sorted.</param>
		/// <param name="sortDir">Enum specifying Ascending or Descending</param>
		public void SetSortColumn(SystemColumn columnType, SortDirection sortDir)
		{
			if (columnType == SystemColumn.None)
			{
				throw new ArgumentOutOfRangeException("columnType", "System Column is invalid.");
			}
			SetSortColumn(new ColumnSpecifier(columnType), sortDir);
		}

		/// <summary>
		/// Sets the index of the rule whose column will be used for sorting, and sets that column's sort order to Ascending.
		/// </summary>
		/// <param name="fieldName">The index of the rule whose sorting ColumnSpecifier will be sorted.</param>
		public void SetSortColumn(string fieldName)
		{
			SetSortColumn(fieldName, SortDirection.Ascending);
		}

		/// <summary>
		/// Sets the index of the rule whose column will be used for sorting.
		/// </summary>
		/// <param name="fieldName">The index of the rule whose sorting ColumnSpecifier will be sorted.</param>
		/// <param name="sortDir">Enum specifying Ascending or Descending</param>
		public void SetSortColumn(string fieldName, SortDirection sortDir)
		{
			if (string.IsNullOrEmpty(fieldName))
			{
				throw new ArgumentException("Field name cannot be null or empty.", "fieldName");
			}
			SetSortColumn(new ColumnSpecifier(fieldName), sortDir);
		}

		/// <summary>
		/// Sets the index of the rule whose column will be used for sorting, and sets that column's sort order to Ascending.
		/// </summary>
		/// <param name="columnNumber">The number of the column to used for sorting. "1" implies the
		/// first column.</param>
		public void SetSortColumn(int columnNumber)
		{
			SetSortColumn(columnNumber, SortDirection.Ascending);
		}

		/// <summary>
		/// Sets the index of the rule whose column will be used for sorting.
		/// </summary>
		/// <param name="columnNumber">The number of the column to used for sorting. "1" implies the
		/// first column.</param>
		/// <param name="sortDir">Enum specifying Ascending or Descending</param>
		public void SetSortColumn(int columnNumber, SortDirection sortDir)
		{
			if (columnNumber < 1 || columnNumber > columns.Count)
			{
				throw new ArgumentOutOfRangeException("columnNumber");
			}
			// The column is picked by display position, yet the sort list keeps the specifier
			// itself, so removing or reordering display columns later does not change existing
			// sort entries.
			SetSortColumn(columns[columnNumber - 1], sortDir);
		}

		/// <summary>
		/// Sets the column to used for sorting, and sets that column's sort order to Ascending.
		/// </summary>
		/// <param name="column">The ColumnSpecifier used for sorting.</param>
		public void SetSortColumn(ColumnSpecifier column)
		{
			SetSortColumn(column, SortDirection.Ascending);
		}

		/// <summary>
		/// Sets the column to used for sorting.
		/// </summary>
		/// <param name="column">The ColumnSpecifier used for sorting.</param>
		/// <param name="sortDir">Enum specifying Ascending or Descending</param>
		public void SetSortColumn(ColumnSpecifier column, SortDirection sortDir)
		{
			// The match uses the == operator on ColumnSpecifier, unlike columns.Contains, which
			// uses Equals; both must agree for a column to be found in either list. A null column
			// is not rejected here.
			int index = columnSorts.FindIndex(rule => rule.Key == column);

			if (index != -1)
			{
				// An existing entry changes direction but keeps its place in the sort order, so
				// setting a column already present does not make it primary.
				columnSorts[index] = new KeyValuePair<ColumnSpecifier, SortDirection>(column, sortDir);
			}
			else
			{
				// A new column is appended as the lowest-priority sort; it becomes primary only
				// when the list was empty.
				columnSorts.Add(new KeyValuePair<ColumnSpecifier, SortDirection>(column, sortDir));
			}
		}

		/// <summary>
		/// Removes the column to used for sorting with the given index. The former subsequent
		/// column will now become the primary sorting index.
		/// </summary>
		/// <param name="index">The index of the column to remove from the sorting order.</param>
		public void RemoveSortColumn(int index)
		{
			// Removing index 0 promotes the next entry to primary sort; an index out of range
			// throws from the list.
			columnSorts.RemoveAt(index);
		}

		/// <summary>
		/// Clears all sort columns. This will sort by the items by DisplayName.
		/// </summary>
		public void ClearSortColumns()
		{
			columnSorts.Clear();
		}
		#endregion
	}

	/// <summary>
	/// Structure to store and access information related to the columns displayed in a
	/// <see cref="ReadOnlyEntryListing"/> object.
	/// <para>This object supports serialization/deserialization.</para>
	/// </summary>
	[Serializable()]
	public sealed class EntryListingSettings : EntryListingBaseSettings
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="EntryListingSettings"/> class.
		/// This object contains all the specifics on how to conduct a listing. The defaults
		/// are IncludeShortcuts = true,FollowShortcuts = false,
		/// EntryFilter = AllTypes, and OmitOldVersions = false.
		/// </summary>
		public EntryListingSettings()
			: base()
		{
			// This listing type differs from the base only in returning shortcuts by default.
			IncludeShortcuts = true;
		}
		#endregion
	}
}
