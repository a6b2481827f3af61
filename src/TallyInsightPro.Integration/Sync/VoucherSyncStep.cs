/*
 * Runs one incremental voucher import for a company and date range. It asks Tally for the
 * vouchers, parses them all into memory, and then turns the names they refer to into local IDs
 * before mapping. Voucher types and godowns that are missing locally are created and saved on the
 * spot. Ledgers and stock items are only read, so unmatched ones end up as null links on entries.
 * Each voucher is then inserted, rewritten in place, or left alone according to its GUID and
 * AlterId, and one final save commits all voucher changes together.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Integration.Mapping;
using TallyInsightPro.Integration.TallyXml;
using TallyInsightPro.Integration.TallyXml.Dtos;

namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Sync step that pulls vouchers for a date window from Tally,
/// maps them through <see cref="TallyToDomainMapper"/>, and upserts them into the local database.
/// </summary>
public sealed class VoucherSyncStep
{
    private readonly ITallyHttpClient _tallyClient;
    private readonly IUnitOfWork _unitOfWork;
    private readonly TallyToDomainMapper _mapper;

    public VoucherSyncStep(ITallyHttpClient tallyClient, IUnitOfWork unitOfWork, TallyToDomainMapper mapper)
    {
        _tallyClient = tallyClient;
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    /// <summary>
    /// Returns the count of inserted, updated and unchanged vouchers, plus one message per voucher
    /// skipped by a mapping error. Voucher types and godowns created earlier are already committed
    /// even if the final save never runs.
    /// </summary>
    public async Task<VoucherSyncResult> SyncVouchersAsync(
        int companyId,
        string tallyCompanyName,
        DateOnly fromDate,
        DateOnly toDate,
        IProgress<(int processed, int? total)>? progress = null,
        CancellationToken ct = default)
    {
        string request = TallyRequestBuilder.BuildVoucherExportRequest(tallyCompanyName, fromDate, toDate);
        await using Stream stream = await _tallyClient.PostRequestAsync(request, ct);
        // Materialised into a list because the DTOs are enumerated several times below, and their
        // count serves as the progress total.
        List<TallyVoucherDto> dtos = TallyResponseParser.ParseVouchers(stream).ToList();

        // Must run before mapping, since MapVoucher throws for any type name missing from this
        // dictionary.
        Dictionary<string, int> voucherTypeIdsByName = await GetOrCreateVoucherTypesAsync(companyId,
            dtos.Select(d => d.VoucherTypeName), ct);

        // Load the local masters once up front and pass them to the mapper, so
        // voucher entries can link to ledgers/stock items/godowns without a per-entry DB lookup.
        Dictionary<string, int> ledgerIdsByName = await _unitOfWork.Repository<Ledger>()
            .Query(asNoTracking: true)
            .Where(l => l.CompanyId == companyId)
            .ToDictionaryAsync(l => l.Name, l => l.LedgerId, StringComparer.OrdinalIgnoreCase, ct);

        // Keys ignore case, so two stock items whose names differ only by case would make
        // ToDictionaryAsync throw on a duplicate key.
        Dictionary<string, int> stockItemIdsByName = await _unitOfWork.Repository<StockItem>()
            .Query(asNoTracking: true)
            .Where(si => si.CompanyId == companyId)
            .ToDictionaryAsync(si => si.Name, si => si.StockItemId, StringComparer.OrdinalIgnoreCase, ct);

        Dictionary<string, int> godownIdsByName = await GetOrCreateGodownsAsync(companyId,
            dtos.SelectMany(d => d.InventoryEntries.Select(e => e.GodownName)), ct);

        // Incremental sync: key existing rows by their stable Tally GUID and compare AlterID,
        // which Tally guarantees increments on any change to that record.
        IRepository<Voucher> repo = _unitOfWork.Repository<Voucher>();
        // Tracked query, because matched vouchers are edited in place and saved at the end; their
        // entries are loaded so a changed voucher's old lines can be removed.
        Dictionary<string, Voucher> existingByGuid = await repo.Query(asNoTracking: false)
            .Include(v => v.Entries)
            .Where(v => v.CompanyId == companyId)
            .ToDictionaryAsync(v => v.TallyGuid, StringComparer.OrdinalIgnoreCase, ct);

        int processed = 0;
        var skipReasons = new List<string>();
        foreach (TallyVoucherDto dto in dtos)
        {
            try
            {
                // A malformed voucher must not fail the whole sync — skip it and record why.
                if (existingByGuid.TryGetValue(dto.Guid, out Voucher? existing))
                {
                    // Equal AlterIds mean nothing changed, so the voucher is left untouched but
                    // still counted as processed.
                    if (existing.AlterId != dto.AlterId)
                    {
                        // Mapping happens before any edit, so a TallyMappingException leaves the
                        // tracked voucher exactly as it was loaded.
                        Voucher mapped = _mapper.MapVoucher(dto, companyId, voucherTypeIdsByName, ledgerIdsByName, stockItemIdsByName, godownIdsByName);
                        // Removal runs over a copy, because removing from the collection while
                        // enumerating it would throw.
                        foreach (VoucherEntry entry in existing.Entries.ToList())
                        {
                            existing.Entries.Remove(entry);
                        }
                        // Header fields are copied onto the tracked entity so it keeps its key.
                        // The mapped voucher itself is never added; it only supplies its fresh
                        // entries.
                        existing.VoucherNumber = mapped.VoucherNumber;
                        existing.VoucherDate = mapped.VoucherDate;
                        existing.ReferenceNumber = mapped.ReferenceNumber;
                        existing.NarrationText = mapped.NarrationText;
                        existing.TotalAmount = mapped.TotalAmount;
                        existing.AlterId = mapped.AlterId;
                        existing.VoucherTypeId = mapped.VoucherTypeId;
                        foreach (VoucherEntry entry in mapped.Entries)
                        {
                            existing.Entries.Add(entry);
                        }
                        existing.MarkSynced(false);
                        repo.Update(existing);
                    }
                }
                else
                {
                    Voucher mapped = _mapper.MapVoucher(dto, companyId, voucherTypeIdsByName, ledgerIdsByName, stockItemIdsByName, godownIdsByName);
                    await repo.AddAsync(mapped, ct);
                }
            }
            catch (TallyMappingException ex)
            {
                // The message gives the voucher number, its date as year-month-day and its GUID,
                // followed by the mapping error text.
                skipReasons.Add($"Voucher {dto.VoucherNumber} dated {dto.Date:yyyy-MM-dd} (GUID {dto.Guid}): {ex.Message}");
                continue;
            }
            processed++;

            // The total is the full DTO count, including skipped vouchers, so the processed count
            // can finish below it.
            progress?.Report((processed, dtos.Count));
        }

        await _unitOfWork.SaveChangesAsync(ct);
        return new VoucherSyncResult(processed, skipReasons);
    }

    /// <summary>
    /// Returns all of the company's voucher types keyed case-insensitively, adding one for each
    /// distinct non-blank name not yet present. A blank type name therefore stays unmapped. Each
    /// new type is saved at once so its generated VoucherTypeId can be read into the dictionary.
    /// </summary>
    private async Task<Dictionary<string, int>> GetOrCreateVoucherTypesAsync(int companyId, IEnumerable<string> names, CancellationToken ct)
    {
        IRepository<VoucherType> repo = _unitOfWork.Repository<VoucherType>();
        Dictionary<string, int> existing = await repo.Query(asNoTracking: false)
            .Where(vt => vt.CompanyId == companyId)
            .ToDictionaryAsync(vt => vt.Name, vt => vt.VoucherTypeId, StringComparer.OrdinalIgnoreCase, ct);

        foreach (string name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!existing.ContainsKey(name))
            {
                var entity = new VoucherType { CompanyId = companyId, Name = name };
                await repo.AddAsync(entity, ct);
                await _unitOfWork.SaveChangesAsync(ct);
                existing[name] = entity.VoucherTypeId;
            }
        }

        return existing;
    }

    /// <summary>
    /// Follows the same get-or-create pattern for godown names; the cast after the blank filter
    /// only marks the names as non-null.
    /// </summary>
    private async Task<Dictionary<string, int>> GetOrCreateGodownsAsync(int companyId, IEnumerable<string?> names, CancellationToken ct)
    {
        IRepository<Godown> repo = _unitOfWork.Repository<Godown>();
        Dictionary<string, int> existing = await repo.Query(asNoTracking: false)
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Name, g => g.GodownId, StringComparer.OrdinalIgnoreCase, ct);

        foreach (string name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!existing.ContainsKey(name))
            {
                var entity = new Godown { CompanyId = companyId, Name = name };
                await repo.AddAsync(entity, ct);
                await _unitOfWork.SaveChangesAsync(ct);
                existing[name] = entity.GodownId;
            }
        }

        return existing;
    }
}
