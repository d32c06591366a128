// Stand-in for SQL Server: reads a client's TDS request: headers, strings, and RPC parameters with their values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Stubs.SqlServer
{
    class RpcParameter
    {
        public string Name;
        public bool Output;
        public object Value;
        public byte[] TypeInfo, RawValue;
    }

    class TdsReader
    {
        static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
        readonly byte[] data;
        int pos;

        public TdsReader(byte[] data, int pos)
        {
            this.data = data;
            this.pos = pos;
        }

        /// <summary>A reader past ALL_HEADERS, which every SQL batch, RPC and transaction request starts with.</summary>
        public static TdsReader AfterHeaders(byte[] data)
        {
            return new TdsReader(data, BitConverter.ToInt32(data, 0));
        }

        public bool End { get { return pos >= data.Length; } }
        public byte Peek() { return data[pos]; }
        public byte U8() { return data[pos++]; }
        public int U16() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }
        public int I32() { pos += 4; return BitConverter.ToInt32(data, pos - 4); }
        public long I64() { pos += 8; return BitConverter.ToInt64(data, pos - 8); }
        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(data, pos, b, 0, n); pos += n; return b; }
        public string Chars(int n) { pos += 2 * n; return Encoding.Unicode.GetString(data, pos - 2 * n, 2 * n); }
        public string BVarChar() { return Chars(U8()); }
        public string Rest() { return Chars((data.Length - pos) / 2); }

        public RpcParameter Parameter()
        {
            var p = new RpcParameter { Name = BVarChar(), Output = (U8() & 1) != 0 };
            int start = pos;
            TypeInfo t = Type();
            p.TypeInfo = Slice(start, pos);
            start = pos;
            p.Value = Value(t.Type, t.Size, t.Scale, t.Encoding);
            p.RawValue = Slice(start, pos);
            return p;
        }

        class TypeInfo
        {
            public byte Type;
            public int Size, Scale;
            public Encoding Encoding = Encoding.Unicode;
        }

        TypeInfo Type()
        {
            var t = new TypeInfo { Type = U8() };
            switch (t.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: t.Size = U8(); break;
                case 0x6A: case 0x6C: U8(); U8(); t.Scale = U8(); break;
                case 0x28: break;
                case 0x29: case 0x2A: t.Scale = U8(); break;
                case 0xE7: case 0xEF: t.Size = U16(); Bytes(5); break;
                case 0xA7: case 0xAF: t.Size = U16(); t.Encoding = Collation(Bytes(5)); break;
                case 0xA5: case 0xAD: t.Size = U16(); t.Encoding = null; break;
                case 0x23: I32(); t.Encoding = Collation(Bytes(5)); break;
                case 0x63: I32(); Bytes(5); break;
                case 0x22: I32(); t.Encoding = null; break;
                // Types such as datetimeoffset, sql_variant, xml and table-valued parameters stop
                // the request here, though SQL Server reads them.
                default: throw new NotSupportedException("The SQL Server stand-in does not read parameter type 0x" + t.Type.ToString("X2") + ".");
            }
            return t;
        }

        /// <summary>A BULK LOAD request (SqlBulkCopy): its COLMETADATA gives the names, each ROW token a row.</summary>
        public List<object[]> BulkRows(List<string> names)
        {
            U8();
            var types = new List<TypeInfo>();
            for (int i = U16(); i > 0; i--)
            {
                I32();
                U16();
                types.Add(Type());
                names.Add(BVarChar());
            }
            var rows = new List<object[]>();
            while (!End && Peek() == 0xD1)
            {
                U8();
                rows.Add(types.ConvertAll(t => Value(t.Type, t.Size, t.Scale, t.Encoding)).ToArray());
            }
            return rows;
        }

        object Value(byte type, int size, int scale, Encoding encoding)
        {
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF || type == 0xA5 || type == 0xAD)
            {
                byte[] bytes = size == 0xFFFF ? Plp() : Var(U16(), 0xFFFF);
                return bytes == null ? DBNull.Value : encoding == null ? (object)bytes : encoding.GetString(bytes);
            }
            if (type == 0x23 || type == 0x63 || type == 0x22)
            {
                byte[] bytes = Var(I32(), -1);
                return bytes == null ? DBNull.Value : encoding == null ? (object)bytes : encoding.GetString(bytes);
            }
            int n = U8();
            if (n == 0) return DBNull.Value;
            int end = pos + n;
            object value;
            switch (type)
            {
                case 0x26: value = n == 1 ? U8() : n == 2 ? BitConverter.ToInt16(Bytes(2), 0) : n == 4 ? I32() : (object)I64(); break;
                case 0x68: value = U8() != 0; break;
                case 0x6D: value = n == 4 ? BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0); break;
                case 0x6E: value = n == 4 ? I32() / 10000m : ((long)I32() << 32 | (uint)I32()) / 10000m; break;
                case 0x6A: case 0x6C:
                    bool positive = U8() == 1;
                    var parts = new int[4];
                    for (int i = 0; i < (n - 1) / 4; i++) parts[i] = I32();
                    value = new decimal(parts[0], parts[1], parts[2], !positive, (byte)scale);
                    break;
                case 0x6F:
                    value = n == 4 ? Epoch1900.AddDays(U16()).AddMinutes(U16())
                        : Epoch1900.AddDays(I32()).AddTicks((long)((uint)I32() / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond);
                    break;
                case 0x24: value = new Guid(Bytes(16)).ToString(); break;
                case 0x28: value = DateTime.MinValue.AddDays(Int(3)); break;
                case 0x29: case 0x2A:
                    long time = Int(type == 0x29 ? n : n - 3);
                    for (int i = scale; i < 7; i++) time *= 10;
                    value = type == 0x2A ? DateTime.MinValue.AddDays(Int(3)).AddTicks(time) : (object)new TimeSpan(time);
                    break;
                default: throw new NotSupportedException();
            }
            pos = end;
            return value;
        }

        long Int(int bytes)
        {
            long v = 0;
            for (int i = 0; i < bytes; i++) v |= (long)data[pos + i] << (8 * i);
            pos += bytes;
            return v;
        }

        byte[] Var(int length, int nullLength)
        {
            return length == nullLength ? null : Bytes(length);
        }

        byte[] Plp()
        {
            if (I64() == -1) return null;
            var chunks = new List<byte>();
            for (int n = I32(); n != 0; n = I32()) chunks.AddRange(Bytes(n));
            return chunks.ToArray();
        }

        byte[] Slice(int from, int to)
        {
            var b = new byte[to - from];
            Array.Copy(data, from, b, 0, b.Length);
            return b;
        }

        /// <summary>The code page of a 5-byte TDS collation: its LCID's ANSI code page.</summary>
        public static Encoding Collation(byte[] c)
        {
            int lcid = c[0] | c[1] << 8 | (c[2] & 0x0F) << 16;
            try { return Encoding.GetEncoding(c[4] != 0 ? 1252 : new CultureInfo(lcid).TextInfo.ANSICodePage); }
            catch (ArgumentException) { return Encoding.GetEncoding(1252); }
        }
    }
}
