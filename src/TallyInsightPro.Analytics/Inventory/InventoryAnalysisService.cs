/*
 * Builds three stock reports for one company from its voucher entries that carry a stock item:
 * items ranked by quantity moved in a trailing window, items at or below their reorder level, and
 * items with no recent movement. Each report starts from StockEntries and then reads the company's
 * stock items where it needs them. The movement ranking and dead-stock reports group their rows in
 * memory after loading them. The reorder report sums its balances inside the database query.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;

namespace TallyInsightPro.Analytics.Inventory;

/// <summary>
/// Inventory-focused analytics built on stock-bearing voucher entries: movement rankings,
/// reorder-level breaches and dead stock.
/// </summary>
public sealed class InventoryAnalysisService
{
    private readonly IUnitOfWork _unitOfWork;

    public InventoryAnalysisService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    /// <summary>
    /// The non-null StockItemId filter is what lets the callers below use StockItemId!.Value
    /// without a null check.
    /// </summary>
    private IQueryable<VoucherEntry> StockEntries(int companyId) =>
        _unitOfWork.Repository<VoucherEntry>().Query(true)
            .Where(e => e.StockItemId != null && e.Voucher.CompanyId == companyId);

    /// <summary>
    /// Stock-item movement over the trailing window, ordered by quantity moved.
    /// </summary>
    public async Task<IReadOnlyList<StockMovementRow>> GetTopMovingItemsAsync(
        int companyId, int trailingDays, int top, bool fastMoving, CancellationToken ct = default)
    {
        // The cutoff is inclusive and based on the local date, so a trailingDays of 7 covers the
        // past seven days plus today.
        var since = DateOnly.FromDateTime(DateTime.Today.AddDays(-trailingDays));
        var rows = await StockEntries(companyId).Where(e => e.Voucher.VoucherDate >= since)
            .Select(e => new { e.StockItemId, e.StockItem!.Name, e.Quantity, e.Amount })
            .ToListAsync(ct);

        // Null quantities count as zero, while amounts are summed as stored.
        var grouped = rows.GroupBy(r => new { r.StockItemId, r.Name })
            .Select(g => new StockMovementRow(g.Key.StockItemId!.Value, g.Key.Name, g.Sum(r => r.Quantity ?? 0), g.Sum(r => r.Amount)));

        // Ascending order gives the slowest movers, but only among items with at least one entry
        // in the window, because items with no entries produce no row.
        return (fastMoving ? grouped.OrderByDescending(r => r.QuantityMoved) : grouped.OrderBy(r => r.QuantityMoved))
            .Take(top).ToList();
    }

    /// <summary>
    /// Stock items with a reorder level whose current stock (debit quantities minus credit
    /// quantities) is at or below that level.
    /// </summary>
    public async Task<IReadOnlyList<ReorderRow>> GetItemsBelowReorderLevelAsync(int companyId, CancellationToken ct = default)
    {
        // Debits add and credits subtract, so a debit of 10 and a credit of 4 give a balance of 6.
        var currentStockByItem = await StockEntries(companyId).GroupBy(e => e.StockItemId)
            .Select(g => new { StockItemId = g.Key!.Value,
                Balance = g.Sum(e => e.IsDebit ? (e.Quantity ?? 0) : -(e.Quantity ?? 0)) })
            .ToDictionaryAsync(x => x.StockItemId, x => x.Balance, ct);

        var items = await _unitOfWork.Repository<StockItem>().Query(true)
            .Where(si => si.CompanyId == companyId && si.ReorderLevel != null)
            .Select(si => new { si.StockItemId, si.Name, si.ReorderLevel })
            .ToListAsync(ct);

        // An item with no entries is treated as holding 0. With a level of 5, a balance of 5 is
        // listed and a balance of 6 is not.
        return items.Select(si => new ReorderRow(si.StockItemId, si.Name,
                currentStockByItem.TryGetValue(si.StockItemId, out var s) ? s : 0m, si.ReorderLevel))
            .Where(r => r.CurrentStock <= r.ReorderLevel!.Value).ToList();
    }

    /// <summary>Stock items with no movement in the last <paramref name="windowDays"/> days.</summary>
    public async Task<IReadOnlyList<DeadStockRow>> GetDeadStockAsync(int companyId, int windowDays = 180, CancellationToken ct = default)
    {
        var cutoff = DateOnly.FromDateTime(DateTime.Today.AddDays(-windowDays));
        // All dated entries are loaded, not just those in the window, because each item's latest
        // movement date is needed.
        var movements = await StockEntries(companyId)
            .Select(e => new { e.StockItemId, e.StockItem!.Name, e.Voucher.VoucherDate })
            .ToListAsync(ct);
        var lastMovedByItem = movements
            .GroupBy(e => new { e.StockItemId, e.Name })
            .Select(g => new { StockItemId = g.Key.StockItemId!.Value, g.Key.Name, LastMovement = g.Max(r => r.VoucherDate) })
            .ToList();
        var movementLookup = lastMovedByItem.ToDictionary(m => m.StockItemId, m => m.LastMovement);

        var items = await _unitOfWork.Repository<StockItem>().Query(true).Where(si => si.CompanyId == companyId)
            .Select(si => new { si.StockItemId, si.Name }).ToListAsync(ct);

        // An item is listed if it never moved, with a null date, or if its last movement falls
        // before the cutoff. A movement on the cutoff day itself keeps the item off the list.
        return items.Where(item => !movementLookup.TryGetValue(item.StockItemId, out var d) || d < cutoff)
            .Select(item => new DeadStockRow(item.StockItemId, item.Name,
                movementLookup.TryGetValue(item.StockItemId, out var d) ? d : null))
            .ToList();
    }
}
