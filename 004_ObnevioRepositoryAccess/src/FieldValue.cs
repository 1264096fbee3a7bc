using System;

namespace Obnevio.RepositoryAccess
{
    ///<summary>Stores a field value.</summary>
    ///<remarks>
    ///This structure is designed to store different types of 
    ///repository or catalog index fields.  It holds the value of the field
    ///and information to convert the field's value
    ///to a string representation presentable within the user interface.</remarks>
    [Serializable]
    public struct FieldValue 
    { 
        /// <summary>the value of a field as an unverified object.</summary>
        public object value;
        ///<summary>the type of data being stored</summary>
        public FieldType type;
        ///<summary>the format of the data stored, used only in conjunction 
        ///with <see cref="F:Obnevio.RepositoryAccess.FieldValue.type" />
        ///with values of <see cref="F:Obnevio.RepositoryAccess.FieldType.Date" />,
        ///<see cref="F:Obnevio.RepositoryAccess.FieldType.Time" />
        ///<see cref="F:Obnevio.RepositoryAccess.FieldType.DateTime" />,
        ///<see cref="F:Obnevio.RepositoryAccess.FieldType.Number" />, and
        ///<see cref="F:Obnevio.RepositoryAccess.FieldType.Money" />.</summary>
        public FieldFormat format;
        ///<summary>the format pattern to assist that used in conjunction with
        ///<see cref="F:Obnevio.RepositoryAccess.FieldValue.format" />.</summary>
        public string formatpattern;
        ///<summary>specifies the ISO's currency symbol when the
        ///<see cref="F:Obnevio.RepositoryAccess.FieldValue.type" />
        ///is <see cref="F:Obnevio.RepositoryAccess.FieldType.Money" />.</summary>
        public string currency;

        /// <summary>
        /// Builds a temporary FieldInfo so the shared value-to-string logic can format this value.
        /// The type is applied before the format, pattern and currency are copied.
        /// </summary>
        internal string ToString(ILfLocale locale)
        {
            FieldInfo fi = new FieldInfo();
            fi.ChangeType(type);
            fi.format = format;
            fi.formatPattern = formatpattern;
            fi.currency = currency;

            return fi.ValueToString(value, locale);
        }
    };
}
