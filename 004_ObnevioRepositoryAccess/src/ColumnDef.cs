/*
 * Value struct that bundles a column's identity and data type with its field format, type,
 * pattern, currency and multi-value setting; assignment copies every field.
 */
namespace Obnevio.RepositoryAccess
{
    struct ColumnDef
    {
        public ColumnID id;
        public ColumnDataType type;
        public string name;
        public FieldFormat propformat;
        public FieldType proptype;
        public string proppattern;
        public string propcurrency;
        public bool MultiValued;
    }
}
