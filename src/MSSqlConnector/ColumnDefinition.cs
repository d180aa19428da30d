using System;

namespace MSSqlConnector
{
    /// <summary>
    /// A DLib column and the SQL Server column it is exported to
    /// </summary>
    public class ColumnDefinition
    {
        public ColumnDefinition(string dlibColumnName, TypeCode dlibColumnType)
        {
            DLibColumnName = dlibColumnName;
            DLibColumnType = dlibColumnType;
            SqlColumnName = dlibColumnName.Replace(' ', '_');
        }

        public string DLibColumnName { get; private set; }
        public string SqlColumnName { get; private set; }
        public TypeCode DLibColumnType { get; private set; }

        /// <summary>
        /// The SQL Server type of the column, or null for a type that cannot be exported
        /// </summary>
        public string SqlType
        {
            get
            {
                switch (DLibColumnType)
                {
                    case TypeCode.Byte:
                        return "tinyint";
                    case TypeCode.Int16:
                        return "smallint";
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                        return "int";
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                        return "bigint";
                    case TypeCode.Double:
                        return "float";
                    case TypeCode.DateTime:
                        return "datetime";
                    case TypeCode.String:
                        return "nvarchar(4000)";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// The .NET type of the column's values in a System.Data.DataTable, as the exporter casts them
        /// </summary>
        public Type DataType
        {
            get
            {
                switch (SqlType)
                {
                    case "tinyint":
                    case "smallint":
                        return typeof(short);
                    case "int":
                        return typeof(int);
                    case "bigint":
                        return typeof(long);
                    case "float":
                        return typeof(double);
                    case "datetime":
                        return typeof(DateTime);
                    default:
                        return typeof(string);
                }
            }
        }
    }
}
