using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.MCP;
using log4net;
using AlmeZo.CALLEDOR.LogProcessor.InsertAction;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public class JoinValueAction : ICommand
    {
        private readonly int m_slfId;
        private readonly string m_delimiter;
        private readonly string m_variableName;
        private string m_default;

        public JoinValueAction(int slfId, string delimiter, string savedVariableName)
        {
            if (delimiter == null || savedVariableName == null)
            {
                throw new ArgumentNullException();
            }

            m_slfId = slfId;
            m_delimiter = delimiter;
            m_variableName = savedVariableName;
        }

        public void Execute(ICommandArgs args)
        {
            OneByOneCommandArgs one = (OneByOneCommandArgs)args.State;

            this.Run(args.MCPMessage, one.Connection, one.Context);
        }

        private void Run(Message mcpMsg, SqlConnection conn, ProcessingContext context)
        {
            if (mcpMsg == null || conn == null || context == null)
            {
                throw new ArgumentNullException();
            }

            string str = this.getValue(mcpMsg);

            if (context.LocalVariables.ContainsKey(m_variableName))
            {
                context.LocalVariables[m_variableName] += (str + m_delimiter);
            }
            else
            {
                context.LocalVariables.Add(m_variableName, str + m_delimiter);
            }
        }

        private string getValue(Message mcpMsg)
        {
            if (mcpMsg.Elements.Contains(m_slfId))
            {
                return mcpMsg.Elements.GetById(m_slfId).GetString();
            }
            else if (m_default != null)
            {
                return m_default;
            }
            else
            {
                throw new KeyNotFoundException("specified slf id does not exist: " + m_slfId);
            }
        }

        public string Default
        {
            get { return m_default; }
            set { m_default = value; }
        }
    }
}
