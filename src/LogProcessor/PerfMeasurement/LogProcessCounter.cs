/*
 * Feeds three writable Windows performance counters for one named instance: a processing rate,
 * plus an average-time counter and its base. All three start at zero, and if any fails to be
 * created, all are nulled and later updates are skipped. OnLogProcessed counts one message and
 * OnBatchLogProcessed counts a whole batch; both add the elapsed ticks to the time counter and the
 * message count to the rate and base counters.
 */
using System;
using System.Diagnostics;
using System.Messaging;

namespace AlmeZo.CALLEDOR.LogProcessor.PerfMeasurement
{
    class LogProcessCounter
    {
        public LogProcessCounter(string instanceName)
        {
            if (instanceName == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                m_logName = instanceName;
                m_rateCounter = new PerformanceCounter(PerfCounter.CategoryLogPerformance,
                                                       PerfCounter.NameOfLogProcessRate,
                                                       instanceName,
                                                       false);
                m_avgTimeCounter = new PerformanceCounter(PerfCounter.CategoryLogPerformance,
                                                          PerfCounter.NameOfAvgLogProcessTime,
                                                          instanceName,
                                                          false);
                m_avgTimeBase = new PerformanceCounter(PerfCounter.CategoryLogPerformance,
                                                       PerfCounter.NameOfAvgLogProcessTimeBase,
                                                       instanceName,
                                                       false);
                m_rateCounter.RawValue = m_avgTimeBase.RawValue = m_avgTimeCounter.RawValue = 0;
            }
            catch (Exception e)
            {
                // All three are nulled together, so updateCounter never works with a partial set.
                m_rateCounter = m_avgTimeCounter = m_avgTimeBase = null;
                Logger.Instance.Warn("Unable to create log process counters for " + instanceName, e);
            }
        }

        public void OnLogProcessed(object sender, Message msg, long ticks)
        {
            updateCounter(ticks, 1);
        }

        private void updateCounter(long ticks, int count)
        {
            try
            {
                if (m_rateCounter != null && m_avgTimeCounter != null && m_avgTimeBase != null)
                {
                    m_rateCounter.IncrementBy(count);
                    // Example: a batch of 5 messages taking 1000 ticks adds 1000 to the time
                    // counter and 5 to the base, so that sample averages 200 ticks per message.
                    m_avgTimeCounter.IncrementBy(ticks);
                    m_avgTimeBase.IncrementBy(count);
                }
            }
            catch (Exception e)
            {
                // Update errors are logged as warnings and never reach the caller.
                Logger.Instance.Warn("Unable to update performance counter for " + m_logName, e);
            }
        }

        public void OnBatchLogProcessed(object sender, int count, long ticks)
        {
            updateCounter(ticks, count);
        }

        private PerformanceCounter m_rateCounter;
        private PerformanceCounter m_avgTimeCounter; // Log Process Time
        private PerformanceCounter m_avgTimeBase; // Log Process Time Base (value initialized to 0)
        private string m_logName;
    }

}
