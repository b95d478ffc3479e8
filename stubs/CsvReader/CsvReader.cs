// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), which no registry
// here serves. Written from the library's calls (src/WebResource/Parser/CsvParser.cs,
// src/Process/DataSources.cs, src/Process/AnalysisHelper.cs): comma-separated records with
// quoted fields (embedded separators, doubled quotes and line breaks), an optional header row,
// FieldCount known before the first read, and the IDataReader that SqlBulkCopy reads from.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDataReader
    {
        private readonly TextReader reader;
        private readonly bool hasHeaders;
        private readonly char delimiter;
        private bool initialized;
        private int fieldCount;
        private string[] headers;
        private string[] pending;
        private string[] current;
        private bool closed;

        public CsvReader(TextReader reader, bool hasHeaders) : this(reader, hasHeaders, ',')
        {
        }

        /// <summary>
        /// Only the delimiter can be set here. The quote is always '"', a doubled quote is the only
        /// escape, and a line starting with '#' is read as data. LumenWorks lets the quote and
        /// escape characters be chosen, and by default skips '#' lines as comments.
        /// </summary>
        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.hasHeaders = hasHeaders;
            this.delimiter = delimiter;
        }

        /// <summary>Number of fields of the first record (the header row when there is one).</summary>
        public int FieldCount
        {
            get
            {
                EnsureInitialized();
                return fieldCount;
            }
        }

        /// <summary>Moves to the next data record; false at the end of the input.</summary>
        public bool ReadNextRecord()
        {
            EnsureInitialized();
            if (pending != null)
            {
                current = pending;
                pending = null;
                return true;
            }
            current = closed ? null : ReadRecord();
            return current != null;
        }

        /// <summary>Field i of the current record; null when the record is shorter.</summary>
        public string this[int field]
        {
            get
            {
                if (current == null)
                    throw new InvalidOperationException("No current record: call ReadNextRecord first.");
                // A record shorter than the first one gives null for its missing fields, and a
                // longer one keeps its extra fields. LumenWorks by default raises a parse error
                // when a record's field count differs from the first record's.
                if (field < 0 || field >= Math.Max(fieldCount, current.Length))
                    throw new ArgumentOutOfRangeException(nameof(field));
                return field < current.Length ? current[field] : null;
            }
        }

        public string this[string field] => this[GetOrdinal(field)];

        object IDataRecord.this[int i] => GetValue(i);

        object IDataRecord.this[string name] => GetValue(GetOrdinal(name));

        public string[] GetFieldHeaders()
        {
            EnsureInitialized();
            var names = new string[fieldCount];
            for (int i = 0; i < fieldCount; i++)
                names[i] = GetName(i);
            return names;
        }

        private void EnsureInitialized()
        {
            if (initialized)
                return;
            initialized = true;
            var first = ReadRecord();
            if (first == null)
                return;
            fieldCount = first.Length;
            if (hasHeaders)
                headers = first;
            else
                pending = first;
        }

        /// <summary>Reads one record; blank lines between records are skipped. Null at the end.</summary>
        private string[] ReadRecord()
        {
            int c = reader.Read();
            while (c == '\r' || c == '\n')
                c = reader.Read();
            if (c == -1)
                return null;

            var fields = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            bool atFieldStart = true;
            while (true)
            {
                if (inQuotes)
                {
                    if (c == -1)
                        break;
                    if (c == '"')
                    {
                        if (reader.Peek() == '"')
                        {
                            reader.Read();
                            sb.Append('"');
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append((char)c);
                    }
                }
                else if (c == -1 || c == '\n')
                {
                    break;
                }
                else if (c == '\r')
                {
                    if (reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else if (c == delimiter)
                {
                    fields.Add(sb.ToString());
                    sb.Clear();
                    atFieldStart = true;
                    c = reader.Read();
                    continue;
                }
                else if (c == '"' && atFieldStart)
                {
                    inQuotes = true;
                }
                else
                {
                    // Unquoted values keep their leading and trailing spaces, unlike LumenWorks,
                    // which by default trims unquoted values.
                    sb.Append((char)c);
                }
                atFieldStart = false;
                c = reader.Read();
            }
            fields.Add(sb.ToString());
            return fields.ToArray();
        }

        // IDataReader: each data record is a row of string fields.

        public bool Read()
        {
            return ReadNextRecord();
        }

        public string GetName(int i)
        {
            EnsureInitialized();
            return headers != null && i < headers.Length ? headers[i] : "Column" + (i + 1);
        }

        public int GetOrdinal(string name)
        {
            EnsureInitialized();
            for (int i = 0; i < fieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.Ordinal))
                    return i;
            for (int i = 0; i < fieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new IndexOutOfRangeException("No field named " + name);
        }

        public object GetValue(int i)
        {
            return (object)this[i] ?? DBNull.Value;
        }

        public int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public bool IsDBNull(int i)
        {
            return this[i] == null;
        }

        public Type GetFieldType(int i)
        {
            return typeof(string);
        }

        public string GetDataTypeName(int i)
        {
            return typeof(string).Name;
        }

        public string GetString(int i)
        {
            return this[i];
        }

        public bool GetBoolean(int i) => Convert.ToBoolean(this[i], CultureInfo.InvariantCulture);
        public byte GetByte(int i) => Convert.ToByte(this[i], CultureInfo.InvariantCulture);
        public char GetChar(int i) => Convert.ToChar(this[i], CultureInfo.InvariantCulture);
        public DateTime GetDateTime(int i) => Convert.ToDateTime(this[i], CultureInfo.InvariantCulture);
        public decimal GetDecimal(int i) => Convert.ToDecimal(this[i], CultureInfo.InvariantCulture);
        public double GetDouble(int i) => Convert.ToDouble(this[i], CultureInfo.InvariantCulture);
        public float GetFloat(int i) => Convert.ToSingle(this[i], CultureInfo.InvariantCulture);
        public Guid GetGuid(int i) => Guid.Parse(this[i]);
        public short GetInt16(int i) => Convert.ToInt16(this[i], CultureInfo.InvariantCulture);
        public int GetInt32(int i) => Convert.ToInt32(this[i], CultureInfo.InvariantCulture);
        public long GetInt64(int i) => Convert.ToInt64(this[i], CultureInfo.InvariantCulture);

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException("CSV fields are text.");
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            var value = this[i] ?? "";
            if (buffer == null)
                return value.Length;
            int n = (int)Math.Max(0, Math.Min(length, value.Length - fieldoffset));
            value.CopyTo((int)fieldoffset, buffer, bufferoffset, n);
            return n;
        }

        public IDataReader GetData(int i)
        {
            throw new NotSupportedException("CSV fields hold no nested data.");
        }

        public DataTable GetSchemaTable()
        {
            var schema = new DataTable("SchemaTable");
            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("DataType", typeof(Type));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            for (int i = 0; i < FieldCount; i++)
                schema.Rows.Add(GetName(i), i, int.MaxValue, typeof(string), true);
            return schema;
        }

        public int Depth => 0;

        public bool IsClosed => closed;

        public int RecordsAffected => -1;

        public bool NextResult()
        {
            return false;
        }

        public void Close()
        {
            if (closed)
                return;
            closed = true;
            reader.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
