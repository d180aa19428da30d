/*
 * Describes a v2 table's columns: their order, names and TypeCodes, the count of fixed ones, and a
 * case-insensitive name-to-number map kept in step by AddColumn. CreateStandard builds the fixed
 * schema of a new table from a built-in list, and Save and Load write and read the schema as a
 * text file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DLib.v2
{
    /// <summary>
    /// The schema of a table: its fixed columns and the dynamic columns its rows were given
    /// </summary>
    public class DTableInfo
    {
        /// <summary>
        /// Each entry is "name:TypeCode"; an entry without a colon is a String column.
        /// </summary>
        private static readonly string[] EventsColumns =
        {
            "date:DateTime", "time:DateTime", "log format", "log name", "monitored machine", "computer", "source device",
            "event id:Int32", "description id:Int32", "os version", "importance:Int32", "in work hours:Int32", "isadmin:Byte",
            "user sid", "action", "severity:Int32", "facility:Int32", "snmp version:Int32", "trap data",
            "session id:Int64", "entry id:Int64", "statement id:Int64", "return code:Int64", "session cpu:Int64",
            "proxy session id:Int64", "instance number:Int64", "scn:Int64", "dbid:Int64", "logoff lread:Int64",
            "logoff pread:Int64", "logoff lwrite:Int64", "duration:Int64", "database id:Int64", "transaction id:Int64"
        };

        private static readonly string[] DescriptionsColumns =
        {
            "description id:Int32", "event id:Int32", "description", "source hash", "template", "flags:Int32", "os version"
        };

        private readonly Dictionary<string, short> m_colNumbers = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase);

        public DTableInfo(string name)
        {
            Name = name;
            Columns = new DColumns();
        }

        public string Name { get; private set; }
        public DColumns Columns { get; private set; }

        public int NumFixedCols
        {
            get { return Columns.NumFixed; }
        }

        public bool HasCol(string name)
        {
            return m_colNumbers.ContainsKey(name);
        }

        public short GetColNoByName(string name)
        {
            short colNo;
            // Returns -1 for an unknown name, which callers must check before using the number as
            // an index.
            return m_colNumbers.TryGetValue(name, out colNo) ? colNo : (short)-1;
        }

        public TypeCode GetColumnType(short colNo)
        {
            return Columns[colNo].Type;
        }

        internal short AddColumn(string name, TypeCode type)
        {
            Columns.Add(new DColInfo(name, type));
            // A repeated name appends another column, and the map then points only at the newest
            // one.
            m_colNumbers[name] = (short)(Columns.Count - 1);
            return (short)(Columns.Count - 1);
        }

        /// <summary>
        /// The schema of a standard table of a new database
        /// </summary>
        internal static DTableInfo CreateStandard(string name)
        {
            DTableInfo info = new DTableInfo(name);
            // Only the exact, case-sensitive name "events" gets the events columns; any other name
            // gets the description columns.
            foreach (string column in name == "events" ? EventsColumns : DescriptionsColumns)
            {
                string[] parts = column.Split(':');
                // "event id:Int32" becomes column "event id" of TypeCode.Int32, and "computer"
                // becomes a String column.
                info.AddColumn(parts[0], parts.Length > 1 ? (TypeCode)Enum.Parse(typeof(TypeCode), parts[1]) : TypeCode.String);
            }
            // Every built-in column is fixed.
            info.Columns.NumFixed = info.Columns.Count;
            return info;
        }

        internal void Save(string file)
        {
            // The first line is the fixed count, then one line per column holding the name, a tab
            // and the TypeCode name, as in "event id" tab "Int32"; Load reads the same layout.
            List<string> lines = new List<string> { NumFixedCols.ToString() };
            foreach (DColInfo col in Columns)
                lines.Add(col.Name + "\t" + col.Type);
            File.WriteAllLines(file, lines);
        }

        internal static DTableInfo Load(string name, string file)
        {
            string[] lines = File.ReadAllLines(file);
            DTableInfo info = new DTableInfo(name);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split('\t');
                info.AddColumn(parts[0], (TypeCode)Enum.Parse(typeof(TypeCode), parts[1]));
            }
            // This is set after the columns are added; for an empty file the loop does nothing and
            // lines[0] throws here.
            info.Columns.NumFixed = int.Parse(lines[0]);
            return info;
        }
    }
}
