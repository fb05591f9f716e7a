// Part of the SQL Server stand-in (see Program.cs): reading and writing the TDS 7.4 tokens and
// values that it exchanges with SqlClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServer
{
    /// <summary>A column of a result, a parameter or a bulk-load row, with its TDS type.</summary>
    class Column
    {
        public const byte IntN = 0x26, FloatN = 0x6D, BitN = 0x68, DateTimeN = 0x6F, NVarChar = 0xE7, NText = 0x63;
        public string Name = "";
        public byte Type = NVarChar;
        public int Size = 8000;
        public bool Identity, Key;
        public int Table;

        /// <summary>Maps a declared SQLite column type onto one of the TDS types that are sent.</summary>
        public static Column FromDeclared(string name, string declared)
        {
            string t = declared.ToLowerInvariant();
            var c = new Column { Name = name };
            if (t.Contains("bigint")) { c.Type = IntN; c.Size = 8; }
            else if (t.Contains("int")) { c.Type = IntN; c.Size = 4; }
            else if (t.Contains("bit") || t.Contains("bool")) { c.Type = BitN; c.Size = 1; }
            else if (t.Contains("real") || t.Contains("floa") || t.Contains("doub") || t.Contains("dec") || t.Contains("num") || t.Contains("money"))
            { c.Type = FloatN; c.Size = 8; }
            else if (t.Contains("date") || t.Contains("time")) { c.Type = DateTimeN; c.Size = 8; }
            return c;
        }
    }

    /// <summary>Reads a client message: little-endian numbers, UTF-16 text.</summary>
    class TdsReader
    {
        readonly byte[] data;
        public int Position;
        public TdsReader(byte[] data) { this.data = data; }
        public bool End { get { return Position >= data.Length; } }
        public void Skip(int n) { Position += n; }
        public byte Byte() { return data[Position++]; }
        public int UInt16() { Position += 2; return BitConverter.ToUInt16(data, Position - 2); }
        public int Int32() { Position += 4; return BitConverter.ToInt32(data, Position - 4); }
        public long Int64() { Position += 8; return BitConverter.ToInt64(data, Position - 8); }
        public string Chars(int count) { Position += count * 2; return Encoding.Unicode.GetString(data, Position - count * 2, count * 2); }
        public string BVarChar() { return Chars(Byte()); }

        /// <summary>Skips the ALL_HEADERS block that starts batches, RPCs and transaction requests.</summary>
        public TdsReader SkipHeaders() { Skip(BitConverter.ToInt32(data, Position)); return this; }

        /// <summary>Reads a TYPE_INFO: the types SqlClient uses for this server's column types.</summary>
        public Column TypeInfo()
        {
            var c = new Column { Type = Byte() };
            switch (c.Type)
            {
                case Column.IntN: case Column.FloatN: case Column.BitN: case Column.DateTimeN:
                    c.Size = Byte();
                    break;
                case Column.NVarChar:
                    c.Size = UInt16();
                    Skip(5); // collation
                    break;
                case Column.NText:
                    c.Size = Int32();
                    Skip(5);
                    break;
                default:
                    // Any type code outside the six listed in Column throws here, whereas SQL
                    // Server accepts every TDS data type in a TYPE_INFO.
                    throw new NotSupportedException("TDS type 0x" + c.Type.ToString("X2") + " is not supported by this stand-in");
            }
            return c;
        }

        /// <summary>Reads a value of the given type; null for NULL.</summary>
        public object Value(Column c)
        {
            if (c.Type == Column.NVarChar && c.Size == 0xFFFF)
            {
                // PLP: total length, then chunks each with its length, ending with a zero length
                if (Int64() == -1) return null;
                var text = new StringBuilder();
                for (int n = Int32(); n > 0; n = Int32())
                    text.Append(Chars(n / 2));
                return text.ToString();
            }
            if (c.Type == Column.NVarChar)
            {
                int n = UInt16();
                return n == 0xFFFF ? null : Chars(n / 2);
            }
            if (c.Type == Column.NText)
            {
                int n = Int32();
                return n == -1 ? null : Chars(n / 2);
            }
            int length = Byte();
            if (length == 0) return null;
            switch (c.Type)
            {
                case Column.IntN:
                    return length == 8 ? Int64() : length == 4 ? Int32() : length == 2 ? (short)UInt16() : (long)Byte();
                case Column.FloatN:
                    Position += length;
                    return length == 8 ? BitConverter.ToDouble(data, Position - 8) : BitConverter.ToSingle(data, Position - 4);
                case Column.BitN:
                    return Byte() != 0;
                default:
                    int days = Int32();
                    long ticks = (uint)Int32();
                    return new DateTime(1900, 1, 1).AddDays(days).AddTicks(ticks * 100000 / 3);
            }
        }
    }

    /// <summary>Builds the tokens of a reply.</summary>
    class TdsWriter
    {
        public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        /// <summary>
        /// This one fixed collation goes out in COLMETADATA and in the collation ENVCHANGE, whereas
        /// SQL Server reports the collation it is configured with.
        /// </summary>
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        int lastDone = -1;

        public TdsWriter() { w = new BinaryWriter(stream, Encoding.Unicode); }
        public byte[] ToArray() { return stream.ToArray(); }
        public void Byte(int b) { w.Write((byte)b); }
        public void Bytes(byte[] b) { w.Write(b); }
        public void UInt16(int n) { w.Write((ushort)n); }
        public void Int32(int n) { w.Write(n); }
        public void Chars(string s) { w.Write(Encoding.Unicode.GetBytes(s)); }
        public void BVarChar(string s) { Byte(s.Length); Chars(s); }
        public void UsVarChar(string s) { UInt16(s.Length); Chars(s); }

        /// <summary>Writes a token whose body starts with its length in two bytes.</summary>
        public void Token(byte type, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            byte[] bytes = inner.ToArray();
            Byte(type);
            UInt16(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, t => { t.Byte(type); t.Byte(newValue.Length); t.Bytes(newValue); t.Byte(oldValue.Length); t.Bytes(oldValue); });
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Token(0xE3, t => { t.Byte(type); t.BVarChar(newValue); t.BVarChar(oldValue); });
        }

        public void Collation() { EnvChange(7, collation, new byte[0]); }

        public void Error(string message)
        {
            Token(0xAA, t =>
            {
                t.Int32(50000); t.Byte(1); t.Byte(16);
                t.UsVarChar(message); t.BVarChar("sqlserver-stand-in"); t.BVarChar(""); t.Int32(1);
            });
        }

        public void DoneToken(byte type, int status, int curCmd, long count)
        {
            Byte(type);
            lastDone = (int)stream.Position;
            UInt16(status); UInt16(curCmd); w.Write(count);
        }

        /// <summary>Ends the reply: the last DONE loses its "more" bit, or a DONE is added.</summary>
        public byte[] Finish(byte type)
        {
            w.Flush();
            if (lastDone < 0)
                DoneToken(type, 0, 0, 0);
            else
                stream.GetBuffer()[lastDone] &= unchecked((byte)~DoneMore);
            return ToArray();
        }

        public void ColMetadata(IList<Column> columns)
        {
            Byte(0x81);
            UInt16(columns.Count);
            foreach (Column c in columns)
            {
                Int32(0);
                // nullable; an identity column is read-only, the others "updatability unknown", as SQL Server sends
                UInt16(c.Identity ? 0x11 : 0x09);
                Byte(c.Type);
                if (c.Type == Column.NVarChar) { UInt16(c.Size); Bytes(collation); }
                else Byte(c.Size);
                BVarChar(c.Name);
            }
        }

        public void Value(Column c, object value)
        {
            if (c.Type == Column.NVarChar)
            {
                if (value == null || value == DBNull.Value) { UInt16(0xFFFF); return; }
                string s = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                byte[] bytes = Encoding.Unicode.GetBytes(s);
                UInt16(bytes.Length);
                Bytes(bytes);
                return;
            }
            if (value == null || value == DBNull.Value) { Byte(0); return; }
            Byte(c.Size);
            switch (c.Type)
            {
                case Column.IntN:
                    if (c.Size == 8) w.Write(Convert.ToInt64(value)); else w.Write(Convert.ToInt32(value));
                    break;
                case Column.FloatN:
                    w.Write(Convert.ToDouble(value));
                    break;
                case Column.BitN:
                    Byte(Convert.ToBoolean(value) ? 1 : 0);
                    break;
                default:
                    DateTime d = Convert.ToDateTime(value);
                    w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)((d.TimeOfDay.Ticks * 3 + 50000) / 100000));
                    break;
            }
        }
    }
}
