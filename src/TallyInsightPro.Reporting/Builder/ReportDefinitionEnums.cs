/*
 * Aggregate functions and filter comparisons that ReportQueryComposer turns into SQL text.
 */
namespace TallyInsightPro.Reporting.Builder;

public enum AggregateFunction
{
    None,
    Sum,
    Avg,
    Count,
    Min,
    Max
}

public enum FilterOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    Between
}
