/*
 * Plain mutable holders that TallyResponseParser fills one XML element at a time. Required strings
 * start as empty text and optional ones as null, so a missing tag never leaves a required string
 * null. Numeric fields the parser cannot read stay 0.
 */
using System.Collections.Generic;

namespace TallyInsightPro.Integration.TallyXml.Dtos;

/// <summary>
/// Flat, deliberately unvalidated shapes produced by TallyResponseParser — these just
/// mirror what TallyPrime's XML contains. Turning them into validated, persistable
/// domain entities happens elsewhere.
/// </summary>
public sealed class TallyCompanyDto
{
    /// <summary>
    /// Unlike the other DTOs, which keep GUIDs as raw text, this one holds a parsed Guid.
    /// </summary>
    public Guid Guid { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateOnly FinancialYearFrom { get; set; }
    /// <summary>
    /// The day before FinancialYearFrom (STARTINGFROM) comes round a year later.
    /// </summary>
    public DateOnly FinancialYearTo { get; set; }
}

public sealed class TallyGroupDto
{
    public string Guid { get; set; } = string.Empty;
    /// <summary>
    /// Zero when ALTERID is missing or unparseable, so such a group always differs from any nonzero
    /// stored AlterID in GetGuidsNeedingRefetch.
    /// </summary>
    public long AlterId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ParentName { get; set; }
    /// <summary>
    /// Taken from PRIMARYGROUP, else from REPORTINGGROUP.
    /// </summary>
    public string? Nature { get; set; }
}

public sealed class TallyLedgerDto
{
    public string Guid { get; set; } = string.Empty;
    public long AlterId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ParentGroupName { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public string? GstNumber { get; set; }
}

public sealed class TallyStockItemDto
{
    public string Guid { get; set; } = string.Empty;
    public long AlterId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? StockGroupName { get; set; }
    public string? BaseUnitSymbol { get; set; }
    public string? HsnCode { get; set; }
    /// <summary>
    /// Null when GSTRATE is absent, but 0 when it is present and unparseable.
    /// </summary>
    public decimal? GstRate { get; set; }
}

public sealed class TallyAlterIdProbeDto
{
    public long AlterId { get; set; }
    public string Guid { get; set; } = string.Empty;
}

public sealed class TallyVoucherDto
{
    /// <summary>
    /// Falls back to the REMOTEID attribute when the GUID element is missing.
    /// </summary>
    public string Guid { get; set; } = string.Empty;
    public long AlterId { get; set; }
    public string? VoucherNumber { get; set; }
    public DateOnly Date { get; set; }
    public string VoucherTypeName { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? Narration { get; set; }

    /// <summary>
    /// Get-only, so ParseVoucher appends entries rather than replacing the list.
    /// </summary>
    public List<TallyLedgerEntryDto> LedgerEntries { get; } = [];
    public List<TallyInventoryEntryDto> InventoryEntries { get; } = [];
}

public sealed class TallyLedgerEntryDto
{
    public string LedgerName { get; set; } = string.Empty;
    public decimal Amount { get; set; }

    /// <summary>
    /// Negative amounts count as debits: -500 gives true, while 500 and 0 give false.
    /// </summary>
    public bool IsDebit => Amount < 0;
}

public sealed class TallyInventoryEntryDto
{
    public string StockItemName { get; set; } = string.Empty;
    public string? GodownName { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}
