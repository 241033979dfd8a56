/*
 * Lazily builds one process-wide TmConnectionPool. The pool sizes come from the registry,
 * defaulting to 10 for DbPoolMin, 200 for DbPoolMax and 50 for DbPoolMaxRay, and the connection
 * string is resolved from a fixed virtual path and connection-string name. Instance is
 * synchronized, so concurrent first callers create only one object, and later callers get the
 * cached one. The constructor is public, so a direct call builds a separate pool outside the
 * cache.
 */
using System;
using System.Runtime.CompilerServices;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class ConnectionPoolSingleton
    {
        private TmConnectionPool m_connPool = null;

        public TmConnectionPool ConnPool
        {
            get { return m_connPool; }
        }

        private static ConnectionPoolSingleton s_connPool = null;

        public ConnectionPoolSingleton()
        {
            // The (int) casts require the registry values to be stored as integers; otherwise the
            // constructor throws, s_connPool stays null, and the next Instance call tries again.
            int dbPoolMin = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "DbPoolMin", 10);
            int dbPoolMax = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "DbPoolMax", 200);
            int dbPoolMaxRay = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "DbPoolMaxRay", 50);

            Logger.Instance.Debug(string.Format("WEB_APP_VIRTUAL_PATH : [{0}], SYSTEM_DATABASE_CONNECTION_STRING : [{1}]",
                                                "/WebApp",
                                                "db_CMConnectionString"));
            IConnectionString cs = new SystemConnectionStrings("/WebApp",
                                                               "db_CMConnectionString");
            Logger.Instance.Debug(string.Format("ConnectionString : [{0}]", cs));
            // Arguments are passed as maximum, minimum, then DbPoolMaxRay, so the maximum comes
            // first.
            m_connPool = new TmConnectionPool(dbPoolMax, dbPoolMin, dbPoolMaxRay, cs);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static ConnectionPoolSingleton Instance()
        {
            if (null == s_connPool)
            {
                Logger.Instance.Info("connection pool is empty, ready to re-create one");
                s_connPool = new ConnectionPoolSingleton();
                if (null == s_connPool)
                {
                    Logger.Instance.Warn("connection pool is null -- Exception!");
                }
            }
            else
            {
                Logger.Instance.Info("connection pool is not empty!");
            }

            return s_connPool;
        }
    }
}
