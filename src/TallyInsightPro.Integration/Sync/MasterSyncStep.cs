/*
 * Pulls Tally master collections over HTTP and upserts them into the database for one company.
 * Rows are matched by TallyGuid, ignoring case, and only rows whose AlterId differs are rewritten.
 * Each public Sync method builds an XML collection request and parses the response stream into
 * DTOs. It then loads the company's existing rows as tracked entities, adds or updates them, and
 * saves through the shared unit of work. Ledger sync links ledgers to groups by name, so groups
 * must already be stored to be linked. Stock item sync first creates any stock groups and units it
 * is missing.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Integration.Mapping;
using TallyInsightPro.Integration.TallyXml;
using TallyInsightPro.Integration.TallyXml.Dtos;

namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Master sync: Groups (parents first), then Ledgers, then StockItems. Each upserts by TallyGuid within companyId.
/// </summary>
public sealed class MasterSyncStep
{
    private readonly ITallyHttpClient _tallyClient;
    private readonly IUnitOfWork _unitOfWork;
    private readonly TallyToDomainMapper _mapper;

    public MasterSyncStep(ITallyHttpClient tallyClient, IUnitOfWork unitOfWork, TallyToDomainMapper mapper)
    {
        _tallyClient = tallyClient;
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<int> SyncGroupsAsync(int companyId, string tallyCompanyName, CancellationToken ct = default)
    {
        var xmlRequest = TallyRequestBuilder.BuildMasterCollectionRequest(tallyCompanyName, "Group", "NAME,GUID,ALTERID,PARENT,PRIMARYGROUP");
        await using var stream = await _tallyClient.PostRequestAsync(xmlRequest, ct);
        var dtos = TallyResponseParser.ParseGroups(stream).ToList();

        var repo = _unitOfWork.Repository<Group>();
        // Loaded with tracking so changed entities can be updated in place. ToDictionary throws if
        // two groups of the company share a TallyGuid or a name.
        var existing = await repo.Query(asNoTracking: false).Where(g => g.CompanyId == companyId).ToListAsync(ct);
        var existingByGuid = existing.ToDictionary(g => g.TallyGuid, StringComparer.OrdinalIgnoreCase);
        var nameToId = existing.ToDictionary(g => g.Name, g => g.GroupId, StringComparer.OrdinalIgnoreCase);

        var toInsert = new List<(TallyGroupDto dto, Group entity)>();

        foreach (var dto in dtos)
        {
            if (existingByGuid.TryGetValue(dto.Guid, out var existingEntity))
            {
                // An equal AlterId means the row is unchanged, so it is left alone and not
                // re-saved.
                if (existingEntity.AlterId != dto.AlterId)
                {
                    existingEntity.Name = dto.Name;
                    existingEntity.AlterId = dto.AlterId;
                    // A case-insensitive parse of the nature text. Text that matches no enum
                    // member keeps the stored nature.
                    existingEntity.Nature = Enum.TryParse<AccountNature>(dto.Nature, true, out var n) ? n : existingEntity.Nature;
                    repo.Update(existingEntity);
                }

                continue;
            }

            // nameToId only holds groups that existed before this run. A parent created in this
            // same batch cannot be resolved here and is patched in the second pass below.
            var entity = _mapper.MapGroup(dto, companyId, nameToId);
            toInsert.Add((dto, entity));
            await repo.AddAsync(entity, ct);
        }

        // Saved before the second pass so that new groups have their generated GroupIds.
        await _unitOfWork.SaveChangesAsync(ct);

        // Re-read after the save so the name map includes ids of both old and newly inserted
        // groups.
        var allAfterInsert = await repo.Query(asNoTracking: false)
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(ct);
        var nameToIdAfter = allAfterInsert.ToDictionary(g => g.Name, g => g.GroupId, StringComparer.OrdinalIgnoreCase);

        foreach (var (dto, entity) in toInsert)
        {
            // Skips groups with no parent name and those the mapper already linked.
            if (string.IsNullOrEmpty(dto.ParentName) || entity.ParentGroupId.HasValue)
                continue;

            // A parent name still not found, for example a name absent from the response, leaves
            // ParentGroupId null.
            if (nameToIdAfter.TryGetValue(dto.ParentName, out var parentId))
            {
                entity.ParentGroupId = parentId;
                repo.Update(entity);
            }
        }

        await _unitOfWork.SaveChangesAsync(ct);

        // Returns the number of groups received, including unchanged ones. The other Sync methods
        // count only inserts and updates.
        return dtos.Count;
    }

    public async Task<int> SyncLedgersAsync(int companyId, string tallyCompanyName, CancellationToken ct = default)
    {
        var xmlRequest = TallyRequestBuilder.BuildMasterCollectionRequest(tallyCompanyName, "Ledger", "NAME,GUID,ALTERID,PARENT,OPENINGBALANCE,PARTYGSTIN");
        await using var stream = await _tallyClient.PostRequestAsync(xmlRequest, ct);
        var dtos = TallyResponseParser.ParseLedgers(stream).ToList();

        // Read without tracking because it is only a name-to-id lookup. Groups inserted later in
        // this method are not in it.
        var groupIdsByName = await _unitOfWork.Repository<Group>().Query(asNoTracking: true)
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Name, g => g.GroupId, StringComparer.OrdinalIgnoreCase, ct);

        // Ledgers whose parent is the root sentinel are mapped to a "Primary" group, created when missing
        var sentinelParents = dtos.Select(d => d.ParentGroupName).Where(IsRootGroupSentinel).Distinct().ToList();
        if (sentinelParents.Count > 0)
        {
            var primaryGroupId = await GetOrCreatePrimaryGroupAsync(companyId, ct);
            // Each raw spelling of the sentinel, such as one with leading control characters and
            // the plain one, becomes a separate key pointing to the same Primary id.
            foreach (var name in sentinelParents)
                groupIdsByName[name] = primaryGroupId;
        }

        var repo = _unitOfWork.Repository<Ledger>();
        var existing = await repo.Query(asNoTracking: false).Where(l => l.CompanyId == companyId).ToDictionaryAsync(l => l.TallyGuid, StringComparer.OrdinalIgnoreCase, ct);
        var count = 0;
        foreach (var dto in dtos)
        {
            // An unchanged AlterId skips the ledger without counting it. With 10 ledgers received
            // and 3 new or changed, count ends at 3.
            if (existing.TryGetValue(dto.Guid, out var existingEntity))
            {
                if (existingEntity.AlterId == dto.AlterId)
                    continue;

                existingEntity.Name = dto.Name;
                existingEntity.OpeningBalance = dto.OpeningBalance;
                existingEntity.GstNumber = dto.GstNumber;
                existingEntity.AlterId = dto.AlterId;
                // If the parent group name is unknown, the ledger keeps its current GroupId.
                if (groupIdsByName.TryGetValue(dto.ParentGroupName, out var gid))
                    existingEntity.GroupId = gid;
                repo.Update(existingEntity);
            }
            else
            {
                await repo.AddAsync(_mapper.MapLedger(dto, companyId, groupIdsByName), ct);
            }

            count++;
        }

        await _unitOfWork.SaveChangesAsync(ct);
        return count;
    }

    /// <summary>
    /// Only leading control characters are stripped, then surrounding whitespace. For example,
    /// "\tPrimary " loses the tab, then the space, and matches.
    /// </summary>
    private static bool IsRootGroupSentinel(string? parentName)
    {
        if (string.IsNullOrEmpty(parentName)) return false;
        var cleaned = new string(parentName.SkipWhile(char.IsControl).ToArray()).Trim();
        return cleaned.Equals("Primary", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up the group by its exact name and creates it with a fresh random TallyGuid if none is
    /// found. It saves immediately so the returned GroupId is the stored one.
    /// </summary>
    private async Task<int> GetOrCreatePrimaryGroupAsync(int companyId, CancellationToken ct)
    {
        var repo = _unitOfWork.Repository<Group>();
        var primary = await repo.Query(asNoTracking: false)
            .FirstOrDefaultAsync(g => g.CompanyId == companyId && g.Name == "Primary", ct);
        if (primary is not null) return primary.GroupId;

        var entity = new Group
        {
            CompanyId = companyId,
            Name = "Primary",
            TallyGuid = Guid.NewGuid().ToString()
        };
        await repo.AddAsync(entity, ct);
        await _unitOfWork.SaveChangesAsync(ct);
        return entity.GroupId;
    }

    /// <summary>
    /// Blank names are ignored and duplicates collapse ignoring case. With none stored, ["Raw",
    /// "raw", ""] creates one "Raw". The result maps every existing and created name to its id.
    /// </summary>
    private async Task<Dictionary<string, int>> GetOrCreateStockGroupsAsync(int companyId, IEnumerable<string> names, CancellationToken ct)
    {
        var repo = _unitOfWork.Repository<StockGroup>();
        var existing = await repo.Query(asNoTracking: false)
            .Where(sg => sg.CompanyId == companyId)
            .ToDictionaryAsync(sg => sg.Name, sg => sg.StockGroupId, StringComparer.OrdinalIgnoreCase, ct);

        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (existing.ContainsKey(name)) continue;
            var entity = new StockGroup { CompanyId = companyId, Name = name, TallyGuid = Guid.NewGuid() };
            await repo.AddAsync(entity, ct);
            // Each new group is saved on its own so its id can go into the map before the next
            // name.
            await _unitOfWork.SaveChangesAsync(ct); // immediate to get ID
            existing[name] = entity.StockGroupId;
        }

        return existing;
    }

    /// <summary>
    /// Same pattern as the stock group helper, keyed by symbol. A new unit uses its symbol as its
    /// name.
    /// </summary>
    private async Task<Dictionary<string, int>> GetOrCreateUnitsAsync(int companyId, IEnumerable<string> symbols, CancellationToken ct)
    {
        var repo = _unitOfWork.Repository<Unit>();
        var existing = await repo.Query(asNoTracking: false)
            .Where(u => u.CompanyId == companyId)
            .ToDictionaryAsync(u => u.Symbol, u => u.UnitId, StringComparer.OrdinalIgnoreCase, ct);

        foreach (var symbol in symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (existing.ContainsKey(symbol)) continue;
            var entity = new Unit { CompanyId = companyId, Symbol = symbol, Name = symbol };
            await repo.AddAsync(entity, ct);
            await _unitOfWork.SaveChangesAsync(ct); // immediate to get ID
            existing[symbol] = entity.UnitId;
        }

        return existing;
    }

    public async Task<int> SyncStockItemsAsync(int companyId, string tallyCompanyName, CancellationToken ct = default)
    {
        var xmlRequest = TallyRequestBuilder.BuildMasterCollectionRequest(tallyCompanyName, "StockItem", "NAME,GUID,ALTERID,PARENT,BASEUNITS,HSNCODE,GSTRATE");
        await using var stream = await _tallyClient.PostRequestAsync(xmlRequest, ct);
        var dtos = TallyResponseParser.ParseStockItems(stream).ToList();

        // Stock groups and units are ensured before any item is mapped, so the mapper can resolve
        // their ids by name.
        var stockGroupIdsByName = await GetOrCreateStockGroupsAsync(
            companyId, dtos.Select(d => d.StockGroupName), ct);

        var unitIdsBySymbol = await GetOrCreateUnitsAsync(
            companyId, dtos.Select(d => d.BaseUnitSymbol), ct);

        var repo = _unitOfWork.Repository<StockItem>();
        var existing = await repo.Query(asNoTracking: false).Where(si => si.CompanyId == companyId).ToDictionaryAsync(si => si.TallyGuid, StringComparer.OrdinalIgnoreCase, ct);
        var count = 0;
        foreach (var dto in dtos)
        {
            // Updates refresh name, HSN code, GST rate and AlterId only. An existing item's stock
            // group and unit are not changed here.
            if (existing.TryGetValue(dto.Guid, out var existingEntity))
            {
                if (existingEntity.AlterId == dto.AlterId)
                    continue;

                existingEntity.Name = dto.Name;
                existingEntity.HsnCode = dto.HsnCode;
                existingEntity.GstRate = dto.GstRate;
                existingEntity.AlterId = dto.AlterId;
                repo.Update(existingEntity);
            }
            else
            {
                await repo.AddAsync(_mapper.MapStockItem(dto, companyId, stockGroupIdsByName, unitIdsBySymbol), ct);
            }

            count++;
        }

        // Inserts and updates are saved together, and only counted items are returned.
        await _unitOfWork.SaveChangesAsync(ct);
        return count;
    }
}
