using System;
using System.Data;
using System.Data.Common;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Represents a bind variable of a <see cref="LfCommand"/>. The server reports the types a
    /// variable takes in <see cref="LfDbType"/>; the value is sent with its own type,
    /// <see cref="ValueType"/>, as text.
    /// </summary>
    public sealed class LfDbParameter : DbParameter
    {
        #region Constructors

        public LfDbParameter()
        {
            Direction = ParameterDirection.Input;
            SourceVersion = DataRowVersion.Current;
        }

        public LfDbParameter(string parameterName)
            : this()
        {
            ParameterName = parameterName;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the types the bind variable takes, as the server describes it.
        /// </summary>
        public LfDbType LfDbType { get; set; }

        /// <summary>
        /// Gets the type of <see cref="DbParameter.Value"/>: Null when there is no value; otherwise
        /// <see cref="LfDbType"/> for a value of no known type.
        /// </summary>
        public LfDbType ValueType
        {
            get
            {
                object value = Value;
                if (value == null || value is DBNull)
                    return LfDbType.Null;
                switch (Type.GetTypeCode(value.GetType()))
                {
                    case TypeCode.String:
                        return LfDbType.String;
                    case TypeCode.DateTime:
                        return LfDbType.TimeStamp;
                    case TypeCode.Boolean:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                        return LfDbType.Int32;
                    case TypeCode.UInt32:
                        return LfDbType.UInt32;
                    case TypeCode.Int64:
                        return LfDbType.Int64;
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return LfDbType.Decimal;
                    default:
                        return LfDbType;
                }
            }
        }

        public override DbType DbType
        {
            get
            {
                switch (LfDbType)
                {
                    case LfDbType.String:
                        return DbType.String;
                    case LfDbType.TimeStamp:
                        return DbType.DateTime;
                    case LfDbType.Int32:
                        return DbType.Int32;
                    case LfDbType.Decimal:
                        return DbType.Decimal;
                    case LfDbType.UInt32:
                        return DbType.UInt32;
                    case LfDbType.Int64:
                        return DbType.Int64;
                    default:
                        return DbType.Object;
                }
            }
            set
            {
                switch (value)
                {
                    case DbType.String:
                        LfDbType = LfDbType.String;
                        break;
                    case DbType.DateTime:
                        LfDbType = LfDbType.TimeStamp;
                        break;
                    case DbType.Int32:
                        LfDbType = LfDbType.Int32;
                        break;
                    case DbType.Decimal:
                        LfDbType = LfDbType.Decimal;
                        break;
                    case DbType.UInt32:
                        LfDbType = LfDbType.UInt32;
                        break;
                    case DbType.Int64:
                        LfDbType = LfDbType.Int64;
                        break;
                    default:
                        LfDbType = LfDbType.Unknown;
                        break;
                }
            }
        }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; }

        public override object Value { get; set; }

        #endregion

        #region Methods

        public override void ResetDbType()
        {
            LfDbType = LfDbType.Unknown;
        }

        /// <summary>
        /// Gives the value as the text sent to the server, written as field values are; a bool
        /// goes as 1 or 0.
        /// </summary>
        public string ValueToString()
        {
            if (Value is bool)
                return Field.ValueToString((bool)Value ? 1 : 0);
            if (Value is DBNull)
                return "";
            return Field.ValueToString(Value);
        }

        #endregion
    }
}
