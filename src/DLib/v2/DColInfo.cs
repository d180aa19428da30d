using System;
using System.Collections.Generic;

namespace DLib.v2
{
    public class DColInfo
    {
        public DColInfo()
        {
        }

        public DColInfo(string name, TypeCode type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; set; }
        public TypeCode Type { get; set; }
        public string SubType { get; set; }
    }

    /// <summary>
    /// The columns of a table: the fixed ones first, then the dynamic ones
    /// </summary>
    public class DColumns : List<DColInfo>
    {
        internal int NumFixed { get; set; }

        public List<DColInfo> StandardColumns
        {
            get { return GetRange(0, NumFixed); }
        }
    }
}
