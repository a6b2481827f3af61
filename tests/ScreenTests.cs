/*
 * Drives the app's screen view models end to end, each test on its own PresentationHost and, in
 * most tests, a StandIn whose port goes into AppSettings.TallyPort. SyncedAsync is the common
 * starting point: it seeds a company, runs a forced full sync through ISyncService, then signs the
 * administrator in with that company selected, so screens resolved afterwards already have data
 * and a company. CaptureNavigation records what INavigationService shows next, which lets
 * drill-down commands be checked by the view model and filter they open. Because the tests share
 * the Presentation xUnit collection, they run one after another rather than in parallel.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Analytics.Profitability;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Presentation.Navigation;
using TallyInsightPro.Presentation.Settings;
using TallyInsightPro.Presentation.ViewModels.Companies;
using TallyInsightPro.Presentation.ViewModels.Dashboard;
using TallyInsightPro.Presentation.ViewModels.DashboardBuilder;
using TallyInsightPro.Presentation.ViewModels.Ledgers;
using TallyInsightPro.Presentation.ViewModels.Login;
using TallyInsightPro.Presentation.ViewModels.ReportBuilder;
using TallyInsightPro.Presentation.ViewModels.Shell;
using TallyInsightPro.Presentation.ViewModels.Statistics;
using TallyInsightPro.Presentation.ViewModels.StockItems;
using TallyInsightPro.Presentation.ViewModels.UserManagement;
using TallyInsightPro.Presentation.ViewModels.Vouchers;
using TallyInsightPro.Reporting.Builder;
using Xunit;
using static TallyInsightPro.Tests.Books;

namespace TallyInsightPro.Tests;

[Collection("Presentation")]
public class ScreenTests
{
    /// <summary>Acme Traders stored and synced from the stand-in, with the administrator signed in on it.</summary>
    private static async Task<(TestHost Host, int CompanyId)> SyncedAsync(StandIn tally)
    {
        // The host's sync reaches the StandIn through this port, so the StandIn must be listening
        // before the sync below.
        var host = await PresentationHost.CreateAsync(new AppSettings { TallyPort = tally.Port });
        var company = new Company { Name = "Acme Traders", TallyGuid = Guid.Parse("6f1c2a9e-1b7d-4c55-9a0e-3d2f8b6a1c01"), FinancialYearFrom = new DateOnly(2026, 4, 1), FinancialYearTo = new DateOnly(2027, 3, 31) };
        // SeedAsync saves through its own context, and EF Core fills the generated CompanyId on
        // save, which the sync call and the session both use.
        await host.SeedAsync(company);
        // Asserting Succeeded here stops the test at a failed sync, rather than letting it surface
        // later as wrong screen figures.
        Assert.True((await host.Get<ISyncService>().SyncCompanyAsync(company.CompanyId, forceFull: true)).Succeeded);
        var session = host.Get<ICurrentUserContext>();
        // Id 1 with the Administrator role gives access to the sync and discovery commands that
        // the viewer is refused in the first test.
        session.SetUser(1, "admin", "Administrator");
        session.SetSelectedCompany(company.CompanyId);
        return (host, company.CompanyId);
    }

    /// <summary>The view model the next navigation shows, as a drill-down opens it.</summary>
    private static Func<object?> CaptureNavigation(TestHost host)
    {
        object? shown = null;
        // Each navigation overwrites the captured value, so the returned function yields the
        // latest view model shown, or null before any navigation.
        host.Get<INavigationService>().CurrentViewModelChanged += vm => shown = vm;
        return () => shown;
    }

    [Fact]
    public async Task Companies_are_discovered_added_synced_and_selected_and_tally_down_shows_its_message()
    {
        // Not in a using, because it is disposed partway through to make discovery fail to
        // connect.
        var tally = new StandIn();
        await using var host = await PresentationHost.CreateAsync(new AppSettings { TallyPort = tally.Port });
        var session = host.Get<ICurrentUserContext>();
        session.SetUser(1, "admin", "Administrator");
        var screen = host.Get<CompaniesViewModel>();

        await screen.LoadCommand.ExecuteAsync(null);
        Assert.True(screen.DiscoverFromTallyCommand.CanExecute(null));
        await screen.DiscoverFromTallyCommand.ExecuteAsync(null);
        Assert.Equal(["Acme Traders", "Bharat Hardware"], screen.DiscoveredCompanies.Select(c => c.Name));
        // Adding a company also selects it: the assert below compares SelectedCompanyId with the
        // new row's id.
        await screen.AddDiscoveredCompanyCommand.ExecuteAsync(screen.DiscoveredCompanies[0]);
        var row = Assert.Single(screen.Companies);
        Assert.Equal(("Acme Traders", "Never synced", row.CompanyId), (row.Name, row.StatusText, session.SelectedCompanyId));
        // Running discovery again leaves out a company that has already been added.
        await screen.DiscoverFromTallyCommand.ExecuteAsync(null);
        Assert.Equal(["Bharat Hardware"], screen.DiscoveredCompanies.Select(c => c.Name));

        await screen.SyncNowCommand.ExecuteAsync(row);
        Assert.True(row.LastSyncSucceeded);
        // Straight after Sync now, the status gives both the record count and the seconds, each
        // with thousands separators.
        Assert.Matches("^[0-9,]+ records synced in [0-9,]+s$", row.StatusText);
        // After a reload from the database the status still ends with the record count, but it no
        // longer matches the pattern with the duration.
        await screen.LoadCommand.ExecuteAsync(null);
        Assert.NotNull(screen.Companies.Single().LastSyncAt);
        Assert.EndsWith("records synced", screen.Companies.Single().StatusText);

        // With the StandIn disposed, discovery can't connect and reports this through ErrorMessage
        // rather than throwing.
        tally.Dispose();
        await screen.DiscoverFromTallyCommand.ExecuteAsync(null);
        Assert.StartsWith("Could not connect to Tally Prime", screen.ErrorMessage);

        // AddUserAsync defaults to role 5, Viewer, and the session switches to that new user's id.
        session.SetUser(await host.AddUserAsync("viewer", "Viewer#Pass1"), "viewer", "Viewer");
        var viewerScreen = host.Get<CompaniesViewModel>();
        await viewerScreen.LoadCommand.ExecuteAsync(null);
        // For a viewer, both Sync now and discovery report CanExecute false, so the buttons stay
        // disabled.
        Assert.False(viewerScreen.SyncNowCommand.CanExecute(viewerScreen.Companies.Single()));
        Assert.False(viewerScreen.DiscoverFromTallyCommand.CanExecute(null));
    }

    [Fact]
    public async Task Sync_now_after_a_scheduled_sync_of_a_changed_voucher_keeps_its_new_entries_and_sign_in_working()
    {
        using var tally = new StandIn();
        // Every sale shares the voucher guid "today-sale" and differs only by alter id and amount,
        // so a second call models an edit to the same voucher, with the party line negative and
        // the sales line positive.
        XElement Sale(long alterId, decimal amount) => StandIn.Voucher("today-sale", alterId, "Sales", Today, ("Ravi Stores", -amount), ("Sales", amount));
        tally.Edit(root => StandIn.Company(root, "Acme Traders").Add(Sale(1, 1200)));
        await using var host = await PresentationHost.CreateAsync(new AppSettings { TallyPort = tally.Port });
        await host.SeedAsync(new Company { Name = "Acme Traders", FinancialYearFrom = new DateOnly(2026, 4, 1), FinancialYearTo = new DateOnly(2027, 3, 31) });
        // Role 1 is Administrator, so the owner can reach the Companies screen through the shell.
        await host.AddUserAsync("owner", "Owner#Pass1", roleId: 1);
        var shell = host.Get<ShellViewModel>();
        async Task SignInAsync()
        {
            // While signed out the shell shows the login view model; after login the dashboard
            // appears asynchronously, hence the wait.
            var login = Assert.IsType<LoginViewModel>(shell.CurrentViewModel);
            (login.Username, login.Password) = ("owner", "Owner#Pass1");
            await login.LoginCommand.ExecuteAsync(null);
            await PresentationHost.WaitUntilAsync(() => shell.CurrentViewModel is DashboardViewModel);
        }
        await SignInAsync();
        shell.NavigateToCompaniesCommand.Execute(null);
        var screen = Assert.IsType<CompaniesViewModel>(shell.CurrentViewModel);
        await screen.LoadCommand.ExecuteAsync(null);
        var row = screen.Companies.Single();
        // The first sync stores the voucher at alter id 1 with 1,200 on each line.
        await screen.SyncNowCommand.ExecuteAsync(row);

        // The voucher is replaced in place by the alter-id-2 version with 1,500, so the next sync
        // meets a changed voucher rather than a new one.
        tally.Edit(root => StandIn.Company(root, "Acme Traders").Elements("VOUCHER").Last().ReplaceWith(Sale(2, 1500)));
        // TestHost builds the host without starting it, so the hosted services behind
        // SyncScheduler only run from here.
        await host.Host.StartAsync();
        await host.Get<SyncScheduler>().ScheduleAsync(60);
        // Two completed histories means the Sync now above and one scheduled run have both
        // finished; stopping the host next keeps further scheduled runs out of the second Sync
        // now.
        await PresentationHost.WaitUntilAsync(() => { using var db = host.NewContext(); return db.SyncHistories.Count(h => h.CompletedAt != null) == 2; });
        await host.Host.StopAsync();
        await screen.SyncNowCommand.ExecuteAsync(row);

        Assert.True(row.LastSyncSucceeded, row.StatusText);
        await using (var db = host.NewContext())
            Assert.Equal([1500m, 1500m], await db.VoucherEntries.Where(e => e.Voucher.TallyGuid == "today-sale").Select(e => e.Amount).ToListAsync());
        shell.LogoutCommand.Execute(null);
        // Signing in again after the syncs and logout must still reach the dashboard.
        await SignInAsync();
    }

    [Fact]
    public async Task The_dashboard_loads_its_figures_for_the_period_refuses_an_inverted_range_and_drills_down()
    {
        using var tally = new StandIn();
        var sale = StandIn.Voucher("today-sale", 1, "Sales", Today, ("Ravi Stores", -1200), ("Sales", 1200));
        // The inventory line gives the sale a stock item, which the top-selling-products insight
        // below needs.
        sale.Add(new XElement("ALLINVENTORYENTRIES.LIST", new XElement("STOCKITEMNAME", "Basmati Rice 5kg"), new XElement("ACTUALQTY", "2 Nos"), new XElement("AMOUNT", 1200)));
        tally.Edit(root => StandIn.Company(root, "Acme Traders").Add(sale));
        var (host, companyId) = await SyncedAsync(tally);
        // The discard still disposes the host when the test ends, and with it the test database.
        await using var _ = host;
        var opened = CaptureNavigation(host);
        var dashboard = host.Get<DashboardViewModel>();
        (dashboard.CustomFromDate, dashboard.CustomToDate) = (Today.AddDays(-3), Today);
        // Setting the period to Custom Range starts a load with the two dates set just above, so
        // they must be set first.
        dashboard.SelectedPeriod = "Custom Range";
        await PresentationHost.WaitUntilAsync(() => !dashboard.IsLoading);

        Assert.Null(dashboard.LoadError);
        Assert.Equal("Acme Traders", dashboard.SelectedCompany!.Name);
        Assert.Equal(1200, dashboard.TodaysSales);
        var daily = await host.Get<TallyInsightPro.Analytics.Sales.SalesAnalysisService>().GetDailySalesAsync(companyId, Today.AddDays(-3), Today);
        // The monthly figure follows the selected period: it equals the sum of the daily sales
        // over the same three-day range.
        Assert.Equal(daily.Sum(d => d.TotalAmount), dashboard.MonthlySales);
        Assert.Equal((await host.Get<ProfitabilityAnalysisService>().GetProfitabilityAsync(companyId, Today.AddDays(-3), Today)).NetProfit, dashboard.NetProfit);
        // The trend chart has one series with one point per day that the sales service returns.
        Assert.Equal(daily.Count, Assert.Single(dashboard.SalesTrendSeries).Values!.Cast<object>().Count());
        Assert.Equal("Ravi Stores", dashboard.TopCustomers.First().CustomerName);
        Assert.NotEmpty(dashboard.Insights);

        dashboard.DrillDownToTodaysSalesCommand.Execute(null);
        var browser = Assert.IsType<VoucherBrowserViewModel>(opened());
        // Today's-sales drill-down opens the browser on today alone with the Sales type.
        Assert.Equal((Today, Today, "Sales"), (browser.FromDate, browser.ToDate, browser.SelectedVoucherTypeName));
        dashboard.DrillDownToInsightCommand.Execute(dashboard.Insights.Single(i => i.Category == "Top Selling Products"));
        browser = Assert.IsType<VoucherBrowserViewModel>(opened());
        // The insight drill-down opens the last 30 days with no type filter.
        Assert.Equal((Today.AddDays(-30), Today, (string?)null), (browser.FromDate, browser.ToDate, browser.SelectedVoucherTypeName));

        (dashboard.CustomFromDate, dashboard.CustomToDate) = (Today, Today.AddDays(-1));
        await dashboard.ApplyPeriodCommand.ExecuteAsync(null);
        Assert.Equal("Custom range start date must be on or before the end date.", dashboard.LoadError);
    }

    [Fact]
    public async Task Statistics_show_local_figures_verify_with_tally_and_drill_down_by_type()
    {
        using var tally = new StandIn();
        var (host, _) = await SyncedAsync(tally);
        await using var __ = host;
        var opened = CaptureNavigation(host);
        var statistics = host.Get<StatisticsViewModel>();
        (statistics.CustomFromDate, statistics.CustomToDate) = (new DateOnly(2026, 4, 1), new DateOnly(2026, 7, 31));
        statistics.SelectedPeriod = "Custom Range";
        await PresentationHost.WaitUntilAsync(() => !statistics.IsLoading);

        Assert.Null(statistics.LoadError);
        // Counts are of the StandIn's default books: 6 groups, 6 ledgers, 2 stock items and 3
        // vouchers.
        Assert.Equal((6, 6, 2, 3), (statistics.GroupCount, statistics.LedgerCount, statistics.StockItemCount, statistics.TotalVoucherCount));
        // The coverage runs past the end of the selected range, so it is not limited to the
        // vouchers in that range.
        Assert.Equal("05 Apr 2026 – 10 Nov 2026", statistics.VoucherDateCoverageText);
        Assert.Equal(["Purchase", "Receipt", "Sales"], statistics.VoucherTypeRows.Select(r => r.VoucherTypeName).Order());
        // Reconciliation rows stay unverified until VerifyWithTally is run.
        Assert.All(statistics.ReconciliationRows, r => Assert.Equal("Not verified", r.StatusText));

        await statistics.VerifyWithTallyCommand.ExecuteAsync(null);
        Assert.True(statistics.HasVerified);
        // The StandIn still holds what was synced, so every row and every voucher type matches.
        Assert.All(statistics.ReconciliationRows, r => Assert.Equal("Matched", r.StatusText));
        Assert.All(statistics.VoucherTypeRows, r => Assert.True(r.IsMatched));

        statistics.DrillDownToVoucherTypeCommand.Execute("Receipt");
        var browser = Assert.IsType<VoucherBrowserViewModel>(opened());
        // The type drill-down keeps the statistics range start as the browser's From date.
        Assert.Equal((new DateOnly(2026, 4, 1), "Receipt"), (browser.FromDate, browser.SelectedVoucherTypeName));
    }

    [Fact]
    public async Task Ledgers_are_searched_and_filtered_by_group_with_closing_balances_and_open_their_vouchers()
    {
        using var tally = new StandIn();
        var (host, _) = await SyncedAsync(tally);
        await using var __ = host;
        var opened = CaptureNavigation(host);
        var ledgers = host.Get<LedgersViewModel>();

        await ledgers.LoadCommand.ExecuteAsync(null);
        Assert.Equal(6, ledgers.Ledgers.Count);
        Assert.Contains("Sundry Creditors", ledgers.GroupNames);
        // Cash: opening 25,000 Dr (Tally's -25000), then 5,000 and 2,500 in and 1,500 out.
        var cash = ledgers.Ledgers.Single(l => l.Name == "Cash");
        // 25,000 + 5,000 + 2,500 − 1,500 = 31,000, shown with Dr, while OpeningBalance is reported
        // as a positive 25,000.
        Assert.Equal((25000, "31,000.00 Dr"), (cash.OpeningBalance, cash.BalanceDisplay));
        // The search matches part of a name regardless of case, so lower-case "stores" finds the
        // one ledger containing it.
        ledgers.SearchText = "stores";
        await ledgers.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.Equal(["Ravi Stores"], ledgers.Ledgers.Select(l => l.Name));
        (ledgers.SearchText, ledgers.SelectedGroupName) = (null, "Sundry Creditors");
        await ledgers.ApplyFiltersCommand.ExecuteAsync(null);
        var metro = Assert.Single(ledgers.Ledgers);
        Assert.Equal(("Metro Supplies", "30,000.00 Cr"), (metro.Name, metro.BalanceDisplay));

        ledgers.ViewVouchersCommand.Execute(metro);
        var browser = Assert.IsType<VoucherBrowserViewModel>(opened());
        // Viewing a ledger's vouchers filters the browser by that ledger, starting one year back,
        // with no type.
        Assert.Equal(("Metro Supplies", Today.AddYears(-1), (string?)null), (browser.LedgerNameFilter, browser.FromDate, browser.SelectedVoucherTypeName));
        // With the start moved to the financial year start, only the purchase P-1 touches this
        // ledger.
        browser.FromDate = new DateOnly(2026, 4, 1);
        await browser.LoadCommand.ExecuteAsync(null);
        Assert.Equal(["P-1"], browser.Vouchers.Select(v => v.VoucherNumber));
    }

    [Fact]
    public async Task Stock_items_show_current_stock_and_filter_by_search_group_and_reorder_level()
    {
        using var tally = new StandIn();
        var (host, companyId) = await SyncedAsync(tally);
        await using var __ = host;
        await using (var db = host.NewContext())
            await db.StockItems.Where(s => s.Name == "Basmati Rice 5kg").ExecuteUpdateAsync(s => s.SetProperty(i => i.ReorderLevel, 40m));
        var items = host.Get<StockItemsViewModel>();

        await items.LoadCommand.ExecuteAsync(null);
        // Items come back ordered by name, each with its current stock.
        Assert.Equal([("Basmati Rice 5kg", 35m), ("Sunflower Oil 1L", 80m)], items.StockItems.Select(i => (i.Name, i.CurrentStock)));
        Assert.Equal(["Grains", "Oils"], items.StockGroupNames);
        items.SearchText = "oil";
        await items.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.Equal(["Sunflower Oil 1L"], items.StockItems.Select(i => i.Name));
        (items.SearchText, items.SelectedStockGroupName) = (null, "Grains");
        await items.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.Equal(["Basmati Rice 5kg"], items.StockItems.Select(i => i.Name));
        (items.SelectedStockGroupName, items.ShowOnlyBelowReorderLevel) = (null, true);
        // With 35 in stock against a level of 40, the rice alone passes the below-reorder filter.
        await items.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.Equal("Basmati Rice 5kg", Assert.Single(items.StockItems).Name);
    }

    [Fact]
    public async Task The_voucher_browser_filters_pages_and_takes_a_drill_down_filter_and_needs_a_company()
    {
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        var books = await Books.CreateAsync(host);
        var browser = host.Get<VoucherBrowserViewModel>();
        await browser.LoadCommand.ExecuteAsync(null);
        // With no company selected the browser loads nothing and tells the user to pick one.
        Assert.Equal("Select a company on the Companies screen first.", browser.ErrorMessage);

        // Every fifth voucher (i = 0, 5, …, 100) is a Receipt, 21 in all, and the other 84 are
        // Sales, with even i on the first ledger and odd i on the second.
        for (var i = 0; i < 105; i++)
            await books.AddVoucherAsync(i % 5 == 0 ? "Receipt" : "Sales", i % 20, 100 + i, books.Line(i % 2 == 0 ? "Ravi Stores" : "Metro Mart", 100 + i, true));
        host.Get<ICurrentUserContext>().SetSelectedCompany(books.Company.CompanyId);

        await browser.LoadCommand.ExecuteAsync(null);
        // With 100 rows per page, 105 vouchers make 2 pages, and the second holds the remaining 5.
        Assert.Equal((105, 100, 2), (browser.TotalCount, browser.Vouchers.Count, browser.TotalPages));
        Assert.True(browser.NextPageCommand.CanExecute(null));
        await browser.NextPageCommand.ExecuteAsync(null);
        Assert.Equal(5, browser.Vouchers.Count);
        Assert.False(browser.NextPageCommand.CanExecute(null));
        // The type picked in the dropdown matches exactly, not as part of another type's name.
        await books.AddVoucherAsync("Sales Order", 0, 100);
        browser.SelectedVoucherTypeName = "Sales";
        await browser.ApplyFiltersCommand.ExecuteAsync(null);
        // The type filter gives the 84 Sales vouchers; the Sales Order voucher added just above is
        // not counted.
        Assert.Equal(84, browser.TotalCount);

        (browser.SelectedVoucherTypeName, browser.LedgerNameFilter, browser.MinAmount, browser.MaxAmount) = ("Receipt", "Ravi Stores", 110, 150);
        await browser.ApplyFiltersCommand.ExecuteAsync(null);
        // Receipts on the even-i ledger are those with i a multiple of 10; amounts 100 + i within
        // 110 to 150 give i = 10 to 50, five vouchers.
        Assert.Equal([150m, 140m, 130m, 120m, 110m], browser.Vouchers.Select(v => v.TotalAmount).Order().Reverse());
        // Applying filters returns to the first page.
        Assert.Equal(0, browser.PageIndex);
        (browser.SelectedVoucherTypeName, browser.LedgerNameFilter, browser.MinAmount, browser.MaxAmount, browser.SearchText) = (null, null, null, null, "Sales-19");
        await browser.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.Equal(5, browser.TotalCount);

        browser.OnNavigatedTo(new VoucherBrowserFilter(Today.AddDays(-3), Today.AddDays(-2), "Sales", "Metro Mart"));
        // The earlier search text is cleared here, so only the navigation filter narrows the
        // results.
        browser.SearchText = null;
        await browser.ApplyFiltersCommand.ExecuteAsync(null);
        Assert.All(browser.Vouchers, v => Assert.Equal(("Sales", "Metro Mart"), (v.VoucherTypeName, v.PrimaryLedgerName)));
        Assert.Equal(6, browser.TotalCount);
    }

    [Fact]
    public async Task The_report_builder_saves_runs_and_reloads_a_report_and_shows_why_one_cannot_be_saved()
    {
        using var tally = new StandIn();
        var (host, _) = await SyncedAsync(tally);
        await using var __ = host;
        var builder = host.Get<ReportBuilderViewModel>();
        // The builder offers 10 tables to pick fields from.
        Assert.Equal(10, builder.Tables.Count);

        builder.AddFieldCommand.Execute("Ledgers.Name");
        builder.AddFieldCommand.Execute("VoucherEntries.Amount");
        builder.AddFieldCommand.Execute("Ledgers.Name");
        // Adding the same qualified field a second time is ignored, which leaves two fields.
        Assert.Equal(2, builder.SelectedFields.Count);
        builder.SelectedFields[1].Aggregate = AggregateFunction.Sum;
        builder.SelectedFields[1].Alias = "Total";
        builder.AddFilterCommand.Execute(null);
        (builder.Filters[0].QualifiedField, builder.Filters[0].Value) = ("VoucherTypes.Name", "Sales");
        builder.AddGroupByCommand.Execute("Ledgers.Name");
        builder.AddSortCommand.Execute(null);
        (builder.Sorts[0].QualifiedField, builder.Sorts[0].Descending) = ("Ledgers.Name", true);
        builder.AddCalculatedFieldCommand.Execute(null);
        (builder.CalculatedFields[0].Name, builder.CalculatedFields[0].Expression) = ("Half", "Total / 2");
        builder.TemplateName = "Sales ledgers";

        await builder.RunCommand.ExecuteAsync(null);
        Assert.Null(builder.ErrorMessage);
        var rows = builder.ResultTable!.Rows.Cast<System.Data.DataRow>().Select(r => (r["Name"] as string, Convert.ToDecimal(r["Total"]), (decimal)r["Half"])).ToList();
        // Inventory lines carry no ledger, so they group under an empty name.
        Assert.Equal([("Sales", 10000m, 5000m), ("Ravi Stores", 7500m, 3750m), ("Cash", 2500m, 1250m), (null, 10000m, 5000m)], rows);

        builder.NewTemplateCommand.Execute(null);
        // No save was run, yet one template is listed, so running stored the named template.
        await builder.LoadCommand.ExecuteAsync(null);
        builder.SelectedTemplateToLoad = Assert.Single(builder.SavedTemplates);
        await builder.LoadTemplateCommand.ExecuteAsync(null);
        // Loading restores the name, the filter value and the calculated expression, and the rerun
        // gives the same 4 rows.
        Assert.Equal(("Sales ledgers", "Sales", "Total / 2"), (builder.TemplateName, builder.Filters.Single().Value, builder.CalculatedFields.Single().Expression));
        await builder.RunCommand.ExecuteAsync(null);
        Assert.Equal(4, builder.ResultTable!.Rows.Count);

        builder.NewTemplateCommand.Execute(null);
        await builder.SaveCommand.ExecuteAsync(null);
        // Saving is refused with no fields, and a field from a table outside the report tables is
        // refused by its table name.
        Assert.Equal("Add at least one field before saving.", builder.ErrorMessage);
        builder.AddFieldCommand.Execute("Users.PasswordHash");
        await builder.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Unknown report table 'Users'.", builder.ErrorMessage);
    }

    [Fact]
    public async Task The_dashboard_builder_creates_the_users_dashboard_and_adds_moves_and_removes_widgets()
    {
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        var books = await Books.CreateAsync(host, ("Rice", null));
        // One sale of 900 with a stock line of 9 units of rice feeds the sales, customer and
        // product widgets.
        await books.AddVoucherAsync("Sales", 0, 900, books.Line("Ravi Stores", 900, true), books.Stock("Rice", 9, 900, false));
        // The GST detail hangs off its own voucher on the first voucher type, and its tax is 22.5
        // + 22.5 = 45.
        await host.SeedAsync(new GstDetail { Voucher = new Voucher { CompanyId = books.Company.CompanyId, VoucherTypeId = (await host.NewContext().VoucherTypes.FirstAsync()).VoucherTypeId, VoucherDate = Today, TallyGuid = "g" }, HsnCode = "1006", TaxableAmount = 900, CgstAmount = 22.5m, SgstAmount = 22.5m });
        var session = host.Get<ICurrentUserContext>();
        session.SetUser(1, "admin", "Administrator");
        session.SetSelectedCompany(books.Company.CompanyId);
        var builder = host.Get<DashboardBuilderViewModel>();

        // Loading for a user without a dashboard creates one named My Dashboard for that user.
        await builder.LoadCommand.ExecuteAsync(null);
        await using (var db = host.NewContext())
            Assert.Equal("My Dashboard", (await db.Dashboards.SingleAsync(d => d.OwnerUserId == 1)).Name);
        // One widget per available kind, added in the order the builder lists them.
        foreach (var kind in builder.AvailableWidgetKinds)
        {
            builder.NewWidgetKind = kind;
            await builder.AddWidgetCommand.ExecuteAsync(null);
        }
        Assert.Equal(["900", "900", "Taxable 900 / Tax 45"], builder.Widgets.Take(2).Concat(builder.Widgets.Skip(3).Take(1)).Select(w => w.DisplayValue));
        Assert.StartsWith("Net Profit:", builder.Widgets[2].DisplayValue);
        Assert.Equal(["Ravi Stores — 900"], builder.Widgets[4].DisplayRows);
        Assert.Equal(["Rice — 900"], builder.Widgets[5].DisplayRows);
        Assert.Equal(WidgetType.Table, builder.Widgets[5].WidgetType);

        var last = builder.Widgets[5];
        // Moving the last widget up swaps it with index 4; moving the first down then swaps
        // indexes 0 and 1, so the removal takes the kind that was first.
        await builder.MoveUpCommand.ExecuteAsync(last);
        Assert.Equal(4, builder.Widgets.IndexOf(last));
        await builder.MoveDownCommand.ExecuteAsync(builder.Widgets[0]);
        await builder.RemoveWidgetCommand.ExecuteAsync(builder.Widgets[1]);

        var reloaded = host.Get<DashboardBuilderViewModel>();
        await reloaded.LoadCommand.ExecuteAsync(null);
        // The trace above leaves these five kinds in this order; a new view model reads them back,
        // so both order and removal were persisted.
        Assert.Equal([WidgetKind.MonthlySales, WidgetKind.ProfitAnalysis, WidgetKind.GstSummary, WidgetKind.TopProducts, WidgetKind.TopCustomers],
            reloaded.Widgets.Select(w => w.Kind));
    }

    [Fact]
    public async Task User_management_creates_deactivates_changes_roles_and_resets_passwords()
    {
        await using var host = await PresentationHost.CreateAsync(new AppSettings());
        host.Get<ICurrentUserContext>().SetUser(1, "admin", "Administrator");
        var users = host.Get<UserManagementViewModel>();

        await users.LoadCommand.ExecuteAsync(null);
        Assert.Equal(("admin", "Administrator"), (users.Users.Single().Username, users.Users.Single().RoleName));
        // New users default to the Viewer role.
        Assert.Equal("Viewer", users.NewUserRole!.Name);
        (users.NewUsername, users.NewPassword) = ("clerk", "short");
        // Password length, then blank username, then duplicate name are each reported in
        // ErrorMessage, and no user is created.
        await users.CreateUserCommand.ExecuteAsync(null);
        Assert.Equal("Password must be at least 8 characters.", users.ErrorMessage);
        (users.NewUsername, users.NewPassword) = (" ", "Clerk#Pass1");
        await users.CreateUserCommand.ExecuteAsync(null);
        Assert.Equal("Username is required.", users.ErrorMessage);
        (users.NewUsername, users.NewPassword) = ("admin", "Clerk#Pass1");
        await users.CreateUserCommand.ExecuteAsync(null);
        Assert.Equal("A user named 'admin' already exists.", users.ErrorMessage);
        (users.NewUsername, users.NewPassword) = ("clerk", "Clerk#Pass1");
        await users.CreateUserCommand.ExecuteAsync(null);
        Assert.Equal("User 'clerk' created.", users.StatusMessage);
        var clerk = users.Users.Single(u => u.Username == "clerk");
        // A created user has the default role and must change the password at first login.
        Assert.Equal(("Viewer", true), (clerk.RoleName, clerk.MustChangePassword));

        await users.ToggleActiveCommand.ExecuteAsync(users.Users.Single(u => u.Username == "admin"));
        // Users can't deactivate themselves; deactivating another user makes login fail with this
        // reason.
        Assert.Equal("You can't deactivate your own account.", users.ErrorMessage);
        await users.ToggleActiveCommand.ExecuteAsync(clerk);
        Assert.False(clerk.IsActive);
        Assert.Equal("Account is disabled.", (await host.Get<IAuthService>().LoginAsync("clerk", "Clerk#Pass1")).FailureReason);
        // The second toggle reactivates the clerk before the role change.
        await users.ToggleActiveCommand.ExecuteAsync(clerk);
        await users.ChangeRoleAsync(clerk, users.Roles.Single(r => r.Name == "Administrator"));

        users.BeginResetPasswordCommand.Execute(clerk);
        users.ResetPasswordValue = "Reset#Pass1";
        await users.ConfirmResetPasswordCommand.ExecuteAsync(null);
        // Confirming the reset clears the target, which closes the reset prompt.
        Assert.Null(users.ResetPasswordTarget);
        await using (var db = host.NewContext())
        {
            var stored = await db.Users.SingleAsync(u => u.Username == "clerk");
            // The stored row confirms reactivation and the Administrator role, id 1.
            Assert.Equal((true, 1), (stored.IsActive, stored.RoleId));
        }
        // After a reset the new password works but must be changed at sign-in.
        Assert.True((await host.Get<IAuthService>().LoginAsync("clerk", "Reset#Pass1")).RequiresPasswordChange);
    }
}
