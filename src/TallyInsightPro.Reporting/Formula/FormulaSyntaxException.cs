/*
 * Thrown by the tokenizer and parser for malformed formula text.
 */
namespace TallyInsightPro.Reporting.Formula;

public sealed class FormulaSyntaxException(string message) : Exception(message);
