using log4net;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// The LogProcessor's log: one log4net logger, configured by LogProcessor.exe.config.
    /// </summary>
    public static class Logger
    {
        private static readonly ILog s_log = LogManager.GetLogger("LogProcessor");

        public static ILog Instance
        {
            get { return s_log; }
        }
    }
}
