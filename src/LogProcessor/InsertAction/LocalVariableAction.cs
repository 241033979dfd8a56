/*
 * Defines the string-to-string local variable map, a per-execution context that owns one such map,
 * and the factory that builds a JoinValueAction from a <Join> element's slfid, with, toVariable
 * and optional default attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

using AlmeZo.CALLEDOR.Utilities.DB;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    /// <summary>
    /// Mapping between variable name(string) and value(string)
    /// </summary>
    public class LocalVariableCollection : Dictionary<string, string>
    { }


    /// <summary>
    /// Meta information of single execution
    /// </summary>
    public class ProcessingContext
    {
        public ProcessingContext()
        { }

        public LocalVariableCollection LocalVariables
        {
            get { return m_localVars; }
        }

        /// <summary>
        /// The collection is created with the context and exposed without a setter, so callers
        /// change its entries but never replace it.
        /// </summary>
        private LocalVariableCollection m_localVars = new LocalVariableCollection();
    }

    // Creates the <Join> action that sets a local variable
    internal class JoinValueActionFactory
    {
        public static ICommand Create(XPathNavigator joinNode)
        {
            try
            {
                // A missing attribute reads as an empty string, so a missing or non-numeric slfid
                // makes int.Parse throw, and the catch wraps that error with the node's XML.
                int oidSLFID = int.Parse(joinNode.GetAttribute("slfid", ""));
                string tableName = joinNode.GetAttribute("with", "");
                string varName = joinNode.GetAttribute("toVariable", "");
                JoinValueAction action = new JoinValueAction(oidSLFID, tableName, varName);

                //this is an optional argement
                XPathNavigator defaultNode = joinNode.SelectSingleNode("./@default");
                // Default is set only when the attribute exists; otherwise it stays null and a
                // failed lookup throws at run time.
                if (defaultNode != null)
                {
                    action.Default = defaultNode.Value;
                }
                return action;
            }
            catch (Exception ex)
            {
                throw new System.FormatException("Unable to create <Join> action from " + joinNode.OuterXml, ex);
            }
        }
    }
}
