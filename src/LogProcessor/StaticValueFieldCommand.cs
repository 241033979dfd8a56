/*
 * Writes a fixed value from the template into a column and ignores the message. The text is kept
 * as given and converted on each Execute according to the category, so a bad value such as "12x"
 * for Int16 throws FormatException only then. Int64 and any category outside the five cases fall
 * to default and throw NotSupportedException.
 */
using System;
using System.Data.SqlClient;
using System.Xml.XPath;

using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities;
using System.Data;
using AlmeZo.CALLEDOR.MCP;



namespace AlmeZo.CALLEDOR.LogProcessor
{
    class StaticValueFieldCommand : IFieldCommander
    {
        readonly FieldCommandCategory m_dataType;
        readonly string m_valueText;
        readonly string m_fieldName;

        public StaticValueFieldCommand(FieldCommandCategory dataType, string name, string valueText)
        {
            m_dataType = dataType;
            m_valueText = valueText;
            m_fieldName = name;
        }

        #region IFieldCommander Members

        public void Execute(Message mcpMessage, DataRow dataRow)
        {
            // The Convert methods throw OverflowException on out-of-range text, for example 70000
            // for Int16 or -1 for UInt32.
            switch (m_dataType)
            {
                case FieldCommandCategory.Int16:
                    dataRow[m_fieldName] = Convert.ToInt16(this.m_valueText);
                    break;
                case FieldCommandCategory.Int32:
                    dataRow[m_fieldName] = Convert.ToInt32(this.m_valueText);
                    break;

                case FieldCommandCategory.UInt16:
                    dataRow[m_fieldName] = Convert.ToUInt16(this.m_valueText);
                    break;
                case FieldCommandCategory.UInt32:
                    dataRow[m_fieldName] = Convert.ToUInt32(m_valueText);
                    break;
                case FieldCommandCategory.String:
                    dataRow[m_fieldName] = m_valueText;
                    break;
                default:
                    throw new NotSupportedException("Unknow data type: " + this.m_dataType);
            }
        }

        #endregion
    }
}
