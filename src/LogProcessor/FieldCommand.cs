/*
 * Turns the Field elements of a message template into commands that copy values into a DataRow.
 * GetFieldCommand walks the node-set and parses each dataType into a FieldCommandCategory.
 * Depending on the single child element, it then builds either a message-backed command, through
 * the static category-to-creator map, or a StaticValueFieldCommand that holds literal text.
 * Message-backed commands derive from FieldCommand, which decides at construction whether to
 * search the message's root elements or its own elements, and finds the element by SLFID. Each
 * subclass reads that element with its typed getter and stores it under the column named Name,
 * leaving the column untouched when the element is absent and the column allows nulls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using System.Data;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// Factory class of <see cref=" IFieldCommander"/> instances.
    /// </summary>
    public class FieldCommandFactory
    {
        /// <summary>
        /// Return a list of <see cref=" IFieldCommander"/> instances based on given node-set.
        /// </summary>
        /// <param name="xpni">the member nodes of Field</param>
        /// <returns>a list of <see cref=" IFieldCommander"/> instances based on given node-set.</returns>
        public static List<IFieldCommander> GetFieldCommand(XPathNodeIterator xpni)
        {
            // A null iterator is rejected up front; an empty one yields an empty list.
            if (xpni == null)
            {
                throw new ArgumentNullException();
            }
            List<IFieldCommander> lstFCI = new List<IFieldCommander>();
            while (xpni.MoveNext())
            {
                XPathNavigator xpn = xpni.Current;
                string fieldName = xpn.GetAttribute("name", "");
                string datatype = xpn.GetAttribute("dataType", "");
                // Enum.Parse ignores case here, so "int32" and "Int32" both give
                // FieldCommandCategory.Int32; an unknown or missing dataType throws
                // ArgumentException and stops building the whole list.
                FieldCommandCategory fcCategory = (FieldCommandCategory)Enum.Parse(typeof(FieldCommandCategory), datatype, true);
                XPathNodeIterator xpniChild = xpn.SelectChildren(XPathNodeType.Element);
                //Only 1 element is under <Field>, may be a slf message element or a static value
                if (xpniChild.MoveNext())
                {
                    // Only the first child element is read; a Field with no child element, or
                    // whose child name matches neither suffix below, adds no command to the list.
                    System.Xml.XPath.XPathNavigator templateFieldValue = xpniChild.Current;
                    // EndsWith on LocalName accepts any element name ending in the suffix, not
                    // only the exact name.
                    if (templateFieldValue.LocalName.EndsWith("valueSLFID"))
                    {
                        // int.Parse throws FormatException on non-numeric text, and a parsed 0 is
                        // rejected later by the SLFID overload.
                        int oidSLFID = int.Parse(templateFieldValue.Value);
                        // GetAttribute returns an empty string for a missing attribute, so a Field
                        // without path reaches the overload with "" and its command searches the
                        // message's own elements.
                        string path = templateFieldValue.GetAttribute("path", "");
                        lstFCI.Add(GetFieldCommand(fcCategory, oidSLFID, fieldName, path));
                    }
                    else if (templateFieldValue.LocalName.EndsWith("staticValue"))
                    {
                        // Static values keep their text unparsed; conversion to the category's
                        // type happens only when the command executes.
                        lstFCI.Add(new StaticValueFieldCommand(fcCategory, fieldName, templateFieldValue.Value));
                    }
                }
            }
            return lstFCI;
        }

        /// <summary>
        /// Builds one message-backed command: validates the arguments, looks up the creator
        /// registered for the category and lets it call the matching subclass constructor.
        /// </summary>
        public static IFieldCommander GetFieldCommand(FieldCommandCategory category, int slfid, string name, string path)
        {
            // An SLFID of 0 is treated as missing and, like a null name, throws
            // ArgumentNullException.
            if (slfid == 0 || name == null)
            {
                throw new ArgumentNullException();
            }
            // Only "" and "/" pass; for example "/Header/Id" throws ArgumentOutOfRangeException
            // before any command is created.
            if (!path.Equals("") && !path.Equals("/"))
            {
                throw new ArgumentOutOfRangeException("only root[/] is supported");
            }

            CreateFieldCommand createcmd = null;
            // A category with no creator in the map throws ArgumentException here, so unsupported
            // types fail while the template is loaded rather than per message.
            if (!m_fieldCollection.TryGetValue(category, out  createcmd))
            {
                throw new ArgumentException("Invalid Field command category", "category");
            }
            return createcmd(slfid, name, path);
        }

        /// <summary>
        /// Filled once by the static initializer from the pairs listed here; FieldCommandMap uses
        /// Dictionary.Add, so listing a category twice would throw during type initialization.
        /// </summary>
        static FieldCommandMap m_fieldCollection = new FieldCommandMap(
            new FieldPair[] {
                new FieldPair(FieldCommandCategory.String, createStringCommand)
                ,new FieldPair(FieldCommandCategory.Int16, createInt16Command)
                ,new FieldPair(FieldCommandCategory.Int32, createInt32Command)
                ,new FieldPair(FieldCommandCategory.Int64, createInt64Command)
                ,new FieldPair(FieldCommandCategory.UInt16, createUInt16Command)
                ,new FieldPair(FieldCommandCategory.UInt32, createUInt32Command)});

        /// <summary>
        /// Each creator matches the CreateFieldCommand signature so the map can store it, and only
        /// forwards to the matching subclass constructor.
        /// </summary>
        private static IFieldCommander createStringCommand(int slfid, string name, string path)
        {
            return new StringFieldCommand(slfid, name, path);
        }

        private static IFieldCommander createInt16Command(int slfid, string name, string path)
        {
            return new Int16FieldCommand(slfid, name, path);
        }

        private static IFieldCommander createInt32Command(int slfid, string name, string path)
        {
            return new Int32FieldCommand(slfid, name, path);
        }

        private static IFieldCommander createInt64Command(int slfid, string name, string path)
        {
            return new Int64FieldCommand(slfid, name, path);
        }

        private static IFieldCommander createUInt16Command(int slfid, string name, string path)
        {
            return new UInt16FieldCommand(slfid, name, path);
        }

        private static IFieldCommander createUInt32Command(int slfid, string name, string path)
        {
            return new UInt32FieldCommand(slfid, name, path);
        }
    }

    /// <summary>
    /// Mutable two-value holder; the parameterless constructor leaves First and Second at their
    /// type defaults.
    /// </summary>
    public class Pair<T, U>
    {
        public Pair() { }

        public Pair(T first, U second)
        {
            this.First = first;
            this.Second = second;
        }


        public T First
        {
            get { return t; }
            set { t = value; }
        }

        public U Second
        {
            get { return u; }
            set { u = value; }
        }

        private T t;
        private U u;
    };

    /// <summary>
    /// Fixes Pair to a category and its creator, the element type FieldCommandMap is built from.
    /// </summary>
    class FieldPair : Pair<FieldCommandCategory, CreateFieldCommand>
    {
        public FieldPair(FieldCommandCategory f, CreateFieldCommand c)
            : base(f, c)
        { }
    }

    /// <summary>
    /// Dictionary keyed by category, filled from the pairs in array order.
    /// </summary>
    class FieldCommandMap : Dictionary<FieldCommandCategory, CreateFieldCommand>
    {
        public FieldCommandMap(FieldPair[] fieldarray)
        {
            foreach (FieldPair fp in fieldarray)
            {
                this.Add(fp.First, fp.Second);
            }
        }
    }

    /// <summary>
    /// Represent a field in message template file.
    /// </summary>
    public abstract class FieldCommand : IFieldCommander
    {
        /// <summary>
        /// SLFID
        /// </summary>
        public int SLFID
        {
            get { return m_SLFID; }
        }

        /// <summary>
        /// The name to be inserted to record
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// An XPath, "/" implies to start from root, else just from current node.
        /// </summary>
        public string Path
        {
            get { return m_path; }
        }

        /// <summary>
        /// Fecth the current value from MCP message and pass it into DataRow's corresponding column.
        /// </summary>
        /// <param name="mcpMessage">An instance of <see cref="AlmeZo.CALLEDOR.MCP.Message"/></param>
        /// <param name="dataRow">An instance of <see cref="System.Data.DataRow"/></param>
        public abstract void Execute(Message mcpMessage, DataRow dataRow);

        /// <summary>
        /// Get Message Element from MCP Message.
        /// </summary>
        /// <returns>An instance of <see cref="AlmeZo.CALLEDOR.MCP.MsgElement"/> if element not exist and data row is allow null, null is returned</returns>
        public MsgElement GetMsgElement(Message msg, DataRow row)
        {
            // Calls the lookup bound in the constructor; the result is null when the element is
            // missing and the column named Name allows DBNull.
            return m_getElement(msg, row);
        }

        /// <summary>
        /// Signature of the lookup strategy, chosen once per command in the constructor.
        /// </summary>
        delegate MsgElement GetElement(Message msg, DataRow row);

        /// <summary>
        /// The path decides the lookup once: exactly "/" binds getElementByPath, which searches
        /// msg.Root.Elements, and any other value, "" from the factory, binds getElement, which
        /// searches msg.Elements.
        /// </summary>
        public FieldCommand(int slfid, string name, string path)
        {
            m_SLFID = slfid;
            m_name = name;
            m_path = path;
            if (path.Equals("/"))
            {
                this.m_getElement = getElementByPath;
            }
            else
            {
                m_getElement = getElement;
            }
        }

        private int m_SLFID;
        private string m_name;
        private string m_path;
        private GetElement m_getElement;

        protected MsgElement getElementByPath(Message msg, DataRow row)
        {
            MessageElementCollection collection = msg.Root.Elements;
            return getElementInCollection(collection, row);
        }

        protected MsgElement getElement(Message msg, DataRow row)
        {
            MessageElementCollection collection = msg.Elements;
            return getElementInCollection(collection, row);
        }

        /// <summary>
        /// Looks the element up by m_SLFID. A missing element yields null only when the target
        /// column allows DBNull; for a column that requires a value it throws ArgumentException
        /// naming the SLFID.
        /// </summary>
        private MsgElement getElementInCollection(MessageElementCollection msgCollection, DataRow row)
        {
            MsgElement me = null;
            if (msgCollection.Contains(m_SLFID))
            {
                //get value
                me = msgCollection.GetById(m_SLFID);
            }
            else if (!row.Table.Columns[m_name].AllowDBNull)
            {
                string errMsg = string.Format("MCP Message does not contains element with ID=[{0}]", m_SLFID);
                throw new ArgumentException(errMsg);
            }
            return me;
        }
    }

    class StringFieldCommand : FieldCommand
    {
        public StringFieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Declared outside the try so the error message can show the value read before a
            // failure.
            string msgString = string.Empty;
            MsgElement msgElement = null;

            try
            {
                msgElement = GetMsgElement(mcpMessage, dataRow);

                if (msgElement != null)
                {
                    msgString = msgElement.GetString();
                    // An empty string leaves the column unassigned, so it keeps its default or
                    // earlier value.
                    if(msgString.Length>0)
                    { 
                        // DataColumn.MaxLength is -1 for columns without a limit, so the 0< test
                        // skips them. Example: MaxLength 8 and a 12-character value, Remove(8)
                        // keeps the first 8 characters.
                        if(0<dataRow.Table.Columns[this.Name].MaxLength && msgString.Length > dataRow.Table.Columns[this.Name].MaxLength)
                        {
                            msgString = msgString.Remove(dataRow.Table.Columns[this.Name].MaxLength);
                        }
                        dataRow[this.Name] = msgString;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the missing-element ArgumentException from the lookup,
                // is rethrown as ArgumentException; the original exception appears only in the
                // message text, not as InnerException.
                string errMsg = string.Format("Invalid string message at ID=[{0}] Value=[{1}] Type=[String] Exception=[{2}]",
                                              this.SLFID, msgString, ex);
                throw new ArgumentException(errMsg);
            }
        }
    }

    class Int16FieldCommand : FieldCommand
    {
        public Int16FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // No catch here: a missing required element or a failing GetInt16 propagates
            // unchanged, unlike in the string command.
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);
            if (msgElement != null)
            {
                short value = msgElement.GetInt16();
                dataRow[this.Name] = value;
            }
        }
    }

    class Int32FieldCommand : FieldCommand
    {
        public Int32FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Same flow as the Int16 command with Int32 values; a null element leaves the column
            // unassigned.
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);

            if (msgElement != null)
            {
                Int32 value = msgElement.GetInt32();
                dataRow[this.Name] = value;
            }
        }
    }

    class Int64FieldCommand : FieldCommand
    {
        public Int64FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Same flow with Int64 values; exceptions from the lookup or GetInt64 reach the caller
            // as thrown.
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);

            if (msgElement != null)
            {
               Int64 value = msgElement.GetInt64();
                dataRow[this.Name] = value;
            }
        }
    }

    class UInt16FieldCommand : FieldCommand
    {
        public UInt16FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Same flow with UInt16 values read through GetUint16.
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);

            if (msgElement != null)
            {
                UInt16 value = msgElement.GetUint16();
                dataRow[this.Name] = value;
            }
        }
    }

    class UInt32FieldCommand : FieldCommand
    {
        public UInt32FieldCommand(int slfid, string name, string path)
            : base(slfid, name, path)
        {
        }
        public override void Execute(Message mcpMessage, DataRow dataRow)
        {
            // Same flow with UInt32 values read through GetUint32.
            MsgElement msgElement = GetMsgElement(mcpMessage, dataRow);

            if (msgElement != null)
            {
                UInt32 value = msgElement.GetUint32();
                dataRow[this.Name] = value;
            }
        }
    }
}
