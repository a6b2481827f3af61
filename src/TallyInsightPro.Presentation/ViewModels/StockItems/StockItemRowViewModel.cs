namespace TallyInsightPro.Presentation.ViewModels.StockItems;

/// <summary>Row presented in the Stock Items grid.</summary>
public sealed record StockItemRowViewModel(
    int StockItemId,
    string Name,
    string StockGroupName,
    string? BaseUnitSymbol,
    string? HsnCode,
    decimal? GstRate,
    decimal? ReorderLevel,
    decimal CurrentStock)
{
    /// <summary>True when CurrentStock has fallen to or below ReorderLevel (and ReorderLevel is set).</summary>
    public bool IsBelowReorderLevel => ReorderLevel is { } r && CurrentStock <= r;
}
