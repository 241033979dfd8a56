/*
 * A command that does nothing, exposed as one shared instance. The static constructor builds it,
 * the private constructor blocks any other instance, and Execute ignores its arguments, so callers
 * can pass it wherever a command is required.
 */
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.Utilities.DB;
using log4net;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    internal class NullAction : ICommand
    {
        private static NullAction s_instance;

        static NullAction()
        {
            s_instance = new NullAction();
        }

        private NullAction() { }

        public static NullAction Instance
        {
            get
            {
                return s_instance;
            }
        }

        public void Execute(ICommandArgs args)
        {
            //do nothing
        }
    }
}
