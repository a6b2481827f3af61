/*
 * Holds the shape of a report template as read from JSON: the selected fields, filters, grouping,
 * sorting, calculated fields, and conditional formats. Each list starts out empty, so a property
 * missing from the JSON gives an empty list rather than null. The names use the same Table and
 * Column pairs that the field catalog whitelists.
 */
using System.Text.Json.Serialization;

namespace TallyInsightPro.Reporting.Builder;

public sealed class ReportDefinition
{
    public List<ReportField> SelectedFields { get; set; } = new();
    public List<ReportFilter> Filters { get; set; } = new();
    public List<string> GroupByFields { get; set; } = new();
    public List<ReportSort> Sorts { get; set; } = new();
    public List<ReportCalculatedField> CalculatedFields { get; set; } = new();
    public List<ReportConditionalFormat> ConditionalFormats { get; set; } = new();
}

public sealed class ReportField
{
    public string Table { get; set; } = string.Empty;
    public string Column { get; set; } = string.Empty;
    public string? Alias { get; set; }
    /// <summary>
    /// When the JSON omits this, the enum's zero value is used.
    /// </summary>
    public AggregateFunction Aggregate { get; set; }

    /// <summary>
    /// Kept out of serialization. Its "Table.Column" form matches the names produced by
    /// ReportFieldCatalog.AllKnownFieldNames.
    /// </summary>
    [JsonIgnore]
    public string QualifiedName => $"{Table}.{Column}";
}

public sealed class ReportFilter
{
    public string Table { get; set; } = string.Empty;
    public string Column { get; set; } = string.Empty;
    public FilterOperator Operator { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json deserializes it as a JsonElement and not as a CLR
    /// number or string.
    /// </summary>
    public object? Value { get; set; }
    public object? SecondValue { get; set; }
}

public sealed class ReportSort
{
    public string Table { get; set; } = string.Empty;
    public string Column { get; set; } = string.Empty;
    public bool Descending { get; set; }
}

public sealed class ReportCalculatedField
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Arithmetic expression over whitelisted QualifiedNames, e.g.
    /// <c>VoucherEntries.Amount - VoucherEntries.Rate</c>.
    /// </summary>
    public string Expression { get; set; } = string.Empty;
}

public sealed class ReportConditionalFormat
{
    /// <summary>
    /// Refers to a field by alias rather than by a Table/Column pair.
    /// </summary>
    public string FieldAlias { get; set; } = string.Empty;
    public FilterOperator Operator { get; set; }
    public object? Value { get; set; }

    /// <summary>Free-form style token (e.g. "highlight-red") interpreted by the renderer.</summary>
    public string Style { get; set; } = string.Empty;
}
