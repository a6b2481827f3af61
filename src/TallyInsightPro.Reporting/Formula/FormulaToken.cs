/*
 * One lexical token; NumberValue is meaningful only for Number tokens.
 */
namespace TallyInsightPro.Reporting.Formula;

public readonly record struct FormulaToken(FormulaTokenType Type, string Text, decimal NumberValue = 0m);
