// Stand-in for System.Data.SqlClient commands (see SqlConnection.cs): T-SQL text is adapted
// by TSql; stored procedures are PostgreSQL functions called with named arguments.
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand()
        {
            CommandType = CommandType.Text;
            CommandTimeout = 30;
            Parameters = new SqlParameterCollection();
        }

        public SqlCommand(string cmdText, SqlConnection connection) : this()
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public SqlConnection Connection { get; set; }
        public CommandType CommandType { get; set; }
        public int CommandTimeout { get; set; }
        public SqlParameterCollection Parameters { get; private set; }
        /// <summary>
        /// Stored only, and nothing here reads it; SqlClient's data adapter uses it to decide which
        /// command results are copied back into the updated row.
        /// </summary>
        public UpdateRowSource UpdatedRowSource { get; set; }

        public int ExecuteNonQuery()
        {
            return SqlException.Wrap(() =>
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    using (DbDataReader r = CallProcedure(CommandBehavior.Default)) { ReadOutputs(r); }
                    // Always -1 in this stub; SqlClient returns the number of rows the procedure's
                    // statements affected, unless SET NOCOUNT is on.
                    return -1;
                }
                TSql.Batch batch = TSql.Parse(CommandText);
                if (batch.IsPlain)
                {
                    using (NpgsqlCommand cmd = CreateNpgsqlCommand(batch.PlainSql)) return cmd.ExecuteNonQuery();
                }
                int affected;
                batch.Run(this, out affected);
                return affected;
            });
        }

        public object ExecuteScalar()
        {
            using (SqlDataReader r = ExecuteReader())
            {
                return r.Read() && r.FieldCount > 0 ? r.GetValue(0) : null;
            }
        }

        public SqlDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        internal SqlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return SqlException.Wrap(() =>
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    // Output and ReturnValue parameters are never filled on this path; SqlClient
                    // fills them once the reader has been closed.
                    return new SqlDataReader(CallProcedure(behavior), null, null);
                }
                TSql.Batch batch = TSql.Parse(CommandText);
                if (batch.IsPlain)
                {
                    NpgsqlCommand cmd = CreateNpgsqlCommand(batch.PlainSql);
                    return new SqlDataReader(cmd.ExecuteReader(behavior), cmd, CommandText);
                }
                int affected;
                // Only the one table that batch.Run returns can be read, with no further result to
                // move to; SqlClient's reader starts at the batch's first result set, and
                // NextResult steps through the rest.
                DataTable last = batch.Run(this, out affected) ?? new DataTable();
                return new SqlDataReader(last.CreateDataReader(), null, CommandText);
            });
        }

        public IAsyncResult BeginExecuteNonQuery()
        {
            return Task.Run(() => ExecuteNonQuery());
        }

        public int EndExecuteNonQuery(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public void Dispose() { }

        /// <summary>An Npgsql command for one adapted statement, with this command's input parameters.</summary>
        internal NpgsqlCommand CreateNpgsqlCommand(string sql)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, Connection.Npgsql);
            cmd.CommandTimeout = CommandTimeout;
            foreach (SqlParameter p in Parameters.Where(x => x.IsInput))
            {
                cmd.Parameters.Add(new NpgsqlParameter(p.BareName, p.NpgsqlDbType) { Value = p.DbValue });
            }
            return cmd;
        }

        /// <summary>SELECT * FROM procedure(name => @name, ...): result columns fill Output and ReturnValue parameters.</summary>
        private DbDataReader CallProcedure(CommandBehavior behavior)
        {
            string args = string.Join(", ", Parameters.Where(x => x.IsInput).Select(x => x.BareName + " => @" + x.BareName));
            NpgsqlCommand cmd = CreateNpgsqlCommand(string.Format("SELECT * FROM {0}({1})", TSql.Adapt(CommandText), args));
            return cmd.ExecuteReader(behavior);
        }

        private void ReadOutputs(DbDataReader r)
        {
            SqlParameter[] outputs = Parameters.Where(x => !x.IsInput).ToArray();
            if (outputs.Length == 0 || !r.Read()) return;
            foreach (SqlParameter p in outputs)
            {
                int ordinal = Enumerable.Range(0, r.FieldCount).Where(
                    i => string.Equals(r.GetName(i), p.BareName, StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty(-1).First();
                if (ordinal < 0 && p.Direction == ParameterDirection.ReturnValue && r.FieldCount == 1) ordinal = 0;
                if (ordinal >= 0) p.Value = r.GetValue(ordinal);
            }
        }
    }

    /// <summary>
    /// A data reader over Npgsql's reader, or over a batch's materialized last result. Column names
    /// are spelled as the command text spells them (PostgreSQL folds unquoted names to lower case).
    /// </summary>
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly DbDataReader m_inner;
        private readonly IDisposable m_owner;
        private readonly Dictionary<string, string> m_spellings = new Dictionary<string, string>();

        internal SqlDataReader(DbDataReader inner, IDisposable owner, string commandText)
        {
            m_inner = inner;
            m_owner = owner;
            foreach (Match m in Regex.Matches(commandText ?? string.Empty, @"[A-Za-z_][A-Za-z0-9_]*"))
            {
                if (!m_spellings.ContainsKey(m.Value.ToLowerInvariant())) m_spellings.Add(m.Value.ToLowerInvariant(), m.Value);
            }
        }

        private string Spelled(string name)
        {
            string spelled;
            return m_spellings.TryGetValue(name, out spelled) ? spelled : name;
        }

        public override int Depth { get { return m_inner.Depth; } }
        public override int FieldCount { get { return m_inner.FieldCount; } }
        public override bool HasRows { get { return m_inner.HasRows; } }
        public override bool IsClosed { get { return m_inner.IsClosed; } }
        public override int RecordsAffected { get { return m_inner.RecordsAffected; } }
        public override object this[int ordinal] { get { return m_inner[ordinal]; } }
        public override object this[string name] { get { return m_inner[name]; } }
        public override bool GetBoolean(int ordinal) { return m_inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return m_inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return m_inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return m_inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return m_inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return m_inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return m_inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return m_inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return m_inner.GetDouble(ordinal); }
        public override System.Collections.IEnumerator GetEnumerator() { return m_inner.GetEnumerator(); }
        public override Type GetFieldType(int ordinal) { return m_inner.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return m_inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return m_inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return m_inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return m_inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return m_inner.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return Spelled(m_inner.GetName(ordinal)); }
        public override int GetOrdinal(string name) { return m_inner.GetOrdinal(name); }
        public override string GetString(int ordinal) { return m_inner.GetString(ordinal); }
        public override object GetValue(int ordinal) { return m_inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return m_inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return m_inner.IsDBNull(ordinal); }
        public override bool NextResult() { return m_inner.NextResult(); }
        public override bool Read() { return m_inner.Read(); }
        public override DataTable GetSchemaTable()
        {
            DataTable schema = m_inner.GetSchemaTable();
            if (schema != null)
            {
                foreach (DataRow column in schema.Rows) column["ColumnName"] = Spelled((string)column["ColumnName"]);
            }
            return schema;
        }
        public override void Close() { m_inner.Close(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_inner.Dispose();
                if (m_owner != null) m_owner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
