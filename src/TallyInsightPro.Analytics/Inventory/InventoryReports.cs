namespace TallyInsightPro.Analytics.Inventory;

/// <summary>
/// Movement of a stock item over a period.
/// </summary>
public sealed record StockMovementRow(
    int StockItemId,
    string StockItemName,
    decimal QuantityMoved,
    decimal AmountMoved);

/// <summary>
/// Stock item with its current balance and reorder level.
/// </summary>
public sealed record ReorderRow(
    int StockItemId,
    string StockItemName,
    decimal CurrentStock,
    decimal? ReorderLevel);

/// <summary>
/// Stock item without recent movement, with the date it last moved.
/// </summary>
public sealed record DeadStockRow(
    int StockItemId,
    string StockItemName,
    DateOnly? LastMovementDate);
