/*
 * Checks the analytics services end to end: each test builds its own host with AddAnalytics
 * registered, sets up a company and its stock items with CreateAsync, posts vouchers dated a
 * number of days before Today, and compares one service's answers with totals worked out by hand
 * from those vouchers. AddVoucherAsync takes the voucher type, the days before Today and the
 * amount, then ledger and stock lines; in those lines true marks a debit ledger line or an inward
 * stock line, as the purchases and the credit note show.
 */
using System.Text.Json;
using TallyInsightPro.Analytics;
using TallyInsightPro.Analytics.Inventory;
using TallyInsightPro.Analytics.Profitability;
using TallyInsightPro.Analytics.Purchase;
using TallyInsightPro.Analytics.Sales;
using TallyInsightPro.Analytics.Statistics;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using Xunit;
using static TallyInsightPro.Tests.Books;

namespace TallyInsightPro.Tests;

public class AnalyticsTests
{
    private static Task<TestHost> CreateHostAsync() => TestHost.CreateAsync(services => services.AddAnalytics());

    [Fact]
    public async Task Sales_by_day_customers_and_products_cover_sales_type_vouchers_in_the_range()
    {
        await using var host = await CreateHostAsync();
        // Each tuple is a stock item name and its reorder level; null leaves the item without a
        // level, which the reorder test relies on for Salt.
        var books = await CreateAsync(host, ("Rice", null), ("Oil", null));
        await books.AddVoucherAsync("Sales", 0, 1000, books.Line("Ravi Stores", 1000, true), books.Stock("Rice", 10, 1000, false));
        await books.AddVoucherAsync("Credit Sales", 2, 600, books.Line("Metro Mart", 600, true), books.Stock("Oil", 6, 600, false));
        await books.AddVoucherAsync("Sales", 2, 400, books.Line("Ravi Stores", 400, true), books.Stock("Rice", 4, 400, false));
        // A purchase inside the window, which must not count as a sale.
        await books.AddVoucherAsync("Purchase", 1, 9999, books.Line("Ravi Stores", 9999, true), books.Stock("Oil", 99, 9999, true));
        // Dated three days back, outside the from-to window, so its 5000 line must reach no total.
        await books.AddVoucherAsync("Sales", 3, 50, books.Line("Metro Mart", 5000, true), books.Stock("Oil", 50, 5000, false));
        var sales = host.Get<SalesAnalysisService>();
        var (from, to, id) = (Today.AddDays(-2), Today, books.Company.CompanyId);

        // Two days back, Credit Sales 600 plus Sales 400 gives 1000, and today's Sales gives 1000;
        // rows come oldest first, and a Credit Sales voucher counts as a sale.
        Assert.Equal([new(Today.AddDays(-2), 1000m), new SalesByPeriodRow(Today, 1000m)], await sales.GetDailySalesAsync(id, from, to));
        // Ravi Stores has 1000 + 400 = 1400 against Metro Mart's 600, so top: 1 keeps only Ravi
        // Stores.
        Assert.Equal([new TopCustomerRow("Ravi Stores", 1400)], await sales.GetTopCustomersAsync(id, from, to, top: 1));
        // Rice sums 1000 + 400 with quantity 10 + 4; Oil comes only from the Credit Sales voucher,
        // so 600 and 6.
        Assert.Equal([new("Rice", 1400, 14), new TopProductRow("Oil", 600, 6)], await sales.GetTopProductsAsync(id, from, to));
        // A window with no vouchers gives an empty list.
        Assert.Empty(await sales.GetDailySalesAsync(id, Today.AddDays(1), Today.AddDays(5)));
    }

    [Fact]
    public async Task Purchases_by_day_and_top_vendors_cover_purchase_vouchers_in_the_range()
    {
        await using var host = await CreateHostAsync();
        var books = await CreateAsync(host, ("Rice", null));
        await books.AddVoucherAsync("Purchase", 1, 3000, books.Line("Kiran Traders", 3000, false), books.Line("Purchase", 3000, true), books.Stock("Rice", 30, 3000, true));
        await books.AddVoucherAsync("Purchase", 1, 500, books.Line("Metro Mart", 500, false));
        await books.AddVoucherAsync("Purchase", 4, 700, books.Line("Kiran Traders", 700, false));
        await books.AddVoucherAsync("Sales", 1, 800, books.Line("Ravi Stores", 800, true));
        await books.AddVoucherAsync("Purchase", 40, 100, books.Line("Metro Mart", 100, false));
        var purchases = host.Get<PurchaseAnalysisService>();
        var id = books.Company.CompanyId;

        // One day back holds 3000 + 500 = 3500 and four days back 700; the purchase 40 days back
        // and the sale are left out, and rows run oldest first.
        Assert.Equal([new(Today.AddDays(-4), 700m), new PurchaseByPeriodRow(Today.AddDays(-1), 3500m)], await purchases.GetDailyPurchasesAsync(id, Today.AddDays(-30), Today));
        // Kiran Traders has 3000 + 700 = 3700; Metro Mart keeps only its 500, as its 100 falls
        // outside the 30 days; the Purchase ledger's debit line does not show as a vendor.
        Assert.Equal([new("Kiran Traders", 3700), new TopVendorRow("Metro Mart", 500)], await purchases.GetTopVendorsAsync(id, Today.AddDays(-30), Today));
    }

    [Fact]
    public async Task Inventory_ranks_movement_in_the_window_flags_reorder_levels_and_finds_dead_stock()
    {
        await using var host = await CreateHostAsync();
        var books = await CreateAsync(host, ("Rice", 20), ("Oil", 5), ("Sugar", 40), ("Salt", null));
        await books.AddVoucherAsync("Purchase", 10, 3300, books.Stock("Rice", 30, 3000, true), books.Stock("Oil", 3, 300, true));
        await books.AddVoucherAsync("Sales", 3, 1200, books.Stock("Rice", 12, 1200, false));
        await books.AddVoucherAsync("Purchase", 200, 2500, books.Stock("Sugar", 50, 2500, true));
        var inventory = host.Get<InventoryAnalysisService>();
        var id = books.Company.CompanyId;

        // Within 30 days Rice moved 30 in and 12 out, 42 in all, and Oil 3; Sugar's purchase 200
        // days back lies outside the window.
        Assert.Equal(["Rice", "Oil"], (await inventory.GetTopMovingItemsAsync(id, 30, 2, fastMoving: true)).Select(r => r.StockItemName));
        Assert.Equal(42, (await inventory.GetTopMovingItemsAsync(id, 30, 1, fastMoving: true)).Single().QuantityMoved);
        // The slowest item is Oil, not Sugar or Salt, so items that did not move in the window are
        // not ranked at all.
        Assert.Equal("Oil", (await inventory.GetTopMovingItemsAsync(id, 30, 1, fastMoving: false)).Single().StockItemName);
        // Rice holds 30 − 12 = 18, under its level of 20, and Oil 3, under 5; Sugar's 50 is over
        // 40, and Salt has no level.
        Assert.Equal([("Rice", 18m), ("Oil", 3m)], (await inventory.GetItemsBelowReorderLevelAsync(id)).Select(r => (r.StockItemName, r.CurrentStock)));
        // At 180 days Salt, which never moved, comes with a null date and Sugar with its purchase
        // 200 days back; Rice and Oil moved within ten days.
        var dead = await inventory.GetDeadStockAsync(id, 180);
        Assert.Equal([("Salt", (DateOnly?)null), ("Sugar", Today.AddDays(-200))], dead.Select(r => (r.StockItemName, r.LastMovementDate)).OrderBy(r => r.StockItemName));
    }

    [Fact]
    public async Task Profitability_nets_income_less_expense_ledgers_beside_sales_and_purchases_and_ageing_buckets_outstanding_by_age()
    {
        await using var host = await CreateHostAsync();
        var books = await CreateAsync(host);
        await books.AddVoucherAsync("Sales", 1, 1050, books.Line("Ravi Stores", 1050, true), books.Line("Sales", 1000, false), books.Line("Output GST", 50, false));
        await books.AddVoucherAsync("Purchase", 5, 600, books.Line("Purchase", 600, true), books.Line("Kiran Traders", 600, false));
        // A sales return: a debit on the income ledger takes income down.
        await books.AddVoucherAsync("Credit Note", 2, 200, books.Line("Sales", 200, true), books.Line("Ravi Stores", 200, false));
        await books.AddVoucherAsync("Sales", 45, 300, books.Line("Ravi Stores", 300, true));
        await books.AddVoucherAsync("Sales", 75, 800, books.Line("Metro Mart", 800, true));
        await books.AddVoucherAsync("Sales", 120, 500, books.Line("Metro Mart", 500, true));
        var profitability = host.Get<ProfitabilityAnalysisService>();
        var id = books.Company.CompanyId;

        // In the one-day window only the first sale counts: 1050 of sales, 1000 on the Sales
        // income ledger (Output GST's 50 is not income), nothing on the purchase side, so the last
        // two values are 1050 − 0 and 1000 − 0.
        Assert.Equal(new ProfitabilityResult(1050, 0, 1000, 0, 1050, 1000), await profitability.GetProfitabilityAsync(id, Today.AddDays(-1), Today));
        // Thirty days add the purchase and the credit note: sales stay 1050 as the credit note is
        // not counted as a sale, income is 1000 − 200 = 800, expense 600, so 1050 − 600 = 450 and
        // 800 − 600 = 200.
        Assert.Equal(new ProfitabilityResult(1050, 600, 800, 600, 450, 200), await profitability.GetProfitabilityAsync(id, Today.AddDays(-30), Today));
        var ageing = (await profitability.GetOutstandingAgeingAsync(id)).OrderBy(r => r.LedgerName).ToList();
        // Ravi Stores has 1050 − 200 = 850 in the newest bucket and the 300 from 45 days back in
        // the next; Metro Mart's 800 at 75 days and 500 at 120 days fill the third and fourth;
        // credit balances such as Kiran Traders and Output GST come out negative.
        Assert.Equal(
            [new("Kiran Traders", -600, 0, 0, 0), new("Metro Mart", 0, 0, 800, 500), new("Output GST", -50, 0, 0, 0), new AgeingRow("Ravi Stores", 850, 300, 0, 0)],
            ageing);
    }

    [Fact]
    public async Task Local_statistics_count_masters_vouchers_in_range_by_type_coverage_and_the_last_sync()
    {
        await using var host = await CreateHostAsync();
        var books = await CreateAsync(host, ("Rice", null));
        var id = books.Company.CompanyId;
        // A failure three hours ago, a success an hour ago with 42 records, and a run started now
        // with no completion time; the expected last sync is the hour-old success.
        await host.SeedAsync(new Godown { CompanyId = id, Name = "Main" }, new CostCentre { CompanyId = id, Name = "Shop" },
            new SyncHistory { CompanyId = id, StartedAt = DateTime.UtcNow.AddHours(-3), CompletedAt = DateTime.UtcNow.AddHours(-3), ErrorMessage = "boom" },
            new SyncHistory { CompanyId = id, StartedAt = DateTime.UtcNow.AddHours(-1), CompletedAt = DateTime.UtcNow.AddHours(-1), RecordsSynced = 42 },
            new SyncHistory { CompanyId = id, StartedAt = DateTime.UtcNow });
        await books.AddVoucherAsync("Sales", 1, 100);
        await books.AddVoucherAsync("Sales", 3, 50);
        await books.AddVoucherAsync("Receipt", 10, 70);
        await books.AddVoucherAsync("Receipt", 40, 70);
        var statistics = host.Get<StatisticsService>();

        var stats = await statistics.GetLocalStatisticsAsync(id, Today.AddDays(-10), Today);

        Assert.Equal((7, 8, 1, 1, 1, 2), (stats.GroupCount, stats.LedgerCount, stats.StockItemCount, stats.GodownCount, stats.CostCentreCount, stats.VoucherTypeCount));
        // Only the vouchers 1, 3 and 10 days back fall in the ten-day range, 100 + 50 + 70 = 220;
        // the receipt 40 days back does not.
        Assert.Equal((3, 220m), (stats.TotalVoucherCount, stats.TotalVoucherAmount));
        Assert.Equal([new("Sales", 2, 150m), new VoucherTypeStat("Receipt", 1, 70m)], stats.ByVoucherType);
        // The earliest and latest dates span all the company's vouchers, not only the range: 40
        // and 1 days back.
        Assert.Equal((Today.AddDays(-40), Today.AddDays(-1)), (stats.EarliestVoucherDate, stats.LatestVoucherDate));
        Assert.Equal((true, 42), (stats.LastSyncSucceeded, stats.LastSyncRecordsSynced));
        // A from-date after the to-date gives a zero count and amount rather than an error.
        var inverted = await statistics.GetLocalStatisticsAsync(id, Today, Today.AddDays(-10));
        Assert.Equal((0, 0m), (inverted.TotalVoucherCount, inverted.TotalVoucherAmount));
    }

    [Fact]
    public async Task Insights_fire_on_data_made_for_each_rule_and_the_top_product_drills_down_to_its_dates()
    {
        await using var host = await CreateHostAsync();
        var books = await CreateAsync(host, ("Rice", null), ("Salt", null));
        await books.AddVoucherAsync("Sales", 5, 800, books.Line("Ravi Stores", 800, true), books.Line("Sales", 800, false), books.Stock("Rice", 8, 800, false));
        await books.AddVoucherAsync("Sales", 45, 1000, books.Line("Ravi Stores", 1000, true), books.Line("Sales", 1000, false));
        await books.AddVoucherAsync("Sales", 120, 500, books.Line("Metro Mart", 500, true));

        var insights = await host.Get<IAiInsightService>().GetInsightsAsync(books.Company.CompanyId);

        Assert.Equal(["Top Selling Products", "Declining Sales", "High Outstanding Customers", "Dead Stock Alerts", "Profitability Trends"], insights.Select(i => i.Category));
        Assert.Equal("Rice is your top seller", insights[0].Title);
        Assert.Contains("Metro Mart", insights[2].Title);
        // Metro Mart is named though Ravi Stores is owed more (800 + 1000 against 500); Metro
        // Mart's balance is the one 120 days old.
        Assert.Equal((InsightSeverity.Critical, InsightSeverity.Warning), (insights[2].Severity, insights[4].Severity));
        // Sales ledger income of 800 five days back against 1000 forty-five days back: (800 −
        // 1000) / 1000 = −20.0%.
        Assert.Equal("Net profit is down 20.0% month-over-month", insights[4].Title);
        // Read as DashboardViewModel reads it.
        var root = JsonDocument.Parse(insights[0].DrillDownFilterJson).RootElement;
        // The top product's drill-down covers the 30 days up to Today, for Rice alone.
        Assert.Equal(Today.AddDays(-30), DateOnly.Parse(root.GetProperty("From").GetString()!));
        Assert.Equal(Today, DateOnly.Parse(root.GetProperty("To").GetString()!));
        Assert.Equal("Rice", root.GetProperty("StockItemName").GetString());
    }

    [Fact]
    public async Task Insights_stay_silent_when_no_rule_condition_is_met()
    {
        await using var host = await CreateHostAsync();
        var books = await CreateAsync(host, ("Rice", null));
        // A purchase 100 days ago: no sales in either window, the item moved within 180 days, and
        // the supplier's old balance is a credit.
        await books.AddVoucherAsync("Purchase", 100, 500, books.Line("Kiran Traders", 500, false), books.Stock("Rice", 5, 500, true));

        Assert.Empty(await host.Get<IAiInsightService>().GetInsightsAsync(books.Company.CompanyId));
    }
}
