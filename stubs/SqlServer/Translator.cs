// Stand-in for SQL Server: rewrites the T-SQL that ScriptDom parsed as SQLite SQL.
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs.SqlServer;

/// <summary>
/// Copies a fragment's tokens, rewriting the fragments that SQLite writes differently: TOP and
/// OFFSET as LIMIT, FOR JSON through the forjson aggregate, IsDescendantOf as a path prefix,
/// CAST by type, DELETE alias FROM, table-valued parameters as temporary tables.
/// </summary>
class Translator : TSqlFragmentVisitor
{
    public const string JsonColumn = "JSON_F52E2B61-18A1-11d1-B105-00C04F49916B";
    readonly SqliteConnection _db;
    readonly Dictionary<int, List<TSqlFragment>> _special = new();
    readonly HashSet<TSqlFragment> _columnTypes = new();
    readonly Stack<QuerySpecification> _scopes = new();
    IList<TSqlParserToken> _tokens;

    Translator(SqliteConnection db) => _db = db;

    public static string ToSqlite(SqliteConnection db, TSqlFragment fragment)
    {
        var translator = new Translator(db) { _tokens = fragment.ScriptTokenStream };
        fragment.Accept(translator);
        return translator.Emit(fragment);
    }

    public static string TypeName(DataTypeReference type) => type.Name.BaseIdentifier.Value.ToLowerInvariant();

    public override void Visit(TSqlFragment node)
    {
        if (node is ColumnDefinition column)
        {
            _columnTypes.Add(column.DataType);
        }
        // Every call written with a target before the dot, such as a hierarchyid method like
        // GetAncestor, is collected here. Unless it is IsDescendantOf, Rewrite refuses it, though
        // SQL Server would run it.
        if (node is QuerySpecification or TopRowFilter or OffsetClause or ForClause or VariableTableReference or CastCall
            or FunctionCall { CallTarget: not null } or DeleteSpecification { FromClause: not null } || _columnTypes.Contains(node))
        {
            if (!_special.TryGetValue(node.FirstTokenIndex, out var list))
            {
                _special[node.FirstTokenIndex] = list = new List<TSqlFragment>();
            }
            list.Add(node);
        }
    }

    string Emit(TSqlFragment fragment) => Emit(fragment.FirstTokenIndex, fragment.LastTokenIndex, null);

    string Emit(int first, int last, TSqlFragment self)
    {
        var sql = new StringBuilder();
        for (var i = first; i <= last; i++)
        {
            var inner = _special.GetValueOrDefault(i)?.Where(f => f != self && f.LastTokenIndex <= last).MaxBy(f => f.LastTokenIndex);
            if (inner != null)
            {
                sql.Append(Rewrite(inner));
                i = inner.LastTokenIndex;
                continue;
            }
            var token = _tokens[i];
            if (token.TokenType is TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier && token.Text.Trim('[', ']', '"').Equals("dbo", StringComparison.OrdinalIgnoreCase)
                && i < last && _tokens[i + 1].TokenType == TSqlTokenType.Dot)
            {
                i++;
                continue;
            }
            sql.Append(token.TokenType switch
            {
                TSqlTokenType.QuotedIdentifier when token.Text[0] == '[' => Quote(token.Text[1..^1].Replace("]]", "]")),
                TSqlTokenType.Variable => token.Text.ToLowerInvariant(),
                TSqlTokenType.UnicodeStringLiteral => token.Text[1..],
                _ => token.Text
            });
        }
        return sql.ToString();
    }

    static string Quote(string name) => '"' + name.Replace("\"", "\"\"") + '"';

    /// <summary>
    /// Casts to types not listed, such as date or datetime2, become CAST AS TEXT, so a date string
    /// passes through unconverted and an invalid one is not refused as SQL Server would refuse it.
    /// Char and uniqueidentifier columns get COLLATE NOCASE, but SQLite folds only ASCII letters,
    /// so 'É' and 'é' still differ, unlike SQL Server's usual case-insensitive collations.
    /// </summary>
    string Rewrite(TSqlFragment fragment) => fragment switch
    {
        QuerySpecification query => Query(query),
        TopRowFilter or OffsetClause or ForClause => "",
        FunctionCall call when call.FunctionName.Value.Equals("IsDescendantOf", StringComparison.OrdinalIgnoreCase) =>
            $"({Emit(call.CallTarget)} LIKE {Emit(call.Parameters[0])} || '%')",
        FunctionCall call => throw new NotSupportedException($"The method {call.FunctionName.Value} is not supported."),
        CastCall cast => TypeName(cast.DataType) switch
        {
            "bit" => $"tobit({Emit(cast.Parameter)})",
            "int" or "bigint" or "smallint" or "tinyint" => $"CAST({Emit(cast.Parameter)} AS INTEGER)",
            "float" or "real" or "decimal" or "numeric" => $"CAST({Emit(cast.Parameter)} AS REAL)",
            _ => $"CAST({Emit(cast.Parameter)} AS TEXT)"
        },
        VariableTableReference table => $"{Quote(table.Variable.Name.ToLowerInvariant())} {table.Alias?.Value}",
        DeleteSpecification delete => Delete(delete),
        DataTypeReference type => Emit(type.FirstTokenIndex, type.LastTokenIndex, type)
            + (TypeName(type).Contains("char") || TypeName(type) == "uniqueidentifier" ? " COLLATE NOCASE" : ""),
        _ => throw new NotSupportedException(fragment.GetType().Name)
    };

    string Delete(DeleteSpecification delete)
    {
        var target = ((NamedTableReference)delete.Target).SchemaObject.BaseIdentifier.Value;
        var (alias, table) = Tables(delete.FromClause).First(t => Same(t.Alias, target) || Same(t.Table, target));
        var where = delete.WhereClause == null ? "" : Emit(delete.WhereClause);
        return $"DELETE FROM {Quote(table)} WHERE rowid IN (SELECT {Quote(alias)}.rowid {Emit(delete.FromClause)} {where})";
    }

    string Query(QuerySpecification query)
    {
        _scopes.Push(query);
        try
        {
            // Only the TOP expression is kept, and PERCENT and WITH TIES are dropped, so TOP (10)
            // PERCENT returns 10 rows, unlike SQL Server.
            var limit = query.TopRowFilter != null ? $" LIMIT {Emit(query.TopRowFilter.Expression)}"
                : query.OffsetClause != null ? $" LIMIT {Emit(query.OffsetClause.FetchExpression)} OFFSET {Emit(query.OffsetClause.OffsetExpression)}"
                : "";
            if (query.ForClause == null)
            {
                return Emit(query.FirstTokenIndex, query.LastTokenIndex, query) + limit;
            }
            if (query.ForClause is not JsonForClause json)
            {
                // FOR XML and FOR BROWSE, which SQL Server accepts, are refused here.
                throw new NotSupportedException("Only FOR JSON is supported.");
            }
            var end = query.ForClause.FirstTokenIndex;
            while (_tokens[end].TokenType != TSqlTokenType.For)
            {
                end--;
            }
            var tail = Emit(query.SelectElements[^1].LastTokenIndex + 1, end - 1, query);
            var columns = Columns(query);
            // Of the FOR JSON options only WITHOUT_ARRAY_WRAPPER is read; ROOT and
            // INCLUDE_NULL_VALUES, which change SQL Server's output, are ignored here.
            var wrapper = json.Options.Any(o => o.OptionKind == JsonForClauseOptions.WithoutArrayWrapper) ? 0 : 1;
            // Without FROM there is one row, and an aggregate over outer columns would belong to the outer query.
            var function = query.FromClause == null ? "jsonrow" : "forjson";
            string Aggregate(Func<int, string> value) =>
                $"SELECT {function}({wrapper}{string.Concat(columns.Select((c, i) => $", '{c.Name.Replace("'", "''")}', {value(i)}"))}) AS {Quote(JsonColumn)}";
            var distinct = query.UniqueRowFilter == UniqueRowFilter.Distinct;
            if (!distinct && limit == "" && query.OrderByClause == null)
            {
                return $"{Aggregate(i => columns[i].Value)} {tail}";
            }
            // Rows reach the aggregate in the order, and with the DISTINCT and LIMIT, of a subquery.
            var select = string.Join(", ", columns.Select((c, i) => $"{c.Value} AS c{i}"));
            return $"{Aggregate(i => "c" + i)} FROM (SELECT {(distinct ? "DISTINCT " : "")}{select} {tail}{limit})";
        }
        finally
        {
            _scopes.Pop();
        }
    }

    /// <summary>
    /// The names and values of a FOR JSON query's columns, stars expanded; bit values are marked
    /// so that the aggregate writes them as true and false.
    /// </summary>
    List<(string Name, string Value)> Columns(QuerySpecification query)
    {
        var columns = new List<(string Name, string Value)>();
        foreach (var element in query.SelectElements)
        {
            if (element is SelectStarExpression star)
            {
                foreach (var (alias, table) in Resolve(star.Qualifier?.Identifiers[^1].Value))
                {
                    columns.AddRange(Schema(table).Select(c => (c.Name, Json($"{Quote(alias)}.{Quote(c.Name)}", c.Type))));
                }
                continue;
            }
            var scalar = element as SelectScalarExpression ?? throw new NotSupportedException(element.GetType().Name);
            var reference = scalar.Expression as ColumnReferenceExpression;
            var name = scalar.ColumnName?.Value ?? reference?.MultiPartIdentifier.Identifiers[^1].Value
                ?? throw new InvalidOperationException("Column expressions and data sources without names or aliases cannot be formatted as JSON text using FOR JSON clause. Add alias to the unnamed column or table.");
            columns.Add((name, Json(Emit(scalar.Expression), TypeOf(scalar.Expression))));
        }
        return columns;
    }

    static string Json(string value, string type) => type == "bit" ? $"jbit({value})" : value;

    string TypeOf(ScalarExpression expression)
    {
        if (expression is CastCall cast)
        {
            return TypeName(cast.DataType);
        }
        if (expression is not ColumnReferenceExpression reference)
        {
            return null;
        }
        var parts = reference.MultiPartIdentifier.Identifiers;
        return Resolve(parts.Count > 1 ? parts[^2].Value : null)
            .SelectMany(t => Schema(t.Table)).FirstOrDefault(c => Same(c.Name, parts[^1].Value)).Type;
    }

    /// <summary>
    /// The tables that a qualifier names, or all of the innermost FROM without one, searched from
    /// the innermost query outwards.
    /// </summary>
    IEnumerable<(string Alias, string Table)> Resolve(string qualifier)
    {
        foreach (var scope in _scopes)
        {
            var found = scope.FromClause == null ? [] : Tables(scope.FromClause).Where(t => qualifier == null || Same(t.Alias, qualifier)).ToList();
            if (found.Count > 0)
            {
                return found;
            }
        }
        return [];
    }

    static List<(string Alias, string Table)> Tables(FromClause from)
    {
        var tables = new List<(string Alias, string Table)>();
        void Add(TableReference reference)
        {
            switch (reference)
            {
                case JoinTableReference join:
                    Add(join.FirstTableReference);
                    Add(join.SecondTableReference);
                    break;
                case NamedTableReference named:
                    tables.Add((named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value, named.SchemaObject.BaseIdentifier.Value));
                    break;
                case VariableTableReference variable:
                    tables.Add((variable.Alias?.Value ?? variable.Variable.Name, variable.Variable.Name.ToLowerInvariant()));
                    break;
            }
        }
        foreach (var reference in from.TableReferences)
        {
            Add(reference);
        }
        return tables;
    }

    List<(string Name, string Type)> Schema(string table)
    {
        using var command = _db.CreateCommand();
        command.CommandText = $"PRAGMA table_info({Quote(table)})";
        using var reader = command.ExecuteReader();
        var columns = new List<(string Name, string Type)>();
        while (reader.Read())
        {
            columns.Add((reader.GetString(1), reader.GetString(2).ToLowerInvariant()));
        }
        return columns;
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
