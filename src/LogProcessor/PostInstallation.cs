using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// The one-time command that setup leaves in PostInstallation.xml:
    /// &lt;PostInstallation&gt;&lt;Command DelayInSec="n" Status="pending|done"&gt;command line&lt;/Command&gt;&lt;/PostInstallation&gt;.
    /// It runs once, after its delay, and is then marked done with its exit code.
    /// </summary>
    public class PostInstallation
    {
        private const string ConfigFile = "PostInstallation.xml";
        private XmlDocument m_config;
        private XmlElement m_command;
        private int m_delayInSec;

        /// <summary>Exit code of the command (-1 until it ran).</summary>
        public int m_iCmdRetCode = -1;

        public RetCode ReadConfig()
        {
            if (!File.Exists(ConfigFile)) return RetCode._ConfigFileNotExist;
            m_config = new XmlDocument();
            m_config.Load(ConfigFile);
            m_command = m_config.SelectSingleNode("/PostInstallation/Command") as XmlElement;
            if (m_command == null || m_command.InnerText.Trim().Length == 0) return RetCode._AbnormalCmd;
            if (!int.TryParse(m_command.GetAttribute("DelayInSec"), NumberStyles.Integer, CultureInfo.InvariantCulture, out m_delayInSec) || m_delayInSec < 0)
            {
                return RetCode._AbnormalDelayInSec;
            }
            return RetCode._Successed_KeyNode_Exists;
        }

        public RetCode NeedToRun()
        {
            switch (m_command.GetAttribute("Status"))
            {
                case "pending": return RetCode._Successed_AndRun;
                case "done": return RetCode._Successed_NoNeedtoRun;
                default: return RetCode._AbnormalStatus;
            }
        }

        /// <summary>Waits the delay (unless exitEvent is set first), runs the command and records that it ran.</summary>
        public RetCode LaunchCmd(bool withDelay, ManualResetEvent exitEvent)
        {
            if (withDelay && exitEvent.WaitOne(TimeSpan.FromSeconds(m_delayInSec)))
            {
                return RetCode._Terminated;
            }
            using (Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + m_command.InnerText.Trim().Replace("\"", "\\\"") + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                m_iCmdRetCode = process.ExitCode;
            }
            m_command.SetAttribute("Status", "done");
            m_command.SetAttribute("RetCode", m_iCmdRetCode.ToString(CultureInfo.InvariantCulture));
            m_config.Save(ConfigFile);
            return RetCode._Successed;
        }
    }
}
