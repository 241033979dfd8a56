using System;
using System.Collections.Generic;
using System.Messaging;

using AlmeZo.CALLEDOR.MCP;
using AlmeZo.CALLEDOR.LogProcessor.InsertAction;
using AlmeZo.CALLEDOR.Utilities.DB;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// Runs every registered command, in order, against one message. All commands share one
    /// connection and one new ProcessingContext.
    /// </summary>
    class NonBatchHandler : IMQMessageHandler
    {
        public NonBatchHandler(string logMetaFile, LogSignature log)          
        {
            LogMetaHelper helper = new LogMetaHelper(logMetaFile);
            // Subscribed before ReadLogMeta so that commands created while the meta is read are
            // also collected into m_actions.
            helper.OnCommandCreatedHandler += new OnCommandCreatedHandler(OnCommandCreatedHandler);
            helper.ReadLogMeta(log, null);

			// The byte order is read once per log signature. getMessageBody uses it to decode
			// every body.
			m_byteOrder = helper.GetLogByteOrder(log);
        }

        public void AddAction(ICommand action)
        {
            if (action == null)
            {
                throw new ArgumentNullException();
            }

            m_actions.Add(action);
        }


        /// <summary>
        /// dispatch an action list to process the log
        /// </summary>
        /// <param name="state">a database connection</param>
        public void HandleMessage(System.Messaging.Message mqMsg, object state)
        {
            if (state == null)
            {
                throw new ArgumentNullException();
            }
            
            MCP.Message mcpMsg = getMessageBody(mqMsg);
            // A fresh context for each message, so command state does not carry over to the next
            // message.
            ProcessingContext context = new ProcessingContext();
			// state must be an IAutoConn. Any other type throws InvalidCastException.
			IAutoConn cnn = (IAutoConn)state;
			CommandArgs args = new CommandArgs(mqMsg, mcpMsg, new OneByOneCommandArgs(cnn.SqlConn, context));

			// Commands run in insertion order. An exception stops the remaining commands and
			// reaches the caller.
			foreach (ICommand command in m_actions)
			{
				command.Execute(args);
            }
        }

		/// <summary>
		/// Binary data from message are in network/big endian format, we need to convert them to little endian
		/// </summary>
		/// <param name="mqMsg"></param>
		/// <returns></returns>
		MCP.Message getMessageBody(System.Messaging.Message mqMsg)
		{
			byte[] body = new byte[mqMsg.BodyStream.Length];
			mqMsg.BodyStream.Read(body, 0, (int)mqMsg.BodyStream.Length);
			// Only HostOrder is parsed as-is. Any other value is decoded as network byte order.
			if (m_byteOrder == ByteOrder.HostOrder)
			{
				return MCP.Message.FromHostStream(body, 0, body.Length);
			}
			else
			{
				return MCP.Message.FromNetworkStream(body, 0, body.Length);
			}
		}

        /// <summary>
        /// command will be created by lazy, so it may takes sometime before the command is created
        /// as a result, handler will not be notified when the command is created
        /// The notification is triggered by OfflineLogProcessor, so we need this function to feed the commands into the handler.
        /// </summary>
        /// <param name="state"></param>
        public void OnCommandCreatedHandler(object state)
        {
            if (state == null)
            {
                // A null command is rejected so that it never reaches Execute in HandleMessage.
                throw new ArgumentNullException("BatchHander received a null command");
            }
            m_actions.Add((ICommand)state);
        }

		private ByteOrder m_byteOrder;
        List<ICommand> m_actions = new List<ICommand>();
    }
}
