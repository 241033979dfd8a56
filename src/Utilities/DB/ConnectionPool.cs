/*
 * Hands out open SQL connections and caps how many are out at once. GetConnection takes a
 * semaphore slot, opens a connection and wraps it in an IAutoConn; disposing that wrapper closes
 * the connection and frees the slot. The same limits go into the connection string, so the ADO.NET
 * pool underneath agrees with the semaphore.
 */
using System;
using System.Data.SqlClient;
using System.Threading;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    public interface IConnectionString
    {
        string ConnectionString { get; }
    }

    public interface IAutoConn : IDisposable
    {
        SqlConnection SqlConn { get; }
    }

    public interface IConnectionPool
    {
        IAutoConn GetConnection();
    }

    public delegate void ConnectionPoolEventHandler(object sender);

    /// <summary>
    /// A bounded pool of open database connections. A connection goes back to the pool
    /// when its IAutoConn is disposed.
    /// </summary>
    public class TmConnectionPool : IConnectionPool
    {
        private readonly IConnectionString m_connectionString;
        private readonly Semaphore m_slots;

        public event ConnectionPoolEventHandler OnConnectionAcquired;
        public event ConnectionPoolEventHandler OnConnectionReleased;

        public TmConnectionPool(int dbPoolMax, int dbPoolMin, int dbPoolMaxRay, IConnectionString connectionString)
        {
            // A max below 1 is raised to 1, so the semaphore has at least one slot: dbPoolMax 0
            // gives one slot and Max Pool Size=1.
            int max = Math.Max(1, dbPoolMax);
            m_connectionString = connectionString;
            m_slots = new Semaphore(max, max);
            // Min Pool Size is clamped into 0..max: dbPoolMin 20 with max 10 gives 10. A trailing
            // ';' is trimmed first so no empty segment appears before the appended keys.
            EffectiveConnectionString = string.Format("{0};Min Pool Size={1};Max Pool Size={2}",
                connectionString.ConnectionString.TrimEnd(';'), Math.Min(Math.Max(0, dbPoolMin), max), max);
        }

        public string EffectiveConnectionString { get; private set; }

        public IAutoConn GetConnection()
        {
            // When every slot is taken, this blocks with no timeout until some IAutoConn is
            // disposed.
            m_slots.WaitOne();
            SqlConnection conn = new SqlConnection(EffectiveConnectionString);
            try
            {
                conn.Open();
            }
            catch
            {
                // If Open fails, the slot is handed back before rethrowing; otherwise each failed
                // open would shrink the pool by one for good.
                conn.Dispose();
                m_slots.Release();
                throw;
            }
            OnConnectionAcquired?.Invoke(this);
            return new AutoConn(this, conn);
        }

        private void Release(SqlConnection conn)
        {
            conn.Dispose();
            m_slots.Release();
            OnConnectionReleased?.Invoke(this);
        }

        private sealed class AutoConn : IAutoConn
        {
            private TmConnectionPool m_pool;

            public AutoConn(TmConnectionPool pool, SqlConnection conn)
            {
                m_pool = pool;
                SqlConn = conn;
            }

            public SqlConnection SqlConn { get; private set; }

            public void Dispose()
            {
                // Exchange lets only the first Dispose get the pool, even across threads, so a
                // connection's slot is released once; later calls see null and do nothing.
                TmConnectionPool pool = Interlocked.Exchange(ref m_pool, null);
                if (pool != null)
                {
                    pool.Release(SqlConn);
                }
            }
        }
    }
}
