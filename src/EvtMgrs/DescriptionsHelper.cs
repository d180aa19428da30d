using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DLib.v2;

namespace EvtMgrs
{
    /// <summary>
    /// Event descriptions: a cache of the descriptions table and the description text of an event
    /// </summary>
    public static class DescriptionsHelper
    {
        /// <summary>
        /// A row of the descriptions table
        /// </summary>
        public class DescriptionInfo
        {
            public string Description { get; set; }
            public string OSVersion { get; set; }
        }

        /// <summary>
        /// Reads into the cache, by description id, the rows the descriptions table got since lastCount
        /// </summary>
        public static void UpdateDescriptionCache(ref Dictionary<int, DescriptionInfo> cache, DTable table, ref long lastCount)
        {
            foreach (DRow row in table.GetRows(table.GetPseudoRowsByIds(table.GetRowIds(lastCount, table.RowCount))))
            {
                DataRow values = row.ToDataRow();
                DescriptionInfo info = new DescriptionInfo();
                info.Description = Convert.ToString(values.GetValue("description"));
                info.OSVersion = Convert.ToString(values.GetValue("os version"));
                cache[(int)values.GetValue("description id")] = info;
            }
            lastCount = table.RowCount;
        }

        /// <summary>
        /// The description text with %1, %2, ... replaced by the event's field 00, field 01, ...
        /// </summary>
        public static string FormatDescription(string description, string osVersion, DataRow row)
        {
            return Regex.Replace(description, @"%(\d+)", m =>
            {
                DataValue value = row.GetValue(string.Format("field {0:00}", int.Parse(m.Groups[1].Value) - 1));
                return value == null ? m.Value : value.ToString();
            });
        }
    }
}
