/*
 * Turns a row's filter lines into a token list: brackets become "(" and ")", each line's result
 * becomes a bool, and each link operator between lines is added as is. The list is then read by a
 * recursive descent parser: ParseOr calls ParseAnd, which calls ParseOperand, which goes back to
 * ParseOr inside brackets. The tokens and the read position are fields rebuilt by every IsMatch
 * call. So Initialize must come first, and the parse methods only work inside IsMatch. Bracket
 * counts that do not balance are tolerated rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DLib.v2;
using selmcrmi;
using selmcrmi.FilteringConfig;

namespace Filtering
{
    /// <summary>
    /// Evaluates filter lines on rows: brackets, AND/OR links (AND binds tighter; a line's link joins it to the
    /// next line) and negation. A line on a column the table does not have is passed over; a row with no value
    /// in a filtered column does not match.
    /// </summary>
    public class FilterEvaluator
    {
        private readonly DTable m_table;
        private List<FilterLine> m_lines = new List<FilterLine>();
        private List<object> m_tokens;
        private int m_pos;

        public FilterEvaluator(DTable table)
        {
            m_table = table;
        }

        public void Initialize(List<FilterLine> lines)
        {
            m_lines = lines ?? new List<FilterLine>();
        }

        public bool IsMatch(DataRow row)
        {
            // No lines means no filter, so every row matches.
            if (m_lines.Count == 0)
                return true;

            m_tokens = new List<object>();
            for (int i = 0; i < m_lines.Count; i++)
            {
                FilterLine line = m_lines[i];
                for (int b = 0; b < line.OpenedBracketsCount; b++)
                    m_tokens.Add("(");
                m_tokens.Add(EvaluateLine(line, row));
                for (int b = 0; b < line.ClosedBracketsCount; b++)
                    m_tokens.Add(")");
                // The last line's link operator has nothing to join, so it is left out.
                if (i < m_lines.Count - 1)
                    m_tokens.Add(line.LineLinkOperator);
            }
            m_pos = 0;
            return ParseOr();
        }

        private bool ParseOr()
        {
            bool result = ParseAnd();
            while (m_pos < m_tokens.Count && LineLinkOperator.OR.Equals(m_tokens[m_pos]))
            {
                m_pos++;
                // The non-short-circuit | makes sure the right operand is always parsed and m_pos
                // moves past it. With ||, a true left side would leave the rest of the tokens
                // unread.
                result = ParseAnd() | result;
            }
            return result;
        }

        private bool ParseAnd()
        {
            bool result = ParseOperand();
            while (m_pos < m_tokens.Count && LineLinkOperator.AND.Equals(m_tokens[m_pos]))
            {
                m_pos++;
                result = ParseOperand() & result;
            }
            return result;
        }

        private bool ParseOperand()
        {
            if (m_pos < m_tokens.Count && "(".Equals(m_tokens[m_pos]))
            {
                m_pos++;
                bool inner = ParseOr();
                // A missing ")" is tolerated; the bracket then simply ends at the end of the
                // tokens.
                if (m_pos < m_tokens.Count && ")".Equals(m_tokens[m_pos]))
                    m_pos++;
                return inner;
            }

            // A token that is not a bool, such as an operator where an operand belongs, counts as
            // false and is still consumed.
            bool value = m_pos < m_tokens.Count && m_tokens[m_pos] is bool && (bool)m_tokens[m_pos];
            m_pos++;
            // Skips stray ")" tokens. In [true, ")", AND, false] the ")" has no "(" before it, so
            // it is passed over and the AND still applies.
            while (m_pos < m_tokens.Count && ")".Equals(m_tokens[m_pos]) && !ClosesOpenBracket())
                m_pos++;
            return value;
        }

        private bool ClosesOpenBracket()
        {
            int depth = 0;
            for (int i = 0; i < m_pos; i++)
            {
                if ("(".Equals(m_tokens[i])) depth++;
                else if (")".Equals(m_tokens[i])) depth--;
            }
            // Depth counts "(" minus ")" before the current position; above zero, an outer bracket
            // is still open for this ")".
            return depth > 0;
        }

        private bool EvaluateLine(FilterLine line, DataRow row)
        {
            // Returns true before negation is applied, so a line on a missing column never
            // excludes a row, even when it is negated.
            if (!m_table.Info.HasCol(line.FieldName))
                return true;

            DataValue value = row.GetValue(line.FieldName);
            // A null value fails even a negated line, because this return comes before
            // NegateResult is applied.
            if (value == null)
                return false;

            bool result;
            switch (line.FieldOperator)
            {
                case FieldOperator.OLDER:
                    result = ((DateTime)value).Date < ParseDate(line.StringValue);
                    break;
                case FieldOperator.NEWER:
                    result = ((DateTime)value).Date >= ParseDate(line.StringValue);
                    break;
                case FieldOperator.LINT:
                    result = IsInInterval(((DateTime)value).Date, line.IntervalValue);
                    break;
                default:
                    result = IsEqual(value, line);
                    break;
            }
            // Comparing against NegateResult with != means true flips the result and false keeps
            // it.
            return result != line.NegateResult;
        }

        private static bool IsEqual(DataValue value, FilterLine line)
        {
            double number;
            // Compares as numbers when the column is neither text nor date and the filter text
            // parses; filter "5.0" then matches a value of 5. Otherwise it compares the text
            // case-insensitively.
            if (value.Type != TypeCode.String && value.Type != TypeCode.DateTime
                && double.TryParse(line.StringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out number))
            {
                return (double)value == number;
            }
            return string.Equals(value.ToString(), line.StringValue, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime ParseDate(string text)
        {
            DateTime date;
            // Tries the short format first, then any invariant-culture date; DateTime.Parse throws
            // a FormatException when neither fits.
            if (!DateTime.TryParseExact(text, FormatUtils.DateFormatShort, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                date = DateTime.Parse(text, CultureInfo.InvariantCulture);
            return date.Date;
        }

        private static bool IsInInterval(DateTime date, TimeInterval interval)
        {
            DateTime today = DateTime.Today;
            switch (interval)
            {
                case TimeInterval.TODAY: return date == today;
                case TimeInterval.YESTERDAY: return date == today.AddDays(-1);
                // Covers today and the six days before it: on the 10th, the 4th through the 10th.
                case TimeInterval.LAST_SEVEN_DAYS: return date > today.AddDays(-7) && date <= today;
                case TimeInterval.LAST_30_DAYS: return date > today.AddDays(-30) && date <= today;
                case TimeInterval.THIS_MONTH: return date.Year == today.Year && date.Month == today.Month;
                // AddMonths(-1) carries the year, so in January this matches December of the
                // previous year.
                case TimeInterval.LAST_MONTH: return date.Year == today.AddMonths(-1).Year && date.Month == today.AddMonths(-1).Month;
                default: return true;
            }
        }
    }
}
