using System;
using System.Data.SqlClient;
using System.Xml.XPath;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    public interface ICommandArgs
    {
        LocalVariableCollection LocalVariables { get; }
        TmConnection Connection { get; }

        /// <summary>
        /// The original MCP message. This property is used if a parameter should bind to the arrived time of the message. (e.g. $ArrivedTimeLocal, $ArrivedTimeUTC)
        /// </summary>
        MQMessage MQMessage { get; }
    }

    /// <summary>
    /// Action on log processor
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Invoke a log processing action
        /// </summary>
        /// <param name="args">Arguments for command</param>
        void Invoke(ICommandArgs args);
    }
}
