/*
 * Discovers the companies Tally exposes and syncs one local company from it, recording every run
 * that starts in the sync history. A run loads the company, finds its last successful sync, and
 * picks a full or incremental run. It then opens a history entry and syncs groups, ledgers, stock
 * items and then vouchers, reporting progress as a running total across all four stages. The run
 * ends by closing the history entry with either the record total and any skip warning, or the
 * exception message.
 */
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Integration.TallyXml;

namespace TallyInsightPro.Integration.Sync;

/// <summary>
/// Concrete <see cref="ISyncService"/>. An incremental run pulls vouchers from
/// the start date of the company's last successful sync onward,
/// rather than re-reading the whole financial year every time.
/// </summary>
public sealed class SyncOrchestrator : ISyncService
{
    private readonly ITallyHttpClient _tallyClient;
    private readonly IUnitOfWork _unitOfWork;
    private readonly MasterSyncStep _masterSyncStep;
    private readonly VoucherSyncStep _voucherSyncStep;
    private readonly SyncHistoryLogger _historyLogger;

    public SyncOrchestrator(
        ITallyHttpClient tallyClient,
        IUnitOfWork unitOfWork,
        MasterSyncStep masterSyncStep,
        VoucherSyncStep voucherSyncStep,
        SyncHistoryLogger historyLogger)
    {
        _tallyClient = tallyClient;
        _unitOfWork = unitOfWork;
        _masterSyncStep = masterSyncStep;
        _voucherSyncStep = voucherSyncStep;
        _historyLogger = historyLogger;
    }

    /// <summary>
    /// The list is built inside the using block, so all parsing finishes before the response stream
    /// is disposed.
    /// </summary>
    public async Task<IReadOnlyList<TallyCompanyInfo>> DiscoverCompaniesAsync(CancellationToken ct = default)
    {
        string request = TallyRequestBuilder.BuildCompanyListRequest();

        Stream responseStream = await _tallyClient.PostRequestAsync(request, ct);
        await using (responseStream)
        {
            return TallyResponseParser.ParseCompanies(responseStream)
                .Select(company => new TallyCompanyInfo(
                    company.Guid,
                    company.Name,
                    company.FinancialYearFrom,
                    company.FinancialYearTo))
                .ToList();
        }
    }

    public async Task<SyncRunResult> SyncCompanyAsync(
        int companyId,
        bool forceFull,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The start time is taken in UTC, and every returned result reports the time elapsed since
        // it.
        DateTime started = DateTime.UtcNow;

        Company? company = await _unitOfWork.Repository<Company>().Query(true)
            .FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);
        // An unknown company returns early, before any history entry is created, so this failure
        // is not logged as a run.
        if (company is null)
        {
            return new SyncRunResult(false, 0, $"Company {companyId} not found locally.", DateTime.UtcNow - started);
        }

        // Look up the last successful sync BEFORE logging this run's own
        // entry, so the run being started is never taken as the cursor.
        SyncHistory? lastSync = await _unitOfWork.Repository<SyncHistory>().Query(true)
            .Where(s => s.CompanyId == companyId && s.CompletedAt != null && s.ErrorMessage == null)
            .OrderByDescending(s => s.CompletedAt)
            .FirstOrDefaultAsync(ct);

        // A company with no successful sync gets a Full run, even when forceFull is false.
        SyncType syncType = forceFull || lastSync is null ? SyncType.Full : SyncType.Incremental;

        SyncHistory historyEntry = await _historyLogger.StartAsync(companyId, syncType, ct);

        try
        {
            // Progress counts build up across stages: after 40 groups and 100 ledgers, the
            // stock-item stage reports 140.
            progress?.Report(new SyncProgress("Groups", 0));
            int groupCount = await _masterSyncStep.SyncGroupsAsync(companyId, company.Name, ct);

            progress?.Report(new SyncProgress("Ledgers", groupCount));
            int ledgerCount = await _masterSyncStep.SyncLedgersAsync(companyId, company.Name, ct);

            progress?.Report(new SyncProgress("StockItems", groupCount + ledgerCount));
            int stockItemCount = await _masterSyncStep.SyncStockItemsAsync(companyId, company.Name, ct);

            // The null-forgiving operator holds because Incremental is only chosen when lastSync
            // exists. Only the date part of its start is used, so that whole day's vouchers are
            // read again.
            DateOnly fromDate = syncType == SyncType.Full
                ? company.FinancialYearFrom
                : DateOnly.FromDateTime(lastSync!.StartedAt.Date);
            DateOnly toDate = DateOnly.FromDateTime(DateTime.Today);

            progress?.Report(new SyncProgress("Vouchers", groupCount + ledgerCount + stockItemCount));
            VoucherSyncResult voucherResult = await _voucherSyncStep.SyncVouchersAsync(
                companyId,
                company.Name,
                fromDate,
                toDate,
                new Progress<(int processed, int? total)>(p => progress?.Report(new SyncProgress("Vouchers",
                    groupCount + ledgerCount + stockItemCount + p.processed, groupCount + ledgerCount + stockItemCount + p.total))),
                ct);

            // Only processed vouchers count toward the total, and skipped vouchers are left out.
            int totalRecords = groupCount + ledgerCount + stockItemCount + voucherResult.Processed;
            // Skipped vouchers do not fail the run: with 2 skips the run still succeeds, with a
            // warning that starts "2 voucher(s) skipped: " followed by the reasons joined with ";
            // ".
            string? warning = voucherResult.SkipReasons.Count > 0
                ? $"{voucherResult.SkipReasons.Count} voucher(s) skipped: " +
                  string.Join("; ", voucherResult.SkipReasons)
                : null;

            await _historyLogger.CompleteAsync(historyEntry, totalRecords, warning, ct);
            return new SyncRunResult(true, totalRecords, warning, DateTime.UtcNow - started);
        }
        catch (Exception ex)
        {
            // A failed run is closed with zero records and the exception message, so the cursor
            // query never picks it up because its error message is set. It is closed without the
            // run's token, which a cancelled run has already cancelled.
            await _historyLogger.CompleteAsync(historyEntry, 0, ex.Message, CancellationToken.None);
            return new SyncRunResult(false, 0, ex.Message, DateTime.UtcNow - started);
        }
    }
}
