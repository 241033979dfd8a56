using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
    class BindParamFromMessage : IParameterBinding
    {
        /// <summary>
        /// Parameter name of SQL like "@device".
        /// </summary>
        private readonly string m_paramName;
        /// <summary>
        /// Tag in log message, for example, sending SysInfo MOID = 1560229377, and its child SLF ID = 1638448385
        /// "moidSysInfoSending = mco13 1560229377"
        /// SLF_SysNetBIOSName = "mst istype:s 1638448385"
        /// In the log insertion's module configuration, we need the following like
        /// SqlParameter("@for_System.NetBIOSName", new BindParamFromMessage(1638448385 /* moidSysInfoSending.SLF_SysNetBIOSName */, "for_System.NetBIOSName", ""))
        /// </summary>
        private readonly int m_slfId;
        /// <summary>
        /// Location of where SLF 'm_slfId' is in log message
        /// "" (MSG_ELEMENTS) : in send bulletin part
        /// "/" (MSG_RESULT_ELEMENTS) : in response element part
        /// </summary>
        private readonly string m_path;

        /// <summary>
        /// This overload does not null-check. The empty path means the SLF is looked up among the
        /// send bulletin elements.
        /// </summary>
        public BindParamFromMessage(int slfId, string paramName)
        {
            m_slfId = slfId;
            m_paramName = paramName;
            m_path = string.Empty;
        }

        public BindParamFromMessage(int slfId, string paramName, string path)
        {
            if (paramName == null || path == null)
            {
                throw new ArgumentNullException();
            }

            m_slfId = slfId;
            m_paramName = paramName;
            // Only "" and "/" pass, so BindParameter's unsupported-path branch is reached only if
            // m_path is changed elsewhere.
            if (!path.Equals("/") && !path.Equals(""))
            {
                throw new NotSupportedException("Currently path only supports '' and '/'");
            }
            m_path = path;
        }


        public string Path
        {
            get { return m_path; }
        }

        public void BindParameter(SqlParameter param, ICommandArgs args)
        {
            // get value
            MCP.MsgElement slf = null;
            bool bSlfNotFound = false;
            // "" reads the message's own Elements, and "/" reads Root.Elements, the response part.
            if (m_path.Equals(""))
            {
                if (args.MCPMessage.Elements.Contains(m_slfId))
                {
                    slf = args.MCPMessage.Elements.GetById(m_slfId);
                }
                else
                {
                    bSlfNotFound = true;
                }
            }
            else if (m_path.Equals("/"))
            {
                if (args.MCPMessage.Root.Elements.Contains(m_slfId))
                {
                    slf = args.MCPMessage.Root.Elements.GetById(m_slfId);
                }
                else
                {
                    bSlfNotFound = true;
                }
            }
            else
            {
                throw new NotSupportedException("Currently path only supports '' and '/'");
            }


            // A missing SLF binds SQL NULL instead of failing, so one absent tag doesn't block the
            // insert.
            if (bSlfNotFound)
            {
                param.Value = DBNull.Value;
                return;
            }

            // now bind based on data types
            switch (param.SqlDbType)
            {
                // All three integer types read a 32-bit value, whatever the column width.
                case SqlDbType.Int:
                case SqlDbType.SmallInt:
                case SqlDbType.TinyInt:
                    param.Value = slf.GetInt32();
                    return;

                case SqlDbType.DateTime:
                    // The dash form is tried first and the slash form only on FormatException. A
                    // second failure propagates. Single-digit month, day, hour, minute and second
                    // are accepted, and the null provider means the current culture.
                    try
                    {
                        param.Value = DateTime.ParseExact(slf.GetString(), "yyyy'-'M'-'d H':'m':'s", null);
                    }
                    catch (FormatException)
                    {
						param.Value = DateTime.ParseExact(slf.GetString(), "yyyy'/'M'/'d H':'m':'s", null);
                    }
                    break;

                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                    param.Value = slf.GetString();
                    return;

                case SqlDbType.Bit:
                    // Any nonzero value binds true.
                    param.Value = (slf.GetInt32() == 0) ? false : true;
                    return;

                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.VarBinary:
                    param.Value = slf.GetBytes();
                    return;

				case SqlDbType.BigInt:
					param.Value = slf.GetInt64();
					return;

                // Unlisted types throw rather than bind a value of the wrong shape.
                default:
                    // SqlDbType.{Decimal, Float, Money, Numeric, Real, SmallDateTime, SmallMoney, Structure, Timestamp, Time, UniqueIdentifier, UserDefined, Variant, Xml}
                    throw new NotImplementedException();
            }
        }
        
        public string ParameterName
        {
            get { return m_paramName; }
        }
    }
}
