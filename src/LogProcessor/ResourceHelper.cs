/*
 * Reads strings from the assembly's Resource resources through one static ResourceManager, created
 * the first time ResourceHelper is used. ResourceKey holds the key names used for performance
 * counter categories and counter names. GetString looks a key up for the current thread's UI
 * culture and returns null when the key is not present.
 */
using System.Resources;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class ResourceHelper
    {
        private static ResourceManager m_resourceMgr;

        static ResourceHelper()
        {
            m_resourceMgr = new ResourceManager(typeof(Resource));
        }

        public static string GetString(string key)
        {
            return m_resourceMgr.GetString(key);
        }
    }

    class ResourceKey
    {
        public const string LogPerformanceCategory = "PerfCounterCategory";

        public const string NameOfLogDequeueRate = "NameOfLogDequeueRate";
        public const string NameOfLogProcessRate = "NameOfLogProcessRate";
        public const string NameOfAvgLogProcessTime = "NameOfAvgLogProcessTime";
        public const string NameOfAvgLogProcessTimeBase = "NameOfAvgLogProcessTimeBase";

        public const string LogProcessorCategory = "LogProcessorCategory";
        public const string NameOfSqlConnectionCount = "NameOfSqlConnectionCount";
    }
}
