/*
 * Token kinds for formula text: numbers, identifiers, operator and punctuation symbols, and an End
 * marker.
 */
namespace TallyInsightPro.Reporting.Formula;

public enum FormulaTokenType
{
    Number,
    Identifier,
    Plus,
    Minus,
    Star,
    Slash,
    Percent,
    Equal,
    NotEqual,
    LessThan,
    LessThanOrEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LParen,
    RParen,
    Comma,
    End
}
