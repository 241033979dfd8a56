using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>tb_CnCDetection.SLF_Status after a TMIA lookup (TMIA_LookUpStatus numbering).</summary>
    public static class CnC_STATUS
    {
        public const int CnC_STATUS_IN_DB = (int)TMIA_LookUpStatus.STATUS_OK;
        public const int CnC_STATUS_PKG_NOT_FOUND = (int)TMIA_LookUpStatus.STATUS_NO_RESULT;
        public const int CnC_STATUS_INVALID_DEST_TYPE = (int)TMIA_LookUpStatus.STATUS_INVALID_KEY;
        public const int CnC_STATUS_INVALID_JSON_FORMAT = (int)TMIA_LookUpStatus.STATUS_JSON_ERROR;
        public const int CnC_STATUS_ENGINE_QUERY_FAILED = (int)TMIA_LookUpStatus.STATUS_ENGINE_ERROR;
    }

    public static class HFT
    {
        /// <summary>What the TMIA engine's log callback returns.</summary>
        public enum CB_TMIA
        {
            enCB_SUCCESS = 0,
            enCB_FAILED = -1,
        }
    }

    /// <summary>DDI (Deep Discovery Inspector) notifications: only their connection pool is set here.</summary>
    public class DDINotification
    {
        private static IConnectionPool m_dbConnPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { m_dbConnPool = connPool; }
    }

    /// <summary>Deployment of suspicious objects: only its connection pool is set here.</summary>
    public class DeploySuspiciousObject
    {
        private static IConnectionPool m_dbConnPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { m_dbConnPool = connPool; }
    }

    /// <summary>Tagging of third-party information: only its connection pool is set here.</summary>
    public class Tag3rdPartyInformation
    {
        private static IConnectionPool m_dbConnPool;

        public static void SetConnectionPool(TmConnectionPool connPool) { m_dbConnPool = connPool; }
    }
}
