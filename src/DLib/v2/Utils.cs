/*
 * Helpers for v2 tables: XML deserialization, creating new rows, packing rows into one binary
 * buffer and back, and gzip compression of byte arrays. PackRows turns each DRow into a DataRow
 * first, so the packed form carries column names and types rather than column numbers, and
 * UnpackDataRows rebuilds DataRows from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

namespace DLib.v2
{
    public static class Utils
    {
        public static T ObjectFromXMLStr<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static List<DRow> CreateNRows(int count, DTable table, DTableInfo info, int numFixedCols)
        {
            List<DRow> rows = new List<DRow>(count);
            // Each row comes from table.NewRow; a count of 0 gives an empty list, and a negative
            // one makes the List constructor throw.
            for (int i = 0; i < count; i++)
                rows.Add(table.NewRow());
            return rows;
        }

        /// <summary>
        /// Packs rows for DTable.InsertPacked
        /// </summary>
        public static byte[] PackRows(List<DRow> rows)
        {
            // ToDataRow drops null values, which PackDataRows needs because it reads each value's
            // Bytes.Length.
            return PackDataRows(rows.ConvertAll(r => r.ToDataRow()));
        }

        /// <summary>
        /// Writes each row's column names, type codes and values
        /// </summary>
        public static byte[] PackDataRows(List<DataRow> rows)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(memory);
                // Layout: an Int32 row count, then for each row an Int32 column count and, for
                // each column, the length-prefixed name, a type byte, an Int32 byte count and the
                // bytes.
                writer.Write(rows.Count);
                List<string> columns = null;
                List<DataValue> values = null;
                foreach (DataRow row in rows)
                {
                    row.GetColumnsAndValues(ref columns, ref values);
                    writer.Write(columns.Count);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        writer.Write(columns[i]);
                        writer.Write((byte)values[i].Type);
                        writer.Write(values[i].Bytes.Length);
                        writer.Write(values[i].Bytes);
                    }
                }
                writer.Flush();
                return memory.ToArray();
            }
        }

        public static List<DataRow> UnpackDataRows(byte[] packed)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(packed));
            int count = reader.ReadInt32();
            List<DataRow> rows = new List<DataRow>(count);
            for (int r = 0; r < count; r++)
            {
                DataRow row = new DataRow();
                int columns = reader.ReadInt32();
                for (int i = 0; i < columns; i++)
                {
                    string name = reader.ReadString();
                    TypeCode type = (TypeCode)reader.ReadByte();
                    // A column name repeated within a row keeps one entry with the later value, as
                    // DataRow.Add does.
                    row.Add(name, new DataValue(type, reader.ReadBytes(reader.ReadInt32())));
                }
                rows.Add(row);
            }
            return rows;
        }

        public static byte[] CompressObj(byte[] data)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(memory, CompressionMode.Compress))
                {
                    // The GZipStream is closed before ToArray so that its final block and footer
                    // reach the MemoryStream.
                    zip.Write(data, 0, data.Length);
                }
                return memory.ToArray();
            }
        }

        public static T UncompressObj<T>(byte[] data)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream memory = new MemoryStream())
            {
                zip.CopyTo(memory);
                // The decompressed bytes are cast through object, so T has to be byte[] or object.
                return (T)(object)memory.ToArray();
            }
        }
    }
}
