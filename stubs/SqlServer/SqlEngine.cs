// Stand-in for Microsoft SQL Server: the in-memory engine and its small SQL subset.
// CREATE TABLE, ALTER TABLE ... ADD, INSERT INTO ... VALUES, SELECT [TOP n] * | cols | COUNT(*) FROM t [WHERE c = v [AND ...]],
// INFORMATION_SCHEMA.TABLES, USE db, SET ... (ignored), GO.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStub
{
    internal enum SqlType
    {
        Int,
        BigInt,
        SmallInt,
        TinyInt,
        Bit,
        Float,
        DateTime,
        NVarChar
    }

    internal sealed class Column
    {
        public string Name;
        public SqlType Type;
        public int MaxLength = 4000;
        public bool Nullable = true;
    }

    internal sealed class Table
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    internal sealed class SqlFailure : Exception
    {
        public SqlFailure(int number, int errorClass, string message) : base(message)
        {
            Number = number;
            Class = errorClass;
        }

        public int Number { get; }
        public int Class { get; }
    }

    /// <summary>What one statement gave: a result set, a row count, a database change or an error.</summary>
    internal sealed class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public long RowCount = -1;
        public int Command;
        public string NewDatabase;
        public string OldDatabase;
        public SqlFailure Error;
    }

    internal enum TokenKind
    {
        Word,
        Identifier,
        String,
        Number,
        Symbol,
        End
    }

    internal sealed class Token
    {
        public TokenKind Kind;
        public string Text;
        public bool LineStart;
    }

    internal sealed class SqlEngine
    {
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd", "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm:ss", "yyyyMMdd"
        };

        private readonly Dictionary<string, Dictionary<string, Table>> databases = new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase);
        private List<Token> tokens;
        private int index;
        private Session session;

        public Dictionary<string, Table> GetDatabase(string name)
        {
            Dictionary<string, Table> database;
            if (!databases.TryGetValue(name, out database))
            {
                database = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
                databases[name] = database;
            }
            return database;
        }

        /// <summary>Runs the statements of a batch in order, stopping after the first error.</summary>
        public List<StatementResult> ExecuteBatch(Session batchSession, string sql)
        {
            List<StatementResult> results = new List<StatementResult>();
            lock (this)
            {
                session = batchSession;
                try
                {
                    tokens = Tokenize(sql);
                    index = 0;
                    // Each statement runs as soon as it is parsed, so earlier statements take
                    // effect before a later syntax error. SQL Server instead compiles the whole
                    // batch first and runs none of it when a syntax error is found.
                    while (Peek.Kind != TokenKind.End)
                    {
                        // GO is skipped wherever it appears. SQL Server itself rejects GO, because
                        // only client tools treat it as a batch separator.
                        if (IsSymbol(";") || IsWord("GO"))
                        {
                            index++;
                            continue;
                        }
                        results.Add(ExecuteStatement());
                    }
                }
                catch (SqlFailure failure)
                {
                    // Any error here ends the rest of the batch. SQL Server goes on with the next
                    // statement after statement-level errors, such as inserting NULL into a NOT
                    // NULL column.
                    results.Add(new StatementResult { Error = failure });
                }
            }
            return results;
        }

        private StatementResult ExecuteStatement()
        {
            Token first = Peek;
            if (IsWord("CREATE"))
            {
                return CreateTable();
            }
            if (IsWord("ALTER"))
            {
                return AlterTable();
            }
            if (IsWord("INSERT"))
            {
                return Insert();
            }
            if (IsWord("SELECT"))
            {
                return Select();
            }
            if (IsWord("USE"))
            {
                index++;
                string name = Name();
                StatementResult result = new StatementResult { OldDatabase = session.Database, NewDatabase = name };
                // An unknown database is created on the spot, and DatabaseOf does the same for
                // three-part names. SQL Server instead fails because the database does not exist.
                GetDatabase(name);
                session.Database = name;
                return result;
            }
            if (IsWord("SET"))
            {
                // Every SET option is skipped without effect. In SQL Server, options such as
                // NOCOUNT change how later statements behave.
                index++;
                while (Peek.Kind != TokenKind.End && !IsSymbol(";") && !Peek.LineStart)
                {
                    index++;
                }
                return new StatementResult();
            }
            throw SyntaxError(first);
        }

        private StatementResult CreateTable()
        {
            index++;
            ExpectWord("TABLE");
            List<string> parts = ObjectName();
            Dictionary<string, Table> database = DatabaseOf(parts);
            string name = parts[parts.Count - 1];
            if (database.ContainsKey(name))
            {
                throw new SqlFailure(2714, 16, "There is already an object named '" + name + "' in the database.");
            }
            Table table = new Table { Name = name };
            ExpectSymbol("(");
            do
            {
                AddColumn(table, ColumnDefinition());
            }
            while (AcceptSymbol(","));
            ExpectSymbol(")");
            database[name] = table;
            return new StatementResult();
        }

        private StatementResult AlterTable()
        {
            index++;
            ExpectWord("TABLE");
            Table table = FindTable(ObjectName());
            ExpectWord("ADD");
            List<Column> added = new List<Column>();
            do
            {
                AcceptWord("ADD");
                added.Add(ColumnDefinition());
            }
            while (AcceptSymbol(","));
            foreach (Column column in added)
            {
                if (!column.Nullable && table.Rows.Count > 0)
                {
                    throw new SqlFailure(4901, 16, "ALTER TABLE only allows columns to be added that can contain nulls. Column '" + column.Name + "' cannot be added to non-empty table '" + table.Name + "'.");
                }
                AddColumn(table, column);
            }
            for (int i = 0; i < table.Rows.Count; i++)
            {
                object[] row = new object[table.Columns.Count];
                Array.Copy(table.Rows[i], row, table.Rows[i].Length);
                table.Rows[i] = row;
            }
            return new StatementResult();
        }

        private static void AddColumn(Table table, Column column)
        {
            if (table.Columns.Any(c => string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SqlFailure(2705, 16, "Column names in each table must be unique. Column name '" + column.Name + "' in table '" + table.Name + "' is specified more than once.");
            }
            table.Columns.Add(column);
        }

        private Column ColumnDefinition()
        {
            Column column = new Column { Name = Name() };
            Token typeToken = Next();
            string type = typeToken.Text.ToLowerInvariant();
            int length = 1;
            if (AcceptSymbol("("))
            {
                // MAX and any length above 4000 both become 4000 characters. SQL Server allows
                // varchar up to 8000 and MAX up to 2 GB, and it rejects nvarchar lengths above
                // 4000 instead of clamping them.
                length = AcceptWord("MAX") ? 4000 : (int)Math.Min(4000, long.Parse(Expect(TokenKind.Number).Text, CultureInfo.InvariantCulture));
                if (AcceptSymbol(","))
                {
                    Expect(TokenKind.Number);
                }
                ExpectSymbol(")");
            }
            else if (type == "ntext" || type == "text")
            {
                length = 4000;
            }
            switch (type)
            {
                case "int": column.Type = SqlType.Int; break;
                case "bigint": column.Type = SqlType.BigInt; break;
                case "smallint": column.Type = SqlType.SmallInt; break;
                case "tinyint": column.Type = SqlType.TinyInt; break;
                case "bit": column.Type = SqlType.Bit; break;
                case "float": case "real": column.Type = SqlType.Float; break;
                // All three types keep the full DateTime value here. SQL Server's date drops the
                // time part, and datetime rounds to about 3 ms.
                case "datetime": case "datetime2": case "date": column.Type = SqlType.DateTime; break;
                // char and nchar values are stored without padding to their length, unlike SQL
                // Server. SqlEquals trims trailing spaces so comparisons still come out the same.
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text":
                    column.Type = SqlType.NVarChar;
                    column.MaxLength = length;
                    break;
                default:
                    throw new SqlFailure(2715, 16, "Column, parameter, or variable #1: Cannot find data type " + typeToken.Text + ".");
            }
            if (AcceptWord("NOT"))
            {
                ExpectWord("NULL");
                column.Nullable = false;
            }
            else
            {
                AcceptWord("NULL");
            }
            return column;
        }

        private StatementResult Insert()
        {
            index++;
            AcceptWord("INTO");
            Table table = FindTable(ObjectName());
            List<int> targets = new List<int>();
            if (AcceptSymbol("("))
            {
                do
                {
                    targets.Add(ColumnIndex(table, Name()));
                }
                while (AcceptSymbol(","));
                ExpectSymbol(")");
            }
            else
            {
                targets.AddRange(Enumerable.Range(0, table.Columns.Count));
            }
            ExpectWord("VALUES");
            List<object[]> newRows = new List<object[]>();
            do
            {
                ExpectSymbol("(");
                List<object> values = new List<object>();
                do
                {
                    values.Add(Literal());
                }
                while (AcceptSymbol(","));
                ExpectSymbol(")");
                if (values.Count != targets.Count)
                {
                    throw new SqlFailure(213, 16, "Column name or number of supplied values does not match table definition.");
                }
                object[] row = new object[table.Columns.Count];
                for (int i = 0; i < targets.Count; i++)
                {
                    row[targets[i]] = values[i];
                }
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = ConvertValue(row[i], table.Columns[i], table.Name);
                }
                newRows.Add(row);
            }
            while (AcceptSymbol(","));
            table.Rows.AddRange(newRows);
            return new StatementResult { RowCount = newRows.Count, Command = 0xC3 };
        }

        private StatementResult Select()
        {
            index++;
            int top = -1;
            if (AcceptWord("TOP"))
            {
                bool parenthesized = AcceptSymbol("(");
                top = int.Parse(Expect(TokenKind.Number).Text, CultureInfo.InvariantCulture);
                if (parenthesized)
                {
                    ExpectSymbol(")");
                }
            }
            bool count = false;
            List<string> names = null;
            if (AcceptSymbol("*"))
            {
            }
            else if (IsWord("COUNT") && tokens[index + 1].Text == "(")
            {
                index += 2;
                ExpectSymbol("*");
                ExpectSymbol(")");
                count = true;
            }
            else
            {
                names = new List<string>();
                do
                {
                    List<string> parts = ObjectName();
                    names.Add(parts[parts.Count - 1]);
                }
                while (AcceptSymbol(","));
            }
            ExpectWord("FROM");
            Table table = FindTable(ObjectName());
            IEnumerable<object[]> rows = table.Rows;
            if (AcceptWord("WHERE"))
            {
                do
                {
                    int column = ColumnIndex(table, Name());
                    ExpectSymbol("=");
                    object value = ConvertValue(Literal(), new Column { Type = table.Columns[column].Type, MaxLength = int.MaxValue }, table.Name);
                    rows = rows.Where(row => SqlEquals(row[column], value)).ToList();
                }
                while (AcceptWord("AND"));
            }
            if (count)
            {
                List<Column> countColumns = new List<Column> { new Column { Name = string.Empty, Type = SqlType.Int } };
                return new StatementResult { Columns = countColumns, Rows = new List<object[]> { new object[] { rows.Count() } }, RowCount = 1, Command = 0xC1 };
            }
            if (top >= 0)
            {
                rows = rows.Take(top);
            }
            List<object[]> selected = rows.ToList();
            List<Column> columns = table.Columns;
            if (names != null)
            {
                int[] indexes = names.Select(n => ColumnIndex(table, n)).ToArray();
                columns = indexes.Select(i => table.Columns[i]).ToList();
                selected = selected.Select(row => indexes.Select(i => row[i]).ToArray()).ToList();
            }
            return new StatementResult { Columns = new List<Column>(columns), Rows = selected, RowCount = selected.Count, Command = 0xC1 };
        }

        private static bool SqlEquals(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            if (left is string)
            {
                return string.Equals(((string)left).TrimEnd(), ((string)right).TrimEnd(), StringComparison.OrdinalIgnoreCase);
            }
            return left.Equals(right);
        }

        private Dictionary<string, Table> DatabaseOf(List<string> parts)
        {
            return GetDatabase(parts.Count >= 3 ? parts[parts.Count - 3] : session.Database);
        }

        private Table FindTable(List<string> parts)
        {
            string name = parts[parts.Count - 1];
            Dictionary<string, Table> database = DatabaseOf(parts);
            if (parts.Count >= 2 && string.Equals(parts[parts.Count - 2], "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) && string.Equals(name, "TABLES", StringComparison.OrdinalIgnoreCase))
            {
                Table tables = new Table { Name = "TABLES" };
                foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
                {
                    tables.Columns.Add(new Column { Name = column, Type = SqlType.NVarChar, MaxLength = 128 });
                }
                string catalog = parts.Count >= 3 ? parts[parts.Count - 3] : session.Database;
                // Every table is listed under schema dbo and sorted by name. SQL Server's view
                // also lists views and gives no fixed order without ORDER BY.
                foreach (Table table in database.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                {
                    tables.Rows.Add(new object[] { catalog, "dbo", table.Name, "BASE TABLE" });
                }
                return tables;
            }
            Table found;
            if (!database.TryGetValue(name, out found))
            {
                throw new SqlFailure(208, 16, "Invalid object name '" + string.Join(".", parts) + "'.");
            }
            return found;
        }

        private static int ColumnIndex(Table table, string name)
        {
            int position = table.Columns.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (position < 0)
            {
                throw new SqlFailure(207, 16, "Invalid column name '" + name + "'.");
            }
            return position;
        }

        /// <summary>Converts a literal (null, string, long or double) to the column's type.</summary>
        private static object ConvertValue(object value, Column column, string tableName)
        {
            if (value == null)
            {
                if (!column.Nullable)
                {
                    throw new SqlFailure(515, 16, "Cannot insert the value NULL into column '" + column.Name + "', table '" + tableName + "'; column does not allow nulls. INSERT fails.");
                }
                return null;
            }
            string text = value as string;
            switch (column.Type)
            {
                case SqlType.NVarChar:
                    text = text ?? Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (text.Length > column.MaxLength)
                    {
                        throw new SqlFailure(8152, 16, "String or binary data would be truncated.");
                    }
                    return text;
                case SqlType.DateTime:
                    DateTime date;
                    // A number literal for a date column fails here with 241. SQL Server instead
                    // converts an int to datetime as a count of days.
                    if (text != null && (DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)))
                    {
                        return date;
                    }
                    throw new SqlFailure(241, 16, "Conversion failed when converting date and/or time from character string.");
                case SqlType.Float:
                    double real;
                    if (text == null)
                    {
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    }
                    if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out real))
                    {
                        return real;
                    }
                    throw new SqlFailure(8114, 16, "Error converting data type varchar to float.");
                case SqlType.Bit:
                    if (text == null)
                    {
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
                    }
                    switch (text.Trim().ToLowerInvariant())
                    {
                        case "1": case "true": return true;
                        case "0": case "false": return false;
                    }
                    throw new SqlFailure(245, 16, "Conversion failed when converting the varchar value '" + text + "' to data type bit.");
                default:
                    long number = value is double ? (long)Math.Truncate((double)value) : value is long ? (long)value : 0;
                    string typeName = column.Type.ToString().ToLowerInvariant();
                    if (text != null && !long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    {
                        throw new SqlFailure(245, 16, "Conversion failed when converting the varchar value '" + text + "' to data type " + typeName + ".");
                    }
                    long min = column.Type == SqlType.Int ? int.MinValue : column.Type == SqlType.SmallInt ? short.MinValue : column.Type == SqlType.TinyInt ? 0 : long.MinValue;
                    long max = column.Type == SqlType.Int ? int.MaxValue : column.Type == SqlType.SmallInt ? short.MaxValue : column.Type == SqlType.TinyInt ? 255 : long.MaxValue;
                    if (number < min || number > max)
                    {
                        throw new SqlFailure(220, 16, "Arithmetic overflow error for data type " + typeName + ", value = " + number + ".");
                    }
                    switch (column.Type)
                    {
                        case SqlType.Int: return (int)number;
                        case SqlType.SmallInt: return (short)number;
                        case SqlType.TinyInt: return (byte)number;
                        default: return number;
                    }
            }
        }

        // ---- parsing helpers ----

        private Token Peek
        {
            get { return tokens[index]; }
        }

        private Token Next()
        {
            Token token = tokens[index];
            if (token.Kind == TokenKind.End)
            {
                throw SyntaxError(token);
            }
            index++;
            return token;
        }

        private bool IsWord(string word)
        {
            return Peek.Kind == TokenKind.Word && string.Equals(Peek.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSymbol(string symbol)
        {
            return Peek.Kind == TokenKind.Symbol && Peek.Text == symbol;
        }

        private bool AcceptWord(string word)
        {
            bool found = IsWord(word);
            index += found ? 1 : 0;
            return found;
        }

        private bool AcceptSymbol(string symbol)
        {
            bool found = IsSymbol(symbol);
            index += found ? 1 : 0;
            return found;
        }

        private void ExpectWord(string word)
        {
            if (!AcceptWord(word))
            {
                throw SyntaxError(Peek);
            }
        }

        private void ExpectSymbol(string symbol)
        {
            if (!AcceptSymbol(symbol))
            {
                throw SyntaxError(Peek);
            }
        }

        private Token Expect(TokenKind kind)
        {
            if (Peek.Kind != kind)
            {
                throw SyntaxError(Peek);
            }
            return Next();
        }

        private string Name()
        {
            if (Peek.Kind != TokenKind.Word && Peek.Kind != TokenKind.Identifier)
            {
                throw SyntaxError(Peek);
            }
            return Next().Text;
        }

        /// <summary>A name of up to three parts (database.schema.object); the schema is not checked.</summary>
        private List<string> ObjectName()
        {
            List<string> parts = new List<string> { Name() };
            while (AcceptSymbol("."))
            {
                parts.Add(Name());
            }
            return parts;
        }

        /// <summary>NULL, a string ('…' or N'…'), or a number (long, else double) with an optional sign.</summary>
        private object Literal()
        {
            if (AcceptWord("NULL"))
            {
                return null;
            }
            if (Peek.Kind == TokenKind.String)
            {
                return Next().Text;
            }
            string sign = IsSymbol("-") || IsSymbol("+") ? Next().Text : string.Empty;
            string text = sign + Expect(TokenKind.Number).Text;
            long integer;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
            {
                return integer;
            }
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private SqlFailure SyntaxError(Token token)
        {
            Token near = token;
            if (token.Kind == TokenKind.End && index > 0)
            {
                near = tokens[index - 1];
            }
            return new SqlFailure(102, 15, "Incorrect syntax near '" + near.Text + "'.");
        }

        private static List<Token> Tokenize(string sql)
        {
            List<Token> result = new List<Token>();
            int i = 0;
            bool lineStart = true;
            while (true)
            {
                while (i < sql.Length && (char.IsWhiteSpace(sql[i]) || string.CompareOrdinal(sql, i, "--", 0, 2) == 0 || string.CompareOrdinal(sql, i, "/*", 0, 2) == 0))
                {
                    if (sql[i] == '-')
                    {
                        while (i < sql.Length && sql[i] != '\n')
                        {
                            i++;
                        }
                    }
                    else if (sql[i] == '/')
                    {
                        int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                        i = end < 0 ? sql.Length : end + 2;
                    }
                    else
                    {
                        lineStart |= sql[i] == '\n';
                        i++;
                    }
                }
                Token token = new Token { LineStart = lineStart };
                lineStart = false;
                result.Add(token);
                if (i >= sql.Length)
                {
                    token.Kind = TokenKind.End;
                    token.Text = string.Empty;
                    return result;
                }
                char c = sql[i];
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    i += c == '\'' ? 1 : 2;
                    token.Kind = TokenKind.String;
                    token.Text = Quoted(sql, ref i, '\'');
                }
                else if (c == '[' || c == '"')
                {
                    i++;
                    token.Kind = TokenKind.Identifier;
                    token.Text = Quoted(sql, ref i, c == '[' ? ']' : '"');
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    int start = i;
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.' || ((sql[i] == 'e' || sql[i] == 'E') && i + 1 < sql.Length) || ((sql[i] == '-' || sql[i] == '+') && (sql[i - 1] == 'e' || sql[i - 1] == 'E'))))
                    {
                        i++;
                    }
                    token.Kind = TokenKind.Number;
                    token.Text = sql.Substring(start, i - start);
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int start = i;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                    {
                        i++;
                    }
                    token.Kind = TokenKind.Word;
                    token.Text = sql.Substring(start, i - start);
                }
                else
                {
                    token.Kind = TokenKind.Symbol;
                    token.Text = c.ToString();
                    i++;
                }
            }
        }

        private static string Quoted(string sql, ref int i, char close)
        {
            StringBuilder text = new StringBuilder();
            while (true)
            {
                if (i >= sql.Length)
                {
                    throw new SqlFailure(105, 15, "Unclosed quotation mark after the character string '" + text + "'.");
                }
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        text.Append(close);
                        i += 2;
                        continue;
                    }
                    i++;
                    return text.ToString();
                }
                text.Append(sql[i++]);
            }
        }
    }
}
