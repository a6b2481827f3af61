using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Analytics.Profitability;
using TallyInsightPro.Analytics.Sales;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Presentation.Navigation;

namespace TallyInsightPro.Presentation.ViewModels.Dashboard;

/// <summary>
/// The dashboard that actually uses real, expensive data —
/// selectable period, today's sales, monthly sales, net profit, sales trend
/// (chart), CFO / AI Insights, and a Drill-Down item that jumps to Voucher
/// Register, all via <see cref="IDrillDownNavigator"/>.
///
/// Loading = sequential awaits, each guarded by its own try/catch — not a single
/// Task.WhenAll that the first slow/failing widget would take down with it.
/// DbContext is scoped and not thread-safe, so even awaiting concurrently is
/// risky; sequential + per-widget isolation is the simpler choice.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;
    private readonly SalesAnalysisService _salesAnalysis;
    private readonly ProfitabilityAnalysisService _profitabilityAnalysis;
    private readonly IAiInsightService _aiInsightService;
    private readonly IDrillDownNavigator _drillDownNavigator;

    /// <summary>
    /// Set at the start of each successful load pass and read by the today-only loader and the
    /// today drill-down; until the first load it holds the default DateOnly value.
    /// </summary>
    private DateOnly _today;
    /// <summary>
    /// Inclusive bounds of the active period, written together by LoadAsync before any loader runs
    /// and shared by the range loaders and drill-down commands so they all see the same window.
    /// </summary>
    private DateOnly _currentRangeStart;
    private DateOnly _currentRangeEnd;

    /// <summary>
    /// Setting this runs OnSelectedCompanyChanged, which can switch the shared company and start a
    /// reload.
    /// </summary>
    [ObservableProperty]
    private DashboardCompanyOption? _selectedCompany;

    public ObservableCollection<DashboardCompanyOption> CompanyOptions { get; } = new();

    /// <summary>SelectedPeriod dropdown items.</summary>
    public ObservableCollection<string> PeriodOptions { get; } =
    [
        "Today",
        "Yesterday",
        "This Week",
        "This Month",
        "Last 30 Days",
        "This Quarter",
        "This Year",
        "Custom Range",
    ];

    /// <summary>
    /// Each change triggers a reload through OnSelectedPeriodChanged; "Custom Range" takes its
    /// bounds from CustomFromDate and CustomToDate instead of ResolveDateRange.
    /// </summary>
    [ObservableProperty]
    private string _selectedPeriod = "This Month";

    /// <summary>
    /// The default custom window is the 30 days ending today, the same span that "Last 30 Days"
    /// resolves to.
    /// </summary>
    [ObservableProperty]
    private DateOnly _customFromDate = DateOnly.FromDateTime(DateTime.Today.AddDays(-29));

    [ObservableProperty]
    private DateOnly _customToDate = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Always covers the current date only, whatever period is selected.
    /// </summary>
    [ObservableProperty]
    private decimal _todaysSales;

    /// <summary>
    /// Holds the total for the selected period, which is not necessarily a calendar month.
    /// </summary>
    [ObservableProperty]
    private decimal _monthlySales;

    [ObservableProperty]
    private decimal _netProfit;

    [ObservableProperty]
    private string _selectedRangeLabel = string.Empty;

    /// <summary>
    /// Sales-trend chart series — a simple bar of each in-range day's total
    /// sales.
    /// </summary>
    public ISeries[] SalesTrendSeries
    {
        get => _salesTrendSeries;
        // The loader assigns whole new arrays, so SetProperty sees a different reference and
        // raises change notification for the chart binding.
        private set => SetProperty(ref _salesTrendSeries, value);
    }

    private ISeries[] _salesTrendSeries = [];

    public Axis[] SalesTrendXAxes
    {
        get => _salesTrendXAxes;
        private set => SetProperty(ref _salesTrendXAxes, value);
    }

    private Axis[] _salesTrendXAxes = [];

    public Axis[] SalesTrendYAxes
    {
        get => _salesTrendYAxes;
        private set => SetProperty(ref _salesTrendYAxes, value);
    }

    private Axis[] _salesTrendYAxes = [];

    public ObservableCollection<AiInsight> Insights { get; } = new();

    public ObservableCollection<TopCustomerRow> TopCustomers { get; } = new();

    public ObservableCollection<TopProductRow> TopProducts { get; } = new();

    /// <summary>
    /// Also serves as a re-entrancy guard: LoadAsync returns at once while this is true.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Null after a fully successful pass; otherwise it holds either a single blocking message or a
    /// "; "-joined list of the widgets that failed.
    /// </summary>
    [ObservableProperty]
    private string? _loadError;

    public DashboardViewModel(
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser,
        SalesAnalysisService salesAnalysis,
        ProfitabilityAnalysisService profitabilityAnalysis,
        IAiInsightService aiInsightService,
        IDrillDownNavigator drillDownNavigator)
    {
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _salesAnalysis = salesAnalysis;
        _profitabilityAnalysis = profitabilityAnalysis;
        _aiInsightService = aiInsightService;
        _drillDownNavigator = drillDownNavigator;
    }

    /// <summary>
    /// Resolves a named SelectedPeriod into a concrete [start, end] range,
    /// relative to <paramref name="today"/>. Public static so it's unit-testable
    /// without standing up a whole ViewModel.
    /// </summary>
    public static (DateOnly Start, DateOnly End) ResolveDateRange(string period, DateOnly today)
    {
        // Ranges are inclusive and end on today, except "Yesterday". For "This Week", the
        // expression -(dayOfWeek + 6) % 7 steps back to Monday: Wednesday (3) gives -9 % 7 = -2,
        // Monday (1) gives 0, and Sunday (0) gives -6. For "This Quarter", month 5 gives (4 / 3) *
        // 3 + 1 = 4, the first day of month 4. Any unrecognised string, including "Custom Range",
        // falls back to the month-to-date range.
        return period switch
        {
            "Today" => (today, today),
            "Yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "This Week" => (today.AddDays(-((int)today.DayOfWeek + 6) % 7), today),
            "Last 30 Days" => (today.AddDays(-29), today),
            "This Quarter" => (new DateOnly(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today),
            "This Year" => (new DateOnly(today.Year, 1, 1), today),
            _ => (new DateOnly(today.Year, today.Month, 1), today), // "This Month" + fallback
        };
    }

    partial void OnSelectedCompanyChanged(DashboardCompanyOption? value)
    {
        // A null value occurs when the options are cleared during a reload; ignore it.
        if (value is null)
            return;
        // LoadCompaniesAsync updates the shared context before it assigns SelectedCompany, so its
        // own assignment stops here instead of starting a second load.
        if (_currentUser.SelectedCompanyId == value.CompanyId)
            return;

        _currentUser.SetSelectedCompany(value.CompanyId);
        // Fire-and-forget; LoadAsync records its own errors in LoadError rather than throwing.
        _ = LoadAsync();
    }

    partial void OnSelectedPeriodChanged(string value)
    {
        // Ignore a blank period instead of reloading with it.
        if (string.IsNullOrWhiteSpace(value))
            return;

        _ = LoadAsync();
    }

    /// <summary>
    /// Changing the custom dates does not start a reload by itself, so this command is how a custom
    /// range gets applied.
    /// </summary>
    [RelayCommand]
    private Task ApplyPeriodAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A call made while a load is running returns without reloading.
        if (IsLoading) return;

        IsLoading = true;
        LoadError = null;

        try
        {
            // The main window may create the shared ViewModel before login; re-resolve on
            // each dashboard activation in case the company changed or login completed.
            await LoadCompaniesAsync();
            // Prefer the option the selector resolved; fall back to the shared context if there
            // are no company options.
            var companyId = SelectedCompany?.CompanyId ?? _currentUser.SelectedCompanyId;
            if (companyId is null)
            {
                LoadError = "Select a company to load the dashboard.";
                return;
            }

            // Capture the date once so every widget and drill-down in this pass uses the same
            // "today".
            _today = DateOnly.FromDateTime(DateTime.Today);
            (_currentRangeStart, _currentRangeEnd) = SelectedPeriod == "Custom Range"
                ? (CustomFromDate, CustomToDate)
                : ResolveDateRange(SelectedPeriod, _today);
            // Only a custom range can be inverted; stop before any loader runs so none of them
            // queries a backwards range.
            if (_currentRangeStart > _currentRangeEnd)
            {
                LoadError = "Custom range start date must be on or before the end date.";
                return;
            }
            // A single day shows one date; otherwise both ends are joined by an en dash.
            SelectedRangeLabel = _currentRangeStart == _currentRangeEnd
                ? _currentRangeStart.ToString("dd MMM yyyy")
                : $"{_currentRangeStart:dd MMM yyyy} – {_currentRangeEnd:dd MMM yyyy}";

            var failures = new List<string>();

            // Each loader catches its own exceptions and returns a message or null. That way, a
            // failing widget keeps its previous value while the remaining widgets still load.
            Func<int, Task<string?>>[] loaders =
            [
                LoadTodaysSalesAsync,
                LoadMonthlySalesAsync,
                LoadNetProfitAsync,
                LoadTrendAsync,
                LoadRankingsAsync,
                LoadInsightsAsync,
            ];

            // Run the loaders one at a time, in array order, all on the same unit of work.
            foreach (var loader in loaders)
            {
                var error = await loader(companyId.Value);
                if (error is not null) failures.Add(error);
            }

            if (failures.Count > 0)
                LoadError = "Some dashboard widgets couldn't load: " + string.Join("; ", failures);
        }
        catch (Exception ex)
        {
            // Reached only for failures outside the loaders, such as the company or voucher
            // queries in LoadCompaniesAsync.
            LoadError = "Could not load dashboard: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads the shell's persisted/default company selection and keeps the
    /// dashboard selector aligned with the sidebar's shared ICurrentUserContext.
    /// </summary>
    private async Task LoadCompaniesAsync()
    {
        // Companies are listed alphabetically, and that order decides the final fallback choice.
        var companies = await _unitOfWork.Repository<TallyInsightPro.Domain.Entities.Company>()
            .Query(true)
            .OrderBy(c => c.Name)
            .ToListAsync();

        CompanyOptions.Clear();
        foreach (var company in companies)
            CompanyOptions.Add(new DashboardCompanyOption(company.CompanyId, company.Name));

        // Find each company's latest voucher date, newest first, so the fallback can pick the
        // company with the most recent activity.
        var latestByCompany = await _unitOfWork.Repository<TallyInsightPro.Domain.Entities.Voucher>()
            .Query(true)
            .GroupBy(voucher => voucher.CompanyId)
            .Select(group => new { CompanyId = group.Key, LatestDate = group.Max(voucher => voucher.VoucherDate) })
            .OrderByDescending(item => item.LatestDate)
            .ToListAsync();

        // Priority order: the existing shared selection, then the company with the newest voucher,
        // then the first company by name.
        var selectedId = _currentUser.SelectedCompanyId
            ?? latestByCompany.FirstOrDefault()?.CompanyId
            ?? companies.FirstOrDefault()?.CompanyId;

        // If the resolved id is not among the options, for example a stale shared selection, use
        // the first option instead.
        var selected = CompanyOptions.FirstOrDefault(c => c.CompanyId == selectedId) ?? CompanyOptions.FirstOrDefault();
        if (selected is not null && _currentUser.SelectedCompanyId != selected.CompanyId)
            _currentUser.SetSelectedCompany(selected.CompanyId);

        // The shared context is already in sync at this point, so the change handler returns
        // early.
        SelectedCompany = selected;
    }

    private async Task<string?> LoadTodaysSalesAsync(int companyId)
    {
        try
        {
            // Query a one-day range and sum whatever rows come back; an empty result gives zero.
            var daily = await _salesAnalysis.GetDailySalesAsync(companyId, _today, _today);
            TodaysSales = daily.Sum(r => r.TotalAmount);
            return null;
        }
        catch (Exception ex)
        {
            return "Today's Sales (" + ex.Message + ")";
        }
    }

    private async Task<string?> LoadMonthlySalesAsync(int companyId)
    {
        try
        {
            // This is the same daily query that LoadTrendAsync makes for the same range; here only
            // the total is kept.
            var daily = await _salesAnalysis.GetDailySalesAsync(companyId, _currentRangeStart, _currentRangeEnd);
            MonthlySales = daily.Sum(r => r.TotalAmount);
            return null;
        }
        catch (Exception ex)
        {
            return "Monthly Sales (" + ex.Message + ")";
        }
    }

    private async Task<string?> LoadNetProfitAsync(int companyId)
    {
        try
        {
            // Only NetProfit is used from the profitability result.
            var result = await _profitabilityAnalysis.GetProfitabilityAsync(companyId, _currentRangeStart, _currentRangeEnd);
            NetProfit = result.NetProfit;
            return null;
        }
        catch (Exception ex)
        {
            return "Net Profit (" + ex.Message + ")";
        }
    }

    private async Task<string?> LoadTrendAsync(int companyId)
    {
        try
        {
            var daily = await _salesAnalysis.GetDailySalesAsync(companyId, _currentRangeStart, _currentRangeEnd);

            // Sort by date so the bars run left to right in time, then build the values and labels
            // from the same ordered list so their indices line up.
            var points = daily.OrderBy(r => r.Period).ToList();
            var values = points.Select(r => (double)r.TotalAmount).ToArray();
            // The first day of a month is labelled with the month name, so month boundaries stand
            // out on long ranges; other days show only the day number.
            var labels = points.Select(r => r.Period.ToString(r.Period.Day == 1 ? "MMM d" : "d")).ToArray();

            SalesTrendSeries =
            [
                new ColumnSeries<double>
                {
                    Name = "Sales",
                    Values = values,
                    Stroke = null,
                    MaxBarWidth = 18,
                    Padding = 4,
                },
            ];
            SalesTrendXAxes =
            [
                new Axis
                {
                    Labels = labels,
                    LabelsRotation = 0,
                    TextSize = 11,
                    Name = "Day",
                },
            ];
            SalesTrendYAxes =
            [
                new Axis
                {
                    // Axis values are formatted as currency with no decimals, using the current
                    // culture.
                    Labeler = value => value.ToString("C0"),
                    Name = "Amount",
                },
            ];
            return null;
        }
        catch (Exception ex)
        {
            return "Sales Trend (" + ex.Message + ")";
        }
    }

    private async Task<string?> LoadInsightsAsync(int companyId)
    {
        try
        {
            var insights = await _aiInsightService.GetInsightsAsync(companyId);
            // The list is cleared only after the fetch succeeds, so on failure the previous
            // insights stay on screen.
            Insights.Clear();
            foreach (var insight in insights)
                Insights.Add(insight);
            return null;
        }
        catch (Exception ex)
        {
            return "AI Insights (" + ex.Message + ")";
        }
    }

    private async Task<string?> LoadRankingsAsync(int companyId)
    {
        try
        {
            var customers = await _salesAnalysis.GetTopCustomersAsync(companyId, _currentRangeStart, _currentRangeEnd, 5);
            var products = await _salesAnalysis.GetTopProductsAsync(companyId, _currentRangeStart, _currentRangeEnd, 5);
            // Both rankings (top five each) are fetched before either list is cleared. If either
            // query fails, both lists keep their previous rows.
            TopCustomers.Clear();
            foreach (var customer in customers) TopCustomers.Add(customer);
            TopProducts.Clear();
            foreach (var product in products) TopProducts.Add(product);
            return null;
        }
        catch (Exception ex)
        {
            return "Top Rankings (" + ex.Message + ")";
        }
    }

    [RelayCommand]
    private void DrillDownToTodaysSales()
    {
        // Opens the Sales vouchers for the captured "today", matching the Today's Sales figure.
        _drillDownNavigator.ToVouchers(new VoucherBrowserFilter(_today, _today, "Sales", null));
    }

    [RelayCommand]
    private void DrillDownToMonthlySales()
    {
        // Uses the same range as the last successful load, so the register matches the displayed
        // total.
        _drillDownNavigator.ToVouchers(new VoucherBrowserFilter(_currentRangeStart, _currentRangeEnd, "Sales", null));
    }

    [RelayCommand]
    private void DrillDownToNetProfit()
    {
        // Net profit spans the whole P&L (income + expense), not just sales —
        // so no single VoucherType.
        _drillDownNavigator.ToVouchers(new VoucherBrowserFilter(_currentRangeStart, _currentRangeEnd, null, null));
    }

    [RelayCommand]
    private void DrillDownToInsight(AiInsight insight)
    {
        // Insights without a filter have no drill-down, so the command does nothing for them.
        if (insight.DrillDownFilterJson is null)
            return;

        // The insight's own drill-down shape — stays valid even when this
        // dashboard's "This Month" wouldn't match the insight's own period
        // (e.g. a slow-moving-item insight based on last month).
        try
        {
            using var doc = JsonDocument.Parse(insight.DrillDownFilterJson);
            var root = doc.RootElement;
            // The navigator is called only when both From and To are present and parse as dates;
            // otherwise nothing happens.
            if (root.TryGetProperty("From", out var fromProp)
                && root.TryGetProperty("To", out var toProp)
                && DateOnly.TryParse(fromProp.GetString(), out var from)
                && DateOnly.TryParse(toProp.GetString(), out var to))
            {
                // An item-level insight leaves the type blank; any other
                // insight opens as a Sales filter.
                var voucherType = root.TryGetProperty("StockItemName", out _) ? null : "Sales";
                // The dates come from the insight itself, not from the dashboard's current range.
                _drillDownNavigator.ToVouchers(new VoucherBrowserFilter(from, to, voucherType, null));
            }
        }
        catch (JsonException)
        {
            // Malformed filter blob — drop the drill-down rather than crash.
        }
    }
}
