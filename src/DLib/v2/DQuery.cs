using System.Collections.Generic;
using DLib.v2.Filter;
using selmcrmi.FilteringConfig;

namespace DLib.v2
{
    /// <summary>
    /// A query on a table: its filter (null or empty selects every row)
    /// </summary>
    public class DQuery
    {
        public DQuery(DTable table, List<FilterLine> filter, object sorter, EvaluationPolicy policy, QueryCompileMode mode)
        {
            Table = table;
            Filter = filter;
        }

        public DTable Table { get; private set; }
        public List<FilterLine> Filter { get; private set; }
    }
}
