/*
 * Processes one batch on a pool thread. Each MQ message is routed by its Label to a handler that
 * fills DataTables in a shared DataSet, and then every table is bulk-copied into the SQL table of
 * the same name. A message that fails is logged and skipped, so the rest of the batch is kept; a
 * failure during bulk copy is logged and ends the batch. On every path, the collection raises its
 * processed event with the elapsed time and is then disposed, so the sender is notified even when
 * nothing was written.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Messaging;
using System.Threading;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class BatchLogWorker
    {
        private IBatchHandlerFactory m_handlerFactory;
        private IAutoConn m_conn;

        /// <summary>
        /// The default of Int32.MaxValue seconds leaves the bulk copy practically unbounded unless
        /// the dispatcher sets a value.
        /// </summary>
        private int m_bulkTimeoutSec = Int32.MaxValue;

        public BatchLogWorker(IBatchHandlerFactory handlerFactory, IAutoConn conn)
        {
            if (null == handlerFactory || null == conn)
            {
                throw new ArgumentNullException();
            }
            m_handlerFactory = handlerFactory;
            m_conn = conn;
        }
        //Process a batch of MQ message and output SqlDataTable.
        /// <summary>
        /// Process received batch of MQ messages through MQMessageHandler.HandleMessage()
        /// For each sqlDataTableName, write datas to SQL table with SqlBulkCopy.
        /// Clear DataSet to release memory.
        /// </summary>
        /// <param name="state">MQ messages(MessageCollection)</param>
        public void Run(object state)
        {
            // Pool threads are reused, so the culture is set on every run; this makes the
            // handlers' number-to-string conversions independent of the machine locale. The second
            // argument, true, lets user overrides of that culture apply.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", true);

            if (SQLInfo.g_isFRSQL)  //for FR sql gates issue, the float "1.0" should be to string "1,0", that's why add to here
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR", true);
            }
            MessageCollection messages = (MessageCollection)state;
            Stopwatch watch = Stopwatch.StartNew();
            SqlBulkCopy sbCopy = null;
            SqlBulkCopy sbCopyCas = null;

            try
            {
                using (DataSet ds = new DataSet())
                {
                    IMQMessageHandler handler;
                    // The using block disposes the connection given at construction even if
                    // handling or copying throws, so each worker can run only once.
                    using (IAutoConn conn = m_conn)
                    {
                        foreach (Message msg in messages)
                        {
                            try
                            {
                                // A lookup miss or a handler exception affects only this message;
                                // rows that earlier messages added to ds remain and are still
                                // written.
                                handler = m_handlerFactory.GetHandler(msg.Label);
                                handler.HandleMessage(msg, ds);
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Warn("Unable to handle message.", ex);
                            }
                        }
                        // Most tables go through the worker's own open connection. The three
                        // tables below use a second copier, which opens its own connection from
                        // the same connection string with FireTriggers so that insert triggers on
                        // those tables run.
                        sbCopy = new SqlBulkCopy(m_conn.SqlConn);
                        sbCopyCas = new SqlBulkCopy(m_conn.SqlConn.ConnectionString, SqlBulkCopyOptions.FireTriggers);

                        foreach (DataTable table in ds.Tables)
                        {
                            
                            if (( table.TableName == "tb_CasMachineList") ||
                                (table.TableName == "tb_CasPolicyInfoList") ||
                                (table.TableName == "tb_CasVirtualUserList"))
                            {
                                // Setting BatchSize to the row count sends the table in one batch;
                                // for an empty table the count is 0, which SqlBulkCopy also treats
                                // as a single batch.
                                sbCopyCas.BatchSize = table.Rows.Count;
                                sbCopyCas.BulkCopyTimeout = m_bulkTimeoutSec;
                                sbCopyCas.DestinationTableName = table.TableName;
                                sbCopyCas.WriteToServer(table);
                            }
                            else
                            {
                                sbCopy.BatchSize = table.Rows.Count;
                                sbCopy.BulkCopyTimeout = m_bulkTimeoutSec;
                                sbCopy.DestinationTableName = table.TableName;
                                sbCopy.WriteToServer(table);
                            }

                            Logger.Instance.DebugFormat("{0} records are written to {1}",
                                table.Rows.Count,
                                table.TableName);
                            // Each table is cleared right after it is written, so its rows are
                            // released during the loop instead of at the end of the batch.
                            table.Clear();
                            table.Dispose();
                        }
                        ds.Clear();
                        ds.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Unable to execute batch insertion.", e);
            }
            finally
            {
                watch.Stop();

                // Raised before disposal so that listeners can still use the collection;
                // ElapsedTicks counts Stopwatch timer ticks, to be divided by Stopwatch.Frequency
                // for seconds, not TimeSpan ticks.
                messages.RaiseProcessedEvent(this, watch.ElapsedTicks);
                messages.Dispose();
                messages = null;

                // Either copier is still null if the batch failed before it was created.
                if (null != sbCopy)
                {
                    sbCopy.Close();
                }

                if (null != sbCopyCas)
                {
                    sbCopyCas.Close();
                }
            }
        }

        public int BulkTimeoutSec
        {
            set
            {
                m_bulkTimeoutSec = value;
            }
            get
            {
                return m_bulkTimeoutSec;
            }
        }
    }
}
