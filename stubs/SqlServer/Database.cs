// Stand-in for SQL Server: one SQLite database for each database name, running the T-SQL that
// SqlClient sends, statement by statement.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs.SqlServer;

/// <summary>A statement's answer: its columns (none for a statement that returns no rows) and row count.</summary>
record Result(string[] Names, string[] Types, List<object[]> Rows, int Count);

/// <summary>A table-valued parameter: its table type and rows.</summary>
record TableValue(string TypeName, List<object[]> Rows);

class Database
{
    /// <summary>Marks text that is already JSON, so FOR JSON writes it as it is.</summary>
    public const char JsonMark = '\u0001';
    readonly SqliteConnection _db = new("Data Source=:memory:");
    readonly Dictionary<string, CreateProcedureStatement> _procedures = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _tableTypes = new(StringComparer.OrdinalIgnoreCase);

    public Database()
    {
        _db.Open();
        _db.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        _db.CreateFunction("sysutcdatetime", Now, false);
        _db.CreateFunction("getutcdate", Now, false);
        _db.CreateFunction<string, string, string>("json_value", JsonValue, true);
        _db.CreateFunction<object, object>("json_query", v => v is string { Length: > 0 } s && s[0] != JsonMark ? JsonMark + s : v, true);
        _db.CreateFunction<object, object>("tobit", v => v is null or DBNull ? null : ToBit(v) ? 1L : 0L, true);
        _db.CreateFunction<object, object>("jbit", v => v is null or DBNull ? null : JsonMark + (ToBit(v) ? "true" : "false"), true);
        _db.CreateFunction("jsonrow", (object[] args) => Wrap((long)args[0], JsonObject(args)), true);
        _db.CreateAggregate("forjson", (Array: 0L, Json: (string)null),
            (acc, args) => ((long)args[0], acc.Json == null ? JsonObject(args) : acc.Json + "," + JsonObject(args)),
            acc => acc.Json == null ? null : Wrap(acc.Array, acc.Json), false);
    }

    static string Wrap(long array, string json) => JsonMark + (array == 1 ? $"[{json}]" : json);

    const string DateFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";

    static string Now() => DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>One row as FOR JSON writes it: NULLs left out, numbers as numbers, marked JSON as it is.</summary>
    static string JsonObject(object[] args)
    {
        var json = new StringBuilder("{");
        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            if (value is null or DBNull)
            {
                continue;
            }
            json.Append(json.Length > 1 ? "," : "").Append(JsonSerializer.Serialize((string)args[i])).Append(':').Append(value switch
            {
                string s when s.Length > 0 && s[0] == JsonMark => s[1..],
                long or double => Convert.ToString(value, CultureInfo.InvariantCulture),
                _ => JsonSerializer.Serialize(value.ToString())
            });
        }
        return json.Append('}').ToString();
    }

    static string JsonValue(string json, string path)
    {
        var node = json == null ? null : JsonNode.Parse(json);
        foreach (var key in path.TrimStart('$').Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            node = (node as JsonObject)?[key];
        }
        return node is JsonValue value ? value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString() : null;
    }

    public static bool ToBit(object value) => value switch
    {
        long or double => Convert.ToDouble(value) != 0,
        string s when s.Equals("true", StringComparison.OrdinalIgnoreCase) => true,
        string s when s.Equals("false", StringComparison.OrdinalIgnoreCase) => false,
        string s when double.TryParse(s, CultureInfo.InvariantCulture, out var number) => number != 0,
        _ => throw new InvalidOperationException($"Conversion failed when converting the value '{value}' to data type bit.")
    };

    /// <summary>A batch: parsed by ScriptDom, its table-valued parameters held as temporary tables while it runs.</summary>
    public List<Result> Execute(string sql, Dictionary<string, object> parameters)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            throw new InvalidOperationException($"Line {errors[0].Line}: {errors[0].Message}");
        }
        var tables = parameters.Where(p => p.Value is TableValue).ToList();
        var results = new List<Result>();
        try
        {
            foreach (var (name, value) in tables)
            {
                var table = (TableValue)value;
                var columns = _tableTypes.GetValueOrDefault(table.TypeName)
                    ?? throw new InvalidOperationException($"Column, parameter, or variable {name}. : Cannot find data type {table.TypeName}.");
                Run($"CREATE TEMP TABLE \"{name}\" ({columns})", []);
                foreach (var row in table.Rows)
                {
                    Run($"INSERT INTO temp.\"{name}\" VALUES ({string.Join(", ", row.Select((_, i) => "@" + i))})",
                        row.Select((v, i) => ("@" + i, v)).ToDictionary());
                }
            }
            foreach (var batch in script.Batches)
            {
                Run(batch.Statements, parameters.Where(p => p.Value is not TableValue).ToDictionary(), results);
            }
        }
        finally
        {
            foreach (var (name, _) in tables)
            {
                Run($"DROP TABLE IF EXISTS temp.\"{name}\"", []);
            }
        }
        return results;
    }

    /// <summary>A stored procedure by name, its body run with the call's parameters bound.</summary>
    public List<Result> Call(string name, Dictionary<string, object> arguments)
    {
        name = name.Split('.')[^1].Trim('[', ']');
        var procedure = _procedures.GetValueOrDefault(name) ?? throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
        var variables = new Dictionary<string, object>();
        foreach (var parameter in procedure.Parameters)
        {
            var key = parameter.VariableName.Value.ToLowerInvariant();
            variables[key] = arguments.TryGetValue(key, out var value) ? value
                : parameter.Value != null ? Scalar(parameter.Value, variables)
                : throw new InvalidOperationException($"Procedure or function '{name}' expects parameter '{parameter.VariableName.Value}', which was not supplied.");
        }
        var results = new List<Result>();
        Run(procedure.StatementList.Statements, variables, results);
        return results;
    }

    void Run(IList<TSqlStatement> statements, Dictionary<string, object> variables, List<Result> results)
    {
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case DeclareVariableStatement declare:
                    foreach (var element in declare.Declarations)
                    {
                        variables[element.VariableName.Value.ToLowerInvariant()] = element.Value == null ? null : Scalar(element.Value, variables);
                    }
                    break;
                case SetVariableStatement set:
                    variables[set.Variable.Name.ToLowerInvariant()] = Scalar(set.Expression, variables);
                    break;
                case BeginEndBlockStatement block:
                    Run(block.StatementList.Statements, variables, results);
                    break;
                case CreateProcedureStatement procedure:
                    _procedures[procedure.ProcedureReference.Name.BaseIdentifier.Value] = procedure;
                    break;
                case CreateTypeTableStatement type:
                    _tableTypes[type.Name.BaseIdentifier.Value] = string.Join(", ", type.Definition.ColumnDefinitions.Select(c => Translator.ToSqlite(_db, c)));
                    break;
                case SelectStatement { QueryExpression: QuerySpecification query } select:
                    var casts = query.SelectElements.Select(e => (e as SelectScalarExpression)?.Expression is CastCall cast ? Translator.TypeName(cast.DataType) : null);
                    var result = Run(Translator.ToSqlite(_db, select), variables, query.SelectElements.All(e => e is SelectScalarExpression) ? casts.ToArray() : null);
                    // FOR JSON over no rows gives no row.
                    var rows = query.ForClause is JsonForClause ? result.Rows.Where(r => r[0] is not DBNull).ToList() : result.Rows;
                    results.Add(result with { Rows = rows, Count = rows.Count });
                    break;
                case InsertStatement or UpdateStatement or DeleteStatement or CreateTableStatement or CreateViewStatement:
                    results.Add(Run(Translator.ToSqlite(_db, statement), variables));
                    break;
                default:
                    throw new NotSupportedException($"{statement.GetType().Name} is not supported.");
            }
        }
    }

    object Scalar(ScalarExpression expression, Dictionary<string, object> variables)
    {
        var value = Run("SELECT " + Translator.ToSqlite(_db, expression), variables).Rows[0][0];
        return value is DBNull ? null : value;
    }

    Result Run(string sql, Dictionary<string, object> variables, string[] casts = null)
    {
        using var command = _db.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in variables)
        {
            command.Parameters.AddWithValue(name, value switch
            {
                null => DBNull.Value,
                Guid guid => guid.ToString().ToUpperInvariant(),
                bool bit => bit ? 1L : 0L,
                DateTime date => date.ToString(DateFormat, CultureInfo.InvariantCulture),
                _ => value
            });
        }
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            return new Result(null, null, null, reader.RecordsAffected);
        }
        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var declared = Enumerable.Range(0, reader.FieldCount).Select(reader.GetDataTypeName).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var types = declared.Select((d, i) => Kind(casts?[i] ?? d, rows.Select(r => r[i]))).ToArray();
        return new Result(names, types, rows, rows.Count);
    }

    /// <summary>The SQL Server type of a column, from its declared type, else from its values.</summary>
    static string Kind(string declared, IEnumerable<object> values)
    {
        var type = declared.ToLowerInvariant();
        if (type is "uniqueidentifier" or "bit" or "int" or "bigint")
        {
            return type;
        }
        if (type.StartsWith("datetime") || type == "date")
        {
            return "datetime2";
        }
        if (type.Contains("char") || type == "hierarchyid")
        {
            return "nvarchar";
        }
        return values.FirstOrDefault(v => v is not DBNull) is long ? "bigint" : "nvarchar";
    }
}
