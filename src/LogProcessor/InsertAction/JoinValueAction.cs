/*
 * Resolves a message element's value to a row id in a lookup table, inserting the value first when
 * it is absent, and stores the id as a named local variable. Execute hands off to
 * setLocalVarValue, which reads the element from the message and takes the connection and local
 * variables from the OneByOneCommandArgs state. When the element is missing from the message, the
 * configured default is stored instead. When no id can be obtained, the default is used if one was
 * set; otherwise an exception is thrown.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;

using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.MCP;



namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    /// <summary>
    /// This class implements the behavior of action <Join>.
    /// </summary>
    internal class JoinValueAction : ICommand
    {
        /// <summary>
        /// Id of the message element whose string value is looked up in the join table.
        /// </summary>
        int m_slfidMCPOID;
        string m_tableName;
        string m_varName;
        /// <summary>
        /// Fallback value; it stays null unless Default is set, and a null fallback makes a failed
        /// lookup throw.
        /// </summary>
        string m_defaultVal;
        

        public JoinValueAction(int oidSlfid, string joinTableName, string varName = "")
        {
            m_slfidMCPOID = oidSlfid;
            m_tableName = joinTableName;
            m_varName = varName;
        }

        #region ICommand Members
        public void Execute(ICommandArgs args)
        {
            this.setLocalVarValue(args);
        }
        #endregion


        #region properties
        /// <summary>
        /// Join's to-variable.
        /// </summary>
        public string VariableName
        {
            get { return m_varName; }
        }

        public int MCPOID
        {
            get { return m_slfidMCPOID; }
        }

        public string Default
        {
            get { return m_defaultVal; }
            set { this.m_defaultVal = value; }
        }
        #endregion



        void setLocalVarValue(ICommandArgs args)
        {
            // The cast requires args.State to be a OneByOneCommandArgs and throws
            // InvalidCastException otherwise.
            OneByOneCommandArgs state = (OneByOneCommandArgs)args.State;
            LocalVariableCollection localVariables = state.Context.LocalVariables;
            MessageElementCollection collections = args.MCPMessage.Elements;
            MsgElement me = null;
            if (collections.Contains(m_slfidMCPOID))
            {
                //get value
                me = collections.GetById(m_slfidMCPOID);

                // The table name is spliced into the SQL text because parameters cannot name
                // tables, so only word characters are accepted; for "Influence" the query becomes
                // select oid from Influence where Influence_Value = @Influence_Value.
                if (m_tableName == null || !Regex.IsMatch(m_tableName, @"^\w+$"))
                {
                    throw new ArgumentException("Invalid join table name: " + m_tableName);
                }

                //query influence table to get name
                string sql = string.Format(
                    "select oid from {0} where {0}_Value = @{0}_Value;", m_tableName);
                string sqlInsert = string.Format(
                   "insert into {0}({0}_Value) values(@{0}_Value); select @@IDENTITY as 'OID'", m_tableName);

                SqlCommand cmd = null;
                SqlCommand cmdInsert = null;
                try
                {
                    cmd = new SqlCommand(sql, state.Connection);
                    cmd.CommandType = CommandType.Text;
                    // The parameter name follows the same pattern as the placeholder, and the
                    // value column is matched as NVarChar text.
                    SqlParameter param = new SqlParameter(m_tableName + "_Value", SqlDbType.NVarChar);
                    param.Value = me.GetString();
                    cmd.Parameters.Add(param);

                    bool found = false;
                    // Only the first matching row is read; any duplicates are ignored.
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            localVariables[m_varName] = dr["OID"].ToString();
                            found = true;
                        }
                    }
                    // ExecuteScalar yields the first column of the first result, which is the
                    // @@IDENTITY select because the insert returns no rows.
                    if (!found)
                    {
                        cmdInsert = new SqlCommand(sqlInsert, state.Connection);
                        SqlParameter paramI = new SqlParameter(m_tableName + "_Value", SqlDbType.NVarChar);
                        paramI.Value = me.GetString();
                        cmdInsert.Parameters.Add(paramI);
                        cmdInsert.CommandType = CommandType.Text;
                        object newOid = cmdInsert.ExecuteScalar();
                        // A null or DBNull identity leaves the variable unset, and the check below
                        // turns that into the default or an error.
                        if (newOid != null && newOid != DBNull.Value)
                        {
                            localVariables[m_varName] = newOid.ToString();
                        }
                    }
                }
                finally
                {
                    // Both commands are disposed even when the reader or the insert throws. The
                    // reader's using block closes it before the insert runs on the same
                    // connection.
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                    if (cmdInsert != null)
                    {
                        cmdInsert.Dispose();
                    }
                }

                
                //No value is selected and no default value is given, exception should be thrown
                if (false == localVariables.ContainsKey(m_varName))
                {
                    if (null != m_defaultVal)
                    {
                        // Add cannot hit a duplicate key here because the key was just checked as
                        // absent.
                        localVariables.Add(m_varName, m_defaultVal);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(
                            string.Format("Cannot retrieve OID from table {0} by SLFID {1} which value is {2}",
                            m_tableName, m_slfidMCPOID, me.GetString()));
                    }
                }
            }
            else
            { // MessageList doesn't contain needed MsgElement
                // Indexer assignment overwrites any earlier value and stores the default even when
                // it is null.
                localVariables[m_varName] = m_defaultVal;
            }
        }
    }
}
