/*
 * Decodes the MCP binary format into a tree of messages and elements and gives typed access to
 * their values. FromHostStream and FromNetworkStream choose the integer byte order and call
 * Decode, which walks the buffer element by element through DecodeElements and DecodeValue,
 * recursing for groups and arrays. Each nested message records the message it was decoded within,
 * so Root reaches the outermost one. Elements are stored by SLF id, and MsgElement converts its
 * stored value to the requested integer or string type on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>
    /// Element types of the MCP binary format. A message is a sequence of elements, each
    /// [id:int32][type:byte][length:int32][value]; integers in the stream's byte order
    /// (network = big-endian, host = little-endian), strings UTF-8, a group is a nested message,
    /// an array is a sequence of elements.
    /// </summary>
    public enum MsgElementType : byte
    {
        Int16 = 1,
        Int32 = 2,
        Int64 = 3,
        UInt16 = 4,
        UInt32 = 5,
        UInt64 = 6,
        String = 7,
        Bytes = 8,
        Group = 9,
        Array = 10,
    }

    public interface IMsgElementArray
    {
        int Count { get; }
        MsgElement this[int index] { get; }
    }

    /// <summary>An MCP message: its elements by SLF id, and the outermost message it belongs to.</summary>
    public class Message
    {
        /// <summary>
        /// Keyed by id; a repeated id keeps the last element added.
        /// </summary>
        private readonly MessageElementCollection m_elements = new MessageElementCollection();
        private Message m_parent;

        public MessageElementCollection Elements
        {
            get { return m_elements; }
        }

        /// <summary>The outermost message (itself when it is not a group inside another message).</summary>
        public Message Root
        {
            // Follows parent links upward, so a group inside a group still yields the top message.
            get { return m_parent == null ? this : m_parent.Root; }
        }

        public void Add(int slfId, string value) { m_elements.Add(new MsgElement(slfId, MsgElementType.String, value)); }
        public void Add(int slfId, short value) { m_elements.Add(new MsgElement(slfId, MsgElementType.Int16, value)); }
        public void Add(int slfId, ushort value) { m_elements.Add(new MsgElement(slfId, MsgElementType.UInt16, value)); }
        public void Add(int slfId, int value) { m_elements.Add(new MsgElement(slfId, MsgElementType.Int32, value)); }
        public void Add(int slfId, uint value) { m_elements.Add(new MsgElement(slfId, MsgElementType.UInt32, value)); }

        public static Message FromHostStream(byte[] buffer, int offset, int length)
        {
            // Host order is the running machine's own order, so on a little-endian machine this
            // reads little-endian integers.
            return Decode(buffer, offset, length, !BitConverter.IsLittleEndian, null);
        }

        public static Message FromNetworkStream(byte[] buffer, int offset, int length)
        {
            return Decode(buffer, offset, length, true, null);
        }

        private static Message Decode(byte[] buffer, int offset, int length, bool bigEndian, Message parent)
        {
            Message msg = new Message { m_parent = parent };
            foreach (MsgElement e in DecodeElements(buffer, offset, length, bigEndian, msg))
            {
                msg.m_elements.Add(e);
            }
            return msg;
        }

        private static List<MsgElement> DecodeElements(byte[] buffer, int offset, int length, bool bigEndian, Message owner)
        {
            List<MsgElement> elements = new List<MsgElement>();
            int end = offset + length;
            // The whole span must lie inside the buffer; each element is then checked below to fit
            // within the span.
            if (offset < 0 || end > buffer.Length) throw new InvalidDataException("MCP message exceeds its buffer.");
            while (offset < end)
            {
                // Each element needs a 9-byte header of 4 bytes id, 1 byte type and 4 bytes
                // length. In network order, 00 00 00 05 02 00 00 00 04 00 00 00 2A is id 5, type
                // Int32, length 4, value 42.
                if (end - offset < 9) throw new InvalidDataException("Truncated MCP element header at " + offset);
                int id = (int)ReadInteger(buffer, offset, 4, bigEndian);
                MsgElementType type = (MsgElementType)buffer[offset + 4];
                // The length comes from an unsigned 32-bit value, so one with its top bit set
                // turns negative and fails the size < 0 check.
                int size = (int)ReadInteger(buffer, offset + 5, 4, bigEndian);
                offset += 9;
                if (size < 0 || size > end - offset) throw new InvalidDataException("MCP element " + id + " exceeds the message.");
                elements.Add(new MsgElement(id, type, DecodeValue(type, buffer, offset, size, bigEndian, owner)));
                offset += size;
            }
            return elements;
        }

        private static object DecodeValue(MsgElementType type, byte[] buffer, int offset, int size, bool bigEndian, Message owner)
        {
            switch (type)
            {
                // The integer is assembled unsigned and then cast, so the bits of signed types are
                // reinterpreted: an Int16 of FF FF reads as -1.
                case MsgElementType.Int16: return (short)ReadInteger(buffer, offset, Check(size, 2), bigEndian);
                case MsgElementType.UInt16: return (ushort)ReadInteger(buffer, offset, Check(size, 2), bigEndian);
                case MsgElementType.Int32: return (int)ReadInteger(buffer, offset, Check(size, 4), bigEndian);
                case MsgElementType.UInt32: return (uint)ReadInteger(buffer, offset, Check(size, 4), bigEndian);
                case MsgElementType.Int64: return (long)ReadInteger(buffer, offset, Check(size, 8), bigEndian);
                case MsgElementType.UInt64: return ReadInteger(buffer, offset, Check(size, 8), bigEndian);
                case MsgElementType.String: return Encoding.UTF8.GetString(buffer, offset, size);
                case MsgElementType.Bytes:
                    byte[] bytes = new byte[size];
                    Buffer.BlockCopy(buffer, offset, bytes, 0, size);
                    return bytes;
                case MsgElementType.Group: return Decode(buffer, offset, size, bigEndian, owner);
                // Array items are decoded with the same owner, so a group inside an array gets the
                // message holding the array as its parent.
                case MsgElementType.Array: return new MsgElementArray(DecodeElements(buffer, offset, size, bigEndian, owner));
                // The type byte is cast to the enum without validation, so unknown values arrive
                // here.
                default: throw new InvalidDataException("Unknown MCP element type " + (int)type);
            }
        }

        /// <summary>
        /// An integer element must be exactly its type's width; for example, a 4-byte Int16 is
        /// rejected rather than truncated.
        /// </summary>
        private static int Check(int size, int expected)
        {
            if (size != expected) throw new InvalidDataException("MCP integer of " + size + " bytes, expected " + expected);
            return size;
        }

        /// <summary>
        /// Builds the value most significant byte first, taking the bytes from the end for
        /// little-endian: bytes 01 02 give 258 big-endian and 513 little-endian.
        /// </summary>
        private static ulong ReadInteger(byte[] buffer, int offset, int size, bool bigEndian)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | buffer[offset + (bigEndian ? i : size - 1 - i)];
            }
            return value;
        }
    }

    public class MessageElementCollection
    {
        private readonly Dictionary<int, MsgElement> m_byId = new Dictionary<int, MsgElement>();

        internal void Add(MsgElement element)
        {
            m_byId[element.Id] = element;
        }

        public bool Contains(int slfId)
        {
            return m_byId.ContainsKey(slfId);
        }

        public MsgElement GetById(int slfId)
        {
            MsgElement e;
            // A missing id throws KeyNotFoundException; use Contains to test first.
            if (!m_byId.TryGetValue(slfId, out e)) throw new KeyNotFoundException("No MCP element with SLF id " + slfId);
            return e;
        }
    }

    internal class MsgElementArray : IMsgElementArray
    {
        private readonly List<MsgElement> m_items;

        public MsgElementArray(List<MsgElement> items)
        {
            m_items = items;
        }

        public int Count { get { return m_items.Count; } }
        public MsgElement this[int index] { get { return m_items[index]; } }
    }

    /// <summary>One element of an MCP message; the getters convert between the integer and string types.</summary>
    public class MsgElement
    {
        private readonly object m_value;

        internal MsgElement(int id, MsgElementType type, object value)
        {
            Id = id;
            Type = type;
            m_value = value;
        }

        public int Id { get; private set; }
        public MsgElementType Type { get; private set; }

        /// <summary>
        /// Conversion goes through Convert with the invariant culture: a String "42" gives 42 from
        /// GetInt32, an Int32 42 gives "42" from GetString, and an out-of-range value, such as
        /// UInt32 4000000000 read by GetInt32, throws OverflowException.
        /// </summary>
        public string GetString() { return Convert.ToString(Scalar(), CultureInfo.InvariantCulture); }
        public short GetInt16() { return Convert.ToInt16(Scalar(), CultureInfo.InvariantCulture); }
        public int GetInt32() { return Convert.ToInt32(Scalar(), CultureInfo.InvariantCulture); }
        public long GetInt64() { return Convert.ToInt64(Scalar(), CultureInfo.InvariantCulture); }
        public ushort GetUint16() { return Convert.ToUInt16(Scalar(), CultureInfo.InvariantCulture); }
        public uint GetUint32() { return Convert.ToUInt32(Scalar(), CultureInfo.InvariantCulture); }
        public ulong GetUint64() { return Convert.ToUInt64(Scalar(), CultureInfo.InvariantCulture); }

        public byte[] GetBytes()
        {
            // A Bytes element returns its stored array itself; any other element gives the UTF-8
            // bytes of its string form, so a group or an array throws from GetString.
            return m_value as byte[] ?? Encoding.UTF8.GetBytes(GetString());
        }

        public Message GetGroup()
        {
            return As<Message>();
        }

        public IMsgElementArray GetElementArray()
        {
            return As<IMsgElementArray>();
        }

        private object Scalar()
        {
            // Groups, arrays and byte arrays have no scalar value, so every string and integer
            // getter throws InvalidCastException for them.
            if (m_value is Message || m_value is IMsgElementArray || m_value is byte[])
            {
                throw new InvalidCastException(string.Format("MCP element {0} is a {1}, not a value", Id, Type));
            }
            return m_value;
        }

        private T As<T>() where T : class
        {
            T value = m_value as T;
            // GetGroup on an array or a scalar, or GetElementArray on a group, throws here instead
            // of returning null.
            if (value == null) throw new InvalidCastException(string.Format("MCP element {0} is a {1}, not a {2}", Id, Type, typeof(T).Name));
            return value;
        }
    }
}
