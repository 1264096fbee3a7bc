using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Holds the column values of one row of an entry listing, as parsed by EntryListReader.
    /// A null value is not sent, so a row can hold fewer values than the listing has columns;
    /// values are found by column id or field name, not by position.
    /// </summary>
    internal sealed class EntryListingRow
    {
        private List<ColumnValue> values;

        internal EntryListingRow(List<ColumnValue> values)
        {
            this.values = values;
        }

        /// <summary>
        /// Finds the value of a system column; false when the row holds no value for it.
        /// </summary>
        internal bool TryGetValue(SystemColumn columnType, out ColumnValue value)
        {
            foreach (ColumnValue colValue in values)
            {
                // Field values carry ColumnID.Property, which maps to no system column but None.
                if (colValue.id != ColumnID.Property && ColumnSpecifier.ColumnIdToSystemColumn(colValue.id) == columnType)
                {
                    value = colValue;
                    return true;
                }
            }
            value = default(ColumnValue);
            return false;
        }

        /// <summary>
        /// Finds the value of a template field column by its field name.
        /// </summary>
        internal bool TryGetValue(string fieldName, out ColumnValue value)
        {
            foreach (ColumnValue colValue in values)
            {
                if (colValue.id == ColumnID.Property && colValue.name == fieldName)
                {
                    value = colValue;
                    return true;
                }
            }
            value = default(ColumnValue);
            return false;
        }
    }
}
