/*
 * Turns parsed Tally records for groups, ledgers, stock items and vouchers into domain entities
 * without touching the database. Each method copies the record's GUID, name and AlterId, and swaps
 * referenced names for local IDs using dictionaries the caller passes in. Some references are
 * required and throw TallyMappingException when they are missing: a ledger's group and a voucher's
 * type. Every other reference quietly becomes null. How case is handled in each lookup depends on
 * the comparer of the dictionary that is passed in.
 */
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Integration.TallyXml.Dtos;

namespace TallyInsightPro.Integration.Mapping;

/// <summary>
/// Converts raw Tally DTOs into domain entities. Relationships that depend on looking up
/// a locally-assigned ID (a group's parent, a ledger's group) are resolved via a caller-
/// supplied name-to-ID lookup.
/// </summary>
public sealed class TallyToDomainMapper
{
    /// <summary>
    /// An empty, null or unknown parent name leaves ParentGroupId null instead of failing.
    /// Top-level groups therefore map, and so does any group whose parent is absent from the
    /// dictionary.
    /// </summary>
    public Group MapGroup(TallyGroupDto dto, int companyId, IReadOnlyDictionary<string, int> groupIdsByName)
    {
        return new Group
        {
            CompanyId = companyId,
            TallyGuid = dto.Guid,
            Name = dto.Name,
            ParentGroupId = !string.IsNullOrEmpty(dto.ParentName) && groupIdsByName.TryGetValue(dto.ParentName, out int parentId) ? parentId : null,
            Nature = TryParseNature(dto.Nature),
            AlterId = dto.AlterId,
        };
    }

    public Ledger MapLedger(TallyLedgerDto dto, int companyId, IReadOnlyDictionary<string, int> groupIdsByName)
    {
        // Unlike a group's parent, a ledger's group is mandatory. The group dictionary therefore
        // has to be filled from already stored groups before any ledger is mapped.
        if (!groupIdsByName.TryGetValue(dto.ParentGroupName, out int groupId))
        {
            throw new TallyMappingException($"Ledger '{dto.Name}' references unknown group '{dto.ParentGroupName}'. Sync groups before ledgers.");
        }

        return new Ledger
        {
            CompanyId = companyId,
            TallyGuid = dto.Guid,
            Name = dto.Name,
            GroupId = groupId,
            OpeningBalance = dto.OpeningBalance,
            GstNumber = dto.GstNumber,
            AlterId = dto.AlterId,
        };
    }

    /// <summary>
    /// Stock group and base unit are both optional. An empty or unmatched name or symbol yields a
    /// null ID rather than an exception.
    /// </summary>
    public StockItem MapStockItem(TallyStockItemDto dto, int companyId, IReadOnlyDictionary<string, int> stockGroupIdsByName, IReadOnlyDictionary<string, int> unitIdsBySymbol)
    {
        return new StockItem
        {
            CompanyId = companyId,
            TallyGuid = dto.Guid,
            Name = dto.Name,
            StockGroupId = !string.IsNullOrEmpty(dto.StockGroupName) && stockGroupIdsByName.TryGetValue(dto.StockGroupName, out int sgId) ? sgId : null,
            BaseUnitId = !string.IsNullOrEmpty(dto.BaseUnitSymbol) && unitIdsBySymbol.TryGetValue(dto.BaseUnitSymbol, out int unitId) ? unitId : null,
            HsnCode = dto.HsnCode,
            GstRate = dto.GstRate,
            AlterId = dto.AlterId,
        };
    }

    /// <summary>
    /// Maps a voucher header plus its ledger and inventory entries. All name→ID
    /// dictionaries must already cover the master data referenced by this voucher — this
    /// method performs no I/O, so callers should load them once and reuse them across a batch.
    /// </summary>
    public Voucher MapVoucher(
        TallyVoucherDto dto,
        int companyId,
        IReadOnlyDictionary<string, int> voucherTypeIdsByName,
        IReadOnlyDictionary<string, int> ledgerIdsByName,
        IReadOnlyDictionary<string, int> stockItemIdsByName,
        IReadOnlyDictionary<string, int> godownIdsByName)
    {
        // The voucher type is the only reference here that throws; unknown ledgers, stock items
        // and godowns below become null IDs instead.
        if (!voucherTypeIdsByName.TryGetValue(dto.VoucherTypeName, out int voucherTypeId))
        {
            throw new TallyMappingException($"Voucher references unknown voucher type '{dto.VoucherTypeName}'.");
        }

        // With ledger entries of +1000 and -1000 the header total is 1000. Entries of zero or less
        // add nothing, and inventory entries are not included in the total.
        var voucher = new Voucher
        {
            CompanyId = companyId,
            TallyGuid = dto.Guid,
            VoucherTypeId = voucherTypeId,
            VoucherNumber = dto.VoucherNumber,
            VoucherDate = dto.Date,
            ReferenceNumber = dto.Reference,
            NarrationText = dto.Narration,
            AlterId = dto.AlterId,
            // Sum positive amounts only so the total isn't counted once per side of the voucher.
            TotalAmount = dto.LedgerEntries.Where(e => e.Amount > 0).Sum(e => e.Amount),
        };

        // Ledger lines keep Tally's own debit flag and store only the magnitude of the amount. An
        // unmatched ledger name gives a null LedgerId, not a skip or an error.
        foreach (TallyLedgerEntryDto entry in dto.LedgerEntries)
        {
            voucher.Entries.Add(new VoucherEntry
            {
                LedgerId = ledgerIdsByName.TryGetValue(entry.LedgerName, out int ledgerId) ? ledgerId : null,
                Amount = Math.Abs(entry.Amount),
                IsDebit = entry.IsDebit,
            });
        }

        // Inventory lines go into the same Entries collection as ledger lines, set apart only by
        // which IDs are filled. Here the debit flag comes from the sign instead: -500 is stored as
        // 500 with IsDebit true, and +500 as 500 with IsDebit false.
        foreach (TallyInventoryEntryDto entry in dto.InventoryEntries)
        {
            voucher.Entries.Add(new VoucherEntry
            {
                StockItemId = stockItemIdsByName.TryGetValue(entry.StockItemName, out int itemId) ? itemId : null,
                GodownId = !string.IsNullOrEmpty(entry.GodownName) && godownIdsByName.TryGetValue(entry.GodownName, out int godownId) ? godownId : null,
                Quantity = entry.Quantity,
                Rate = entry.Rate,
                Amount = Math.Abs(entry.Amount),
                IsDebit = entry.Amount < 0,
            });
        }

        return voucher;
    }

    /// <summary>
    /// Parses the text case-insensitively. Null or unrecognised text gives null rather than an
    /// exception.
    /// </summary>
    private static AccountNature? TryParseNature(string nature)
    {
        return Enum.TryParse(nature, ignoreCase: true, out AccountNature result) ? result : null;
    }
}
