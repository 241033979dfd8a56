/*
 * Tracks the number of open SQL connections in a writable performance counter. The constructor
 * creates the counter and sets it to zero, and OnConnectionAcquired and OnConnectionReleased add
 * and subtract one, so callers must pair them for the count to stay accurate. Counter failures are
 * only logged as warnings.
 */
using System;
using System.Diagnostics;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.PerfMeasurement
{
    class ConnectionPoolCounter
    {
        PerformanceCounter m_counter;
        public ConnectionPoolCounter()
        {
            try
            {
                m_counter = new PerformanceCounter(
                            PerfCounter.CategoryLogProcessor, PerfCounter.NameOfSqlConnectionCount, string.Empty,
                            false);
                // Sets the raw value to zero so the count starts at zero with this instance.
                m_counter.RawValue = 0;
            }
            catch (Exception ex)
            {
                // A null counter turns both update methods into no-ops instead of failing on every
                // call.
                m_counter = null;
                Logger.Instance.Warn("Unable to create counter: " + PerfCounter.NameOfSqlConnectionCount, ex);
            }
        }

        #region IPoolListener Members

        public void OnConnectionAcquired(object sender)
        {
            try
            {
                if (m_counter != null)
                {
                    m_counter.Increment();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Unable to update performance counter: " + m_counter.ToString(), ex);
            }
        }

        public void OnConnectionReleased(object sender)
        {
            try
            {
                if (m_counter != null)
                {
                    m_counter.Decrement();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Unable to update performance counter: " + m_counter.ToString(), ex);
            }
        }

        #endregion
    }
}
