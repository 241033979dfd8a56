/*
 * Maps an XML command element to an ICommand by its local name, passing the navigator and table
 * factory to the matching builder. AddField, BulkInsert, ForEach and BulkInsertWithCondition are
 * the recognized names.
 */
using System.Xml.XPath;
using System;

namespace AlmeZo.CALLEDOR.LogProcessor
{
	public class CommanderFactory
	{
        public static ICommand CreateCommand(
            XPathNavigator xpn,
            IDataTableFactory tableFactory)
        {
            if (xpn == null) throw new ArgumentNullException();

            switch (xpn.LocalName)
            {
                case "AddField":
                    return AddFieldFactory.GetSpecialValue(xpn);
                case "BulkInsert":
                    return BulkInsertFactory.GetBulkInsert(
                         xpn, tableFactory);
                case "ForEach":
                    return ForEachFactory.GetForEachCommand(xpn, tableFactory);
                case "BulkInsertWithCondition":
                    return BulkInsertFactory.GetBulkInsertWithCondition(
                        xpn, tableFactory);
            }

            // Any other element name, including a difference in case, ends here, and the message
            // carries the element's full XML.
            throw new NotSupportedException("Unsupported xmlElement: " + xpn.OuterXml);
        }
	}
}
