/*
 * Runs the sync layer against a local HTTP server that stands in for Tally Prime, fed from an XML
 * data file that each test can rewrite. StandIn starts the server on a free port with its own copy
 * of the sample data and builds a TestHost wired to that port. The tests store a local company by
 * name, call the sync, scheduler or statistics services, and read the results back through fresh
 * contexts. The last three tests need no server: one aims a client at an unused port, and two call
 * the refetch rule and the XML sanitizer directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Integration;
using TallyInsightPro.Integration.Sync;
using TallyInsightPro.Integration.TallyXml;
using TallyStandIn;
using Xunit;

namespace TallyInsightPro.Tests;

/// <summary>The Tally stand-in on a free loopback port, serving a copy of its sample data file.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Each instance gets its own port and temporary data file, so tests running side by side never
    /// see each other's edits.
    /// </summary>
    public int Port { get; } = FreePort();
    public string DataFile { get; } = Path.Combine(Path.GetTempPath(), $"tally-{Guid.NewGuid():N}.xml");
    private readonly TallyStandInServer _server;

    public StandIn()
    {
        // sample-data.xml is read from the test output directory, and copying it keeps Edit from
        // changing the shared file.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-data.xml"), DataFile);
        _server = new TallyStandInServer(Port, DataFile);
        _server.Start();
    }

    /// <summary>
    /// Binds to port 0 so the OS picks any free loopback port, reads back the port it chose, and
    /// releases it for the caller to use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Loads, edits and saves the whole file. The tests edit after the server has started and
    /// expect later requests to see the change.
    /// </summary>
    public void Edit(Action<XElement> edit)
    {
        var doc = XDocument.Load(DataFile);
        edit(doc.Root!);
        doc.Save(DataFile);
    }

    /// <summary>
    /// Matches the COMPANY element by its NAME child; Single throws when no company, or more than
    /// one, has that name.
    /// </summary>
    public static XElement Company(XElement root, string name) => root.Elements("COMPANY").Single(c => (string?)c.Element("NAME") == name);

    /// <summary>
    /// VOUCHERNUMBER repeats the GUID, and DATE is written as yyyyMMdd, so 1 May 2026 becomes
    /// 20260501. Each ledger and amount pair becomes one ALLLEDGERENTRIES.LIST.
    /// </summary>
    public static XElement Voucher(string guid, long alterId, string type, DateOnly date, params (string Ledger, decimal Amount)[] entries)
        => new("VOUCHER", new XElement("GUID", guid), new XElement("ALTERID", alterId), new XElement("VOUCHERTYPENAME", type),
            new XElement("VOUCHERNUMBER", guid), new XElement("DATE", date.ToString("yyyyMMdd")),
            entries.Select(e => new XElement("ALLLEDGERENTRIES.LIST", new XElement("LEDGERNAME", e.Ledger), new XElement("AMOUNT", e.Amount))));

    /// <summary>The core services plus AddIntegration and Quartz, as App.BuildHost registers them.</summary>
    public Task<TestHost> CreateHostAsync() => TestHost.CreateAsync(services =>
    {
        services.AddIntegration("localhost", Port);
        services.AddQuartz();
        // WaitForJobsToComplete makes stopping the host wait for any running sync job.
        services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
    });

    public void Dispose()
    {
        // The server is disposed before its data file is deleted.
        _server.Dispose();
        File.Delete(DataFile);
    }
}

public class IntegrationTests
{
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Stores a local company whose name matches one in the sample data, and the sync is called
    /// with this local id. The window test relies on its year starting on 1 April 2026.
    /// </summary>
    private static async Task<int> AddCompanyAsync(TestHost host, string name)
    {
        var company = new Company { Name = name, FinancialYearFrom = new DateOnly(2026, 4, 1), FinancialYearTo = new DateOnly(2027, 3, 31) };
        await host.SeedAsync(company);
        return company.CompanyId;
    }

    [Fact]
    public async Task Discovery_returns_the_companies_tally_serves()
    {
        using var tally = new StandIn();
        await using var host = await tally.CreateHostAsync();

        // Discovery needs no local company: it returns what the server lists, in the server's
        // order.
        var companies = await host.Get<ISyncService>().DiscoverCompaniesAsync();

        Assert.Equal(["Acme Traders", "Bharat Hardware"], companies.Select(c => c.Name));
        Assert.Equal(Guid.Parse("6f1c2a9e-1b7d-4c55-9a0e-3d2f8b6a1c01"), companies[0].TallyGuid);
        Assert.Equal((new DateOnly(2026, 4, 1), new DateOnly(2027, 3, 31)), (companies[0].FinancialYearFrom, companies[0].FinancialYearTo));
    }

    [Fact]
    public async Task Full_sync_stores_masters_with_their_links_and_vouchers_with_their_entries()
    {
        using var tally = new StandIn();
        await using var host = await tally.CreateHostAsync();
        var companyId = await AddCompanyAsync(host, "Acme Traders");

        // forceFull: true asks for every record, whatever is already stored.
        var result = await host.Get<ISyncService>().SyncCompanyAsync(companyId, forceFull: true);

        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Null(result.ErrorMessage);
        await using var db = host.NewContext();
        var groups = await db.Groups.Where(g => g.CompanyId == companyId).ToDictionaryAsync(g => g.Name);
        Assert.Equal(7, groups.Count);
        // Parent links are resolved to local ids, so Sundry Debtors points at the GroupId of
        // Current Assets.
        Assert.Equal(groups["Current Assets"].GroupId, groups["Sundry Debtors"].ParentGroupId);
        Assert.Equal(AccountNature.Income, groups["Sales Accounts"].Nature);
        var cash = await db.Ledgers.Include(l => l.Group).SingleAsync(l => l.Name == "Cash");
        Assert.Equal("Primary", cash.Group.Name);
        // Cash sits directly under Primary, with its opening balance of -25000 kept signed.
        Assert.Equal(-25000, cash.OpeningBalance);
        var rice = await db.StockItems.Include(s => s.StockGroup).Include(s => s.BaseUnit).SingleAsync(s => s.Name == "Basmati Rice 5kg");
        Assert.Equal(("Grains", "Nos", 5m), (rice.StockGroup!.Name, rice.BaseUnit!.Symbol, rice.GstRate));
        Assert.Equal(["Payment", "Purchase", "Receipt", "Sales"], await db.VoucherTypes.OrderBy(t => t.Name).Select(t => t.Name).ToListAsync());
        var purchase = await db.Vouchers.Include(v => v.Entries).SingleAsync(v => v.VoucherNumber == "P-1");
        Assert.Equal(30000, purchase.TotalAmount);
        Assert.Equal(4, purchase.Entries.Count);
        var riceLine = purchase.Entries.Single(e => e.StockItemId == rice.StockItemId);
        // The stock line on P-1 keeps quantity, rate and amount, 50 × 400 = 20000, as a debit, and
        // is linked to a godown.
        Assert.Equal((50m, 400m, 20000m, true), (riceLine.Quantity!.Value, riceLine.Rate!.Value, riceLine.Amount, riceLine.IsDebit));
        Assert.NotNull(riceLine.GodownId);
        // Five vouchers come from the sample data. The run records one history row of type Full,
        // marked complete, whose RecordsSynced matches the result.
        Assert.Equal(5, await db.Vouchers.CountAsync());
        var history = await db.SyncHistories.SingleAsync();
        Assert.Equal((SyncType.Full, result.RecordsSynced), (history.SyncType, history.RecordsSynced));
        Assert.NotNull(history.CompletedAt);
    }

    [Fact]
    public async Task Incremental_sync_refetches_only_changed_records_and_a_changed_voucher_keeps_exactly_its_new_entries()
    {
        using var tally = new StandIn();
        // Adds a Sales voucher dated today with ALTERID 100 and three lines before the first sync
        // runs.
        tally.Edit(root => StandIn.Company(root, "Acme Traders").Add(
            StandIn.Voucher("today-1", 100, "Sales", Today, ("Ravi Stores", -1000), ("Sales", 600), ("Sales", 400))));
        await using var host = await tally.CreateHostAsync();
        var companyId = await AddCompanyAsync(host, "Acme Traders");
        var sync = host.Get<ISyncService>();
        // An incremental request on an empty database still succeeds, and it stores today-1, which
        // the final count of six includes.
        Assert.True((await sync.SyncCompanyAsync(companyId, forceFull: false)).Succeeded);

        tally.Edit(root =>
        {
            var acme = StandIn.Company(root, "Acme Traders");
            // Replaces today-1 with ALTERID 101 and two lines, and raises Rent's ALTERID to 27
            // with a new opening balance, so both count as changed.
            acme.Elements("VOUCHER").Single(v => (string?)v.Element("GUID") == "today-1").ReplaceWith(
                StandIn.Voucher("today-1", 101, "Sales", Today, ("Ravi Stores", -1200), ("Sales", 1200)));
            var rent = acme.Elements("LEDGER").Single(l => (string?)l.Attribute("NAME") == "Rent");
            rent.Element("ALTERID")!.Value = "27";
            rent.Add(new XElement("OPENINGBALANCE", "-300"));
            // Renamed without a raised ALTERID: not a change as far as the sync is concerned.
            acme.Elements("LEDGER").Single(l => (string?)l.Attribute("NAME") == "Purchase").SetAttributeValue("NAME", "Purchases");
        });
        // A later run (a new scope, as the scheduled job gets) starts from what the database holds.
        using var later = host.Provider.CreateScope();
        var second = await later.ServiceProvider.GetRequiredService<ISyncService>().SyncCompanyAsync(companyId, forceFull: false);

        Assert.True(second.Succeeded, second.ErrorMessage);
        await using var db = host.NewContext();
        Assert.Equal(SyncType.Incremental, (await db.SyncHistories.OrderBy(h => h.SyncHistoryId).LastAsync()).SyncType);
        var changed = await db.Vouchers.Include(v => v.Entries).SingleAsync(v => v.TallyGuid == "today-1");
        Assert.Equal(1200, changed.TotalAmount);
        // Amounts are stored unsigned, with the direction in IsDebit, and exactly one credit and
        // one debit of 1200 remain. The count of two shows the old three lines were replaced, not
        // kept beside the new ones.
        Assert.Equal([(1200m, false), (1200m, true)], changed.Entries.Select(e => (e.Amount, e.IsDebit)).OrderBy(e => e.IsDebit));
        Assert.Equal(2, await db.VoucherEntries.CountAsync(e => e.VoucherId == changed.VoucherId));
        Assert.Equal(-300, (await db.Ledgers.SingleAsync(l => l.Name == "Rent")).OpeningBalance);
        // The renamed ledger keeps its old name because its ALTERID did not rise.
        Assert.True(await db.Ledgers.AnyAsync(l => l.Name == "Purchase"));
        // Six vouchers: the five sample ones plus today-1, updated in place rather than added
        // again.
        Assert.Equal(6, await db.Vouchers.CountAsync());
    }

    [Fact]
    public async Task Vouchers_outside_the_window_are_not_fetched_and_one_without_a_type_is_skipped_and_reported()
    {
        using var tally = new StandIn();
        tally.Edit(root =>
        {
            var acme = StandIn.Company(root, "Acme Traders");
            // untyped has an empty type name; last-year is dated 31 March 2026, one day before the
            // stored financial year starts.
            acme.Add(StandIn.Voucher("untyped", 1, "", new DateOnly(2026, 5, 1), ("Cash", -10), ("Sales", 10)));
            acme.Add(StandIn.Voucher("last-year", 1, "Sales", new DateOnly(2026, 3, 31), ("Cash", -10), ("Sales", 10)));
        });
        await using var host = await tally.CreateHostAsync();
        var companyId = await AddCompanyAsync(host, "Acme Traders");

        var result = await host.Get<ISyncService>().SyncCompanyAsync(companyId, forceFull: true);

        Assert.True(result.Succeeded);
        // A skipped voucher does not fail the run. The run succeeds, names the voucher and its
        // date in ErrorMessage, and stores the same text on the history row.
        Assert.StartsWith("1 voucher(s) skipped: Voucher untyped dated 2026-05-01", result.ErrorMessage);
        await using var db = host.NewContext();
        // Only the five sample vouchers are stored: untyped was skipped and last-year was never
        // fetched.
        Assert.Equal(5, await db.Vouchers.CountAsync());
        Assert.False(await db.Vouchers.AnyAsync(v => v.TallyGuid == "last-year"));
        Assert.Equal(result.ErrorMessage, (await db.SyncHistories.SingleAsync()).ErrorMessage);
    }

    [Fact]
    public async Task A_company_that_is_not_stored_gives_a_failed_result()
    {
        using var tally = new StandIn();
        await using var host = await tally.CreateHostAsync();

        // No company has id 4242 here, so the sync returns a failed result with a message instead
        // of throwing.
        var result = await host.Get<ISyncService>().SyncCompanyAsync(4242, forceFull: false);

        Assert.False(result.Succeeded);
        Assert.Equal("Company 4242 not found locally.", result.ErrorMessage);
    }

    [Fact]
    public async Task The_scheduled_job_syncs_every_active_company_and_unscheduling_removes_it()
    {
        using var tally = new StandIn();
        await using var host = await tally.CreateHostAsync();
        var acme = await AddCompanyAsync(host, "Acme Traders");
        var bharat = await AddCompanyAsync(host, "Bharat Hardware");
        // Dormant is inactive, so the job should pass it over.
        await host.SeedAsync(new Company { Name = "Dormant", IsActive = false });
        // The host must be started so the Quartz hosted service runs the scheduled job.
        await host.Host.StartAsync();
        var scheduler = host.Get<SyncScheduler>();

        await scheduler.ScheduleAsync(60);
        List<int> synced = [];
        // Polls every 200 ms for up to 100 rounds, about 20 seconds, until two completed histories
        // appear. The ascending order expects acme's id before bharat's and no row for Dormant.
        for (var i = 0; i < 100 && synced.Count < 2; i++)
        {
            await Task.Delay(200);
            await using var db = host.NewContext();
            synced = await db.SyncHistories.Where(h => h.CompletedAt != null).Select(h => h.CompanyId).OrderBy(id => id).ToListAsync();
        }
        Assert.Equal([acme, bharat], synced);

        // Unscheduling must remove the job with key scheduled-sync in group sync from the Quartz
        // scheduler.
        await scheduler.UnscheduleAsync();
        var quartz = await host.Get<ISchedulerFactory>().GetScheduler();
        Assert.False(await quartz.CheckExists(new JobKey("scheduled-sync", "sync")));
        await host.Host.StopAsync();
    }

    [Fact]
    public async Task Live_statistics_count_masters_and_vouchers_by_type_in_the_date_range()
    {
        using var tally = new StandIn();
        await using var host = await tally.CreateHostAsync();

        // Asks Tally directly, by company name, for 1 April to 20 July 2026; nothing is read from
        // the database.
        var live = await host.Get<TallyStatisticsProbe>().GetLiveCountsAsync("Acme Traders", new DateOnly(2026, 4, 1), new DateOnly(2026, 7, 20));

        Assert.Equal((6, 6, 2, 3), (live.GroupCount, live.LedgerCount, live.StockItemCount, live.VoucherCount));
        // The type names are sorted before comparing, so the order the probe returns them in does
        // not matter; no Payment voucher falls in this range.
        Assert.Equal(["Purchase", "Receipt", "Sales"], live.VouchersByType.Select(t => t.VoucherTypeName).Order());
    }

    [Fact]
    public async Task Tally_not_running_raises_tally_unreachable()
    {
        // A freshly freed port has no listener, so the connection is refused.
        using var client = new TallyHttpClient("localhost", StandIn.FreePort());

        // The refused connection surfaces as TallyUnreachableException, not as a raw socket error.
        var ex = await Assert.ThrowsAsync<TallyUnreachableException>(() => client.PostRequestAsync(TallyRequestBuilder.BuildCompanyListRequest()));

        Assert.StartsWith("Could not connect to Tally Prime", ex.Message);
    }

    [Fact]
    public void Refetch_takes_new_and_changed_alter_ids_only()
    {
        var stored = new Dictionary<string, long> { ["a"] = 1, ["b"] = 5, ["gone"] = 3 };
        var fresh = new Dictionary<string, long> { ["a"] = 1, ["b"] = 4, ["new"] = 1 };

        // b is refetched even though its fresh ALTERID of 4 is lower than the stored 5, so any
        // difference counts. new is refetched, unchanged a is not, and gone, which Tally no longer
        // lists, is not returned.
        Assert.Equal(["b", "new"], IncrementalSyncStrategy.GetGuidsNeedingRefetch(stored, fresh));
    }

    [Fact]
    public void Sanitizer_drops_control_characters_escapes_loose_ampersands_and_strips_colon_prefixed_elements()
    {
        var raw = "<DATA>\u0001<NAME>A & B\u0004&#4;</NAME><X.LIST:AMT><Y:Z>1</Y:Z></X.LIST:AMT><E:V/>\t</DATA>";

        // Control characters and the character reference to one are dropped, and the loose
        // ampersand is escaped. Every element whose name contains a colon is removed along with
        // its content, while the tab survives.
        Assert.Equal("<DATA><NAME>A &amp; B</NAME>\t</DATA>", TallyXmlSanitizer.Sanitize(raw));
    }
}
