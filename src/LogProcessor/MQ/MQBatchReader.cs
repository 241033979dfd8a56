using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// Reads the batch queues (all but the status queue), one reader thread a queue, and hands each
    /// batch to MessageReceiveHandler. At most batchReadThreadLimits batches are in flight.
    /// </summary>
    public class MQBatchReader
    {
        private readonly TimeSpan m_batchReadInterval;
        private readonly int m_batchReadMaxLogs;
        private readonly List<CALLEDORQueue> m_queues;
        private readonly int m_maxThreadCount;
        private readonly int m_minThreadCount;
        private readonly Semaphore m_batchesInFlight;

        public event MessageReceiveHandler MessageReceiveHandler;

        public MQBatchReader(TimeSpan batchReadInterval, int batchReadMaxLogs, Collection<CALLEDORQueue> batchQueues,
                             int maxThreadCount, int minThreadCount, int batchReadThreadLimits)
        {
            m_batchReadInterval = batchReadInterval;
            m_batchReadMaxLogs = batchReadMaxLogs;
            // The status queue is left out here because MQStatusLogBatchReader reads it.
            m_queues = batchQueues.Where(q => q.QueueName != CALLEDORQueue.StatusQueueName).ToList();
            m_maxThreadCount = maxThreadCount;
            m_minThreadCount = minThreadCount;
            // Starts with all permits free. A permit is held from before a read until the batch is
            // released.
            m_batchesInFlight = new Semaphore(batchReadThreadLimits, batchReadThreadLimits);
        }

        /// <summary>Reads until exitEvent is set, then waits for the reader threads.</summary>
        public void StartAndWaitforExit(ManualResetEvent exitEvent)
        {
            int workers, io;
            ThreadPool.GetMaxThreads(out workers, out io);
            // Not set below the processor count, because SetMaxThreads rejects such a value.
            // Return values are ignored, so a rejected setting stays unchanged.
            ThreadPool.SetMaxThreads(Math.Max(m_maxThreadCount, Environment.ProcessorCount), io);
            ThreadPool.GetMinThreads(out workers, out io);
            // Capped at the max, because SetMinThreads rejects a minimum above the maximum.
            ThreadPool.SetMinThreads(Math.Min(m_minThreadCount, m_maxThreadCount), io);

            List<Thread> readers = m_queues.Select(q => new Thread(() => ReadQueue(q, exitEvent)) { Name = "MQBatchReader " + q.QueueName }).ToList();
            readers.ForEach(t => t.Start());
            exitEvent.WaitOne();
            // Readers check exitEvent on every pass, so Join returns once their current reads end.
            readers.ForEach(t => t.Join());
        }

        private void ReadQueue(CALLEDORQueue queue, ManualResetEvent exitEvent)
        {
            while (!exitEvent.WaitOne(0))
            {
                // With no free permit within one interval, the loop goes back to check exitEvent.
                // This stops a reader from blocking on the semaphore past one interval.
                if (!m_batchesInFlight.WaitOne(m_batchReadInterval)) continue;
                bool handedOn = false;
                try
                {
                    // Once the batch is handed on, this callback is its only route back to the
                    // semaphore. The finally below releases only batches that were not handed on.
                    MessageCollection batch = queue.ReadBatch(m_batchReadInterval, m_batchReadMaxLogs, exitEvent, () => m_batchesInFlight.Release());
                    if (batch.Count > 0 && MessageReceiveHandler != null)
                    {
                        // Set before the handler runs, so the permit belongs to the batch even if
                        // the handler throws.
                        handedOn = true;
                        MessageReceiveHandler(this, new MessageReceiveHandlerArgs { logMessages = batch, logName = queue.QueueName });
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn("Unable to read a batch from " + queue.QueueName, e);
                    // Pauses one interval after a failure, cut short if exit is signalled.
                    exitEvent.WaitOne(m_batchReadInterval);
                }
                finally
                {
                    if (!handedOn) m_batchesInFlight.Release();
                }
            }
        }
    }

    /// <summary>
    /// Reads the status queue on its own thread until exitEvent is set and writes each batch
    /// through the LogMeta batch handlers with a pooled connection.
    /// </summary>
    public class MQStatusLogBatchReader
    {
        private readonly TimeSpan m_batchReadInterval;
        private readonly int m_batchReadMaxLogs;
        private readonly CALLEDORQueue m_queue;
        private readonly ManualResetEvent m_exitEvent;
        private readonly TmConnectionPool m_connPool;
        private readonly string m_logMetaFile;

        public MQStatusLogBatchReader(TimeSpan batchReadInterval, int batchReadMaxLogs, Collection<CALLEDORQueue> batchQueues,
                                      ManualResetEvent exitEvent, TmConnectionPool connPool, string logMetaFile)
        {
            m_batchReadInterval = batchReadInterval;
            m_batchReadMaxLogs = batchReadMaxLogs;
            // Null when no status queue is configured, and Run then only logs and returns.
            m_queue = batchQueues.FirstOrDefault(q => q.QueueName == CALLEDORQueue.StatusQueueName);
            m_exitEvent = exitEvent;
            m_connPool = connPool;
            m_logMetaFile = logMetaFile;
        }

        public void Run()
        {
            if (m_queue == null)
            {
                Logger.Instance.WarnFormat("No {0} in {1}: status logs are not read.", CALLEDORQueue.StatusQueueName, m_logMetaFile);
                return;
            }
            try
            {
                // Handlers and table schemas are built once for this thread. A failure here stops
                // the reader through the outer catch.
                MQMessageHandlerFactory handlers = new MQMessageHandlerFactory(m_logMetaFile, new TmDataTableFactory(m_logMetaFile, m_connPool));
                while (!m_exitEvent.WaitOne(0))
                {
                    try
                    {
                        // No release callback, because status batches are not limited by a
                        // semaphore. They run one at a time on this thread.
                        MessageCollection batch = m_queue.ReadBatch(m_batchReadInterval, m_batchReadMaxLogs, m_exitEvent, null);
                        if (batch.Count > 0)
                        {
                            // Run disposes the connection and the messages, and logs its own write
                            // failures.
                            new BatchLogWorker(handlers, m_connPool.GetConnection()).Run(batch);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Warn("Unable to read or write a batch of " + m_queue.QueueName, e);
                        m_exitEvent.WaitOne(m_batchReadInterval);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Status log reader stopped.", e);
            }
        }
    }
}
