/*
 * Holds an slfid, a target data type and a special-value name. Execute fetches the value from
 * SpecialValueProvider using the command args, converts it to the configured type, and adds it to
 * args.MCPMessage under the slfid. Only String, Int, UInt, Short and UShort are handled; any other
 * FieldDataType is accepted at construction and throws NotSupportedException only when executed.
 */
using System;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    class AddValueCommand : ICommand
    {
        private int m_slfId;
        private FieldDataType m_valueType;
        private string m_specialName;

        public AddValueCommand(
            int slfId, 
            FieldDataType valueType,
            string specialName)
        {
            m_slfId = slfId;
            m_valueType = valueType;
            m_specialName = specialName;
        }

        #region ICommand Members

        public void Execute(ICommandArgs args)
        {
            if (null == args)
            {
                throw new ArgumentNullException("args is null");
            }
            if (null == args.MCPMessage)
            {
                throw new ArgumentNullException("args.MCPMessage is null");
            }
            // The provider receives the whole args, not just the message, so the value it returns
            // can depend on the surrounding command context.
            Object specialVal = SpecialValueProvider.GetValue(m_specialName, args);
            switch (m_valueType)
            {
                case FieldDataType.String:
                    args.MCPMessage.Add(m_slfId, Convert.ToString(specialVal));
                    break;
                // The numeric Convert calls throw FormatException for non-numeric strings and
                // OverflowException when the value is out of range, e.g. "70000" through ToInt16
                // or -1 through ToUInt32.
                case FieldDataType.Int:
                    args.MCPMessage.Add(m_slfId, Convert.ToInt32(specialVal));
                    break;
                case FieldDataType.UInt:
                    args.MCPMessage.Add(m_slfId, Convert.ToUInt32(specialVal));
                    break;
                case FieldDataType.Short:
                    args.MCPMessage.Add(m_slfId, Convert.ToInt16(specialVal));
                    break;
                case FieldDataType.UShort:
                    args.MCPMessage.Add(m_slfId, Convert.ToUInt16(specialVal));
                    break;
                default:
                    throw new NotSupportedException(
                        "Special value data type is not support: " +
                        m_valueType);
            }
        }

        #endregion
    }
}
