/*
 * Wraps the 16 bytes of a Guid and prints them as uppercase hex in 8-4-4-4-12 groups.
 */
using System;
using System.Text;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public sealed class Tuid
    {
        private byte[] m_tuid;
        private const string TUID_FORMAT = "{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}-{6:X2}{7:X2}{8:X2}{9:X2}-{10:X2}{11:X2}-{12:X2}{13:X2}-{14:X2}{15:X2}";

        /// <summary>
        /// The private constructor means m_tuid is only set by the two factories below, which
        /// always fill it.
        /// </summary>
        private Tuid()
        {
        }

        public static Tuid NewTUID()
        {
            return new Tuid() { m_tuid = Guid.NewGuid().ToByteArray() };
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // The first three groups reverse their bytes because Guid.ToByteArray stores those
            // fields little-endian. The text therefore matches the Guid's own hyphenated form, but
            // in uppercase.
            sb.AppendFormat(
                TUID_FORMAT,
                m_tuid[3], m_tuid[2], m_tuid[1], m_tuid[0],
                m_tuid[5], m_tuid[4],
                m_tuid[7], m_tuid[6],
                m_tuid[8], m_tuid[9],
                m_tuid[10], m_tuid[11], m_tuid[12], m_tuid[13], m_tuid[14], m_tuid[15]);

            return sb.ToString();
        }

        public static Tuid ConvertGuidToTuid(System.Guid guid)
        {
            return new Tuid() { m_tuid = guid.ToByteArray() };
        }
    }
}
