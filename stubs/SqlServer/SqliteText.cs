// Stand-in for SQL Server: writes one T-SQL statement or expression, parsed by ScriptDom, as SQLite SQL. The text is the statement's own
// tokens, except for the parts below, which are written anew: names (quoted, without server, database, schema and table hints), variables
// (SQLite parameters), functions (SQLite's or the stand-in's tsql_* functions), TOP (LIMIT), FOR XML PATH('') (group_concat), + and -
// (tsql_add/tsql_sub, which join text or count dates as SQL Server does), comparisons of two expressions (tsql_cmp, by SQL Server's type
// precedence), INSERT without INTO, and UPDATE/DELETE with a FROM clause (by rowid).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs.SqlServer
{
    class SqliteText
    {
        static readonly HashSet<string> DateParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME" };
        static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "ifnull" }, { "LEN", "tsql_len" }, { "DATALENGTH", "tsql_len" }, { "SUBSTRING", "substr" }, { "CHARINDEX", "tsql_charindex" },
            { "PATINDEX", "tsql_patindex" }, { "STUFF", "tsql_stuff" }, { "REVERSE", "tsql_reverse" }, { "REPLICATE", "tsql_replicate" },
            { "SPACE", "tsql_space" }, { "ISNUMERIC", "tsql_isnumeric" }, { "ROUND", "tsql_round" }, { "FLOOR", "tsql_floor" },
            { "CEILING", "tsql_ceiling" }, { "POWER", "tsql_power" }, { "NEWID", "tsql_newid" }, { "GETDATE", "tsql_getdate" },
            { "SYSDATETIME", "tsql_getdate" }, { "CONCAT", "tsql_concat" }, { "ASCII", "unicode" }, { "UNICODE", "unicode" }, { "NCHAR", "char" },
            { "OBJECT_ID", "tsql_object_id" }, { "STRING_ESCAPE", "tsql_string_escape" },
        };

        readonly TSqlEngine engine;
        readonly Frame frame;
        readonly List<TSqlFragment> stack = new List<TSqlFragment>();
        Dictionary<int, List<TSqlFragment>> starts;
        IList<TSqlParserToken> tokens;

        /// <summary>The variables the text names, as SQLite parameters.</summary>
        public readonly HashSet<string> Variables = new HashSet<string>();
        /// <summary>Temporary tables that hold the rows of table functions for this statement; dropped after it.</summary>
        public readonly List<string> Scratch = new List<string>();

        public SqliteText(TSqlEngine engine, Frame frame)
        {
            this.engine = engine;
            this.frame = frame;
        }

        // [name], not "name": SQLite would take a "name" that names no column for a string.
        public static string Quote(string name) { return "[" + name.Replace("]", "]]") + "]"; }

        public string Write(TSqlFragment fragment)
        {
            if (fragment == null) return "";
            if (tokens != fragment.ScriptTokenStream)
            {
                tokens = fragment.ScriptTokenStream;
                starts = new Dictionary<int, List<TSqlFragment>>();
            }
            if (stack.Count == 0) fragment.Accept(new Collector(starts));
            var sb = new StringBuilder();
            Write(fragment, sb);
            return sb.ToString();
        }

        class Collector : TSqlFragmentVisitor
        {
            readonly Dictionary<int, List<TSqlFragment>> starts;
            public Collector(Dictionary<int, List<TSqlFragment>> starts) { this.starts = starts; }
            public override void Visit(TSqlFragment node)
            {
                if (!Special(node) || node.FirstTokenIndex < 0) return;
                List<TSqlFragment> list;
                if (!starts.TryGetValue(node.FirstTokenIndex, out list)) starts[node.FirstTokenIndex] = list = new List<TSqlFragment>();
                if (!list.Contains(node)) list.Add(node);
            }
        }

        static bool Special(TSqlFragment f)
        {
            return f is ColumnReferenceExpression || f is NamedTableReference || f is VariableTableReference || f is SchemaObjectFunctionTableReference
                || f is VariableReference || f is GlobalVariableExpression || f is FunctionCall || f is ConvertCall || f is CastCall || f is TryConvertCall
                || f is TryCastCall || f is ParameterlessCall || f is IIfCall || f is LeftFunctionCall || f is RightFunctionCall || f is QuerySpecification
                || f is SelectScalarExpression || f is QueryParenthesisExpression || f is ScalarSubquery || f is StringLiteral
                || f is BinaryExpression && (((BinaryExpression)f).BinaryExpressionType == BinaryExpressionType.Add || ((BinaryExpression)f).BinaryExpressionType == BinaryExpressionType.Subtract)
                || f is BooleanComparisonExpression || f is InsertSpecification || f is UpdateSpecification || f is DeleteSpecification
                || f is QueryDerivedTable || f is BinaryLiteral || f is OpenJsonTableReference || f is BinaryQueryExpression || f is ExistsPredicate;
        }

        void Write(TSqlFragment f, StringBuilder sb)
        {
            if (Special(f) && !stack.Contains(f))
            {
                stack.Add(f);
                try { sb.Append(Custom(f)); }
                finally { stack.Remove(f); }
                return;
            }
            Raw(f, sb);
        }

        // The fragment's own tokens, with each special fragment inside it written anew.
        void Raw(TSqlFragment f, StringBuilder sb)
        {
            stack.Add(f);
            try
            {
                for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++)
                {
                    List<TSqlFragment> candidates;
                    TSqlFragment inner = null;
                    if (starts.TryGetValue(i, out candidates))
                        foreach (TSqlFragment c in candidates)
                            if (c.LastTokenIndex <= f.LastTokenIndex && !stack.Contains(c) && (inner == null || c.LastTokenIndex > inner.LastTokenIndex)) inner = c;
                    if (inner != null)
                    {
                        sb.Append(' ');
                        Write(inner, sb);
                        sb.Append(' ');
                        i = inner.LastTokenIndex;
                        continue;
                    }
                    TSqlParserToken t = tokens[i];
                    switch (t.TokenType)
                    {
                        case TSqlTokenType.SingleLineComment: case TSqlTokenType.MultilineComment: sb.Append(' '); break;
                        case TSqlTokenType.QuotedIdentifier: sb.Append(Quote(Unquote(t.Text))); break;
                        case TSqlTokenType.UnicodeStringLiteral: sb.Append(t.Text.Substring(1)); break;
                        case TSqlTokenType.Variable: sb.Append(Variable(t.Text)); break;
                        case TSqlTokenType.Exists: break; // ExistsPredicate writes it (its fragment may start after it)
                        default: sb.Append(t.Text); break;
                    }
                }
            }
            finally { stack.Remove(f); }
        }

        static string Unquote(string s)
        {
            if (s.StartsWith("[")) return s.Substring(1, s.Length - 2).Replace("]]", "]");
            if (s.StartsWith("\"")) return s.Substring(1, s.Length - 2).Replace("\"\"", "\"");
            return s;
        }

        /// <summary>An inline table function's parameters, as the text of the arguments of its call.</summary>
        public Dictionary<string, string> Substitutes;

        string Variable(string name)
        {
            string key = name.ToLowerInvariant();
            string substitute;
            if (Substitutes != null && Substitutes.TryGetValue(key, out substitute)) return substitute;
            if (!frame.Has(key)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", true);
            Variables.Add(key);
            return key;
        }

        string Custom(TSqlFragment f)
        {
            var column = f as ColumnReferenceExpression;
            if (column != null) return Column(column);
            var named = f as NamedTableReference;
            if (named != null) return Table(named.SchemaObject) + Alias(named.Alias);
            var tableVariable = f as VariableTableReference;
            if (tableVariable != null) return Quote(frame.TableName(tableVariable.Variable.Name)) + Alias(tableVariable.Alias);
            var function = f as SchemaObjectFunctionTableReference;
            FunctionStatementBody inline = function == null ? null : engine.Function(function.SchemaObject.BaseIdentifier.Value);
            if (inline != null && inline.ReturnType is SelectFunctionReturnType)
            {
                // An inline table function is its SELECT, with the arguments in place of its parameters (they may name the outer query's columns).
                var body = new SqliteText(engine, frame) { Substitutes = new Dictionary<string, string>() };
                for (int k = 0; k < inline.Parameters.Count; k++)
                    body.Substitutes[inline.Parameters[k].VariableName.Value.ToLowerInvariant()] = k < function.Parameters.Count ? "(" + Write(function.Parameters[k]) + ")" : "NULL";
                SelectStatement select = ((SelectFunctionReturnType)inline.ReturnType).SelectStatement;
                string text = "(" + body.With(select.WithCtesAndXmlNamespaces) + body.Write(select.QueryExpression) + ")";
                Scratch.AddRange(body.Scratch);
                return text + Alias(function.Alias ?? function.SchemaObject.BaseIdentifier);
            }
            var exists = f as ExistsPredicate;
            if (exists != null) return "EXISTS (" + Write(exists.Subquery.QueryExpression) + ")";
            var json = f as OpenJsonTableReference;
            if (json != null) return "json_each(" + Write(json.Variable) + ")" + Alias(json.Alias);
            var union = f as BinaryQueryExpression;
            if (union != null) return Compound(union);
            if (function != null)
            {
                // The arguments are evaluated once by the engine when the text is written, and the
                // function's rows go into a scratch table. So the function is not run again for
                // each row of an outer query, as SQL Server does for a multi-statement function
                // under CROSS APPLY.
                string scratch = engine.TableFunction(function.SchemaObject.BaseIdentifier.Value, function.Parameters.Select(p => engine.Evaluate(p, frame)).ToList());
                Scratch.Add(scratch);
                return Quote(scratch) + Alias(function.Alias ?? function.SchemaObject.BaseIdentifier);
            }
            var variable = f as VariableReference;
            if (variable != null) return Variable(variable.Name);
            var global = f as GlobalVariableExpression;
            if (global != null) return TSqlEngine.Literal(engine.Global(global.Name));
            var literal = f as StringLiteral;
            if (literal != null) return "'" + literal.Value.Replace("'", "''") + "'";
            if (f is BinaryLiteral) return "X'" + ((BinaryLiteral)f).Value.Substring(2) + "'";
            var convert = f as ConvertCall;
            if (convert != null) return Convert(convert.DataType, convert.Parameter, convert.Style);
            var tryConvert = f as TryConvertCall;
            if (tryConvert != null) return Convert(tryConvert.DataType, tryConvert.Parameter, tryConvert.Style);
            var cast = f as CastCall;
            if (cast != null) return Convert(cast.DataType, cast.Parameter, null);
            var tryCast = f as TryCastCall;
            if (tryCast != null) return Convert(tryCast.DataType, tryCast.Parameter, null);
            var parameterless = f as ParameterlessCall;
            // Every parameterless call other than CURRENT_TIMESTAMP, such as USER, SESSION_USER or
            // SYSTEM_USER, is written as the fixed text 'dbo', where SQL Server returns the name
            // of the current user or login.
            if (parameterless != null) return parameterless.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? "tsql_getdate()" : "'dbo'";
            var iif = f as IIfCall;
            if (iif != null) return "(CASE WHEN " + Write(iif.Predicate) + " THEN " + Write(iif.ThenExpression) + " ELSE " + Write(iif.ElseExpression) + " END)";
            var left = f as LeftFunctionCall;
            if (left != null) return "substr(" + Write(left.Parameters[0]) + ", 1, " + Write(left.Parameters[1]) + ")";
            var right = f as RightFunctionCall;
            if (right != null) return "tsql_right(" + Write(right.Parameters[0]) + ", " + Write(right.Parameters[1]) + ")";
            var call = f as FunctionCall;
            if (call != null) return Function(call);
            var binary = f as BinaryExpression;
            if (binary != null)
                return (binary.BinaryExpressionType == BinaryExpressionType.Add ? "tsql_add(" : "tsql_sub(") + Write(binary.FirstExpression) + ", " + Write(binary.SecondExpression) + ")";
            var comparison = f as BooleanComparisonExpression;
            if (comparison != null) return Comparison(comparison);
            var spec = f as QuerySpecification;
            if (spec != null) return Query(spec);
            var element = f as SelectScalarExpression;
            if (element != null)
                return Write(element.Expression) + (element.ColumnName == null ? "" : " AS " + Quote(element.ColumnName.Value ?? element.ColumnName.Identifier.Value));
            var parenthesis = f as QueryParenthesisExpression;
            if (parenthesis != null) return "SELECT * FROM (" + Write(parenthesis.QueryExpression) + ")";
            var subquery = f as ScalarSubquery;
            if (subquery != null) return Subquery(subquery);
            var derived = f as QueryDerivedTable;
            if (derived != null)
            {
                string columns = derived.Columns.Count == 0 ? "" : "(" + string.Join(", ", derived.Columns.Select(c => Quote(c.Value))) + ")";
                if (columns.Length > 0) return "(WITH " + Quote("~d") + columns + " AS (" + Write(derived.QueryExpression) + ") SELECT * FROM " + Quote("~d") + ")" + Alias(derived.Alias);
                return "(" + Write(derived.QueryExpression) + ")" + Alias(derived.Alias);
            }
            var insert = f as InsertSpecification;
            if (insert != null) return Insert(insert);
            var update = f as UpdateSpecification;
            if (update != null) return Update(update);
            var delete = f as DeleteSpecification;
            if (delete != null) return Delete(delete);
            throw new InvalidOperationException(f.GetType().Name);
        }

        // SQLite takes no TOP (LIMIT) or ORDER BY in a member of a UNION, and orders a UNION by its result's names.
        string Compound(BinaryQueryExpression q)
        {
            string op = q.BinaryQueryExpressionType == BinaryQueryExpressionType.Union ? "UNION" : q.BinaryQueryExpressionType == BinaryQueryExpressionType.Except ? "EXCEPT" : "INTERSECT";
            Func<QueryExpression, string> member = m => m is QuerySpecification && (((QuerySpecification)m).TopRowFilter != null || m.OrderByClause != null) ? "SELECT * FROM (" + Write(m) + ")" : Write(m);
            string text = member(q.FirstQueryExpression) + " " + op + (q.All ? " ALL " : " ") + member(q.SecondQueryExpression);
            if (q.OrderByClause != null)
                text += " ORDER BY " + string.Join(", ", q.OrderByClause.OrderByElements.Select(o => (o.Expression is ColumnReferenceExpression && ((ColumnReferenceExpression)o.Expression).MultiPartIdentifier != null
                    ? Quote(((ColumnReferenceExpression)o.Expression).MultiPartIdentifier.Identifiers.Last().Value) : Write(o.Expression)) + (o.SortOrder == SortOrder.Descending ? " DESC" : "")));
            return text;
        }

        /// <summary>A statement's WITH clause (common table expressions), or "".</summary>
        public string With(WithCtesAndXmlNamespaces with)
        {
            if (with == null || with.CommonTableExpressions.Count == 0) return "";
            return "WITH " + string.Join(", ", with.CommonTableExpressions.Select(c => Quote(c.ExpressionName.Value)
                + (c.Columns.Count == 0 ? "" : "(" + string.Join(", ", c.Columns.Select(i => Quote(i.Value))) + ")") + " AS (" + Write(c.QueryExpression) + ")")) + " ";
        }

        // The converted value keeps its type's affinity in SQLite, so that it compares as a value of that type.
        string Convert(DataTypeReference type, ScalarExpression value, ScalarExpression style)
        {
            string name = TypeName(type);
            string affinity = Regex.IsMatch(name, "char|text|date|time|uniqueidentifier") ? "TEXT" : Regex.IsMatch(name, "int|bit") ? "INTEGER"
                : Regex.IsMatch(name, "decimal|numeric|money") ? "NUMERIC" : Regex.IsMatch(name, "float|real") ? "REAL" : null;
            // Text of a decimal keeps the decimal's scale (CONVERT(varchar, SUM(Amount)) of a decimal(18,2) is '100.00').
            int scale = IsText(name) ? Scale(Type(value, current)) : -1;
            string call = "tsql_convert('" + name + "', " + Write(value) + (style != null ? ", " + Write(style) : scale >= 0 ? ", NULL" : "") + (scale >= 0 ? ", " + scale : "") + ")";
            return affinity == null ? call : "CAST(" + call + " AS " + affinity + ")";
        }

        static string Alias(Identifier alias) { return alias == null ? "" : " AS " + Quote(alias.Value); }

        string Column(ColumnReferenceExpression c)
        {
            if (c.ColumnType == Microsoft.SqlServer.TransactSql.ScriptDom.ColumnType.Wildcard)
                return c.MultiPartIdentifier == null ? "*" : string.Join(".", c.MultiPartIdentifier.Identifiers.Select(i => Quote(i.Value))) + ".*";
            // A nameless column reference is written as SQLite's rowid for $IDENTITY. Any other,
            // such as $ROWGUID, becomes NULL here, where SQL Server returns the value of the
            // table's ROWGUIDCOL column.
            if (c.MultiPartIdentifier == null) return c.ColumnType == Microsoft.SqlServer.TransactSql.ScriptDom.ColumnType.IdentityCol ? "rowid" : "NULL";
            IList<Identifier> parts = c.MultiPartIdentifier.Identifiers;
            // Only the last two parts are kept, so dbo.Orders.Id and Sales.dbo.Orders.Id both
            // become [Orders].[Id]. Unlike SQL Server, tables of one name in different schemas or
            // databases are not told apart.
            var names = parts.Skip(Math.Max(0, parts.Count - 2)).Select(i => Quote(i.Value));
            return string.Join(".", names);
        }

        /// <summary>A table's name in SQLite: its base name (#temp tables keep their '#'); the catalog views answer from SQLite's own.</summary>
        public string Table(SchemaObjectName name)
        {
            string baseName = name.BaseIdentifier.Value;
            // sys.columns and syscolumns answer from sqlite_master. Here id and object_id hold the
            // table's name instead of SQL Server's integer object id, and xtype holds SQLite's
            // declared type text instead of SQL Server's numeric type id.
            if (string.Equals(baseName, "syscolumns", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "columns", StringComparison.OrdinalIgnoreCase) && name.SchemaIdentifier != null && name.SchemaIdentifier.Value.Equals("sys", StringComparison.OrdinalIgnoreCase))
                return "(SELECT m.name AS id, m.name AS object_id, p.name AS name, p.cid + 1 AS colid, p.cid + 1 AS column_id, p.type AS xtype FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view'))";
            // Only tables and views are listed, as 'U' and 'V', with the name as id and object_id.
            // SQL Server's sys.objects and sysobjects also list procedures, functions, constraints
            // and other objects, with integer ids.
            if (string.Equals(baseName, "sysobjects", StringComparison.OrdinalIgnoreCase) || string.Equals(baseName, "objects", StringComparison.OrdinalIgnoreCase) && name.SchemaIdentifier != null && name.SchemaIdentifier.Value.Equals("sys", StringComparison.OrdinalIgnoreCase))
                return "(SELECT name AS id, name AS object_id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM sqlite_master WHERE type IN ('table', 'view'))";
            return Quote(baseName);
        }

        public static string TypeName(DataTypeReference type)
        {
            var sql = type as SqlDataTypeReference;
            string name = sql != null ? sql.SqlDataTypeOption.ToString() : ((UserDataTypeReference)type).Name.BaseIdentifier.Value;
            var parameters = sql != null ? sql.Parameters : ((ParameterizedDataTypeReference)type).Parameters;
            if (parameters.Count == 0) return name.ToLowerInvariant();
            if (parameters[0] is MaxLiteral) return name.ToLowerInvariant();
            return name.ToLowerInvariant() + "(" + string.Join(",", parameters.Select(p => p.Value)) + ")";
        }

        string Function(FunctionCall call)
        {
            string name = call.FunctionName.Value;
            IList<ScalarExpression> args = call.Parameters;
            if (call.CallTarget != null || engine.IsFunction(name))
            {
                if (!engine.IsFunction(name)) throw new SqlError(4121, "Cannot find either column \"dbo\" or the user-defined function or aggregate \"dbo." + name + "\", or the name is ambiguous.", true);
                return "tsql_udf('" + name + "'" + string.Concat(args.Select(a => ", " + Write(a))) + ")";
            }
            string upper = name.ToUpperInvariant();
            // ISNULL has its first argument's type: the replacement is converted to it ('' is 0 for a number).
            string first = upper == "ISNULL" && args.Count == 2 ? Type(args[0], current) : null;
            // When the first argument is text, plain ifnull is used and the replacement keeps its
            // full length. ISNULL(c, 'abcd') on a NULL varchar(2) column gives 'abcd' here, but
            // 'ab' in SQL Server, which converts the replacement to the first argument's type.
            if (first != null && !IsText(first)) return "ifnull(" + Write(args[0]) + ", tsql_convert('" + first + "', " + Write(args[1]) + "))";
            if (DateParts.Contains(upper))
                return "tsql_" + upper.ToLowerInvariant() + "('" + Part(args[0]) + "'" + string.Concat(args.Skip(1).Select(a => ", " + Write(a))) + ")";
            if (upper == "YEAR" || upper == "MONTH" || upper == "DAY") return "tsql_datepart('" + upper.ToLowerInvariant() + "', " + Write(args[0]) + ")";
            // SCOPE_IDENTITY and IDENT_CURRENT both take the engine's @@IDENTITY as a literal when
            // the text is written. IDENT_CURRENT's table argument is ignored, where SQL Server
            // returns that table's last identity from any session, and SCOPE_IDENTITY is not
            // limited to the current scope as in SQL Server.
            if (upper == "SCOPE_IDENTITY" || upper == "IDENT_CURRENT") return TSqlEngine.Literal(engine.Global("@@IDENTITY"));
            if (upper == "ERROR_MESSAGE") return TSqlEngine.Literal(engine.Global(upper));
            // DB_NAME gives one fixed name and ignores any database id argument, where SQL Server
            // returns the current database's name or the name for the given id.
            if (upper == "DB_NAME") return "'Enterprise'";
            // STR's third argument, the number of decimals, is ignored; the length defaults to 10
            // as in SQL Server.
            if (upper == "STR") return "tsql_convert('varchar(" + (args.Count > 1 ? Write(args[1]).Trim() : "10") + ")', " + Write(args[0]) + ")";
            string mapped;
            string sqliteName = Renamed.TryGetValue(upper, out mapped) ? mapped : name;
            string distinct = call.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
            string text = sqliteName + "(" + distinct + string.Join(", ", args.Select(a => Write(a))) + ")";
            if (call.OverClause != null) text += " " + Write(call.OverClause);
            return text;
        }

        static string Part(ScalarExpression e)
        {
            var c = e as ColumnReferenceExpression;
            if (c != null) return c.MultiPartIdentifier.Identifiers.Last().Value.ToLowerInvariant();
            var s = e as Literal;
            return s != null ? s.Value.ToLowerInvariant() : "day";
        }

        string Comparison(BooleanComparisonExpression c)
        {
            string op;
            switch (c.ComparisonType)
            {
                case BooleanComparisonType.Equals: op = "="; break;
                case BooleanComparisonType.GreaterThan: op = ">"; break;
                case BooleanComparisonType.LessThan: op = "<"; break;
                case BooleanComparisonType.GreaterThanOrEqualTo: case BooleanComparisonType.NotLessThan: op = ">="; break;
                case BooleanComparisonType.LessThanOrEqualTo: case BooleanComparisonType.NotGreaterThan: op = "<="; break;
                default: op = "<>"; break;
            }
            // A column keeps SQLite's own comparison (its affinity converts the other side, and an index can serve it).
            if (Plain(c.FirstExpression) || Plain(c.SecondExpression))
                return Write(c.FirstExpression) + " " + op + " " + Write(c.SecondExpression);
            return "tsql_cmp(" + Write(c.FirstExpression) + ", " + Write(c.SecondExpression) + ") " + op + " 0";
        }

        /// <summary>
        /// For a column or scalar subquery side, SQLite's own comparison is used, so trailing
        /// spaces count ('a' = 'a ' is false) where SQL Server ignores them. Types also compare by
        /// SQLite's affinity rather than SQL Server's type precedence.
        /// </summary>
        static bool Plain(ScalarExpression e)
        {
            while (e is ParenthesisExpression) e = ((ParenthesisExpression)e).Expression;
            return e is ColumnReferenceExpression || e is ScalarSubquery;
        }

        QuerySpecification current;

        string Query(QuerySpecification q)
        {
            QuerySpecification outer = current;
            current = q;
            try { return Query(q, new StringBuilder("SELECT ")); }
            finally { current = outer; }
        }

        // SELECT @v = x: x, or, where the select list reads its own variables (as tsql_var), the call that sets @v as SQLite reads each row.
        string SetVariable(SelectSetVariable e)
        {
            string value = Write(e.Expression), name = e.Variable.Name.ToLowerInvariant();
            if (Substitutes == null || !Substitutes.ContainsKey(name)) return value;
            if (e.AssignmentKind == AssignmentKind.AddEquals) value = "tsql_add(" + Substitutes[name] + ", " + value + ")";
            return "tsql_set('" + name + "', " + value + ")";
        }

        // A column of the select list is named as its column, so that ORDER BY takes it before a column of that name in another table.
        string Query(QuerySpecification q, StringBuilder sb)
        {
            if (q.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            sb.Append(string.Join(", ", q.SelectElements.Select(e => e is SelectSetVariable ? SetVariable((SelectSetVariable)e)
                : Write(e) + (e is SelectScalarExpression && ((SelectScalarExpression)e).ColumnName == null && ((SelectScalarExpression)e).Expression is ColumnReferenceExpression
                    && ((ColumnReferenceExpression)((SelectScalarExpression)e).Expression).MultiPartIdentifier != null
                    ? " AS " + Quote(((ColumnReferenceExpression)((SelectScalarExpression)e).Expression).MultiPartIdentifier.Identifiers.Last().Value) : ""))));
            if (q.FromClause != null) sb.Append(" ").Append(Write(q.FromClause));
            if (q.WhereClause != null) sb.Append(" ").Append(Write(q.WhereClause));
            if (q.GroupByClause != null) sb.Append(" ").Append(Write(q.GroupByClause));
            if (q.HavingClause != null) sb.Append(" ").Append(Write(q.HavingClause));
            if (q.OrderByClause != null) sb.Append(" ").Append(Write(q.OrderByClause));
            if (q.TopRowFilter != null)
            {
                // TOP n PERCENT counts only the rows of FROM and WHERE, not the grouped or
                // distinct rows. With an integer percent the division rounds down: 7 rows at TOP
                // 50 PERCENT give LIMIT 7 * 50 / 100 = 3, where SQL Server rounds up and returns
                // 4.
                if (q.TopRowFilter.Percent) sb.Append(" LIMIT (SELECT count(*) FROM (SELECT 1 ").Append(q.FromClause == null ? "" : Write(q.FromClause)).Append(" ").Append(q.WhereClause == null ? "" : Write(q.WhereClause)).Append(")) * ").Append(Write(q.TopRowFilter.Expression)).Append(" / 100");
                else sb.Append(" LIMIT ").Append(Write(q.TopRowFilter.Expression));
            }
            else if (q.OffsetClause != null) sb.Append(" LIMIT ").Append(Write(q.OffsetClause.FetchExpression)).Append(" OFFSET ").Append(Write(q.OffsetClause.OffsetExpression));
            return sb.ToString();
        }

        // (SELECT ',' + x FROM ... FOR XML PATH('')) is the rows' text joined; any other subquery stays as it is.
        string Subquery(ScalarSubquery s)
        {
            var spec = s.QueryExpression as QuerySpecification;
            if (spec == null || !(spec.ForClause is XmlForClause)) return "(" + Write(s.QueryExpression) + ")";
            var element = spec.SelectElements[0] as SelectScalarExpression;
            string tag = element != null && element.ColumnName != null ? element.ColumnName.Value ?? element.ColumnName.Identifier.Value : null;
            string value = "(" + Write(element != null ? element.Expression : (TSqlFragment)spec.SelectElements[0]) + ")";
            // The argument of FOR XML PATH is not read, so PATH('row') puts no <row> element
            // around each row as SQL Server does. The values are also joined as they are, without
            // SQL Server's escaping of characters such as & and < as entities.
            if (tag != null && tag != "text()" && tag.Length > 0) value = "'<" + tag + ">' || " + value + " || '</" + tag + ">'";
            var sb = new StringBuilder("(SELECT group_concat([~v], '') FROM (SELECT ").Append(value).Append(" AS [~v]");
            if (spec.FromClause != null) sb.Append(" ").Append(Write(spec.FromClause));
            if (spec.WhereClause != null) sb.Append(" ").Append(Write(spec.WhereClause));
            if (spec.GroupByClause != null) sb.Append(" ").Append(Write(spec.GroupByClause));
            if (spec.OrderByClause != null) sb.Append(" ").Append(Write(spec.OrderByClause));
            return sb.Append("))").ToString();
        }

        string Insert(InsertSpecification i)
        {
            var sb = new StringBuilder("INSERT INTO ").Append(Target(i.Target));
            if (i.Columns.Count > 0) sb.Append(" (").Append(string.Join(", ", i.Columns.Select(c => Quote(c.MultiPartIdentifier.Identifiers.Last().Value)))).Append(")");
            var values = i.InsertSource as ValuesInsertSource;
            if (values != null && values.IsDefaultValues) return sb.Append(" DEFAULT VALUES").ToString();
            if (values != null) return sb.Append(" VALUES ").Append(string.Join(", ", values.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(v => Write(v))) + ")"))).ToString();
            return sb.Append(" ").Append(Write(((SelectInsertSource)i.InsertSource).Select)).ToString();
        }

        /// <summary>The table that an INSERT, UPDATE or DELETE writes, without alias.</summary>
        public string Target(TableReference target)
        {
            var named = target as NamedTableReference;
            if (named != null) return Quote(named.SchemaObject.BaseIdentifier.Value);
            return Quote(frame.TableName(((VariableTableReference)target).Variable.Name));
        }

        // UPDATE a SET ... FROM t a JOIN u ...: each row of the FROM gives the new values of the row of a that it names.
        string Update(UpdateSpecification u)
        {
            TableReference source = u.FromClause == null ? null : Find(u.FromClause.TableReferences, u.Target);
            string table = Target(source ?? u.Target);
            if (u.FromClause == null)
                return "UPDATE " + table + " SET " + string.Join(", ", u.SetClauses.Cast<AssignmentSetClause>().Where(s => s.Column != null).Select(Set)) + (u.WhereClause == null ? "" : " " + Write(u.WhereClause));
            if (source == null)
                return "UPDATE " + table + " SET " + string.Join(", ", u.SetClauses.Cast<AssignmentSetClause>().Where(s => s.Column != null).Select(Set)) + " " + Write(u.FromClause) + (u.WhereClause == null ? "" : " " + Write(u.WhereClause));
            var sets = u.SetClauses.Cast<AssignmentSetClause>().Where(s => s.Column != null).ToList();
            string rowid = Quote(Name(source)) + ".rowid";
            var sb = new StringBuilder("UPDATE ").Append(table).Append(" SET ");
            sb.Append(string.Join(", ", sets.Select((s, k) => Quote(s.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = [~s].[~" + k + "]")));
            sb.Append(" FROM (SELECT ").Append(rowid).Append(" AS [~rowid]");
            for (int k = 0; k < sets.Count; k++) sb.Append(", ").Append(Value(sets[k])).Append(" AS [~" + k + "]");
            sb.Append(" ").Append(Write(u.FromClause)).Append(u.WhereClause == null ? "" : " " + Write(u.WhereClause));
            return sb.Append(") AS [~s] WHERE ").Append(table).Append(".rowid = [~s].[~rowid]").ToString();
        }

        /// <summary>The SELECT of an UPDATE's variable assignments (SET @v = expr, @v = col = expr), over the rows it updates; null when it has none.</summary>
        public string UpdateAssignments(UpdateSpecification u, List<string> variables)
        {
            var assigned = u.SetClauses.OfType<AssignmentSetClause>().Where(s => s.Variable != null).ToList();
            if (assigned.Count == 0) return null;
            foreach (AssignmentSetClause s in assigned) variables.Add(s.Variable.Name.ToLowerInvariant());
            string from = u.FromClause != null ? Write(u.FromClause) : "FROM " + Write(u.Target);
            return "SELECT " + string.Join(", ", assigned.Select(s => Value(s))) + " " + from + (u.WhereClause == null ? "" : " " + Write(u.WhereClause));
        }

        string Set(AssignmentSetClause s)
        {
            return Quote(s.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + Value(s);
        }

        string Value(AssignmentSetClause s)
        {
            string value = Write(s.NewValue);
            string column = s.Column != null ? Write(s.Column) : s.Variable.Name.ToLowerInvariant();
            switch (s.AssignmentKind)
            {
                case AssignmentKind.AddEquals: return "tsql_add(" + column + ", " + value + ")";
                case AssignmentKind.SubtractEquals: return "tsql_sub(" + column + ", " + value + ")";
                case AssignmentKind.MultiplyEquals: return "(" + column + " * " + value + ")";
                case AssignmentKind.DivideEquals: return "(" + column + " / " + value + ")";
                // Other compound assignments, such as %=, &=, |= and ^=, fall through here and
                // give only the new value. SET x %= 3 sets x to 3, where SQL Server sets it to x %
                // 3.
                default: return value;
            }
        }

        string Delete(DeleteSpecification d)
        {
            TableReference source = d.FromClause == null ? null : Find(d.FromClause.TableReferences, d.Target);
            string table = Target(source ?? d.Target);
            if (d.FromClause == null) return "DELETE FROM " + table + (d.WhereClause == null ? "" : " " + Write(d.WhereClause));
            string rowid = source != null ? Quote(Name(source)) + ".rowid" : table + ".rowid";
            string from = Write(d.FromClause);
            if (source == null) from += ", " + table;
            return "DELETE FROM " + table + " WHERE rowid IN (SELECT " + rowid + " " + from + (d.WhereClause == null ? "" : " " + Write(d.WhereClause)) + ")";
        }

        // The table reference in a FROM clause that an UPDATE or DELETE target names, by alias or by table name.
        static TableReference Find(IList<TableReference> references, TableReference target)
        {
            string wanted = target is NamedTableReference ? ((NamedTableReference)target).SchemaObject.BaseIdentifier.Value : ((VariableTableReference)target).Variable.Name;
            bool byAlias = target is NamedTableReference && ((NamedTableReference)target).SchemaObject.SchemaIdentifier == null;
            TableReference byName = null;
            foreach (TableReference r in Flatten(references))
            {
                var alias = r is TableReferenceWithAlias ? ((TableReferenceWithAlias)r).Alias : null;
                if (byAlias && alias != null && string.Equals(alias.Value, wanted, StringComparison.OrdinalIgnoreCase)) return r;
                string name = r is NamedTableReference ? ((NamedTableReference)r).SchemaObject.BaseIdentifier.Value : r is VariableTableReference ? ((VariableTableReference)r).Variable.Name : null;
                if (byName == null && name != null && string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase)) byName = r;
            }
            return byName;
        }

        static IEnumerable<TableReference> Flatten(IEnumerable<TableReference> references)
        {
            foreach (TableReference r in references)
            {
                var join = r as JoinTableReference;
                if (join == null) { yield return r; continue; }
                foreach (TableReference inner in Flatten(new[] { join.FirstTableReference, join.SecondTableReference })) yield return inner;
            }
        }

        string Name(TableReference r)
        {
            var alias = ((TableReferenceWithAlias)r).Alias;
            if (alias != null) return alias.Value;
            return r is NamedTableReference ? ((NamedTableReference)r).SchemaObject.BaseIdentifier.Value : frame.TableName(((VariableTableReference)r).Variable.Name);
        }

        /// <summary>The SQL type of a select element's column where the expression fixes it (a column's declared type, CONVERT/CAST, text,
        /// decimal arithmetic, ...), or null to go by its values.</summary>
        public string ResultType(SelectScalarExpression e, QuerySpecification q)
        {
            return Type(e.Expression, q);
        }

        string Type(ScalarExpression x, QuerySpecification q)
        {
            while (x is ParenthesisExpression) x = ((ParenthesisExpression)x).Expression;
            if (x is UnaryExpression) return Type(((UnaryExpression)x).Expression, q);
            if (x is ColumnReferenceExpression) return ColumnType((ColumnReferenceExpression)x, q);
            if (x is ConvertCall) return TypeName(((ConvertCall)x).DataType);
            if (x is CastCall) return TypeName(((CastCall)x).DataType);
            if (x is StringLiteral || x is LeftFunctionCall || x is RightFunctionCall) return "nvarchar";
            // A numeric literal is typed with precision 38 and the scale of its written decimals,
            // so 1.50 is decimal(38,2), where SQL Server types it decimal(3,2).
            if (x is NumericLiteral) return "decimal(38," + (((NumericLiteral)x).Value.Split('.').Skip(1).FirstOrDefault() ?? "").Length + ")";
            if (x is IIfCall) return Type(((IIfCall)x).ThenExpression, q);
            if (x is CoalesceExpression) return ((CoalesceExpression)x).Expressions.Select(a => Type(a, q)).FirstOrDefault(t => t != null);
            if (x is NullIfExpression) return Type(((NullIfExpression)x).FirstExpression, q);
            var searched = x as SearchedCaseExpression;
            if (searched != null) return searched.WhenClauses.Select(w => w.ThenExpression).Concat(new[] { searched.ElseExpression }).Where(w => w != null).Select(w => Type(w, q)).FirstOrDefault(t => t != null);
            var simple = x as SimpleCaseExpression;
            if (simple != null) return simple.WhenClauses.Select(w => w.ThenExpression).Concat(new[] { simple.ElseExpression }).Where(w => w != null).Select(w => Type(w, q)).FirstOrDefault(t => t != null);
            var subquery = x as ScalarSubquery;
            if (subquery != null)
            {
                var spec = subquery.QueryExpression as QuerySpecification;
                var first = spec == null ? null : spec.SelectElements[0] as SelectScalarExpression;
                return first == null || spec.ForClause != null ? (spec != null && spec.ForClause != null ? "nvarchar" : null) : Type(first.Expression, spec);
            }
            var binary = x as BinaryExpression;
            if (binary != null)
            {
                string a = Type(binary.FirstExpression, q), b = Type(binary.SecondExpression, q);
                if (binary.BinaryExpressionType == BinaryExpressionType.Add && (IsText(a) || IsText(b))) return "nvarchar";
                if (IsDate(a) && (binary.BinaryExpressionType == BinaryExpressionType.Add || binary.BinaryExpressionType == BinaryExpressionType.Subtract) && !IsDate(b)) return "datetime";
                // The result's scale is the larger of the two scales, whatever the operator. So
                // decimal(10,2) * decimal(10,3) is typed decimal(38,3) here, where SQL Server
                // gives a product scale 5; an int beside a decimal(x,2) gives decimal(38,2).
                if (Scale(a) >= 0 || Scale(b) >= 0) return "decimal(38," + Math.Max(Scale(a), Scale(b)) + ")";
                if (a == "float" || b == "float" || a == "real" || b == "real") return "float";
                return null;
            }
            var call = x as FunctionCall;
            if (call == null) return null;
            switch (call.FunctionName.Value.ToUpperInvariant())
            {
                case "ISNULL": case "SUM": case "MAX": case "MIN": case "ABS": case "ROUND": case "AVG": case "FLOOR": case "CEILING":
                    return call.Parameters.Count > 0 ? Type(call.Parameters[0], q) : null;
                case "SUBSTRING": case "REPLACE": case "STUFF": case "LTRIM": case "RTRIM": case "UPPER": case "LOWER": case "REVERSE": case "REPLICATE": case "CONCAT": case "STR":
                    return "nvarchar";
                case "GETDATE": case "DATEADD": return "datetime";
                default: return null;
            }
        }

        static bool IsText(string type) { return type != null && Regex.IsMatch(type, "char|text"); }
        static bool IsDate(string type) { return type != null && type.StartsWith("date") || type == "smalldatetime"; }

        // The scale of a decimal type (money: 4); -1 for any other type.
        static int Scale(string type)
        {
            if (type == null) return -1;
            if (type.Contains("money")) return 4;
            Match m = Regex.Match(type, @"^(?:decimal|numeric)(?:\(\d+,(\d+)\))?");
            return !m.Success ? -1 : m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        // A column's declared type, found in the tables of the query's FROM clause (by alias or table name when the column names one).
        string ColumnType(ColumnReferenceExpression c, QuerySpecification q)
        {
            if (q == null || q.FromClause == null || c.MultiPartIdentifier == null) return null;
            IList<Identifier> parts = c.MultiPartIdentifier.Identifiers;
            string column = parts.Last().Value, owner = parts.Count > 1 ? parts[parts.Count - 2].Value : null;
            foreach (TableReference r in Flatten(q.FromClause.TableReferences))
            {
                var derived = r as QueryDerivedTable;
                if (derived != null && (owner == null || string.Equals(owner, derived.Alias.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    // A column of a derived table has the type of its select-list expression.
                    QueryExpression inner = derived.QueryExpression;
                    while (inner is BinaryQueryExpression) inner = ((BinaryQueryExpression)inner).FirstQueryExpression;
                    var spec = inner as QuerySpecification;
                    var element = spec == null ? null : spec.SelectElements.OfType<SelectScalarExpression>().FirstOrDefault(e => string.Equals(e.ColumnName != null
                        ? e.ColumnName.Value : e.Expression is ColumnReferenceExpression ? ((ColumnReferenceExpression)e.Expression).MultiPartIdentifier.Identifiers.Last().Value : null, column, StringComparison.OrdinalIgnoreCase));
                    if (element != null) return Type(element.Expression, spec);
                }
                string table = r is NamedTableReference ? ((NamedTableReference)r).SchemaObject.BaseIdentifier.Value
                    : r is VariableTableReference ? frame.TableName(((VariableTableReference)r).Variable.Name) : null;
                if (table == null) continue;
                var alias = ((TableReferenceWithAlias)r).Alias;
                if (owner != null && !string.Equals(owner, alias != null ? alias.Value : table, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(owner, table, StringComparison.OrdinalIgnoreCase)) continue;
                string type = engine.ColumnType(table, column);
                if (type != null) return type.ToLowerInvariant();
            }
            return null;
        }
    }
}
