/*
 * Identifies one log message version by its message id, major and minor values, and derives from
 * them a comma-joined label and an XPath to that version's Dequeue node. All fields are set once
 * in the constructors and only read afterwards.
 */
using System;
using AlmeZo.CALLEDOR.LogProcessor;

namespace AlmeZo.CALLEDOR.LogProcessor
{
	public class LogSignature
	{
		private int m_msgId;
		private string m_major;
		private string m_minor;
		private string m_label;
		private string m_name;
		private string m_xpathOfDequeueNode;
        private LogType m_logType;

		public LogSignature(string tag, int msgId, string major, string minor)
		{
			m_msgId = msgId;
			m_major = major;
			m_minor = minor;
			m_name = "";
			m_label = string.Format("{0},{1},{2}", m_msgId, m_major, m_minor);
            // Throws if the tag names no LogType member. Case is ignored here, but the raw tag,
            // not the parsed name, goes into the XPath.
            m_logType = (LogType)Enum.Parse(typeof(LogType), tag, true);

            m_xpathOfDequeueNode = formatXPathOfDequeueNode(tag);
		}

		public LogSignature(string tag, int msgId, string major, string minor, string name)
		{
			m_msgId = msgId;
			m_major = major;
			m_minor = minor;
			m_name = name;
			m_label = string.Format("{0},{1},{2}", m_msgId, m_major, m_minor);
            m_logType = (LogType)Enum.Parse(typeof(LogType), tag, true);

            m_xpathOfDequeueNode = formatXPathOfDequeueNode(tag);
		}

        public LogType LogType
        {
            get { return m_logType; }
        }

		public int MsgId
		{
			get	{ return m_msgId; }
		}

		public string Label
		{
			get { return m_label; }
		}

		public string XPathOfDequeueNode
		{
			get { return m_xpathOfDequeueNode; }
        }

		public override string ToString()
		{
			// Empty only when the four-argument constructor was used.
			if (m_name.Length > 0)
			{
				return string.Format("{0}({3}) v{1}.{2}", m_name, m_major, m_minor, m_msgId);
			}
			else
			{
				return string.Format("LogId:{0} v{1}.{2}", m_msgId, m_major, m_minor);
			}
		}

		private string formatXPathOfDequeueNode(string tag)
		{
			// For tag "BatchLog", id 5, major "1" and minor "0", this gives
			// //BatchLog[@msgID='5']/Version[@major='1'][@minor='0']/Dequeue.
			return string.Format("//{3}[@msgID='{0}']/Version[@major='{1}'][@minor='{2}']/Dequeue", m_msgId, m_major, m_minor, tag);
		}
	}
}
