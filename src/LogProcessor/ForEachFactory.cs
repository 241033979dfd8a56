/*
 * PathChain holds the numeric path of a for-each command and prints it as slash-separated ids.
 * ForEachFactory builds a ForEachCommand from an XML node's path and required attributes and
 * attaches the BulkInsert commands built from that node's direct children.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class PathChain : List<int>
    {
        public override string ToString()
        {
            System.Text.StringBuilder SB = new System.Text.StringBuilder();
            this.ForEach(delegate(int elm)
            {
                SB.Append(elm + "/");
            });

            // Drops the trailing slash: [3,7] builds "3/7/" and returns "3/7", and an empty chain
            // returns "" because endPos stays 0.
            int endPos = SB.Length > 0 ? SB.Length - 1 : 0;
            return SB.ToString(0, endPos);
        }
    }

    public class ForEachFactory
    {
        public static ICommand GetForEachCommand(XPathNavigator xpn,
            IDataTableFactory tableFactory)
        {
            string path = null;
            bool isRequired = false;
            
            if (xpn == null) {
                throw new ArgumentNullException();
            }
            // GetAttribute returns "" for a missing attribute, so an absent path and an empty path
            // are both rejected.
            if ("" == (path = xpn.GetAttribute("path", ""))) {
                throw new ArgumentNullException();
            }

            if ("" != xpn.GetAttribute("required", "")) {
                int num = 0;
                // A non-numeric value leaves num at 0, so only a positive integer such as "1"
                // makes the command required.
                int.TryParse(xpn.GetAttribute("required", ""), out num);
                if (num > 0) {
                    isRequired = true;
                }
            }

            ForEachCommand cmd = new ForEachCommand(path, isRequired);
            List<ICommand> cmds = BulkInsertFactory.GetBulkInserts(
                xpn.SelectChildren("BulkInsert", ""), tableFactory);

            cmd.ChildBatchCmds.AddRange(cmds);

            return cmd;
        }        
    }
}
