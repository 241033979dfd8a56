/*
 * Pairs a batch of queued messages with its log name.
 */
namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class MessageReceiveHandlerArgs
    {
        public MessageCollection logMessages;
        public string logName;
    }
}
