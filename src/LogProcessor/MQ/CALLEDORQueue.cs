/*
 * Reads queue names from the LogMeta file and wraps each one as a private MSMQ queue on the local
 * machine. ReadBatch collects messages into a MessageCollection until a count, a time limit or an
 * exit signal ends it, and raises OnBatchRead for a non-empty batch. It gives the collection a
 * callback that raises OnBatchProcessed and then the caller's onProcessed. A queue must be opened
 * before GetCount or ReadBatch can use its MessageQueue.
 */
using System;
using System.Collections.ObjectModel;
using System.Messaging;
using System.Threading;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// The queues that LogMeta.5.5.xml defines: /LogMeta/Queues/BatchQueue/@name and NonBatchQueue/@name.
    /// </summary>
    public class CALLEDORQueueInfo
    {
        private readonly Collection<CALLEDORQueue> m_batchQueues = new Collection<CALLEDORQueue>();
        private readonly Collection<CALLEDORQueue> m_nonBatchQueues = new Collection<CALLEDORQueue>();

        public CALLEDORQueueInfo(string logMetaFile)
        {
            XPathNavigator nav = new XPathDocument(logMetaFile).CreateNavigator();
            // Queues keep the document order of their elements.
            foreach (XPathNavigator q in nav.Select("/LogMeta/Queues/BatchQueue"))
            {
                m_batchQueues.Add(new CALLEDORQueue(q.GetAttribute("name", "")));
            }
            foreach (XPathNavigator q in nav.Select("/LogMeta/Queues/NonBatchQueue"))
            {
                m_nonBatchQueues.Add(new CALLEDORQueue(q.GetAttribute("name", "")));
            }
        }

        public Collection<CALLEDORQueue> BatchQueues
        {
            get { return m_batchQueues; }
        }

        public Collection<CALLEDORQueue> NonBatchQueues
        {
            get { return m_nonBatchQueues; }
        }
    }

    /// <summary>A private MSMQ queue of the product, with its batch events.</summary>
    public class CALLEDORQueue
    {
        public const string StatusQueueName = "CALLEDOR_status15Queue";

        private readonly string m_queueName;
        private MessageQueue m_queue;

        public event BatchEventHandler OnBatchRead;
        public event BatchProcessedEventHandler OnBatchProcessed;

        public CALLEDORQueue(string queueName)
        {
            m_queueName = queueName;
        }

        public string QueueName
        {
            get { return m_queueName; }
        }

        public string Path
        {
            // For example, the name logQ gives .\private$\logQ.
            get { return @".\private$\" + m_queueName; }
        }

        public MessageQueue MessageQueue
        {
            get { return m_queue; }
        }

        /// <summary>Opens the queue, creating it when it does not exist yet.</summary>
        public void Open(bool forceResetMSMQPermissions)
        {
            m_queue = MessageQueue.Exists(Path) ? new MessageQueue(Path) : MessageQueue.Create(Path);
            Logger.Instance.InfoFormat("Queue {0} opened (force reset permissions: {1})", m_queueName, forceResetMSMQPermissions);
        }

        public int GetCount()
        {
            // Counts by fetching every message now in the queue, so the cost grows with the
            // queue's length.
            return m_queue.GetAllMessages().Length;
        }

        /// <summary>
        /// Reads up to maxLogs messages, or what arrives within interval; raises OnBatchRead for a
        /// non-empty batch. The batch raises OnBatchProcessed when its worker is done (then onProcessed).
        /// </summary>
        internal MessageCollection ReadBatch(TimeSpan interval, int maxLogs, WaitHandle exitEvent, Action onProcessed)
        {
            // This callback runs when the batch reports completion. Handlers are copied into
            // locals before the null check, so an unsubscribe in between cannot leave a null to
            // call.
            MessageCollection batch = new MessageCollection((sender, count, ticks) =>
            {
                BatchProcessedEventHandler handler = OnBatchProcessed;
                if (handler != null) handler(sender, count, ticks);
                if (onProcessed != null) onProcessed();
            });
            // There is one deadline for the whole batch: with a 5 s interval and maxLogs 100,
            // reading ends at the 100th message or after 5 s in total, whichever comes first.
            DateTime deadline = DateTime.UtcNow + interval;
            // exitEvent is polled without waiting, so a set event is noticed only between
            // receives, after at most the remaining time.
            while (batch.Count < maxLogs && !exitEvent.WaitOne(0))
            {
                TimeSpan remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) break;
                try
                {
                    batch.Add(m_queue.Receive(remaining));
                }
                catch (MessageQueueException e)
                {
                    // A receive timeout only ends the batch; any other queue error propagates to
                    // the caller.
                    if (e.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout) throw;
                    break;
                }
            }
            if (batch.Count > 0)
            {
                BatchEventHandler read = OnBatchRead;
                if (read != null) read(this, batch.Count);
            }
            // The batch is returned even when it is empty; only OnBatchRead is skipped.
            return batch;
        }
    }
}
