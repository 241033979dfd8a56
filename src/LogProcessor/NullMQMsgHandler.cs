/*
 * Acts as a fallback queue message handler: it logs a fixed warning for each message it receives
 * and otherwise ignores the message.
 */
namespace AlmeZo.CALLEDOR.LogProcessor
{
    using System.Messaging;


    class NullMQMsgHandler : IMQMessageHandler
    {
        #region IMQMessageHandler Members

        public void HandleMessage(System.Messaging.Message msg, object state)
        {
            Logger.Instance.Warn("Received a message not defined in LogMeta.5.5.xml. Ignore it");
        }

        #endregion
    }

}
