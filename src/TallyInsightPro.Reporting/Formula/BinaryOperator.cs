/*
 * Names five arithmetic and six comparison operators for binary operations.
 */
namespace TallyInsightPro.Reporting.Formula;

public enum BinaryOperator
{
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo,
    Equal,
    NotEqual,
    LessThan,
    LessThanOrEqual,
    GreaterThan,
    GreaterThanOrEqual
}
