// Stand-in for System.Data.SqlClient parameters (see SqlConnection.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter
    {
        public SqlParameter() { Direction = ParameterDirection.Input; SourceVersion = DataRowVersion.Current; }

        public SqlParameter(string parameterName, SqlDbType dbType) : this()
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType)
        {
            Size = size;
        }

        public SqlParameter(string parameterName, object value) : this()
        {
            ParameterName = parameterName;
            // Here byte and short become Int, float becomes Float, and a Guid or any other
            // unlisted type becomes NVarChar; SqlClient infers TinyInt, SmallInt, Real and
            // UniqueIdentifier for these.
            SqlDbType = value is int || value is short || value is byte ? SqlDbType.Int
                : value is long ? SqlDbType.BigInt
                : value is bool ? SqlDbType.Bit
                : value is DateTime ? SqlDbType.DateTime
                : value is double || value is float ? SqlDbType.Float
                : value is decimal ? SqlDbType.Decimal
                : value is byte[] ? SqlDbType.VarBinary : SqlDbType.NVarChar;
            Value = value;
            m_typeInferred = true;
        }

        private readonly bool m_typeInferred;

        /// <summary>
        /// Starts as null in this stub, so BareName fails on an unnamed parameter; SqlClient's
        /// ParameterName gives an empty string when unset.
        /// </summary>
        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public int Size { get; set; }
        public ParameterDirection Direction { get; set; }
        public object Value { get; set; }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }

        /// <summary>The name without '@', as PostgreSQL functions and Npgsql name it.</summary>
        internal string BareName
        {
            get { return ParameterName.TrimStart('@'); }
        }

        internal bool IsInput
        {
            get { return Direction == ParameterDirection.Input || Direction == ParameterDirection.InputOutput; }
        }

        internal NpgsqlDbType NpgsqlDbType
        {
            get
            {
                switch (SqlDbType)
                {
                    case SqlDbType.BigInt: return NpgsqlDbType.Bigint;
                    case SqlDbType.Int: return NpgsqlDbType.Integer;
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt: return NpgsqlDbType.Smallint;
                    case SqlDbType.Bit: return NpgsqlDbType.Boolean;
                    case SqlDbType.Float: return NpgsqlDbType.Double;
                    case SqlDbType.Real: return NpgsqlDbType.Real;
                    case SqlDbType.Decimal:
                    case SqlDbType.Money:
                    case SqlDbType.SmallMoney: return NpgsqlDbType.Numeric;
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTime2:
                    case SqlDbType.SmallDateTime: return NpgsqlDbType.Timestamp;
                    case SqlDbType.Date: return NpgsqlDbType.Date;
                    case SqlDbType.Binary:
                    case SqlDbType.VarBinary:
                    case SqlDbType.Image: return NpgsqlDbType.Bytea;
                    // A string given without a type (AddWithValue) is converted by the server to what the statement needs.
                    default: return m_typeInferred ? NpgsqlDbType.Unknown : NpgsqlDbType.Text;
                }
            }
        }

        /// <summary>The value converted to the parameter's type, as SQL Server's client converts it.</summary>
        internal object DbValue
        {
            get
            {
                object v = Value;
                if (v == null || v is DBNull) return DBNull.Value;
                CultureInfo c = CultureInfo.InvariantCulture;
                switch (NpgsqlDbType)
                {
                    case NpgsqlDbType.Bigint: return Convert.ToInt64(v, c);
                    case NpgsqlDbType.Integer: return Convert.ToInt32(v, c);
                    case NpgsqlDbType.Smallint: return Convert.ToInt16(v, c);
                    case NpgsqlDbType.Boolean: return v is string ? ToBoolean((string)v) : Convert.ToBoolean(v, c);
                    case NpgsqlDbType.Double: return Convert.ToDouble(v, c);
                    case NpgsqlDbType.Real: return Convert.ToSingle(v, c);
                    case NpgsqlDbType.Numeric: return Convert.ToDecimal(v, c);
                    case NpgsqlDbType.Timestamp:
                    case NpgsqlDbType.Date: return Convert.ToDateTime(v, c);
                    case NpgsqlDbType.Bytea: return v;
                    default: // strings

                        string s = v is Guid ? v.ToString() : Convert.ToString(v, c);
                        return Size > 0 && s.Length > Size ? s.Substring(0, Size) : s;
                }
            }
        }

        /// <summary>A bit given as text: "1", "0", "True" or "False".</summary>
        internal static bool ToBoolean(string text)
        {
            return text == "1" || text != "0" && bool.Parse(text);
        }
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        private readonly List<SqlParameter> m_list = new List<SqlParameter>();

        public int Count { get { return m_list.Count; } }

        public SqlParameter this[int index] { get { return m_list[index]; } }

        public SqlParameter this[string parameterName]
        {
            get
            {
                SqlParameter p = m_list.Find(x => string.Equals(x.BareName, parameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new IndexOutOfRangeException("No parameter " + parameterName);
                return p;
            }
        }

        public SqlParameter Add(SqlParameter value)
        {
            m_list.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(new SqlParameter(parameterName, sqlDbType, size));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public void Clear()
        {
            m_list.Clear();
        }

        public IEnumerator<SqlParameter> GetEnumerator() { return m_list.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_list.GetEnumerator(); }
    }
}
