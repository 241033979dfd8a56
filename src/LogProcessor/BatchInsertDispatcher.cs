/*
 * Receives batches of queued log messages and hands each batch to a new BatchLogWorker on the
 * thread pool, so parsing and bulk insertion run off the receiving thread. The constructor builds
 * the table factory and the handler factory from the same file name and connection pool. Each
 * batch then draws one connection from the pool, and the worker disposes it. BulkTimeoutSec is
 * copied into each worker when it is dispatched, so a change affects only later batches.
 */
using System;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class BatchInsertDispatcher
    {
        private IConnectionPool m_connPool;
        private IBatchHandlerFactory m_handlerFactory;
        private IDataTableFactory m_tableFactory;

        private int m_bulkTimeoutSec = Int32.MaxValue;

        public BatchInsertDispatcher(IConnectionPool connpool, string filename)
        {
            if (null == connpool || null == filename)
            {
                throw new System.ArgumentNullException();
            }
            try
            {
                m_connPool = connpool;
                m_tableFactory = new TmDataTableFactory(filename, connpool);
                m_handlerFactory = new MQMessageHandlerFactory(filename, m_tableFactory);
            }
            catch (Exception e)
            {
                // Any failure while building either factory is wrapped with the file name, and the
                // original is kept as the inner exception.
                throw new System.Exception("Unable to create BulkInsertDispatcher(" + filename + ")", e);
            }
        }

        public void OnMessageReceived(object sender, MessageReceiveHandlerArgs args)
        {
            if (null == args)
            {
                throw new ArgumentNullException("Received a null message");
            }
            // The connection is taken on the receiving thread before queuing; the worker's using
            // block releases it when its run ends.
            BatchLogWorker batchWorker = new BatchLogWorker(m_handlerFactory, m_connPool.GetConnection());
            batchWorker.BulkTimeoutSec = m_bulkTimeoutSec;

            ThreadPool.QueueUserWorkItem(new WaitCallback(batchWorker.Run), args.logMessages);
        }

        public int BulkTimeoutSec
        {
            set
            {
                // Zero is accepted; SqlBulkCopy treats a timeout of 0 as no limit.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Non-negative value only.");
                }
                m_bulkTimeoutSec = value;
            }
            get
            {
                return m_bulkTimeoutSec;
            }
        }
    }
}
