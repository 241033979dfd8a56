/*
 * Bundles the open SQL connection and the processing context handed to a one-by-one insert
 * command, rejecting a null for either at construction; both fields are readonly, so the pair
 * cannot change afterwards.
 */
using System;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class OneByOneCommandArgs
    {
        readonly SqlConnection m_sqlConn;
        readonly ProcessingContext m_context;

        public OneByOneCommandArgs(SqlConnection conn, ProcessingContext context)
        {
            if (conn == null || context == null)
                throw new ArgumentNullException();

            m_sqlConn = conn;
            m_context = context;
        }

        public SqlConnection Connection
        {
            get { return m_sqlConn; }
        }

        public ProcessingContext Context
        {
            get { return m_context; }
        }
    }
}
