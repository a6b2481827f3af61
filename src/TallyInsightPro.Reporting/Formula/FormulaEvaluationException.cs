/*
 * Exception thrown when evaluating a parsed formula fails.
 */
namespace TallyInsightPro.Reporting.Formula;

public sealed class FormulaEvaluationException(string message) : Exception(message);
