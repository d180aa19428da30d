/*
 * Declares the enums a filter line draws its choices from and the FilterLine data class that uses
 * them. FilterLine does no checking of its own: counts may be any int and strings or the list may
 * be null. A line built with the parameterless constructor has every enum at its first member
 * (AND, NULL, EQ, TYPE_STRING, NEUTRAL) and every reference null.
 */
using System.Collections.Generic;

namespace selmcrmi.FilteringConfig
{
    public enum LineLinkOperator { AND, OR }

    public enum SubFieldType { NULL }

    public enum FieldOperator { EQ, LINT, OLDER, NEWER }

    public enum FieldType { TYPE_STRING, TYPE_NUMBER, TYPE_TIME, TYPE_DATE }

    public enum TimeInterval { NEUTRAL, TODAY, YESTERDAY, LAST_SEVEN_DAYS, LAST_30_DAYS, THIS_MONTH, LAST_MONTH }

    /// <summary>
    /// One line of a filter: brackets, negation, the link to the next line and a condition on a field
    /// </summary>
    public class FilterLine
    {
        public FilterLine()
        {
        }

        /// <summary>
        /// Copies every property one by one. ListValue is a reference, so both lines share the same
        /// List, and adding or removing items through one shows in the other.
        /// </summary>
        public FilterLine(FilterLine other)
        {
            OpenedBracketsCount = other.OpenedBracketsCount;
            ClosedBracketsCount = other.ClosedBracketsCount;
            NegateResult = other.NegateResult;
            LineLinkOperator = other.LineLinkOperator;
            DisplayValue = other.DisplayValue;
            FieldName = other.FieldName;
            DisplayName = other.DisplayName;
            SubFieldName = other.SubFieldName;
            SubFieldType = other.SubFieldType;
            FieldOperator = other.FieldOperator;
            FieldType = other.FieldType;
            IntervalValue = other.IntervalValue;
            ListValue = other.ListValue;
            StringValue = other.StringValue;
        }

        public int OpenedBracketsCount { get; set; }
        public int ClosedBracketsCount { get; set; }
        public bool NegateResult { get; set; }
        public LineLinkOperator LineLinkOperator { get; set; }
        public string DisplayValue { get; set; }
        public string FieldName { get; set; }
        public string DisplayName { get; set; }
        public string SubFieldName { get; set; }
        public SubFieldType SubFieldType { get; set; }
        public FieldOperator FieldOperator { get; set; }
        public FieldType FieldType { get; set; }
        public TimeInterval IntervalValue { get; set; }
        public List<string> ListValue { get; set; }
        public string StringValue { get; set; }
    }
}
