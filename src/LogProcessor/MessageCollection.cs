/*
 * Holds one batch of System.Messaging queue messages together with the callback that reports the
 * batch. RaiseProcessedEvent passes the callback the current Count and the caller's ticks. Dispose
 * releases every message and then empties the list.
 */
using System;
using System.Collections.Generic;
using System.Messaging;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class MessageCollection : List<Message>, IDisposable
    {
        BatchProcessedEventHandler m_processedEventHandler;

        public MessageCollection(BatchProcessedEventHandler processedEventHandler)
            : base()
        {
            m_processedEventHandler = processedEventHandler;
        }
        
        public void RaiseProcessedEvent(object sender, long ticks)
        {
            // Count is read at call time, so raising the event after Dispose reports 0.
            m_processedEventHandler(sender, Count, ticks);
        }

        public void Dispose()
        {
            // Each message is disposed on its own, so one that throws is logged and the rest are
            // still released.
            foreach (Message msg in this)
            {
                try
                {
                    msg.Dispose();
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn("Exception thrown when disposing a mq msg", e);
                }
            }

            Clear();
        }
    }
}
