/*
 * Describes one insight: its category, title, explanation, a drill-down filter string and one of
 * three severity levels.
 */
namespace TallyInsightPro.Application.Interfaces;

public enum InsightSeverity { Info, Warning, Critical }

public sealed record AiInsight(
    string Category,
    string Title,
    string Explanation,
    string DrillDownFilterJson,
    InsightSeverity Severity);
