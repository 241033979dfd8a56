// Stand-in for System.Data.SqlClient (SQL Server cannot be had here): the members LogProcessor
// calls, handing on to Npgsql and PostgreSQL. See README "Stand-ins".
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        static SqlConnection()
        {
            // SQL Server datetime has no time zone: read and write timestamps as they are.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        private string m_connectionString;

        public SqlConnection() { }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal NpgsqlConnection Npgsql { get; private set; }

        public string ConnectionString
        {
            get { return m_connectionString; }
            set
            {
                m_connectionString = value;
                Npgsql = new NpgsqlConnection(ToNpgsqlConnectionString(value));
            }
        }

        public ConnectionState State
        {
            get { return Npgsql == null ? ConnectionState.Closed : Npgsql.State; }
        }

        public void Open()
        {
            SqlException.Wrap(() => { Npgsql.Open(); return 0; });
        }

        public void Close()
        {
            if (Npgsql != null) Npgsql.Close();
        }

        public void Dispose()
        {
            if (Npgsql != null) Npgsql.Dispose();
        }

        public SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        /// <summary>Data Source / Initial Catalog / User ID / Password (and pool sizes) in Npgsql's terms.</summary>
        internal static string ToNpgsqlConnectionString(string sqlServerConnectionString)
        {
            DbConnectionStringBuilder source = new DbConnectionStringBuilder { ConnectionString = sqlServerConnectionString };
            NpgsqlConnectionStringBuilder target = new NpgsqlConnectionStringBuilder();
            foreach (string key in source.Keys)
            {
                string value = Convert.ToString(source[key]);
                // Only these spellings are read, and every other key is dropped; SqlClient also
                // accepts synonyms such as Server, Address and Database, and keys such as
                // Integrated Security and Connect Timeout.
                switch (key.Replace(" ", "").ToLowerInvariant())
                {
                    case "datasource":
                        target.Host = value;
                        break;
                    case "initialcatalog":
                        target.Database = value;
                        break;
                    case "userid":
                        target.Username = value;
                        break;
                    case "password":
                        target.Password = value;
                        break;
                    case "minpoolsize":
                        target.MinPoolSize = int.Parse(value);
                        break;
                    case "maxpoolsize":
                        target.MaxPoolSize = int.Parse(value);
                        break;
                }
            }
            return target.ConnectionString;
        }
    }

    public sealed class SqlException : DbException
    {
        internal SqlException(string message, Exception inner) : base(message, inner) { }

        internal static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (NpgsqlException e)
            {
                throw new SqlException(e.Message, e);
            }
        }
    }
}
