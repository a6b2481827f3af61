/*
 * Entity classes for the mirrored Tally masters and the sync log. Every class except Company
 * carries a CompanyId, which AppDbContext turns into a required, cascading foreign key to Company,
 * so deleting a company deletes these rows too. Groups, ledgers and stock items keep Tally's GUID
 * and AlterId alongside the local key. Enum-typed properties are stored as their integer values.
 */
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Domain.Entities;

/// <summary>A Tally company mirrored locally; every master and voucher belongs to one.</summary>
public class Company
{
    public int CompanyId { get; set; }
    /// <summary>
    /// Typed Guid here and in StockGroup, held in a char(36) column. Group, Ledger, StockItem and
    /// Voucher keep their Tally GUID as plain text instead, so only a well-formed GUID fits here.
    /// </summary>
    public Guid TallyGuid { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateOnly FinancialYearFrom { get; set; }
    public DateOnly FinancialYearTo { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Group
{
    public int GroupId { get; set; }
    public int CompanyId { get; set; }
    public string TallyGuid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A plain nullable int with no foreign key configured, so the database does not check that the
    /// parent group exists.
    /// </summary>
    public int? ParentGroupId { get; set; }
    /// <summary>
    /// Stored as the enum's integer (Asset 0, Liability 1, Income 2, Expense 3), so reordering
    /// AccountNature changes what rows already stored mean.
    /// </summary>
    public AccountNature? Nature { get; set; }
    /// <summary>Tally's version marker; a changed value means the record changed.</summary>
    public long AlterId { get; set; }
}

public class Ledger
{
    public int LedgerId { get; set; }
    public int CompanyId { get; set; }
    public string TallyGuid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Required link whose foreign key cascades, so deleting a group deletes its ledgers.
    /// </summary>
    public int GroupId { get; set; }
    /// <summary>
    /// Null until EF Core loads the group with the ledger, for example through Include; the null!
    /// initializer only satisfies nullable checks.
    /// </summary>
    public Group Group { get; set; } = null!;
    public decimal OpeningBalance { get; set; }
    public string? GstNumber { get; set; }
    public long AlterId { get; set; }
    public List<VoucherEntry> VoucherEntries { get; set; } = [];
}

public class StockGroup
{
    public int StockGroupId { get; set; }
    public int CompanyId { get; set; }
    public Guid TallyGuid { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? ParentStockGroupId { get; set; }
}

public class StockItem
{
    public int StockItemId { get; set; }
    public int CompanyId { get; set; }
    public string TallyGuid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Optional link with no delete action in the migration, so a stock group that items still
    /// reference cannot be deleted.
    /// </summary>
    public int? StockGroupId { get; set; }
    public StockGroup? StockGroup { get; set; }
    /// <summary>
    /// Optional like StockGroupId; a unit still used as an item's base unit cannot be deleted
    /// either.
    /// </summary>
    public int? BaseUnitId { get; set; }
    public Unit? BaseUnit { get; set; }
    public string? HsnCode { get; set; }
    public decimal? GstRate { get; set; }
    public decimal? ReorderLevel { get; set; }
    public long AlterId { get; set; }
    public List<VoucherEntry> VoucherEntries { get; set; } = [];
}

public class Unit
{
    public int UnitId { get; set; }
    public int CompanyId { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class Godown
{
    public int GodownId { get; set; }
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class CostCentre
{
    public int CostCentreId { get; set; }
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// No foreign key is configured for this id; it stays a plain nullable int.
    /// </summary>
    public int? CostCategoryId { get; set; }
}

public class VoucherType
{
    public int VoucherTypeId { get; set; }
    public int CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool AffectsStock { get; set; }
}

public class SyncHistory
{
    public int SyncHistoryId { get; set; }
    public int CompanyId { get; set; }
    /// <summary>
    /// Stored as an int (Full 0, Incremental 1), so the enum order must stay fixed.
    /// </summary>
    public SyncType SyncType { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int RecordsSynced { get; set; }
    /// <summary>Null for a successful run (a run with skipped vouchers carries its warning here).</summary>
    public string? ErrorMessage { get; set; }
}
