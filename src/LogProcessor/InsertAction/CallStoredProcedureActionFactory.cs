/*
 * Builds a stored-procedure command from an XML node. The name attribute gives the procedure, and
 * each param child becomes a typed parameter binding, added in document order. Each param needs a
 * name, a sqlDbType attribute and exactly one value element. ParamBindingFactory turns that
 * element into a binding taken from a message field, a variable or a special value. Any failure
 * reaches callers of Create as a FormatException that quotes the whole node's XML.
 */
using System;
using System.Xml.XPath;
using System.Data;

using AlmeZo.CALLEDOR.Utilities.DB;


namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    class CallStoredProcedureActionFactory
    {
        #region public static method
        /// <summary>
        /// The catch-all also wraps the NotSupportedException thrown for an unknown value tag or
        /// type, so callers only ever see FormatException.
        /// </summary>
        public static ICommand Create(XPathNavigator storedProcNode)
        {
            try
            {
                CallStoredProcedureAction sp = new CallStoredProcedureAction(getProcedureName(storedProcNode));
                bindParameters(sp, storedProcNode);
                return sp;
            }
            catch (Exception ex)
            {
                throw new FormatException("Unable to create <CallStoredProcedure> from " + storedProcNode.OuterXml, ex);
            }
        }
        #endregion

        #region private static method
        private static void bindParameters(CallStoredProcedureAction storedProc,
                                           XPathNavigator storedProcNode)
        {
            // Parameters are bound in the order they appear in the XML, and that is the order in
            // which AddParamBinding receives them.
            XPathNodeIterator pIter = storedProcNode.SelectChildren("param", "");
            if (pIter == null) return;

            while (pIter.MoveNext())
                bindOneParameter(storedProc, pIter.Current);
        }

        private static string getProcedureName(XPathNavigator callSP)
        {
            string name = callSP.GetAttribute("name", "");
            if (name == null || name.Length == 0)
            {
                throw new FormatException("Stored procedure name is not defined.");
            }

            return name;
        }

        private static void bindOneParameter(CallStoredProcedureAction storedProc, XPathNavigator paramNode)
        {
            // The name is read outside the try, so a missing name propagates without the parameter
            // context that later format errors get.
            string pname = getParamName(paramNode);

            try
            {
                SqlDbType paramSqlDbType = getParamSqlDbType(paramNode);
                storedProc.AddParamBinding(paramSqlDbType, getParamBinding(paramNode, pname));
            }
            catch (FormatException ex)
            {
                throw new FormatException("Format error in <param name='" + pname + "'>", ex);
            }
        }

        private static IParameterBinding getParamBinding(XPathNavigator paramNode, string paramName)
        {
            // Only element children count, so text or comments inside a param are ignored.
            XPathNodeIterator nodeIter = paramNode.SelectChildren(XPathNodeType.Element);
            if (nodeIter == null)
            {
                throw new FormatException("<param> has no value defined.");
            }

            // For example, a param with both a valueSLFID and a specialValue child is rejected
            // here, and a param with no element child fails the MoveNext check below.
            if (nodeIter.Count > 1)
            {
                throw new FormatException("<param> has more than one value defined.");
            }
            if (!nodeIter.MoveNext())
            {
                throw new FormatException("<param> has no value defined.");
            }

            XPathNavigator node = nodeIter.Current;

            switch (node.LocalName)
            {
                case "valueSLFID":
                    // ValueAsInt requires the element text to be an integer.
                    int slfid = node.ValueAsInt;
                    /* no exception, when path combined with integer is a 'not-found' string */ 
                    string path = node.GetAttribute("path", "");
                    return ParamBindingFactory.BindingFromMessage(paramName, slfid, path);
                case "valueFromVariable":
                    return ParamBindingFactory.BindingFromVariable(paramName, node.Value);
                case "specialValue":
                    return ParamBindingFactory.BindingFromSpecialValue(paramName, node.Value);
                default:
                    throw new NotSupportedException("Not supported tag: " + node.LocalName);
            }
        }

        private static SqlDbType getParamSqlDbType(XPathNavigator paramNode)
        {
            string sqlDbType = paramNode.GetAttribute("sqlDbType", "");
            if (sqlDbType == null || sqlDbType.Length == 0)
            {
                throw new FormatException("<param> has no sqlDbType attribute.");
            }

            // Matching is exact and case sensitive, so "int" maps to SqlDbType.Int but "INT" or
            // "Int" falls to the unsupported branch.
            switch (sqlDbType)
            {
                case "char": return SqlDbType.Char;
                case "nchar": return SqlDbType.NChar;
                case "varchar": return SqlDbType.VarChar;
                case "nvarchar": return SqlDbType.NVarChar;
                case "bit": return SqlDbType.Bit;
                case "int": return SqlDbType.Int;
                case "smallint": return SqlDbType.SmallInt;
                case "tinyint": return SqlDbType.TinyInt;
                case "datetime": return SqlDbType.DateTime;
                case "binary": return SqlDbType.Binary;
                case "bigint": return SqlDbType.BigInt;
                default:
                    throw new NotSupportedException("Unsupported sqlDbType: " + sqlDbType);
            }
        }

        private static string getParamName(XPathNavigator paramNode)
        {
            string name = paramNode.GetAttribute("name", "");
            if (name == null || name.Length == 0)
            {
                throw new FormatException("<param> without a name.");
            }
            return name;
        }

        #endregion
    }
}
