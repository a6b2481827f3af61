/*
 * Loads stored statistics for the currently selected company over a chosen period and shows them
 * as counts, date-coverage and last-sync text, a per-voucher-type table and a top-ten column
 * chart. It can then compare those figures with live counts from the probe. LoadAsync must succeed
 * first, because it fills _company and _localStats, and VerifyWithTallyAsync and
 * BuildReconciliation depend on both. Picking a new period reloads at once, while edited custom
 * dates take effect only through the apply command. Drill-down opens the voucher browser filtered
 * by the same resolved range.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using TallyInsightPro.Analytics.Statistics;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Presentation.Navigation;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;

namespace TallyInsightPro.Presentation.ViewModels.Statistics;

public sealed partial class StatisticsViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;
    private readonly StatisticsService _statisticsService;
    private readonly TallyStatisticsProbe _tallyProbe;
    private readonly IDrillDownNavigator _drillDownNavigator;
    /// <summary>
    /// Set by each LoadAsync and null until a company has been found. It supplies the All Time
    /// lower bound and the company name used for verification.
    /// </summary>
    private Company? _company;
    /// <summary>
    /// Result of the last successful load. Verification and reconciliation do nothing while it is
    /// null, so verifying before loading is a no-op.
    /// </summary>
    private LocalStatistics? _localStats;

    public string Title => "Statistics";

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _loadError;
    [ObservableProperty] private bool _isVerifying;
    [ObservableProperty] private string? _verifyError;
    /// <summary>
    /// Reset to false on every load, because reloading rebuilds the rows from local data only and
    /// drops the live column.
    /// </summary>
    [ObservableProperty] private bool _hasVerified;
    [ObservableProperty] private DateTime? _lastVerifiedAt;

    [ObservableProperty] private int _groupCount;
    [ObservableProperty] private int _ledgerCount;
    [ObservableProperty] private int _stockItemCount;
    [ObservableProperty] private int _godownCount;
    [ObservableProperty] private int _costCentreCount;
    [ObservableProperty] private int _voucherTypeCount;
    [ObservableProperty] private int _totalVoucherCount;
    [ObservableProperty] private decimal _totalVoucherAmount;

    public ObservableCollection<string> PeriodOptions { get; } = new()
    {
        "Today", "Yesterday", "This Week", "This Month", "Last 30 Days",
        "This Quarter", "This Year", "All Time", "Custom Range"
    };

    /// <summary>
    /// The initializer sets the field directly, so it does not trigger a reload during
    /// construction. Later assignments to SelectedPeriod run OnSelectedPeriodChanged.
    /// </summary>
    [ObservableProperty] private string _selectedPeriod = "This Year";
    /// <summary>
    /// Read only when SelectedPeriod is Custom Range. Editing these dates does not reload by
    /// itself.
    /// </summary>
    [ObservableProperty] private DateOnly _customFromDate = DateOnly.FromDateTime(DateTime.Today.AddYears(-1));
    [ObservableProperty] private DateOnly _customToDate = DateOnly.FromDateTime(DateTime.Today);
    [ObservableProperty] private string _selectedRangeLabel = string.Empty;
    [ObservableProperty] private string _voucherDateCoverageText = string.Empty;
    [ObservableProperty] private string _lastSyncText = string.Empty;

    public ObservableCollection<ReconciliationRow> ReconciliationRows { get; } = [];
    public ObservableCollection<VoucherTypeComparisonRow> VoucherTypeRows { get; } = [];

    /// <summary>
    /// BuildChart replaces the whole array rather than mutating it, so SetProperty raises a change
    /// notification that the chart can observe.
    /// </summary>
    private ISeries[] _voucherTypeSeries = [];
    public ISeries[] VoucherTypeSeries
    {
        get => _voucherTypeSeries;
        private set => SetProperty(ref _voucherTypeSeries, value);
    }

    private Axis[] _voucherTypeXAxes = [];
    public Axis[] VoucherTypeXAxes
    {
        get => _voucherTypeXAxes;
        private set => SetProperty(ref _voucherTypeXAxes, value);
    }

    public StatisticsViewModel(
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser,
        StatisticsService statisticsService,
        TallyStatisticsProbe tallyProbe,
        IDrillDownNavigator drillDownNavigator)
    {
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _statisticsService = statisticsService;
        _tallyProbe = tallyProbe;
        _drillDownNavigator = drillDownNavigator;
    }

    /// <summary>
    /// Every range ends today, except Yesterday. For This Week on a Wednesday, (3+6)%7 = 2 and the
    /// range starts two days back, on Monday; on a Sunday, (0+6)%7 = 6. For This Quarter in August,
    /// (7/3)*3+1 = 7, so the range starts on 1 July. Last 30 Days goes back 29 days, giving 30 days
    /// including today. All Time and Custom Range fall to the default here, so callers must handle
    /// them first.
    /// </summary>
    public static (DateOnly FromDate, DateOnly ToDate) ResolveDateRange(string period, DateOnly today)
        => period switch
        {
            "Today" => (today, today),
            "Yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "This Week" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today), // Monday-start week
            "Last 30 Days" => (today.AddDays(-29), today),
            "This Quarter" => (new DateOnly(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today),
            "This Year" => (new DateOnly(today.Year, 1, 1), today),
            _ => (new DateOnly(today.Year, today.Month, 1), today), // "This Month" and unknown values
        };

    /// <summary>
    /// Handles the two periods that need view-model state and passes the rest to ResolveDateRange.
    /// If no company is loaded, All Time falls back to 1 January of the current year.
    /// </summary>
    private (DateOnly FromDate, DateOnly ToDate) ResolveSelectedRange(DateOnly today)
        => SelectedPeriod switch
        {
            "Custom Range" => (CustomFromDate, CustomToDate),
            // "All Time" uses the company's financial-year start as the lower bound.
            "All Time" => (_company?.FinancialYearFrom
                ?? new DateOnly(today.Year, 1, 1), today),
            _ => ResolveDateRange(SelectedPeriod, today),
        };

    partial void OnSelectedPeriodChanged(string value)
    {
        // Ignores blank selections, such as a value cleared transiently by the UI.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        // Fire-and-forget: LoadAsync reports its own failures through LoadError, so the discarded
        // task is not awaited.
        _ = LoadAsync();
    }

    [RelayCommand]
    private Task ApplyPeriodAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A load requested while another is running is dropped, not queued.
        if (IsLoading)
        {
            return;
        }

        if (_currentUser.SelectedCompanyId is not int companyId)
        {
            LoadError = "Select a company on the Companies screen first.";
            return;
        }

        IsLoading = true;
        LoadError = null;
        // Clears verification state, because the rows below are rebuilt without live counts.
        HasVerified = false;
        VerifyError = null;
        try
        {
            _company = await _unitOfWork.Repository<Company>().Query()
                .FirstOrDefaultAsync(c => c.CompanyId == companyId);
            if (_company is null)
            {
                LoadError = "Company not found.";
                return;
            }

            var today = DateOnly.FromDateTime(DateTime.Today);
            var (fromDate, toDate) = ResolveSelectedRange(today);
            // Mainly reached through Custom Range, where the user can enter dates in either order.
            if (fromDate > toDate)
            {
                LoadError = "Custom range start date must be on or before the end date.";
                return;
            }
            // A single-day range such as Today shows one date, for example "05 Mar 2024".
            // Otherwise both ends are joined by a dash.
            SelectedRangeLabel = fromDate == toDate
                ? fromDate.ToString("dd MMM yyyy")
                : $"{fromDate:dd MMM yyyy} – {toDate:dd MMM yyyy}";

            _localStats = await _statisticsService.GetLocalStatisticsAsync(companyId, fromDate, toDate);

            GroupCount = _localStats.GroupCount;
            LedgerCount = _localStats.LedgerCount;
            StockItemCount = _localStats.StockItemCount;
            GodownCount = _localStats.GodownCount;
            CostCentreCount = _localStats.CostCentreCount;
            VoucherTypeCount = _localStats.VoucherTypeCount;
            TotalVoucherCount = _localStats.TotalVoucherCount;
            TotalVoucherAmount = _localStats.TotalVoucherAmount;

            // Coverage text appears only when both earliest and latest dates exist.
            VoucherDateCoverageText = _localStats.EarliestVoucherDate is { } earliest && _localStats.LatestVoucherDate is { } latest
                ? $"{earliest:dd MMM yyyy} – {latest:dd MMM yyyy}"
                : "No vouchers synced yet";

            // A null LastSyncSucceeded counts as failed, just like false. The record count shows
            // only for an explicit success.
            LastSyncText = _localStats.LastSyncCompletedAt is null
                ? "Never synced"
                : $"{_localStats.LastSyncCompletedAt.Value.ToLocalTime():dd MMM yyyy HH:mm} – " +
                  (_localStats.LastSyncSucceeded == true
                      ? $"{_localStats.LastSyncRecordsSynced:N0} records synced"
                      : "failed");

            VoucherTypeRows.Clear();
            foreach (var t in _localStats.ByVoucherType)
            {
                // The live count is null until verification fills it in.
                VoucherTypeRows.Add(new VoucherTypeComparisonRow(t.VoucherTypeName, t.Count, t.TotalAmount, null));
            }

            BuildChart(_localStats.ByVoucherType);
            // Passing null builds the four reconciliation rows with empty live values.
            BuildReconciliation(null);
        }
        catch (Exception ex)
        {
            LoadError = "Could not load statistics: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task VerifyWithTallyAsync()
    {
        // Needs a completed load, and blocks overlapping verifications.
        if (IsVerifying || _localStats is null || _company is null)
        {
            return;
        }

        IsVerifying = true;
        VerifyError = null;
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // The range is resolved again at call time, so it follows the period inputs as they
            // stand now.
            var (fromDate, toDate) = ResolveSelectedRange(today);

            var live = await _tallyProbe.GetLiveCountsAsync(_company.Name, fromDate, toDate);
            BuildReconciliation(live);

            // Row set is the union of local and Tally voucher type names, so types present on only one side still get a row.
            var allTypeNames = _localStats.ByVoucherType.Select(r => r.VoucherTypeName)
                .Union(live.VouchersByType.Select(r => r.VoucherTypeName), StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();

            VoucherTypeRows.Clear();
            foreach (var name in allTypeNames)
            {
                // Each side is looked up linearly by name. A side missing the type contributes 0
                // count and 0 amount.
                var local = _localStats.ByVoucherType.FirstOrDefault(r =>
                    string.Equals(r.VoucherTypeName, name, StringComparison.OrdinalIgnoreCase));
                var remote = live.VouchersByType.FirstOrDefault(r =>
                    string.Equals(r.VoucherTypeName, name, StringComparison.OrdinalIgnoreCase));
                VoucherTypeRows.Add(new VoucherTypeComparisonRow(
                    name,
                    local?.Count ?? 0,
                    local?.TotalAmount ?? 0m,
                    remote?.Count ?? 0));
            }

            HasVerified = true;
            // Records local wall-clock time, not UTC.
            LastVerifiedAt = DateTime.Now;
        }
        catch (TallyInsightPro.Integration.TallyXml.TallyUnreachableException tallyEx)
        {
            // The unreachable exception's message is shown as-is, without the generic prefix.
            VerifyError = tallyEx.Message;
        }
        catch (Exception ex)
        {
            VerifyError = "Could not verify against Tally: " + ex.Message;
        }
        finally
        {
            IsVerifying = false;
        }
    }

    /// <summary>
    /// Rebuilds exactly four fixed rows. Live values stay null when no live counts are given.
    /// </summary>
    private void BuildReconciliation(TallyLiveCounts? live)
    {
        if (_localStats is null)
        {
            return;
        }
        ReconciliationRows.Clear();
        ReconciliationRows.Add(new ReconciliationRow("Groups", _localStats.GroupCount, live?.GroupCount));
        ReconciliationRows.Add(new ReconciliationRow("Ledgers", _localStats.LedgerCount, live?.LedgerCount));
        ReconciliationRows.Add(new ReconciliationRow("Stock Items", _localStats.StockItemCount, live?.StockItemCount));
        ReconciliationRows.Add(new ReconciliationRow("Vouchers (selected period)", _localStats.TotalVoucherCount, live?.VoucherCount));
    }

    private void BuildChart(IReadOnlyList<VoucherTypeStat> byType)
    {
        // Takes the first ten entries in the order the service returned them; no sorting happens
        // here.
        var top = byType.Take(10).ToList();
        VoucherTypeSeries =
        [
            new ColumnSeries<double>
            {
                Name = "Vouchers",
                Values = top.Select(t => (double)t.Count).ToArray(),
                MaxBarWidth = 32,
                Padding = 4
            }
        ];
        VoucherTypeXAxes =
        [
            new Axis
            {
                // Labels come from the same ten entries as the values, so each bar lines up with
                // its name.
                Labels = top.Select(t => t.VoucherTypeName).ToArray(),
                LabelsRotation = 20,
                TextSize = 10
            }
        ];
    }

    [RelayCommand]
    private void DrillDownToVoucherType(string? voucherTypeName)
    {
        if (string.IsNullOrWhiteSpace(voucherTypeName))
        {
            return;
        }
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Uses the same range resolution as loading, so the browser shows the period being viewed.
        var (fromDate, toDate) = ResolveSelectedRange(today);
        _drillDownNavigator.ToVouchers(new VoucherBrowserFilter(fromDate, toDate, voucherTypeName, null));
    }
}
