// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader (not served for this platform): the
// CsvReader(TextReader, hasHeaders) data reader, handing on to CsvHelper's CsvDataReader; like
// LumenWorks, it trims spaces around unquoted values and skips lines that begin with '#'.
// See README "Stand-ins".
using System;
using System.Data;
using System.Globalization;
using System.IO;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDataReader
    {
        private readonly global::CsvHelper.CsvReader m_csv;
        private readonly IDataReader m_inner;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            m_csv = new global::CsvHelper.CsvReader(reader, new global::CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture) {
                HasHeaderRecord = hasHeaders, TrimOptions = global::CsvHelper.Configuration.TrimOptions.Trim, AllowComments = true });
            m_inner = new global::CsvHelper.CsvDataReader(m_csv);
        }

        public object this[int i] { get { return m_inner[i]; } }
        public object this[string name] { get { return m_inner[name]; } }
        public int Depth { get { return m_inner.Depth; } }
        public bool IsClosed { get { return m_inner.IsClosed; } }
        public int RecordsAffected { get { return m_inner.RecordsAffected; } }
        public int FieldCount { get { return m_inner.FieldCount; } }
        public void Close() { m_inner.Close(); }
        public void Dispose() { m_inner.Dispose(); m_csv.Dispose(); }
        public bool GetBoolean(int i) { return m_inner.GetBoolean(i); }
        public byte GetByte(int i) { return m_inner.GetByte(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return m_inner.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public char GetChar(int i) { return m_inner.GetChar(i); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return m_inner.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return m_inner.GetData(i); }
        public string GetDataTypeName(int i) { return m_inner.GetDataTypeName(i); }
        public DateTime GetDateTime(int i) { return m_inner.GetDateTime(i); }
        public decimal GetDecimal(int i) { return m_inner.GetDecimal(i); }
        public double GetDouble(int i) { return m_inner.GetDouble(i); }
        public Type GetFieldType(int i) { return m_inner.GetFieldType(i); }
        public float GetFloat(int i) { return m_inner.GetFloat(i); }
        public Guid GetGuid(int i) { return m_inner.GetGuid(i); }
        public short GetInt16(int i) { return m_inner.GetInt16(i); }
        public int GetInt32(int i) { return m_inner.GetInt32(i); }
        public long GetInt64(int i) { return m_inner.GetInt64(i); }
        public string GetName(int i) { return m_inner.GetName(i); }
        public int GetOrdinal(string name) { return m_inner.GetOrdinal(name); }
        public DataTable GetSchemaTable() { return m_inner.GetSchemaTable(); }
        public string GetString(int i) { return m_inner.GetString(i); }
        public object GetValue(int i) { return m_inner.GetValue(i); }
        public int GetValues(object[] values) { return m_inner.GetValues(values); }
        public bool IsDBNull(int i) { return m_inner.IsDBNull(i); }
        public bool NextResult() { return m_inner.NextResult(); }
        public bool Read() { return m_inner.Read(); }
    }
}
