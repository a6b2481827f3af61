/*
 * Row records pair a local count with an optional Tally count; null means unverified and shows a
 * dash.
 */
namespace TallyInsightPro.Presentation.ViewModels.Statistics;

public sealed record ReconciliationRow(string Metric, int LocalCount, int? TallyCount)
{
    public string TallyCountText => TallyCount?.ToString("N0") ?? "—";
    public bool? IsMatched => TallyCount is null ? null : LocalCount == TallyCount.Value;
    /// <summary>
    /// Math.Abs makes the gap positive either way, so local 120 against Tally 115 reads "Mismatch
    /// by 5".
    /// </summary>
    public string StatusText => TallyCount is null ? "Not verified" : IsMatched == true ? "Matched" : $"Mismatch by {Math.Abs(LocalCount - TallyCount.Value):N0}";
}

public sealed record VoucherTypeComparisonRow(string VoucherTypeName, int LocalCount, decimal LocalAmount, int? TallyCount)
{
    public string TallyCountText => TallyCount?.ToString("N0") ?? "—";
    /// <summary>
    /// Only the counts are compared; LocalAmount plays no part.
    /// </summary>
    public bool? IsMatched => TallyCount is null ? null : LocalCount == TallyCount.Value;
}
