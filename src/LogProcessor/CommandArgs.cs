/*
 * Bundles the queued transport message, its parsed MCP message and a caller-supplied state object
 * into one argument object handed to commands. The MCP message can be replaced later, while the
 * other two stay fixed.
 */
using System;
using System.Messaging;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class CommandArgs : ICommandArgs
    {
        public CommandArgs(Message mqMsg, MCP.Message mcpMsg, object state)
        {
            // Only the two messages are required; state may be null.
            if (mqMsg == null || mcpMsg == null)
            {
                throw new ArgumentNullException();
            }

            m_mqMsg = mqMsg;
            m_mcpMsg = mcpMsg;
            m_state = state;
        }

        public Message MQMessage
        {
            get { return m_mqMsg; }
        }

        public MCP.Message MCPMessage
        {
            get { return m_mcpMsg; }
            set { m_mcpMsg = value; }
        }

        public object State
        {
            get { return m_state; }
        }

        private Message m_mqMsg;
        private MCP.Message m_mcpMsg;
        private object m_state;
    }
}
