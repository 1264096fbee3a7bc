/*
 * Value struct that pairs a column's identity and type with a boxed value and a count.
 */
namespace Obnevio.RepositoryAccess
{
    struct ColumnValue
    {
        public ColumnID id;
        public ColumnDataType type;
        public string name;
        public object value;
        public int valueCount;
    }
}
