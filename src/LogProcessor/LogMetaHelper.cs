/*
 * Loads a log metadata XML file once and answers queries against it: listing batch and non-batch
 * log signatures, finding a log's byte order, and turning the children of a log's dequeue node
 * into command objects. Commands are not returned. Each one is pushed to a single subscribed
 * handler as soon as it is built, so a caller should subscribe before calling ReadLogMeta. Batch
 * logs need an IDataTableFactory passed as the state argument, and non-batch logs ignore it.
 */
using System;
using System.Xml.XPath;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class LogMetaHelper : ILogMetaHelper
    {
        /// <summary>
        /// Read-only document shared by every query; each method creates its own navigator over it.
        /// </summary>
        XPathDocument m_xml;
        /// <summary>
        /// Holds at most one subscriber, because the event accessor refuses a second.
        /// </summary>
        OnCommandCreatedHandler m_cmdHandler;

        public LogMetaHelper(string metaFileName)
        {
            // XPathDocument parses the whole file here, so a missing or malformed file fails in
            // the constructor.
            m_xml = new XPathDocument(System.IO.File.OpenRead(metaFileName));
        }

        public List<LogSignature> FindAllNonBatchLogs()
        {
            return findAllLogsWithTag(LogMeta.NonBatchLog);
        }

        public List<LogSignature> FindAllBatchLogs()
        {
            return findAllLogsWithTag(LogMeta.BatchLog);
        }

        public ByteOrder GetLogByteOrder(LogSignature signature)
        {
            XPathNavigator nav = m_xml.CreateNavigator();
            XPathNavigator node = nav.SelectSingleNode(signature.XPathOfDequeueNode);
            // The byteorder attribute is read from the parent of the dequeue node, not from the
            // node itself.
            node = node.SelectSingleNode("..");

            // Lowercasing lets "Host" or "NETWORK" match. GetAttribute returns an empty string
            // when the attribute is absent, and that maps to network order below.
            string byteOrder = node.GetAttribute("byteorder", "").ToLower();
            if (byteOrder.Equals("host"))
            {
                return ByteOrder.HostOrder;
            }
            else if (byteOrder.Equals("network") ||
                     byteOrder.Length == 0)
            {
                return ByteOrder.NetworkOrder;
            }
            else
            {
                throw new NotSupportedException(
                    "Unknow byteorder: '" + byteOrder + ". Only accept 'host' or 'network'.");
            }
        }

        #region event handling
        /// <summary>
        /// Adding throws ArgumentException while a handler is set. Removing it clears the slot so
        /// that another can be added.
        /// </summary>
        public event OnCommandCreatedHandler OnCommandCreatedHandler
        {
            add
            {
                if (m_cmdHandler == null)
                {
                    m_cmdHandler += value;
                }
                else
                {
                    throw new ArgumentException("Only one event receiver is allowed");
                }
            }
            remove
            {
                m_cmdHandler -= value;
            }
        }

        public void ReadLogMeta(LogSignature logSignature, object state)
        {
            if (logSignature == null)
            {
                throw new ArgumentNullException();
            }

            XPathNavigator nav = this.m_xml.CreateNavigator();
            XPathNavigator node = nav.SelectSingleNode(logSignature.XPathOfDequeueNode);

            if (node == null)
            {
                throw new ArgumentNullException();
            }

            switch (logSignature.LogType)
            {
                case LogType.BatchLog:
                    if (state == null)
                    {
                        throw new ArgumentNullException();
                    }
                    // The state object is cast directly, so a non-factory object throws
                    // InvalidCastException.
                    createBatchCommanders(node, (IDataTableFactory)state);
                    break;

                case LogType.NonBatchLog:
                    createNonBatchCommanders(node);
                    break;

                default:
                    throw new NotSupportedException("Unsupported Log type = " + logSignature.LogType.ToString());
            }
        }

        private void createNonBatchCommanders(XPathNavigator handlerXPN)
        {
            XPathNodeIterator nodeIt = handlerXPN.SelectChildren(XPathNodeType.Element);

            if (nodeIt == null)
            {
                throw new FormatException(nodeIt.Current.OuterXml + " has no value defined.");
            }

            // Each element child, in document order, becomes one command and is raised
            // immediately, so the handler receives commands in document order.
            while (nodeIt.MoveNext())
            {
                XPathNavigator xpN = nodeIt.Current;
                this.OnCommandCreated(AlmeZo.CALLEDOR.LogProcessor.InsertAction.ActionFactory.Create(xpN));
            }
        }

        private void createBatchCommanders(XPathNavigator batchNode, IDataTableFactory tableFactory)
        {
            XPathNodeIterator nodeIt = batchNode.SelectChildren(XPathNodeType.Element);

            if (nodeIt == null)
            {
                throw new FormatException(nodeIt.Current.OuterXml + " has no value defined.");
            }

            while (nodeIt.MoveNext())
            {
                XPathNavigator xpN = nodeIt.Current;
                this.OnCommandCreated(CommanderFactory.CreateCommand(xpN, tableFactory));
            }
        }
        private List<LogSignature> findAllLogsWithTag(string tag)
        {
            List<LogSignature> signatures = new List<LogSignature>();
            XPathNavigator nav = m_xml.CreateNavigator();

            // Every Version element under any element named by the tag yields one signature. A log
            // with two Version children gives two signatures with the same name and message id.
            XPathNodeIterator itLogs = nav.Select(string.Format("//{0}/Version", tag));
            while (itLogs.MoveNext())
            {
                XPathNavigator version = itLogs.Current;
                XPathNavigator owner = version.SelectSingleNode("parent::node()");

                string name = owner.GetAttribute(LogMeta.LogVersion_Name, "");
                // The message id attribute must parse as an integer. A missing or non-numeric
                // value throws FormatException and aborts the whole list.
                int msgId = int.Parse(owner.GetAttribute(LogMeta.LogVersion_MsgID, ""));
                string major = version.GetAttribute(LogMeta.LogVersion_Major, "");
                string minor = version.GetAttribute(LogMeta.LogVersion_Minor, "");

                LogSignature log = new LogSignature(tag, msgId, major, minor, name);
                signatures.Add(log);
            }

            return signatures;
        }

        public void OnCommandCreated(ICommand cmd)
        {
            // With no subscriber, the command is dropped without notice.
            if (m_cmdHandler != null)
            {
                m_cmdHandler(cmd);
            }
        }
        #endregion
    }
}
