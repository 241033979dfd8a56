/*
 * Holds performance counter category and counter names, each read from a resource string once,
 * when the class is first used.
 */
using System.Text;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class PerfCounter
    {
        /// <summary>
        /// Names under this first category cover log dequeue and processing rates, plus an average
        /// time counter with its base.
        /// </summary>
        public static readonly string CategoryLogPerformance = ResourceHelper.GetString("PerfCounterCategory");
        public static readonly string NameOfLogDequeueRate = ResourceHelper.GetString("NameOfLogDequeueRate");
        public static readonly string NameOfLogProcessRate = ResourceHelper.GetString("NameOfLogProcessRate");
        public static readonly string NameOfAvgLogProcessTime = ResourceHelper.GetString("NameOfAvgLogProcessTime");
        public static readonly string NameOfAvgLogProcessTimeBase = ResourceHelper.GetString("NameOfAvgLogProcessTimeBase");

        /// <summary>
        /// This separate category holds only the SQL connection count name.
        /// </summary>
        public static readonly string CategoryLogProcessor = ResourceHelper.GetString("LogProcessorCategory");
        public static readonly string NameOfSqlConnectionCount = ResourceHelper.GetString("NameOfSqlConnectionCount");
    }
}
