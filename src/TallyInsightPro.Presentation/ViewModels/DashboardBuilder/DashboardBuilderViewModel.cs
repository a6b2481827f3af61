/*
 * Loads the logged-in user's dashboard, creating an empty one named "My Dashboard" if none exists,
 * and rebuilds the widget list from its stored widgets in Position order. Each widget's kind and
 * TopN are read from its JSON config, and its display text is then computed for the selected
 * company by the sales, profitability or GST service. Add, remove and move commands save to the
 * unit of work first and then update the observable collection. LoadAsync must run first, because
 * it sets the dashboard id that AddWidgetAsync needs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Text.Json;
using TallyInsightPro.Analytics.Profitability;
using TallyInsightPro.Analytics.Sales;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using DomainWidget = TallyInsightPro.Domain.Entities.Widget;
using DomainDashboard = TallyInsightPro.Domain.Entities.Dashboard;

namespace TallyInsightPro.Presentation.ViewModels.DashboardBuilder;

/// <summary>
/// Backs the user's custom dashboard: widgets are computed from the existing
/// sales, profitability and GST services, and their order is persisted as
/// <see cref="WidgetItemViewModel.Position"/>.
/// </summary>
public sealed partial class DashboardBuilderViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserContext _currentUser;
    private readonly SalesAnalysisService _salesAnalysis;
    private readonly ProfitabilityAnalysisService _profitabilityAnalysis;
    private readonly IGstService _gstService;
    /// <summary>
    /// Set only by LoadAsync; while it is null, AddWidgetAsync does nothing.
    /// </summary>
    private int? _dashboardId;

    public DashboardBuilderViewModel(
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser,
        SalesAnalysisService salesAnalysis,
        ProfitabilityAnalysisService profitabilityAnalysis,
        IGstService gstService)
    {
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _salesAnalysis = salesAnalysis;
        _profitabilityAnalysis = profitabilityAnalysis;
        _gstService = gstService;
    }

    public string Title => "Dashboard Builder";

    public ObservableCollection<WidgetItemViewModel> Widgets { get; } = [];
    public WidgetKind[] AvailableWidgetKinds { get; } = Enum.GetValues<WidgetKind>();

    /// <summary>
    /// Changing the kind also raises a change notification for NewWidgetNeedsTopN, because that
    /// property is computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewWidgetNeedsTopN))]
    private WidgetKind _newWidgetKind;

    [ObservableProperty]
    private string _newWidgetTitle = string.Empty;

    /// <summary>
    /// Used only when NewWidgetNeedsTopN is true; for other kinds the saved TopN is null.
    /// </summary>
    [ObservableProperty]
    private int _newWidgetTopN = 5;

    public bool NewWidgetNeedsTopN =>
        NewWidgetKind is WidgetKind.TopCustomers or WidgetKind.TopProducts;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Without a user id there is no owner to look up, so nothing is loaded.
        if (_currentUser.UserId is not int userId)
        {
            ErrorMessage = "You must be logged in.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Widgets are eagerly included so that their positions and configs are available in
            // the loop below.
            var dashboard = await _unitOfWork.Repository<DomainDashboard>()
                .Query(asNoTracking: false)
                .Include(d => d.Widgets)
                .FirstOrDefaultAsync(d => d.OwnerUserId == userId);

            // The new dashboard is saved right away so that its generated DashboardId is available
            // for _dashboardId.
            if (dashboard is null)
            {
                dashboard = new DomainDashboard
                {
                    Name = "My Dashboard",
                    OwnerUserId = userId,
                    LayoutJson = "{}"
                };
                await _unitOfWork.Repository<DomainDashboard>().AddAsync(dashboard);
                await _unitOfWork.SaveChangesAsync();
            }

            _dashboardId = dashboard.DashboardId;
            Widgets.Clear();
            // Widgets are computed one after another, so a slow service call delays every widget
            // after it.
            foreach (var w in dashboard.Widgets.OrderBy(w => w.Position))
            {
                // The kind and TopN come from ConfigJson and not from the WidgetType column.
                var config = DeserializeConfig(w.ConfigJson);
                var item = new WidgetItemViewModel(w.WidgetId, w.Title, config.Kind, w.WidgetType, config.TopN, w.Position);
                Widgets.Add(item);
                await ComputeWidgetAsync(item);
            }
        }
        catch (Exception ex)
        {
            // ComputeWidgetAsync handles its own errors, so failures here come from the query, the
            // save or config deserialization, and they leave the widgets after the failing one
            // unloaded.
            ErrorMessage = "Could not load dashboard: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task AddWidgetAsync()
    {
        if (_dashboardId is not int dashboardId) return;

        // A blank title falls back to the kind name, for example "TopCustomers".
        var title = string.IsNullOrWhiteSpace(NewWidgetTitle)
            ? NewWidgetKind.ToString()
            : NewWidgetTitle.Trim();

        // Top-list kinds are shown as tables of rows; every other kind is a single metric.
        var widgetType = NewWidgetKind is WidgetKind.TopCustomers or WidgetKind.TopProducts
            ? WidgetType.Table
            : WidgetType.Metric;

        var config = new WidgetConfig
        {
            Kind = NewWidgetKind,
            TopN = NewWidgetNeedsTopN ? NewWidgetTopN : null
        };

        var widget = new DomainWidget
        {
            DashboardId = dashboardId,
            WidgetType = widgetType,
            Title = title,
            ConfigJson = JsonSerializer.Serialize(config),
            Position = Widgets.Count == 0 ? 0 : Widgets.Max(w => w.Position) + 1
        };

        // Saving first assigns widget.WidgetId, which the view model below needs.
        await _unitOfWork.Repository<DomainWidget>().AddAsync(widget);
        await _unitOfWork.SaveChangesAsync();

        var item = new WidgetItemViewModel(widget.WidgetId, title, NewWidgetKind, widgetType, config.TopN, widget.Position);
        Widgets.Add(item);
        // Only the title is reset; the kind and TopN keep their values for the next add.
        NewWidgetTitle = string.Empty;

        await ComputeWidgetAsync(item);
    }

    [RelayCommand]
    private async Task RemoveWidgetAsync(WidgetItemViewModel item)
    {
        // The database row is deleted if it still exists, but the item is removed from the list
        // either way.
        var entity = await _unitOfWork.Repository<DomainWidget>().GetByIdAsync(item.WidgetId);
        if (entity is not null)
        {
            _unitOfWork.Repository<DomainWidget>().Remove(entity);
            await _unitOfWork.SaveChangesAsync();
        }

        Widgets.Remove(item);
    }

    [RelayCommand]
    private Task MoveUpAsync(WidgetItemViewModel item) => SwapPositionAsync(item, -1);

    [RelayCommand]
    private Task MoveDownAsync(WidgetItemViewModel item) => SwapPositionAsync(item, 1);

    private async Task SwapPositionAsync(WidgetItemViewModel item, int direction)
    {
        // Works on list indices, not Position values: the neighbouring items in the list exchange
        // their stored positions.
        var index = Widgets.IndexOf(item);
        var newIndex = index + direction;
        // Moving the first item up or the last item down does nothing.
        if (newIndex < 0 || newIndex >= Widgets.Count) return;

        var other = Widgets[newIndex];
        (item.Position, other.Position) = (other.Position, item.Position);

        // A missing entity is skipped, but the view models have already swapped.
        var repo = _unitOfWork.Repository<DomainWidget>();
        var entityA = await repo.GetByIdAsync(item.WidgetId);
        if (entityA is not null)
        {
            entityA.Position = item.Position;
            repo.Update(entityA);
        }
        var entityB = await repo.GetByIdAsync(other.WidgetId);
        if (entityB is not null)
        {
            entityB.Position = other.Position;
            repo.Update(entityB);
        }

        // One save commits both positions together, and then the list is moved to match.
        await _unitOfWork.SaveChangesAsync();
        Widgets.Move(index, newIndex);
    }

    private async Task ComputeWidgetAsync(WidgetItemViewModel item)
    {
        // Without a selected company there is nothing to query, so the widget shows a prompt
        // instead of a value.
        if (_currentUser.SelectedCompanyId is not int cid)
        {
            item.DisplayValue = "Select a company first";
            return;
        }

        item.IsLoading = true;
        try
        {
            // Month ranges run from day 1 of the current month through today, both ends included.
            var today = DateOnly.FromDateTime(DateTime.Today);
            var monthStart = new DateOnly(today.Year, today.Month, 1);

            switch (item.Kind)
            {
                case WidgetKind.TodaysSales:
                {
                    var rows = await _salesAnalysis.GetDailySalesAsync(cid, today, today);
                    // Sums TotalAmount over the returned rows and formats it with group separators
                    // and no decimals.
                    item.DisplayValue = rows.Sum(r => r.TotalAmount).ToString("N0");
                    break;
                }
                case WidgetKind.MonthlySales:
                {
                    var rows = await _salesAnalysis.GetDailySalesAsync(cid, monthStart, today);
                    item.DisplayValue = rows.Sum(r => r.TotalAmount).ToString("N0");
                    break;
                }
                case WidgetKind.ProfitAnalysis:
                {
                    var profit = await _profitabilityAnalysis.GetProfitabilityAsync(cid, monthStart, today);
                    item.DisplayValue = $"Net Profit: {profit.NetProfit:N0}";
                    break;
                }
                case WidgetKind.GstSummary:
                {
                    var gst = await _gstService.GetGstSummaryAsync(cid, monthStart, today);
                    // The tax figure combines CGST, SGST and IGST into one total.
                    item.DisplayValue = $"Taxable {gst.TotalTaxable:N0} / Tax {gst.TotalCgst + gst.TotalSgst + gst.TotalIgst:N0}";
                    break;
                }
                case WidgetKind.TopCustomers:
                {
                    // Falls back to 5 when the config has no TopN.
                    var rows = await _salesAnalysis.GetTopCustomersAsync(cid, monthStart, today, item.TopN ?? 5);
                    // The rows are cleared first, so computing the widget again replaces them
                    // rather than adding duplicates.
                    item.DisplayRows.Clear();
                    foreach (var r in rows) item.DisplayRows.Add($"{r.CustomerName} — {r.TotalAmount:N0}");
                    break;
                }
                case WidgetKind.TopProducts:
                {
                    var rows = await _salesAnalysis.GetTopProductsAsync(cid, monthStart, today, item.TopN ?? 5);
                    item.DisplayRows.Clear();
                    foreach (var r in rows) item.DisplayRows.Add($"{r.ProductName} — {r.TotalAmount:N0}");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // The failure shows on this widget only, and the loop in LoadAsync carries on with the
            // next widget.
            item.DisplayValue = "Error: " + ex.Message;
        }
        finally
        {
            item.IsLoading = false;
        }
    }

    /// <summary>
    /// A JSON literal null gives a TodaysSales config; malformed JSON throws to the caller.
    /// </summary>
    private static WidgetConfig DeserializeConfig(string json) =>
        JsonSerializer.Deserialize<WidgetConfig>(json) ?? new WidgetConfig { Kind = WidgetKind.TodaysSales };
}

public sealed partial class WidgetItemViewModel : ObservableObject
{
    /// <summary>
    /// Backing fields are set directly, so no change notifications are raised during construction.
    /// </summary>
    public WidgetItemViewModel(int widgetId, string title, WidgetKind kind, WidgetType widgetType, int? topN, int position)
    {
        WidgetId = widgetId;
        _title = title;
        Kind = kind;
        WidgetType = widgetType;
        TopN = topN;
        _position = position;
    }

    public int WidgetId { get; }
    public WidgetKind Kind { get; }
    public WidgetType WidgetType { get; }
    /// <summary>
    /// Set only for top-list kinds; the computation uses 5 when it is null.
    /// </summary>
    public int? TopN { get; }

    [ObservableProperty]
    private string _title;

    /// <summary>
    /// The saved sort key, exchanged between neighbours by SwapPositionAsync.
    /// </summary>
    [ObservableProperty]
    private int _position;

    [ObservableProperty]
    private string? _displayValue;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Filled only for TopCustomers and TopProducts; metric widgets use DisplayValue instead.
    /// </summary>
    public ObservableCollection<string> DisplayRows { get; } = [];
}

/// <summary>
/// The shape serialized into and read back from a widget's ConfigJson.
/// </summary>
public sealed class WidgetConfig
{
    public WidgetKind Kind { get; set; }
    public int? TopN { get; set; }
}
