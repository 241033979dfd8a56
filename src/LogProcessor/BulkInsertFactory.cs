/*
 * Turns XML configuration nodes into database insert commands. Each node supplies a destination
 * attribute and Field children, which FieldCommandFactory converts into field commands attached to
 * a BulkInsert or a BulkInsertWithCondition. GetBulkInserts walks an iterator and builds plain
 * bulk inserts one node at a time. GetBulkInsertWithCondition also reads a combination attribute
 * and condition children.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities.DB;

using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// Holds the four attributes of one condition element as raw strings. A field stays empty when
    /// its attribute is absent, because XPathNavigator.GetAttribute returns an empty string in that
    /// case.
    /// </summary>
    public class Condition
    {
        public string slfid = string.Empty;
        public string comparison = string.Empty;
        public string value = string.Empty;
        public string type = string.Empty;
    }
    public class BulkInsertFactory
    {
        #region public interface
        /// <summary>
        /// The first node that fails aborts the whole call, so the caller gets either a command for
        /// every node or an exception. The wrapping FormatException carries the failing node's XML.
        /// Only plain BulkInsert commands are built here, never conditional ones.
        /// </summary>
        public static List<ICommand> GetBulkInserts(XPathNodeIterator xpni, IDataTableFactory tableFac)
        {
            if (xpni == null || tableFac == null)
            {
                throw new ArgumentNullException();
            }

            List<ICommand> bulkInserts = new List<ICommand>();

            while (xpni.MoveNext())
            {
                XPathNavigator currentNode = xpni.Current;
                try
                {
                    bulkInserts.Add(GetBulkInsert(currentNode, tableFac));
                }
                catch (Exception ex)
                {
                    throw new FormatException("Unable to create BulkInsert command: " + currentNode.OuterXml, ex);
                }
            }

            return bulkInserts;
        }

        /// <summary>
        /// A missing destination attribute becomes an empty string here rather than an error.
        /// </summary>
        public static ICommand GetBulkInsert(XPathNavigator xpn, IDataTableFactory tableFac)
        {
            if (xpn == null || tableFac == null)
                throw new ArgumentNullException();
            string dest = xpn.GetAttribute("destination", "");
            List<IFieldCommander> fieldComs = FieldCommandFactory.GetFieldCommand(xpn.SelectChildren("Field", ""));

            BulkInsert result = new BulkInsert(dest, tableFac);
            result.FieldCommands.AddRange(fieldComs);

            return result;
        }

        public static ICommand GetBulkInsertWithCondition(XPathNavigator xpn, IDataTableFactory tableFac)
        {
            if (xpn == null || tableFac == null)
                throw new ArgumentNullException();
            string dest = xpn.GetAttribute("destination", "");
            string combination = xpn.GetAttribute("combination", "");

            List<IFieldCommander> fieldComs = FieldCommandFactory.GetFieldCommand(xpn.SelectChildren("Field", ""));
            List<Condition> conditions = new List<Condition>();

            // XML element names are case sensitive, so only lowercase condition children are read,
            // unlike the capitalised Field children.
            XPathNodeIterator itorCondition = xpn.SelectChildren("condition", "");
            while (itorCondition.MoveNext())
            {
                Condition cd = new Condition();
                XPathNavigator conditionNode = itorCondition.Current;
                cd.slfid = conditionNode.GetAttribute("SLFID", "");
                cd.comparison = conditionNode.GetAttribute("if", "");
                cd.value = conditionNode.GetAttribute("value", "");
                cd.type = conditionNode.GetAttribute("type", "");
                conditions.Add(cd);
            }

            BulkInsertWithCondition cmdBulk = new BulkInsertWithCondition(dest, combination, tableFac, fieldComs,conditions);
            return cmdBulk;
        }

        #endregion
    }
}
