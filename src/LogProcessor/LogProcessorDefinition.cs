/*
 * Declares the shared contracts of the log processor: handlers for queue messages and a factory
 * that picks one by message label, a factory that returns DataTables by name, commands that
 * receive an ICommandArgs bundling the MCP message, the queue message and caller state, and
 * per-field commanders that run against a message and a DataRow. It also declares the enums and
 * delegates these parts pass between them.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public interface IMQMessageHandler
    {
        void HandleMessage(System.Messaging.Message msg, object state);
    }

    public interface IBatchHandlerFactory
    {
        IMQMessageHandler GetHandler(string msgLabel);
    }

    public interface IDataTableFactory
    {
        DataTable GetDataTable(string tableName);
    }

    public interface ICommandArgs
    {
        /// <summary>
        /// The only member settable through the interface, so a command can replace the MCP message
        /// while the queue message and state stay fixed.
        /// </summary>
        Message MCPMessage { get; set; }
        System.Messaging.Message MQMessage { get; }
        object State { get; }
    }

    public interface ICommand
    {
        void Execute(ICommandArgs args);
    }

    public interface IFieldCommander
    {
        /// <summary>
        /// Execute the command
        /// </summary>
        void Execute(Message mcpMessage, DataRow dataRow);
    }

    public interface ILogMetaHelper
    {
        void ReadLogMeta(LogSignature logSignature, object state);

        event OnCommandCreatedHandler OnCommandCreatedHandler;
    }

    public delegate void OnCommandCreatedHandler(object state);

    internal delegate MsgElement GetElement(Message mcpMessage, DataRow row);

    internal delegate IFieldCommander CreateFieldCommand(int slfid, string name, string path);

    public delegate void BatchEventHandler(object sender, int count);
    public delegate void BatchProcessedEventHandler(object sender, int count, long ticks);

    /// <summary>
    /// Fields of add-field
    /// </summary>
    public enum AddFieldCategory
    {
        /// <summary>
        /// Explicit values run consecutively from 500001 to 500008.
        /// </summary>
        RecvTimeLocal = 500001
        , RecvTimeUTC = 500002
        , LocalTime = 500003
        , LocalTimeZoneInMin = 500004
        , LocalDaylightSavingMin = 500005
        , NewTUID = 500006
        , NewGUID = 500007
        , CMGUID = 500008
    }


    /// <summary>
    /// Field command category
    /// </summary>
    public enum FieldCommandCategory
    {
        /// <summary>
        /// Values are implicit (String 0 through UInt32 5), so they do not line up with
        /// FieldDataType, where Int32 is 1; casting between the two enums mixes up the types.
        /// </summary>
        String,
        Int16,
        Int32,
        Int64,
        UInt16,
        UInt32,
    }


    /// <summary>
    /// Retcodes
    /// </summary>
    public enum RetCode
    {
        /// <summary>
        /// Zero and positive values are success codes, including _Successed_KeyNode_Exists = 3
        /// declared last; negative values are failures.
        /// </summary>
        _Successed = 0
        , _Successed_NoNeedtoRun = 1
        , _Successed_AndRun = 2
        , _ConfigFileNotExist = -1
        , _AbnormalDelayInSec = -2
        , _AbnormalStatus = -3
        , _AbnormalCmd = -4
        ,_Terminated = -5
        ,_Successed_KeyNode_Exists = 3
    }
    public enum LogType
    {
        NonBatchLog = 0
        ,BatchLog = 1
    }
    public enum FieldDataType
    {
        String = 0
        , Int32 = 1
        , UInt32 = 2
        , Int16 = 3
        , UInt16 = 4
        , Int = Int32, UInt = UInt32, Short = Int16, UShort = UInt16


    }
    public delegate void MessageReceiveHandler(object sender, MessageReceiveHandlerArgs args);
    public enum ByteOrder
    {
        NetworkOrder, HostOrder
    }
}
