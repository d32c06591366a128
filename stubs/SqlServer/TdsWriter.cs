// Stand-in for SQL Server: writes the TDS tokens of a reply (login, result sets typed from the declared columns, errors, DONE).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
    class TdsWriter
    {
        /// <summary>Chinese_PRC_CI_AS: VarChar text travels in code page 936.</summary>
        public static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        static readonly Regex Timestamp = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$");
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        readonly MemoryStream stream = new MemoryStream();
        int lastDone = -1;

        public byte[] ToArray() { return stream.ToArray(); }
        public void U8(int v) { stream.WriteByte((byte)v); }
        public void U16(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void I32(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void I64(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void Bytes(byte[] b) { stream.Write(b, 0, b.Length); }
        public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        // A token with a u16 length in front of its body.
        void Token(int token, Action<TdsWriter> body)
        {
            var b = new TdsWriter();
            body(b);
            byte[] bytes = b.ToArray();
            U8(token);
            U16(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Token(0xE3, b => { b.U8(type); b.BVarChar(newValue); b.BVarChar(oldValue); });
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, b => { b.U8(type); b.U8(newValue.Length); b.Bytes(newValue); b.U8(oldValue.Length); b.Bytes(oldValue); });
        }

        public void LoginAck()
        {
            // The same version bytes go out on every login, whatever TDS version the client asked
            // for; SQL Server answers with the version it agreed and its own build.
            Token(0xAD, b => { b.U8(1); b.Bytes(new byte[] { 0x74, 0, 0, 4 }); b.BVarChar("Microsoft SQL Server"); b.Bytes(new byte[] { 12, 0, 0x07, 0xD0 }); });
        }

        public void Error(int number, int severity, string message, string procedure)
        {
            Token(0xAA, b => { b.I32(number); b.U8(1); b.U8(severity); b.UsVarChar(message); b.BVarChar("127.0.0.1"); b.BVarChar(procedure ?? ""); b.I32(1); });
        }

        /// <summary>The message of the first ERROR token of a reply.</summary>
        public static string FirstError(byte[] reply)
        {
            int at = Array.IndexOf(reply, (byte)0xAA);
            if (at < 0) return "error";
            int length = BitConverter.ToUInt16(reply, at + 9);
            return Encoding.Unicode.GetString(reply, at + 11, 2 * length);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF), marked MORE until Finish clears it on the last one.</summary>
        public void Done(int token, int status, int command, long count)
        {
            lastDone = (int)stream.Length;
            U8(token);
            U16(status | 0x01);
            U16(command);
            I64(count);
        }

        public byte[] Finish()
        {
            if (lastDone < 0) Done(0xFD, 0, 0, 0);
            byte[] bytes = ToArray();
            bytes[lastDone + 1] &= 0xFE;
            return bytes;
        }

        public void ReturnStatus(int status) { U8(0x79); I32(status); }

        /// <summary>RETURNVALUE: an output parameter's new value, in the type the client sent it in.</summary>
        public void ReturnValue(int ordinal, RpcParameter p, object v)
        {
            U8(0xAC); U16(ordinal); BVarChar(p.Name); U8(1); I32(0); U16(1); Bytes(p.TypeInfo);
            bool isNull = v == null || v is DBNull;
            byte[] t = p.TypeInfo;
            switch (t[0])
            {
                case 0x26: case 0x68: Write(new Column { Type = t[0], Size = t[1] }, v); break;
                case 0x6D: if (isNull) U8(0); else if (t[1] == 4) { U8(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(v, Invariant))); } else Write(new Column { Type = 0x6D }, v); break;
                case 0x6F: Write(new Column { Type = 0x6F }, isNull ? v : DateTime.Parse(Convert.ToString(v, Invariant), Invariant)); break;
                case 0x6A: case 0x6C:
                    if (isNull) { U8(0); break; }
                    decimal scaled = decimal.Round(Convert.ToDecimal(v, Invariant) * Pow10(t[3]), 0, MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(scaled);
                    U8(17); U8(scaled < 0 ? 0 : 1); I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    Encoding encoding = t[0] == 0xE7 || t[0] == 0xEF ? Encoding.Unicode : TdsReader.Collation(new[] { t[3], t[4], t[5], t[6], t[7] });
                    byte[] text = isNull ? null : encoding.GetBytes(Text(v));
                    if ((t[1] | t[2] << 8) == 0xFFFF) Plp(text);
                    else if (text == null) U16(0xFFFF);
                    else { U16(text.Length); Bytes(text); }
                    break;
                case 0x24:
                    if (isNull) U8(0); else { U8(16); Bytes(Guid.Parse(Convert.ToString(v, Invariant)).ToByteArray()); }
                    break;
                default: Bytes(p.RawValue); break;
            }
        }

        class Column
        {
            public string Name;
            public byte Type, Size, Precision, Scale;
            public bool Plp;
        }

        /// <summary>COLMETADATA and ROW tokens; the types follow the declared column types, else the values' types.</summary>
        public void Results(string[] names, string[] declared, List<object[]> rows)
        {
            var columns = new Column[names.Length];
            for (int i = 0; i < names.Length; i++) columns[i] = Describe(names[i], declared[i], rows, i);
            U8(0x81);
            U16(columns.Length);
            foreach (Column c in columns)
            {
                I32(0);
                // Every column is flagged nullable with user type 0; SQL Server sends each
                // column's real nullability.
                U16(1);
                U8(c.Type);
                // Text columns go out as nvarchar(4000) or nvarchar(max) even when declared
                // varchar or char; SQL Server sends the declared type and length with the column's
                // collation.
                if (c.Type == 0xE7) { U16(c.Plp ? 0xFFFF : 8000); Bytes(Collation); }
                else if (c.Type == 0xA5) U16(0xFFFF);
                else if (c.Type == 0x6A) { U8(17); U8(c.Precision); U8(c.Scale); }
                else U8(c.Size);
                BVarChar(c.Name);
            }
            foreach (object[] row in rows)
            {
                U8(0xD1);
                for (int i = 0; i < columns.Length; i++) Write(columns[i], row[i]);
            }
        }

        static Column Describe(string name, string declared, List<object[]> rows, int i)
        {
            var c = new Column { Name = name, Type = 0xE7 };
            Match m = Regex.Match((declared ?? "").ToLowerInvariant().Replace("[", "").Replace("]", ""), @"^\s*(\w*)\s*(?:\(\s*(\d+)?\s*(?:,\s*(\d+))?)?");
            switch (m.Groups[1].Value)
            {
                case "tinyint": c.Type = 0x26; c.Size = 1; break;
                case "smallint": c.Type = 0x26; c.Size = 2; break;
                case "int": case "integer": c.Type = 0x26; c.Size = 4; break;
                case "bigint": c.Type = 0x26; c.Size = 8; break;
                case "bit": c.Type = 0x68; c.Size = 1; break;
                // A real column is sent as an eight-byte float, where SQL Server sends four bytes.
                case "float": case "real": c.Type = 0x6D; c.Size = 8; break;
                // date and datetime2 are sent as datetime, so they lose their own range and
                // precision; SQL Server sends each as its own type.
                case "datetime": case "smalldatetime": case "date": case "datetime2": c.Type = 0x6F; c.Size = 8; break;
                // Binary columns are always varbinary(max) here, where SQL Server sends binary(n),
                // varbinary(n) and image with their own types and lengths.
                case "binary": case "varbinary": case "image": case "blob": c.Type = 0xA5; break;
                // money and smallmoney go out as decimal(19,4) and decimal(10,4) rather than as
                // the money types SQL Server sends.
                case "money": Decimal(c, 19, 4); break;
                case "smallmoney": Decimal(c, 10, 4); break;
                case "decimal": case "numeric":
                    Decimal(c, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 18, m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
                    break;
                case "": Infer(c, rows, i); break;
            }
            if (c.Type == 0xE7)
                foreach (object[] row in rows) c.Plp |= row[i] is string && ((string)row[i]).Length > 4000;
            return c;
        }

        static void Decimal(Column c, int precision, int scale)
        {
            c.Type = 0x6A;
            c.Precision = (byte)precision;
            c.Scale = (byte)scale;
        }

        // An expression's column: integers as int (bigint when too large), other numbers as decimal, timestamps as datetime.
        static void Infer(Column c, List<object[]> rows, int i)
        {
            bool any = false, integral = true, numeric = true, fitsInt = true, date = true, bytes = true;
            int scale = 0;
            foreach (object[] row in rows)
            {
                object v = row[i];
                if (v == null || v is DBNull) continue;
                any = true;
                bool isInt = v is long || v is int || v is short || v is byte;
                integral &= isInt;
                numeric &= isInt || v is double || v is decimal || v is float;
                if (isInt) fitsInt &= Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue;
                else if (numeric) scale = Math.Max(scale, (decimal.GetBits(Convert.ToDecimal(v) / 1.000000000000000000000000000000000m)[3] >> 16) & 0xFF);
                date &= v is DateTime || v is string && Timestamp.IsMatch((string)v);
                bytes &= v is byte[];
            }
            if (!any) return;
            if (integral) { c.Type = 0x26; c.Size = (byte)(fitsInt ? 4 : 8); }
            else if (numeric) Decimal(c, 38, Math.Min(scale, 18));
            else if (date) { c.Type = 0x6F; c.Size = 8; }
            else if (bytes) c.Type = 0xA5;
        }

        void Write(Column c, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (c.Type)
            {
                case 0x26:
                    if (isNull) { U8(0); break; }
                    long n = Convert.ToInt64(v, Invariant);
                    U8(c.Size);
                    for (int k = 0; k < c.Size; k++) U8((int)(n >> (8 * k)));
                    break;
                case 0x68:
                    if (isNull) U8(0); else { U8(1); U8(Convert.ToBoolean(v, Invariant) ? 1 : 0); }
                    break;
                case 0x6D:
                    if (isNull) U8(0); else { U8(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, Invariant))); }
                    break;
                case 0x6F:
                    if (isNull) { U8(0); break; }
                    DateTime d = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, Invariant), Invariant);
                    int days = (d.Date - Epoch1900).Days;
                    int ticks = (int)(d.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
                    if (ticks >= 25920000) { days++; ticks = 0; }
                    U8(8); I32(days); I32(ticks);
                    break;
                case 0x6A:
                    if (isNull) { U8(0); break; }
                    decimal scaled = decimal.Truncate(decimal.Round(Convert.ToDecimal(v, Invariant) * Pow10(c.Scale), 0, MidpointRounding.AwayFromZero));
                    int[] bits = decimal.GetBits(scaled);
                    U8(17); U8(scaled < 0 ? 0 : 1); I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                    break;
                case 0xA5:
                    Plp(isNull ? null : v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Invariant)));
                    break;
                default:
                    byte[] text = isNull ? null : Encoding.Unicode.GetBytes(Text(v));
                    if (c.Plp) Plp(text);
                    else if (text == null) U16(0xFFFF);
                    else { U16(text.Length); Bytes(text); }
                    break;
            }
        }

        static decimal Pow10(int n)
        {
            decimal p = 1;
            while (n-- > 0) p *= 10;
            return p;
        }

        static string Text(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is double) return ((double)v).ToString("R", Invariant);
            if (v is byte[]) return Convert.ToBase64String((byte[])v);
            return Convert.ToString(v, Invariant);
        }

        void Plp(byte[] data)
        {
            if (data == null) { I64(-1); return; }
            I64(data.Length);
            if (data.Length > 0) { I32(data.Length); Bytes(data); }
            I32(0);
        }
    }
}
