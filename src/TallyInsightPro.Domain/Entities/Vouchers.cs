/*
 * Vouchers mirrored from Tally, together with their ledger or inventory lines and GST breakdown.
 * Entries and GST details hang off a voucher through cascading foreign keys, so deleting a voucher
 * removes them. The master links on an entry are optional and carry no delete action.
 */
namespace TallyInsightPro.Domain.Entities;

public class Voucher
{
    public int VoucherId { get; set; }
    public int CompanyId { get; set; }
    public string TallyGuid { get; set; } = string.Empty;
    public int VoucherTypeId { get; set; }
    public VoucherType VoucherType { get; set; } = null!;
    public string? VoucherNumber { get; set; }
    public DateOnly VoucherDate { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? NarrationText { get; set; }
    public long AlterId { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>False once the local copy was changed by a sync step and not yet confirmed.</summary>
    public bool IsSynced { get; private set; } = true;
    public List<VoucherEntry> Entries { get; set; } = [];

    public void MarkSynced(bool synced) => IsSynced = synced;
}

/// <summary>One ledger or inventory line of a voucher.</summary>
public class VoucherEntry
{
    public int VoucherEntryId { get; set; }
    public int VoucherId { get; set; }
    public Voucher Voucher { get; set; } = null!;
    public int? LedgerId { get; set; }
    public Ledger? Ledger { get; set; }
    public int? StockItemId { get; set; }
    public StockItem? StockItem { get; set; }
    public int? GodownId { get; set; }
    public Godown? Godown { get; set; }
    public int? CostCentreId { get; set; }
    public CostCentre? CostCentre { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? Rate { get; set; }
    /// <summary>
    /// A non-null decimal(18,4) value; the debit or credit side is kept separately in IsDebit.
    /// </summary>
    public decimal Amount { get; set; }
    public bool IsDebit { get; set; }
}

/// <summary>
/// Linked to its voucher only from this side, since Voucher has no collection of these rows.
/// </summary>
public class GstDetail
{
    public int GstDetailId { get; set; }
    public int VoucherId { get; set; }
    public Voucher Voucher { get; set; } = null!;
    public string HsnCode { get; set; } = string.Empty;
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
}
