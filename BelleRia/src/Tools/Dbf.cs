/*
 * Keeps each open dBASE file in a static table keyed by an integer handle, which holds the file's
 * stream, its field list with computed offsets and one reusable record buffer. Dbf_CreateFile
 * writes the header and an end-of-file marker, Dbf_ReplRecField fills the buffer, and
 * Dbf_AppendRec writes the buffer over the marker and updates the record count in the header.
 * Appending does not clear the buffer, so a field left unset repeats its previous value unless
 * Dbf_ClearRecBuf is called between records. Dbf_Close only closes the stream, and Dbf_DeleteMe
 * drops the handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelleRia.Tools
{
    /// <summary>
    /// Writes dBASE III (.dbf) files through numbered handles: create a handle, define the file by its fields
    /// (the list ends with a field whose name is empty), fill the record buffer field by field, append it, close.
    /// Text is written in code page 936 (GBK).
    /// </summary>
    public class Dbf
    {
        public struct Field_REC
        {
            public string field_name;
            public char field_type;
            /// <summary>
            /// Byte position of the field inside a record, set by Dbf_CreateFile; position 0 holds
            /// the deletion flag.
            /// </summary>
            public int field_offset;
            /// <summary>Length; for 'N' fields decimals * 256 + length.</summary>
            public short len_info;
            public string dummy;
            public string filler;
        }

        private class DbfFile
        {
            public FileStream Stream;
            public List<Field_REC> Fields = new List<Field_REC>();
            public byte[] Record;
            /// <summary>
            /// Number of records appended so far, written to header bytes 4 to 7 after each append.
            /// </summary>
            public int Count;
        }

        private static readonly Dictionary<int, DbfFile> files = new Dictionary<int, DbfFile>();
        /// <summary>
        /// The last handle given out; handles start at 1.
        /// </summary>
        private static int nextHandle;
        private static readonly Encoding encoding = Encoding.GetEncoding(936);

        /// <summary>
        /// E.g. an 'N' field with len_info 522 (2 * 256 + 10) has length 10 and 2 decimals; every
        /// other type uses len_info whole as its length and has 0 decimals.
        /// </summary>
        private static int Len(Field_REC f) { return f.field_type == 'N' ? f.len_info & 0xFF : f.len_info; }

        private static int Dec(Field_REC f) { return f.field_type == 'N' ? f.len_info >> 8 : 0; }

        public static int Dbf_CreateMe()
        {
            lock (files)
            {
                files[++nextHandle] = new DbfFile();
                return nextHandle;
            }
        }

        public static bool Dbf_CreateFile(int handle, string name, Field_REC[] fields)
        {
            DbfFile f = files[handle];
            // Starts at 1 for the deletion-flag byte, so fields of lengths 10 and 8 get offsets 1
            // and 11 and a record length of 19.
            int recordLen = 1;
            foreach (Field_REC r in fields)
            {
                // An empty name ends the list and later entries are ignored; a list with no named
                // field makes the call return false.
                if (string.IsNullOrEmpty(r.field_name)) break;
                Field_REC c = r;
                c.field_offset = recordLen;
                recordLen += Len(c);
                f.Fields.Add(c);
            }
            if (f.Fields.Count == 0) return false;
            try
            {
                f.Stream = new FileStream(name, FileMode.Create, FileAccess.ReadWrite);
            }
            catch (IOException)
            {
                return false;
            }
            f.Record = new byte[recordLen];
            // The 32-byte file header, one 32-byte descriptor per field, and one terminator byte.
            byte[] head = new byte[32 + 32 * f.Fields.Count + 1];
            head[0] = 0x03;
            DateTime now = DateTime.Now;
            // The year is stored in a single byte as years since 1900.
            head[1] = (byte)(now.Year - 1900);
            head[2] = (byte)now.Month;
            head[3] = (byte)now.Day;
            // The header size and record length are 16-bit values at bytes 8 and 10; the record
            // count stays 0 until the first append.
            BitConverter.GetBytes((short)head.Length).CopyTo(head, 8);
            BitConverter.GetBytes((short)recordLen).CopyTo(head, 10);
            head[29] = 0x4D;
            for (int i = 0; i < f.Fields.Count; i++)
            {
                Field_REC c = f.Fields[i];
                int p = 32 + 32 * i;
                // Names are upper-cased and cut to 10 bytes, so the 11th byte stays zero as the
                // name's terminator.
                byte[] n = Encoding.ASCII.GetBytes(c.field_name.ToUpperInvariant());
                Array.Copy(n, 0, head, p, Math.Min(10, n.Length));
                head[p + 11] = (byte)c.field_type;
                BitConverter.GetBytes(c.field_offset).CopyTo(head, p + 12);
                head[p + 16] = (byte)Len(c);
                head[p + 17] = (byte)Dec(c);
            }
            head[head.Length - 1] = 0x0D;
            f.Stream.Write(head, 0, head.Length);
            // The end-of-file marker follows the header; Dbf_AppendRec writes each record over it
            // and then adds it again.
            f.Stream.WriteByte(0x1A);
            Dbf_ClearRecBuf(handle);
            return true;
        }

        public static void Dbf_ClearRecBuf(int handle)
        {
            DbfFile f = files[handle];
            for (int i = 0; i < f.Record.Length; i++) f.Record[i] = (byte)' ';
        }

        /// <summary>Puts a value into the named field of the record buffer: numbers right-aligned with the field's
        /// decimals, dates as yyyyMMdd, text left-aligned and cut to the field's length.</summary>
        public static void Dbf_ReplRecField(int handle, string value, string fieldName)
        {
            DbfFile f = files[handle];
            // Names match ignoring case, and Find returns a default struct whose name is null when
            // no field matches.
            Field_REC c = f.Fields.Find(x => string.Equals(x.field_name, fieldName, StringComparison.OrdinalIgnoreCase));
            if (c.field_name == null) throw new ArgumentException("dbf field not found: " + fieldName);
            int len = Len(c);
            value = value ?? "";
            byte[] b;
            if (c.field_type == 'N' || c.field_type == 'F')
            {
                decimal d;
                // E.g. "3.14159" into an 'N' field of length 8 with 2 decimals becomes "    3.14";
                // text that does not parse leaves the field blank. 'F' fields get 0 decimals from
                // Dec.
                string s = decimal.TryParse(value, out d) ? d.ToString("F" + Dec(c)) : "";
                b = Encoding.ASCII.GetBytes(s.PadLeft(len));
            }
            else if (c.field_type == 'D')
            {
                DateTime t;
                // A value that does not parse as a date leaves 8 spaces.
                b = Encoding.ASCII.GetBytes(DateTime.TryParse(value, out t) ? t.ToString("yyyyMMdd") : "".PadRight(8));
            }
            else if (c.field_type == 'L')
            {
                // "1" or anything starting with T or Y in either case is true; everything else,
                // including empty text, is false.
                b = new[] { (byte)(value == "1" || value.StartsWith("T", StringComparison.OrdinalIgnoreCase) || value.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? 'T' : 'F') };
            }
            else
            {
                b = encoding.GetBytes(value);
            }
            // Exactly the field's length is copied: longer values are cut and shorter ones are
            // padded with spaces.
            for (int i = 0; i < len; i++) f.Record[c.field_offset + i] = i < b.Length ? b[i] : (byte)' ';
        }

        public static void Dbf_AppendRec(int handle)
        {
            DbfFile f = files[handle];
            // Steps back over the trailing marker so that the new record replaces it.
            f.Stream.Seek(-1, SeekOrigin.End);
            f.Stream.Write(f.Record, 0, f.Record.Length);
            f.Stream.WriteByte(0x1A);
            f.Count++;
            // The count is rewritten after every append, so the header matches the records written
            // so far.
            f.Stream.Seek(4, SeekOrigin.Begin);
            f.Stream.Write(BitConverter.GetBytes(f.Count), 0, 4);
        }

        public static void Dbf_Close(int handle)
        {
            DbfFile f;
            if (files.TryGetValue(handle, out f) && f.Stream != null)
            {
                // The handle stays registered after closing until Dbf_DeleteMe removes it.
                f.Stream.Close();
                f.Stream = null;
            }
        }

        public static void Dbf_DeleteMe(int handle)
        {
            lock (files) files.Remove(handle);
        }
    }
}
