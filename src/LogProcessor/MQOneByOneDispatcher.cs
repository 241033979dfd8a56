/*
 * Receives messages asynchronously from a message queue and hands each one to a handler chosen by
 * the message label. Each handler runs on a thread-pool thread with its own pooled database
 * connection. OnMessageReceived finishes the pending receive, queues the work and re-arms the
 * queue. RunHandler then sets the thread culture, runs the handler and disposes both the message
 * and the connection.
 */
using System;
using System.Threading;
using System.Messaging;
using System.Xml.XPath;

using AlmeZo.CALLEDOR.Utilities.DB;
using System.Globalization;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class MQOneByOneDispatcher
    {
        private readonly MQMessageHandlerFactory m_factory;
        private readonly IConnectionPool m_dbConnPool;

        /* constructor */
        public MQOneByOneDispatcher(MQMessageHandlerFactory fac, IConnectionPool connPool)
        {
            m_factory = fac;
            m_dbConnPool = connPool;
        }

        /* event handler for MQ ArrivedEvent */
        public void OnMessageReceived(Object sender, ReceiveCompletedEventArgs e)
        {
            MessageQueue queue = null;
            try
            {
                queue = (MessageQueue)sender;
                Message message = queue.EndReceive(e.AsyncResult);

                // A failure here is logged as a warning and the message is not processed. This
                // includes a null handler or connection, which the RunHandler constructor rejects.
                IMQMessageHandler handler = m_factory.GetHandler(message.Label);

                ThreadPool.QueueUserWorkItem(
                    new WaitCallback((new RunHandler(
                                         message, handler, m_dbConnPool.GetConnection()
                                         )).Run));
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Unable to dispatch a log to a handler", ex);
            }

            // This runs even after a dispatch failure so the queue keeps delivering. Without
            // BeginReceive no further ReceiveCompleted event would fire.
            try
            {
                if (queue != null)
                    queue.BeginReceive();
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal("Unable to keep reading logs from mq.", ex);
            }
        }
    }

    /* run a message handler in a thread of thread pool */
    class RunHandler
    {
        private readonly Message m_msg;
        private readonly IMQMessageHandler m_handler;
        private readonly IAutoConn m_dbConn;

        public RunHandler(Message msg, IMQMessageHandler handler, IAutoConn conn)
        {
            if (msg == null || handler == null || conn == null)
            {
                throw new ArgumentNullException();
            }

            m_msg = msg;
            m_handler = handler;
            m_dbConn = conn;
        }

        public void Run(Object state)
        {
            try
            {
                // Thread-pool threads are reused, so the culture is set on every run. fr-FR
                // replaces en-US when SQLInfo.g_isFRSQL is set.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", true);

                if (SQLInfo.g_isFRSQL)
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR", true);
                }

                using (m_msg)
                {
                    using (m_dbConn)
                    {
                        m_handler.HandleMessage(m_msg, m_dbConn);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Unable to handle this message: " + m_msg.Label, ex);
            }
        }
    }
}
