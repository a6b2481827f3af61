/*
 * Turns a ReportDefinition into one parameterized SQL query rooted at VoucherEntries, runs it, and
 * appends per-row calculated columns. Validate checks table and column names against
 * ReportFieldCatalog and checks formulas. BuildSql calls Validate before writing the SELECT,
 * joins, WHERE, GROUP BY and ORDER BY clauses; filter values go into a parameter list rather than
 * the SQL text. ExecuteAsync runs that SQL through a connection from the factory and turns DBNull
 * into null. ApplyCalculatedFields then evaluates each calculated field in declaration order, so a
 * field can use those declared before it.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using TallyInsightPro.Application.Interfaces;

namespace TallyInsightPro.Reporting.Builder;

public sealed class ReportQueryComposer
{
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// The formula engine is used twice: Validate checks expressions against allowed names, and
    /// ApplyCalculatedFields evaluates them for every row.
    /// </summary>
    private readonly IFormulaEngineService _formulaEngine;

    public ReportQueryComposer(IDbConnectionFactory connectionFactory, IFormulaEngineService formulaEngine)
    {
        _connectionFactory = connectionFactory;
        _formulaEngine = formulaEngine;
    }

    /// <summary>
    /// Throws ArgumentException on the first unknown name, checking selected fields, then filters,
    /// then sorts. Group-by fields are checked later, in BuildSql.
    /// </summary>
    public void Validate(ReportDefinition definition)
    {
        foreach (ReportField field in definition.SelectedFields)
        {
            RequireKnownField(field.Table, field.Column);
        }

        foreach (ReportFilter filter in definition.Filters)
        {
            RequireKnownField(filter.Table, filter.Column);
        }

        foreach (ReportSort sort in definition.Sorts)
        {
            RequireKnownField(sort.Table, sort.Column);
        }

        // Names a formula may reference: each selected field's alias, or its column when there is
        // no alias, plus the calculated fields before it, as ApplyCalculatedFields evaluates them.
        HashSet<string> baseColumns = definition.SelectedFields
            .Select(f => f.Alias ?? f.Column)
            .ToHashSet();

        // A name is added only after its own formula is validated, so a formula can reference only
        // earlier calculated fields. For example, B = A + 1 passes only when A is declared before
        // B.
        foreach (ReportCalculatedField calc in definition.CalculatedFields)
        {
            _formulaEngine.Validate(calc.Expression, baseColumns);
            baseColumns.Add(calc.Name);
        }
    }

    /// <summary>
    /// The table is checked first, so an unknown table is reported as a table error rather than a
    /// column error.
    /// </summary>
    private static void RequireKnownField(string table, string column)
    {
        if (!ReportFieldCatalog.IsKnownTable(table))
        {
            throw new ArgumentException($"Unknown report table '{table}'.");
        }

        if (!ReportFieldCatalog.IsKnownColumn(table, column))
        {
            throw new ArgumentException($"Unknown report column '{table}.{column}'.");
        }
    }

    /// <summary>
    /// Table and column names are placed into the SQL as text, which is why Validate must pass
    /// first. Filter values travel only as parameters.
    /// </summary>
    public (string Sql, List<(string Name, object Value)> Parameters) BuildSql(ReportDefinition definition)
    {
        Validate(definition);

        // VoucherEntries is the FROM table, so it is excluded here and never joined to itself. A
        // group-by entry such as "Ledgers.Name" contributes "Ledgers".
        var referencedTables = definition.SelectedFields.Select(f => f.Table)
            .Concat(definition.Filters.Select(f => f.Table))
            .Concat(definition.Sorts.Select(s => s.Table))
            .Concat(definition.GroupByFields.Select(g => g.Split('.', 2)[0]))
            .Where(t => t != "VoucherEntries")
            .Distinct();

        var sql = new StringBuilder();
        sql.Append("SELECT ");
        sql.Append(string.Join(", ", definition.SelectedFields.Select(FormatSelectExpression)));
        sql.Append("\nFROM VoucherEntries");

        // Join clauses come from the catalog, in the order OrderTablesForJoin returns.
        foreach (string table in ReportFieldCatalog.OrderTablesForJoin(referencedTables))
        {
            sql.Append('\n').Append(ReportFieldCatalog.GetJoinClause(table));
        }

        var parameters = new List<(string, object)>();

        if (definition.Filters.Count > 0)
        {
            sql.Append("\nWHERE ");
            // Each filter's position gives it a distinct parameter name, and all filters must hold
            // because they are joined with AND.
            sql.Append(string.Join(" AND ", definition.Filters.Select((f, i) => FormatFilter(f, i, parameters))));
        }

        if (definition.GroupByFields.Count > 0)
        {
            sql.Append("\nGROUP BY ");
            // Group-by names are checked here because Validate skips them.
            sql.Append(string.Join(", ", definition.GroupByFields.Select(RequireGroupField)));
        }

        if (definition.Sorts.Count > 0)
        {
            sql.Append("\nORDER BY ");
            sql.Append(string.Join(", ", definition.Sorts.Select(
                s => $"{s.Table}.{s.Column} {(s.Descending ? "DESC" : "ASC")}")));
        }

        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// Splitting at the first dot turns "Ledgers.Name" into ["Ledgers", "Name"]. A name without a
    /// dot yields one element and throws. On success, the original text is returned unchanged.
    /// </summary>
    private static string RequireGroupField(string qualifiedName)
    {
        string[] pair = qualifiedName.Split('.', 2);
        if (pair.Length != 2 || !ReportFieldCatalog.IsKnownColumn(pair[0], pair[1]))
        {
            throw new ArgumentException($"Unknown group-by field '{qualifiedName}'.");
        }

        return qualifiedName;
    }

    /// <summary>
    /// Example: Sum on VoucherEntries.Amount with alias Total gives "SUM(VoucherEntries.Amount) AS
    /// `Total`". None, or any unlisted value, gives the plain qualified column.
    /// </summary>
    private static string FormatSelectExpression(ReportField field)
    {
        string qualified = $"{field.Table}.{field.Column}";
        string expression = field.Aggregate switch
        {
            AggregateFunction.Sum => $"SUM({qualified})",
            AggregateFunction.Avg => $"AVG({qualified})",
            AggregateFunction.Count => $"COUNT({qualified})",
            AggregateFunction.Min => $"MIN({qualified})",
            AggregateFunction.Max => $"MAX({qualified})",
            _ => qualified
        };

        // The alias falls back to the column name. Doubling backticks keeps the name inside the
        // quotes, so a`b becomes `a``b`.
        string alias = (field.Alias ?? field.Column ?? string.Empty).Replace("`", "``");
        return $"{expression} AS `{alias}`";
    }

    private static string FormatFilter(ReportFilter filter, int index, List<(string, object)> parameters)
    {
        string qualified = $"{filter.Table}.{filter.Column}";
        // Filter 0 uses @p0. A Between filter at index 0 uses @p0a and @p0b instead.
        string paramName = $"@p{index}";

        if (filter.Operator == FilterOperator.Between)
        {
            // A null value, or a JSON null, becomes DBNull.Value so the parameter carries SQL
            // NULL.
            parameters.Add(($"{paramName}a", Unwrap(filter.Value) ?? DBNull.Value));
            parameters.Add(($"{paramName}b", Unwrap(filter.SecondValue) ?? DBNull.Value));
            return $"{qualified} BETWEEN {paramName}a AND {paramName}b";
        }

        if (filter.Operator == FilterOperator.Contains)
        {
            // The value is formatted as text and wrapped for LIKE: "abc" becomes "%abc%".
            parameters.Add((paramName, $"%{filter.Value}%"));
            return $"{qualified} LIKE {paramName}";
        }

        parameters.Add((paramName, Unwrap(filter.Value) ?? DBNull.Value));
        // Between and Contains have already returned above. Any other unlisted operator falls back
        // to "=".
        string op = filter.Operator switch
        {
            FilterOperator.Equals => "=",
            FilterOperator.NotEquals => "<>",
            FilterOperator.GreaterThan => ">",
            FilterOperator.GreaterThanOrEqual => ">=",
            FilterOperator.LessThan => "<",
            FilterOperator.LessThanOrEqual => "<=",
            _ => "="
        };
        return $"{qualified} {op} {paramName}";
    }

    /// <summary>
    /// A definition read back from JSON holds its filter values as JsonElement; the database gets the
    /// string, number or boolean inside.
    /// </summary>
    private static object? Unwrap(object? value) => value is not JsonElement json ? value : json.ValueKind switch
    {
        JsonValueKind.String => json.GetString(),
        JsonValueKind.Number => json.GetDecimal(),
        JsonValueKind.True or JsonValueKind.False => json.GetBoolean(),
        _ => null
    };

    /// <summary>
    /// Executes the generated SQL and returns column names plus rows. Calculated fields are
    /// evaluated after the base query via the formula engine, since their values are per-row.
    /// </summary>
    public async Task<(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<object?>> Rows)> ExecuteAsync(
        ReportDefinition definition, CancellationToken ct = default)
    {
        (string sql, List<(string Name, object Value)> parameters) = BuildSql(definition);

        using IDbConnection connection = _connectionFactory.CreateOpenConnection();
        using IDbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // Each name from BuildSql already includes its @ prefix and is used as given.
        foreach ((string name, object value) in parameters)
        {
            IDbDataParameter dbParam = command.CreateParameter();
            dbParam.ParameterName = name;
            dbParam.Value = value;
            command.Parameters.Add(dbParam);
        }

        using IDataReader reader = command.ExecuteReader();
        // Column names come from the SELECT aliases. These are the same names Validate allowed
        // formulas to reference.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
        var rows = new List<IReadOnlyList<object?>>();
        while (reader.Read())
        {
            // A fresh array is needed per row because every row is kept in the list.
            object?[] values = new object?[reader.FieldCount];
            reader.GetValues(values);
            for (int i = 0; i < values.Length; i++)
            {
                // Converting DBNull to null lets callers and ToDecimal treat missing values as
                // null.
                if (values[i] is DBNull)
                {
                    values[i] = null;
                }
            }
            rows.Add(values);
        }

        // Calculated fields are evaluated only after the reader has been fully read.
        List<IReadOnlyList<object?>> finalRows = ApplyCalculatedFields(definition, columns, rows, out List<string> finalColumns);
        return (finalColumns, finalRows);
    }

    /// <summary>
    /// finalColumns is always the base columns plus the calculated names. With no calculated
    /// fields, the same rows list is returned untouched.
    /// </summary>
    internal List<IReadOnlyList<object?>> ApplyCalculatedFields(
        ReportDefinition definition,
        List<string> baseColumns,
        List<IReadOnlyList<object?>> rows,
        out List<string> finalColumns)
    {
        finalColumns = new List<string>(baseColumns);
        if (definition.CalculatedFields.Count == 0)
        {
            return rows;
        }

        finalColumns.AddRange(definition.CalculatedFields.Select(c => c.Name));
        var result = new List<IReadOnlyList<object?>>(rows.Count);

        foreach (IReadOnlyList<object?> row in rows)
        {
            // A new scope is built per row, so no values leak between rows. If two columns share a
            // name, the later one wins.
            var scope = new Dictionary<string, decimal>();
            for (int i = 0; i < baseColumns.Count; i++)
            {
                scope[baseColumns[i]] = ToDecimal(row[i]);
            }

            // The row's values are copied and calculated results appended in order. Each result
            // also goes into scope: if Tax evaluates to 10, later formulas on that row see Tax =
            // 10.
            var extended = new List<object?>(row);
            foreach (ReportCalculatedField calc in definition.CalculatedFields)
            {
                decimal value = _formulaEngine.Evaluate(calc.Expression, scope);
                scope[calc.Name] = value;
                extended.Add(value);
            }

            result.Add(extended);
        }

        return result;
    }

    /// <summary>
    /// Null and non-numeric values, such as strings, dates or booleans, count as 0.
    /// Convert.ToDecimal throws OverflowException for a double outside decimal range, including
    /// NaN.
    /// </summary>
    private static decimal ToDecimal(object? value) => value switch
    {
        null => 0m,
        decimal d => d,
        IConvertible c when IsNumericTypeCode(c.GetTypeCode()) => Convert.ToDecimal(c),
        _ => 0m
    };

    /// <summary>
    /// The range SByte through Decimal covers the integer types plus Single, Double and Decimal.
    /// Boolean and Char lie below it, and DateTime and String lie above it.
    /// </summary>
    private static bool IsNumericTypeCode(TypeCode code) =>
        code is >= TypeCode.SByte and <= TypeCode.Decimal;
}
