/*
 * Feeds a writable performance counter of logs dequeued from one queue, adding one per single
 * receive and the batch size per batch.
 */
using System;
using System.Diagnostics;
using System.Messaging;

namespace AlmeZo.CALLEDOR.LogProcessor.PerfMeasurement
{
    /// <summary>The log dequeue rate counter of one queue.</summary>
    class LogDequeueCounter
    {
        private readonly PerformanceCounter m_counter;
        private readonly string m_queueName;

        public LogDequeueCounter(string instanceName)
        {
            m_queueName = instanceName;
            try
            {
                m_counter = new PerformanceCounter(PerfCounter.CategoryLogPerformance, PerfCounter.NameOfLogDequeueRate, instanceName, false);
                m_counter.RawValue = 0;
            }
            catch (Exception e)
            {
                // With no counter, every later update does nothing, so a missing counter category
                // costs only this warning.
                m_counter = null;
                Logger.Instance.Warn("Unable to create log dequeue counter for " + instanceName, e);
            }
        }

        public void OnLogDequeued(object sender, ReceiveCompletedEventArgs e)
        {
            OnBatchLogDequeued(sender, 1);
        }

        public void OnBatchLogDequeued(object sender, int count)
        {
            // Update failures are logged, not thrown, so counting never interrupts dequeuing.
            try
            {
                if (m_counter != null) m_counter.IncrementBy(count);
            }
            catch (Exception e)
            {
                Logger.Instance.Warn("Unable to update log dequeue counter for " + m_queueName, e);
            }
        }
    }
}
