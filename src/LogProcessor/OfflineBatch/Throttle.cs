/*
 * Decides whether offline batch work may run by comparing the number of messages waiting in two
 * registered sets of queues against a limit. SetQueues and SetThrottleLimit store static state
 * shared by all instances. CanGoOnOfflineBatch sums the queue counts and answers false when the
 * total exceeds the limit, and answers true if counting fails.
 */
using System.Collections.ObjectModel;
using AlmeZo.CALLEDOR.LogProcessor;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class Throttle
    {
        public static void SetQueues(Collection<CALLEDORQueue> batchQueues, Collection<CALLEDORQueue> nonBatchQueues)
        {
            if ((batchQueues == null) || (nonBatchQueues == null))
            {
                throw new System.ArgumentNullException();
            }
            // Stores the collections by reference, so later changes to them show up in the next
            // check.
            s_batchQueues = batchQueues;
            s_nonBatchQueues = nonBatchQueues;
        }

        public static void SetThrottleLimit(int throttleLimit)
        {
            if (throttleLimit < 0)
            {
                throw new System.ArgumentOutOfRangeException("throttleLimit", "limit must not be negative.");
            }
            // Zero is allowed and means that any pending message blocks batch work.
            s_limit = throttleLimit;
        }

        public bool CanGoOnOfflineBatch()
        {
            try
            {
                return !IsServerBusy();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Warn("Unable to determine if CALLEDOR can go on offline batch processing. Assume ture.", ex);
                // Any error, including null collections because SetQueues was never called, is
                // logged and treated as not busy.
                return true;
            }
        }

        private bool IsServerBusy()
        {
            int pendingMCPMsg = 0;
            foreach (CALLEDORQueue queue in s_batchQueues)
            {
                // The status15 queue is left out of the batch total; its name must match exactly,
                // including case.
                if (queue.QueueName != "CALLEDOR_status15Queue") //skip CALLEDOR_Status15Queue
                {
                    pendingMCPMsg += queue.GetCount();
                }
            }

            foreach (CALLEDORQueue queue in s_nonBatchQueues)
            {
                pendingMCPMsg += queue.GetCount();
            }

            // The test is strictly greater than: with the default limit of 10000, exactly 10000
            // pending messages still allow batch work, and 10001 do not.
            return (pendingMCPMsg > s_limit);
        }


        // Variables
        static Collection<CALLEDORQueue> s_batchQueues = null;
        static Collection<CALLEDORQueue> s_nonBatchQueues = null;
        /// <summary>
        /// Used as the limit until SetThrottleLimit is called.
        /// </summary>
        static int s_limit = 10000;
    }
}
