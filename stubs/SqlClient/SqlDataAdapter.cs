// Stand-in for System.Data.SqlClient.SqlDataAdapter and SqlBulkCopy (see SqlConnection.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Npgsql;

namespace System.Data.SqlClient
{
    public sealed class SqlDataAdapter : IDisposable
    {
        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
            TableMappings = new DataTableMappingCollection();
        }

        public SqlCommand SelectCommand { get; set; }
        public SqlCommand UpdateCommand { get; set; }
        public int UpdateBatchSize { get; set; }
        public DataTableMappingCollection TableMappings { get; private set; }

        public int Fill(DataTable dataTable)
        {
            using (SqlDataReader r = SelectCommand.ExecuteReader())
            {
                // As SQL Server's adapter: missing columns are added by name and type only; rows arrive unchanged.
                DataColumn[] columns = Enumerable.Range(0, r.FieldCount)
                    .Select(i => dataTable.Columns[r.GetName(i)] ?? dataTable.Columns.Add(r.GetName(i), r.GetFieldType(i))).ToArray();
                int count = 0;
                while (r.Read())
                {
                    DataRow row = dataTable.NewRow();
                    for (int i = 0; i < columns.Length; i++) row[columns[i]] = r.GetValue(i);
                    dataTable.Rows.Add(row);
                    row.AcceptChanges();
                    count++;
                }
                return count;
            }
        }

        public int Fill(DataSet dataSet)
        {
            return Fill(MappedTable(dataSet));
        }

        /// <summary>Adds the result's columns with their MaxLength and AllowDBNull, as the database declares them.</summary>
        public DataTable FillSchema(DataTable dataTable, SchemaType schemaType)
        {
            using (SqlDataReader r = SelectCommand.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
            {
                // schemaType is ignored, and only MaxLength and AllowDBNull are set; SqlClient's
                // FillSchema applies table mappings according to schemaType and also sets the
                // primary key, Unique, ReadOnly and AutoIncrement from the key information.
                foreach (DataRow col in r.GetSchemaTable().Rows)
                {
                    string name = (string)col["ColumnName"];
                    DataColumn dc = dataTable.Columns[name] ?? dataTable.Columns.Add(name, (Type)col["DataType"]);
                    int size = col["ColumnSize"] is int ? (int)col["ColumnSize"] : -1;
                    if (dc.DataType == typeof(string) && size > 0 && size < int.MaxValue) dc.MaxLength = size;
                    if (col["AllowDBNull"] is bool) dc.AllowDBNull = (bool)col["AllowDBNull"];
                }
            }
            return dataTable;
        }

        /// <summary>Runs UpdateCommand for each modified row, its parameters taken from the row's SourceColumn values.</summary>
        public int Update(DataSet dataSet)
        {
            DataTable table = MappedTable(dataSet);
            int count = 0;
            // Only Modified rows are sent, each on its own despite UpdateBatchSize; SqlClient's
            // adapter also sends Added and Deleted rows through its InsertCommand and
            // DeleteCommand, and groups rows in batches when UpdateBatchSize is set.
            foreach (DataRow row in table.Rows.Cast<DataRow>().Where(x => x.RowState == DataRowState.Modified).ToList())
            {
                foreach (SqlParameter p in UpdateCommand.Parameters.Where(x => !string.IsNullOrEmpty(x.SourceColumn)))
                {
                    p.Value = row[p.SourceColumn, p.SourceVersion];
                }
                if (UpdateCommand.ExecuteNonQuery() == 0)
                {
                    throw new DBConcurrencyException("Concurrency violation: the UpdateCommand affected 0 of the expected 1 records.", null, new[] { row });
                }
                row.AcceptChanges();
                count++;
            }
            return count;
        }

        private DataTable MappedTable(DataSet dataSet)
        {
            string name = TableMappings.Contains("Table") ? TableMappings["Table"].DataSetTable : "Table";
            return dataSet.Tables[name] ?? dataSet.Tables.Add(name);
        }

        public void Dispose() { }
    }

    [Flags]
    public enum SqlBulkCopyOptions
    {
        Default = 0,
        KeepIdentity = 1,
        CheckConstraints = 2,
        TableLock = 4,
        KeepNulls = 8,
        FireTriggers = 16,
        UseInternalTransaction = 32,
    }

    public sealed class SqlBulkCopyColumnMapping
    {
        public string SourceColumn { get; set; }
        public string DestinationColumn { get; set; }
    }

    public sealed class SqlBulkCopyColumnMappingCollection : List<SqlBulkCopyColumnMapping>
    {
        public SqlBulkCopyColumnMapping Add(string sourceColumn, string destinationColumn)
        {
            SqlBulkCopyColumnMapping m = new SqlBulkCopyColumnMapping { SourceColumn = sourceColumn, DestinationColumn = destinationColumn };
            Add(m);
            return m;
        }
    }

    /// <summary>Bulk copy through PostgreSQL's binary COPY (which fires the table's triggers).</summary>
    public sealed class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection m_connection;
        private readonly bool m_ownsConnection;

        public SqlBulkCopy(SqlConnection connection)
        {
            m_connection = connection;
            ColumnMappings = new SqlBulkCopyColumnMappingCollection();
            BulkCopyTimeout = 30;
        }

        public SqlBulkCopy(string connectionString, SqlBulkCopyOptions copyOptions) : this(new SqlConnection(connectionString))
        {
            // copyOptions is ignored, so KeepIdentity, KeepNulls, CheckConstraints, TableLock and
            // FireTriggers change nothing; in SqlClient these flags decide those behaviours, and
            // without FireTriggers no triggers run.
            m_ownsConnection = true;
        }

        /// <summary>
        /// Stored only: the whole table goes in one COPY, while SqlClient sends BatchSize rows per
        /// batch when the value is above zero.
        /// </summary>
        public int BatchSize { get; set; }
        public int BulkCopyTimeout { get; set; }
        public string DestinationTableName { get; set; }
        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; private set; }

        public void WriteToServer(DataTable table)
        {
            SqlException.Wrap(() =>
            {
                // A closed connection passed in is opened here; SqlClient throws
                // InvalidOperationException for it, and opens only a connection it created itself
                // from a connection string.
                if (m_connection.State != ConnectionState.Open) m_connection.Open();
                NpgsqlConnection conn = m_connection.Npgsql;
                string destination = TSql.Adapt(DestinationTableName);
                List<string> names = new List<string>();
                List<Type> types = new List<Type>();
                List<string> typeNames = new List<string>();
                using (NpgsqlCommand probe = new NpgsqlCommand("SELECT * FROM " + destination + " LIMIT 0", conn))
                using (NpgsqlDataReader r = probe.ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        names.Add(r.GetName(i));
                        types.Add(r.GetFieldType(i));
                        typeNames.Add(r.GetDataTypeName(i));
                    }
                }
                // (source ordinal, destination ordinal) pairs: by ordinal unless mappings are given.
                List<int[]> pairs = ColumnMappings.Count == 0
                    ? Enumerable.Range(0, Math.Min(table.Columns.Count, names.Count)).Select(i => new[] { i, i }).ToList()
                    : ColumnMappings.Select(m => new[]
                    {
                        table.Columns[m.SourceColumn].Ordinal,
                        names.FindIndex(n => string.Equals(n, m.DestinationColumn, StringComparison.OrdinalIgnoreCase)),
                    }).ToList();
                if (pairs.Any(p => p[1] < 0)) throw new InvalidOperationException("A column mapping names no column of " + destination);
                string copy = string.Format("COPY {0} ({1}) FROM STDIN (FORMAT BINARY)", destination,
                    string.Join(", ", pairs.Select(p => "\"" + names[p[1]] + "\"")));
                using (NpgsqlBinaryImporter importer = conn.BeginBinaryImport(copy))
                {
                    importer.Timeout = TimeSpan.FromSeconds(BulkCopyTimeout <= 0 ? int.MaxValue / 1000 : Math.Min(BulkCopyTimeout, int.MaxValue / 1000));
                    foreach (DataRow row in table.Rows)
                    {
                        if (row.RowState == DataRowState.Deleted) continue;
                        importer.StartRow();
                        foreach (int[] p in pairs)
                        {
                            object v = row[p[0]];
                            if (v == null || v is DBNull) importer.WriteNull();
                            else importer.Write(ConvertTo(v, types[p[1]]), typeNames[p[1]]);
                        }
                    }
                    importer.Complete();
                }
                return 0;
            });
        }

        private static object ConvertTo(object value, Type type)
        {
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(bool) && value is string) return SqlParameter.ToBoolean((string)value);
            if (type == typeof(Guid)) return new Guid(value.ToString());
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public void Close()
        {
            if (m_ownsConnection) m_connection.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
