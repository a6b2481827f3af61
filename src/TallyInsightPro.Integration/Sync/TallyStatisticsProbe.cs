/*
 * Asks Tally live for one company's group, ledger, stock-item and voucher counts over a date
 * range, and stores nothing. Each master type is counted by requesting its collection with only
 * the GUID field and counting the elements returned. Vouchers in the range are fully parsed, then
 * counted in total and per voucher type, highest count first.
 */
using Microsoft.Extensions.DependencyInjection;
using TallyInsightPro.Integration.TallyXml;
using TallyInsightPro.Integration.TallyXml.Dtos;

namespace TallyInsightPro.Integration.Sync;

public sealed record TallyLiveVoucherTypeCount(string VoucherTypeName, int Count);

public sealed record TallyLiveCounts(
    int GroupCount,
    int LedgerCount,
    int StockItemCount,
    int VoucherCount,
    IReadOnlyList<TallyLiveVoucherTypeCount> VouchersByType);

public sealed class TallyStatisticsProbe
{
    private readonly ITallyHttpClient _tallyClient;

    public TallyStatisticsProbe(ITallyHttpClient tallyClient)
    {
        _tallyClient = tallyClient;
    }

    public async Task<TallyLiveCounts> GetLiveCountsAsync(
        string tallyCompanyName,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken ct = default)
    {
        // The calls run one after another, so each probe makes four round trips to Tally.
        int groupCount = await CountCollectionAsync(tallyCompanyName, "Group", ct);
        int ledgerCount = await CountCollectionAsync(tallyCompanyName, "Ledger", ct);
        int stockItemCount = await CountCollectionAsync(tallyCompanyName, "StockItem", ct);

        string request = TallyRequestBuilder.BuildVoucherExportRequest(tallyCompanyName, fromDate, toDate);
        Stream responseStream = await _tallyClient.PostRequestAsync(request, ct);
        await using (responseStream)
        {
            List<TallyVoucherDto> parsedVouchers = TallyResponseParser.ParseVouchers(responseStream).ToList();

            // Voucher types are grouped without regard to case, and each group takes the spelling
            // of its first voucher. The sort is stable, so types with equal counts keep the order
            // in which they first appeared.
            List<TallyLiveVoucherTypeCount> byType = parsedVouchers
                .GroupBy(v => v.VoucherTypeName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new TallyLiveVoucherTypeCount(g.Key, g.Count()))
                .OrderByDescending(s => s.Count)
                .ToList();

            return new TallyLiveCounts(groupCount, ledgerCount, stockItemCount, parsedVouchers.Count, byType);
        }
    }

    private async Task<int> CountCollectionAsync(
        string tallyCompanyName,
        string collectionType,
        CancellationToken ct)
    {
        string request = TallyRequestBuilder.BuildMasterCollectionRequest(tallyCompanyName, collectionType, "GUID");
        Stream responseStream = await _tallyClient.PostRequestAsync(request, ct);
        await using (responseStream)
        {
            // The element name is the upper-cased collection type, so "StockItem" is counted as
            // "STOCKITEM" elements.
            return TallyResponseParser.CountElements(responseStream, collectionType.ToUpperInvariant());
        }
    }
}
