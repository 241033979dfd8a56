/*
 * Builds binary test messages as a list of entries, each an id, a type code and a function that
 * renders the value, and serializes them only when asked. Encode writes each entry as a 4-byte id,
 * the type byte, a 4-byte length and the value bytes. Network() forces big-endian integers and
 * Host() uses the machine's own order. Nested groups and arrays are rendered during the outer
 * encode, with the outer message's byte order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    /// <summary>Encodes MCP messages in the format AlmeZo.CALLEDOR.MCP.Message decodes ([id][type][length][value]).</summary>
    public class Mcp
    {
        /// <summary>
        /// Values are kept as functions, so a group added to another message is encoded only when
        /// the outer one is. It then uses the outer byte order and includes anything added to it
        /// before that point.
        /// </summary>
        private readonly List<Tuple<int, byte, Func<bool, byte[]>>> m_elements = new List<Tuple<int, byte, Func<bool, byte[]>>>();

        public Mcp Int16(int id, short v) { return Add(id, 1, be => Order(BitConverter.GetBytes(v), be)); }
        public Mcp Int32(int id, int v) { return Add(id, 2, be => Order(BitConverter.GetBytes(v), be)); }
        public Mcp Int64(int id, long v) { return Add(id, 3, be => Order(BitConverter.GetBytes(v), be)); }
        public Mcp UInt16(int id, ushort v) { return Add(id, 4, be => Order(BitConverter.GetBytes(v), be)); }
        public Mcp UInt32(int id, uint v) { return Add(id, 5, be => Order(BitConverter.GetBytes(v), be)); }
        public Mcp Str(int id, string v) { return Add(id, 7, be => Encoding.UTF8.GetBytes(v)); }
        public Mcp Bytes(int id, byte[] v) { return Add(id, 8, be => v); }
        public Mcp Group(int id, Mcp group) { return Add(id, 9, group.Encode); }

        /// <summary>An array of groups.</summary>
        public Mcp Array(int id, params Mcp[] groups)
        {
            // Each element becomes a full Group entry carrying the array's own id, so the array
            // value is a run of [id][9][length][group] records. With no groups, the value is empty
            // and its length is 0.
            return Add(id, 10, be => groups.SelectMany(g => new Mcp().Group(id, g).Encode(be)).ToArray());
        }

        public byte[] Network() { return Encode(true); }
        public byte[] Host() { return Encode(!BitConverter.IsLittleEndian); }

        private Mcp Add(int id, byte type, Func<bool, byte[]> value)
        {
            m_elements.Add(Tuple.Create(id, type, value));
            return this;
        }

        private byte[] Encode(bool bigEndian)
        {
            MemoryStream s = new MemoryStream();
            foreach (var e in m_elements)
            {
                // The value is rendered first because its length goes into the header.
                byte[] value = e.Item3(bigEndian);
                // Example with Network(): Int16(304, 1) gives 00 00 01 30 for the id, 01 for the
                // type, 00 00 00 02 for the length and 00 01 for the value, 11 bytes in all.
                s.Write(Order(BitConverter.GetBytes(e.Item1), bigEndian), 0, 4);
                s.WriteByte(e.Item2);
                s.Write(Order(BitConverter.GetBytes(value.Length), bigEndian), 0, 4);
                s.Write(value, 0, value.Length);
            }
            return s.ToArray();
        }

        private static byte[] Order(byte[] littleOrHost, bool bigEndian)
        {
            // Reverses when the host order differs from the one asked for: a little-endian host
            // wanting big-endian, or a big-endian host wanting little-endian. It changes the array
            // in place, which works here because each caller passes a fresh BitConverter array.
            if (BitConverter.IsLittleEndian == bigEndian) System.Array.Reverse(littleOrHost);
            return littleOrHost;
        }
    }
}
