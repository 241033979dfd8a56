/*
 * Maps MSMQ message labels to handlers. The LogMeta constructor registers one BatchHandler for
 * each BatchLog; each BatchHandler decodes a message body into an MCP message in its log's byte
 * order and runs its LogMeta commands in order against a DataSet. Null labels and labels without a
 * handler go to the default handler. NonBatchHandlerProxy builds its NonBatchHandler on first use
 * and reports how long each message took to handle.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>Message label ("msgId,major,minor") → handler, with a handler for every other label.</summary>
    public class MQMessageHandlerFactory : IBatchHandlerFactory
    {
        private readonly Dictionary<string, IMQMessageHandler> m_handlers = new Dictionary<string, IMQMessageHandler>();
        private readonly IMQMessageHandler m_defaultHandler;

        public MQMessageHandlerFactory(IMQMessageHandler defaultHandler)
        {
            m_defaultHandler = defaultHandler;
        }

        /// <summary>One batch handler for every BatchLog version of the LogMeta file.</summary>
        public MQMessageHandlerFactory(string logMetaFile, IDataTableFactory tableFactory)
            : this(new NullMQMsgHandler())
        {
            foreach (LogSignature log in new LogMetaHelper(logMetaFile).FindAllBatchLogs())
            {
                Register(log.Label, new BatchHandler(logMetaFile, log, tableFactory));
            }
        }

        public void Register(string msgLabel, IMQMessageHandler handler)
        {
            // A label registered twice keeps the last handler.
            m_handlers[msgLabel] = handler;
        }

        public IMQMessageHandler GetHandler(string msgLabel)
        {
            IMQMessageHandler handler;
            return msgLabel != null && m_handlers.TryGetValue(msgLabel, out handler) ? handler : m_defaultHandler;
        }
    }

    /// <summary>Runs a BatchLog's LogMeta commands on each message, adding rows to the DataSet given as state.</summary>
    class BatchHandler : IMQMessageHandler
    {
        private readonly List<ICommand> m_commands = new List<ICommand>();
        private readonly ByteOrder m_byteOrder;

        public BatchHandler(string logMetaFile, LogSignature log, IDataTableFactory tableFactory)
        {
            LogMetaHelper helper = new LogMetaHelper(logMetaFile);
            // Commands arrive through this event while ReadLogMeta runs, so they execute in the
            // order LogMeta creates them.
            helper.OnCommandCreatedHandler += command => m_commands.Add((ICommand)command);
            helper.ReadLogMeta(log, tableFactory);
            m_byteOrder = helper.GetLogByteOrder(log);
        }

        public void HandleMessage(System.Messaging.Message msg, object state)
        {
            byte[] body = new byte[msg.BodyStream.Length];
            msg.BodyStream.Read(body, 0, body.Length);
            // The log's declared byte order selects the decoder; any value other than HostOrder is
            // read as network order.
            MCP.Message mcpMsg = m_byteOrder == ByteOrder.HostOrder
                ? MCP.Message.FromHostStream(body, 0, body.Length)
                : MCP.Message.FromNetworkStream(body, 0, body.Length);
            // The state must be the DataSet that the commands fill; anything else fails this cast.
            CommandArgs args = new CommandArgs(msg, mcpMsg, (DataSet)state);
            foreach (ICommand command in m_commands)
            {
                command.Execute(args);
            }
        }
    }

    public delegate void MessageProcessedEventHandler(object sender, System.Messaging.Message msg, long ticks);

    /// <summary>A NonBatchLog's handler, created on first use; times each message.</summary>
    public class NonBatchHandlerProxy : IMQMessageHandler
    {
        private readonly string m_logMetaFile;
        private readonly LogSignature m_logSignature;
        private readonly object m_lock = new object();
        private NonBatchHandler m_handler;

        public event MessageProcessedEventHandler OnMessageProcessed;

        public NonBatchHandlerProxy(string logMetaFile, LogSignature logSignature)
        {
            m_logMetaFile = logMetaFile;
            m_logSignature = logSignature;
        }

        public void HandleMessage(System.Messaging.Message msg, object state)
        {
            lock (m_lock)
            {
                // Only creation is locked, so one NonBatchHandler is built even when messages
                // arrive together; the handling itself runs outside the lock.
                if (m_handler == null) m_handler = new NonBatchHandler(m_logMetaFile, m_logSignature);
            }
            Stopwatch watch = Stopwatch.StartNew();
            m_handler.HandleMessage(msg, state);
            watch.Stop();
            MessageProcessedEventHandler processed = OnMessageProcessed;
            // The event is raised only when handling returns normally. ElapsedTicks counts
            // Stopwatch ticks at Stopwatch.Frequency, not TimeSpan ticks.
            if (processed != null) processed(this, msg, watch.ElapsedTicks);
        }
    }
}
