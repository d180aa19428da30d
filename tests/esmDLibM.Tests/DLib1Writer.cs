/*
 * Writes a DLib v1 table file for tests. The file holds a "DLIB1" marker, the column count, then
 * each column's name and a TypeCode byte. It then holds the row count, and for each row every
 * value as a length-prefixed byte block followed by a zero int. Values are encoded with
 * ByteConverter; null and unsupported types are written as length -1 with no bytes.
 */
using System;
using System.IO;
using DLib.Common;

namespace esmDLibM.Tests
{
    /// <summary>
    /// Writes DLib v1 tables (DESIGN §5), as the product's older version left them
    /// </summary>
    public static class DLib1Writer
    {
        /// <summary>
        /// Writes &lt;folder&gt;/&lt;table&gt;.tbl; a column's type is that of its value in the first row
        /// </summary>
        public static void Write(string folder, string table, string[] columns, params object[][] rows)
        {
            Directory.CreateDirectory(folder);
            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, table + ".tbl"))))
            {
                writer.Write("DLIB1");
                writer.Write(columns.Length);
                for (int i = 0; i < columns.Length; i++)
                {
                    writer.Write(columns[i]);
                    // The type comes only from the first row, so rows must not be empty. A null in
                    // the first row gives a null Type, which GetTypeCode turns into
                    // TypeCode.Empty.
                    writer.Write((byte)Type.GetTypeCode(rows[0][i]?.GetType()));
                }
                writer.Write((long)rows.Length);
                foreach (object[] row in rows)
                {
                    foreach (object value in row)
                    {
                        byte[] bytes = Encode(value);
                        // Length -1 marks a value with no encoding, whether it is null or of an
                        // unsupported type.
                        writer.Write(bytes == null ? -1 : bytes.Length);
                        writer.Write(bytes ?? new byte[0]);
                    }
                    // A zero int closes each row.
                    writer.Write(0);
                }
            }
        }

        private static byte[] Encode(object value)
        {
            switch (value)
            {
                case string s: return ByteConverter.ToByteArray(s);
                case int i: return ByteConverter.ToByteArray(i);
                case long l: return ByteConverter.ToByteArray(l);
                case byte b: return ByteConverter.ToByteArray(b);
                case DateTime d: return ByteConverter.ToByteArray(d);
                // Types not listed, such as short or double, fall here and are written as null.
                default: return null;
            }
        }
    }
}
