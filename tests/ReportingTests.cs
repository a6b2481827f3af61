/*
 * Checks the reporting services that AddReporting registers: template storage, validation and runs
 * in the report builder service over seeded vouchers, join ordering in ReportFieldCatalog, the
 * CSV, Excel and PDF exporters, and the formula engine on its own. SeedVouchersAsync and
 * SalesByParty are built to fit together: S3, P1 and S4 each fail one filter (date, voucher type,
 * party name), so only two grouped rows remain. Each exporter writes to a MemoryStream, and its
 * output is read back with a reader for that format: plain text, ClosedXML, or pdftotext for the
 * PDF.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Reporting;
using TallyInsightPro.Reporting.Builder;
using TallyInsightPro.Reporting.Formula;
using Xunit;

namespace TallyInsightPro.Tests;

public class ReportingTests
{
    /// <summary>
    /// Only the reporting services are added on top of the base test host.
    /// </summary>
    private static Task<TestHost> CreateHostAsync() => TestHost.CreateAsync(services => services.AddReporting());

    /// <summary>Sales to two "Stores" parties in May, plus vouchers each filter must leave out.</summary>
    private static async Task SeedVouchersAsync(TestHost host)
    {
        // The company is saved first so its generated CompanyId can be set on the group, ledgers
        // and voucher types.
        var company = new Company { Name = "Acme" };
        await host.SeedAsync(company);
        var group = new Group { CompanyId = company.CompanyId, Name = "Sundry Debtors", TallyGuid = "g1" };
        // TallyGuid reuses the ledger name, which is unique within this seed.
        Ledger L(string name) => new() { CompanyId = company.CompanyId, Name = name, Group = group, TallyGuid = name };
        var (ravi, metro, cash) = (L("Ravi Stores"), L("Metro Stores"), L("Cash"));
        var sales = new VoucherType { CompanyId = company.CompanyId, Name = "Sales" };
        var purchase = new VoucherType { CompanyId = company.CompanyId, Name = "Purchase" };
        // Every entry is a debit, so amounts add up directly; a voucher may carry several lines
        // for one ledger.
        Voucher V(VoucherType type, string number, DateOnly date, params (Ledger Ledger, decimal Amount)[] lines) => new()
        {
            CompanyId = company.CompanyId, VoucherType = type, VoucherNumber = number, TallyGuid = number, VoucherDate = date,
            Entries = lines.Select(l => new VoucherEntry { Ledger = l.Ledger, Amount = l.Amount, IsDebit = true }).ToList()
        };
        await host.SeedAsync(
            V(sales, "S1", new DateOnly(2026, 5, 2), (ravi, 1000), (ravi, 500)),
            V(sales, "S2", new DateOnly(2026, 5, 10), (metro, 300)),
            V(sales, "S3", new DateOnly(2026, 6, 1), (ravi, 700)),
            V(purchase, "P1", new DateOnly(2026, 5, 3), (ravi, 50)),
            V(sales, "S4", new DateOnly(2026, 5, 4), (cash, 100)));
    }

    /// <summary>
    /// Fields come from Ledgers, VoucherTypes and VoucherEntries while a filter reads Vouchers, so
    /// the run must join tables that are not selected. PerLine divides two aggregate aliases, so
    /// the formula works on grouped values.
    /// </summary>
    private static ReportDefinition SalesByParty() => new()
    {
        SelectedFields =
        [
            new ReportField { Table = "Ledgers", Column = "Name", Alias = "Party" },
            new ReportField { Table = "VoucherTypes", Column = "Name", Alias = "Type" },
            new ReportField { Table = "VoucherEntries", Column = "Amount", Alias = "Total", Aggregate = AggregateFunction.Sum },
            new ReportField { Table = "VoucherEntries", Column = "VoucherEntryId", Alias = "Lines", Aggregate = AggregateFunction.Count },
        ],
        Filters =
        [
            new ReportFilter { Table = "VoucherTypes", Column = "Name", Operator = FilterOperator.Equals, Value = "Sales" },
            new ReportFilter { Table = "Ledgers", Column = "Name", Operator = FilterOperator.Contains, Value = "Stores" },
            new ReportFilter { Table = "Vouchers", Column = "VoucherDate", Operator = FilterOperator.Between, Value = "2026-05-01", SecondValue = "2026-05-31" },
            new ReportFilter { Table = "VoucherEntries", Column = "Amount", Operator = FilterOperator.GreaterThan, Value = 10 },
        ],
        GroupByFields = ["Ledgers.Name", "VoucherTypes.Name"],
        Sorts = [new ReportSort { Table = "Ledgers", Column = "Name" }],
        CalculatedFields = [new ReportCalculatedField { Name = "PerLine", Expression = "Total / Lines" }],
    };

    [Fact]
    public async Task A_saved_template_runs_with_its_filters_groups_sorts_and_calculated_field_and_the_run_is_recorded()
    {
        await using var host = await CreateHostAsync();
        await SeedVouchersAsync(host);
        var service = host.Get<IReportBuilderService>();

        // The definition is stored as JSON for user 1 and run with empty parameters.
        var id = await service.SaveTemplateAsync(1, "Sales by party", JsonSerializer.Serialize(SalesByParty()));
        var result = await service.RunReportAsync(id, 1, "{}");

        // The calculated field follows the selected fields, in definition order.
        Assert.Equal(["Party", "Type", "Total", "Lines", "PerLine"], result.Columns);
        Assert.Equal(2, result.Rows.Count);
        // Sorting on the party name puts Metro Stores first; Count is read through
        // Convert.ToInt64, so the integer type the query returns does not matter.
        Assert.Equal(("Metro Stores", 300m, 1L, 300m), ((string)result.Rows[0][0], (decimal)result.Rows[0][2], Convert.ToInt64(result.Rows[0][3]), (decimal)result.Rows[0][4]));
        Assert.Equal(("Ravi Stores", 1500m, 2L, 750m), ((string)result.Rows[1][0], (decimal)result.Rows[1][2], Convert.ToInt64(result.Rows[1][3]), (decimal)result.Rows[1][4]));
        // The run is recorded as a Reports row linked to its template, holding the parameters as
        // given.
        await using var db = host.NewContext();
        var report = await db.Reports.SingleAsync();
        Assert.Equal((id, result.ReportId, "{}"), (report.ReportTemplateId, report.ReportId, report.ParametersJson));
        Assert.NotNull(report.GeneratedAt);
    }

    [Fact]
    public async Task Templates_list_load_and_update_and_bad_definitions_are_refused_before_anything_is_stored()
    {
        await using var host = await CreateHostAsync();
        var service = host.Get<IReportBuilderService>();
        // The templates are saved out of name order, so the listing shows it sorts by name.
        var id = await service.SaveTemplateAsync(1, "B report", JsonSerializer.Serialize(SalesByParty()));
        // A one-field definition on Godowns is accepted, so a template need not touch the voucher
        // tables.
        await service.SaveTemplateAsync(1, "A report", JsonSerializer.Serialize(new ReportDefinition { SelectedFields = [new() { Table = "Godowns", Column = "Name" }] }));

        Assert.Equal(["A report", "B report"], (await service.ListTemplatesAsync()).Select(t => t.Name));
        var loaded = JsonSerializer.Deserialize<ReportDefinition>(await service.LoadTemplateDefinitionAsync(id))!;
        Assert.Equal("Total / Lines", loaded.CalculatedFields.Single().Expression);
        // Clearing the calculated field and updating replaces the stored JSON for the same id.
        loaded.CalculatedFields.Clear();
        await service.UpdateTemplateDefinitionAsync(id, JsonSerializer.Serialize(loaded));
        Assert.Empty(JsonSerializer.Deserialize<ReportDefinition>(await service.LoadTemplateDefinitionAsync(id))!.CalculatedFields);

        // Each bad case changes one part of a valid definition: the Users table in a field or
        // sort, a PasswordHash column in a filter, or a formula naming Discount, which no alias
        // provides. Table and column errors raise ArgumentException and formula errors
        // FormulaValidationException, on save and update alike.
        ReportDefinition With(Action<ReportDefinition> change) { var d = SalesByParty(); change(d); return d; }
        await Assert.ThrowsAsync<ArgumentException>(() => service.SaveTemplateAsync(1, "x", JsonSerializer.Serialize(With(d => d.SelectedFields[0].Table = "Users"))));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SaveTemplateAsync(1, "x", JsonSerializer.Serialize(With(d => d.Filters[0].Column = "PasswordHash"))));
        await Assert.ThrowsAsync<FormulaValidationException>(() => service.SaveTemplateAsync(1, "x", JsonSerializer.Serialize(With(d => d.CalculatedFields[0].Expression = "Total * Discount"))));
        await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateTemplateDefinitionAsync(id, JsonSerializer.Serialize(With(d => d.Sorts[0].Table = "Users"))));
        // The refused saves stored nothing: only the two good templates are listed.
        Assert.Equal(2, (await service.ListTemplatesAsync()).Count);
    }

    [Fact]
    public void Joins_include_the_tables_a_referenced_table_goes_through_in_join_order()
    {
        // The expected orders put each table after the one it joins through, Groups after Ledgers
        // and StockGroups after StockItems, and add Vouchers, Ledgers and StockItems although none
        // was asked for.
        Assert.Equal(["Vouchers", "Companies", "Ledgers", "Groups"], ReportFieldCatalog.OrderTablesForJoin(["Groups", "VoucherEntries", "Companies"]));
        Assert.Equal(["StockItems", "StockGroups"], ReportFieldCatalog.OrderTablesForJoin(["StockGroups"]));
    }

    /// <summary>
    /// The title and first cell hold commas and quotes, and the second cell a quoted word and a
    /// line break. Values mix strings, decimals and DateOnly, so each exporter must handle both
    /// escaping and typing.
    /// </summary>
    private static readonly ExportData Sample = new("Party, \"Q1\" sales",
        ["Party", "Amount", "Date"],
        [["Ravi, Stores", 1500.5m, new DateOnly(2026, 5, 2)], ["Say \"hi\"\nthere", 300m, new DateOnly(2026, 5, 10)]]);

    private static async Task<byte[]> ExportAsync(TestHost host, string format, ExportData data)
    {
        // Single fails if a format is missing or registered twice.
        var exporter = host.Get<IEnumerable<IExporter>>().Single(e => e.FormatName == format);
        using var stream = new MemoryStream();
        await exporter.ExportAsync(data, stream);
        return stream.ToArray();
    }

    [Fact]
    public async Task Csv_export_quotes_commas_quotes_and_line_breaks()
    {
        await using var host = await CreateHostAsync();

        // Dates keep the Gregorian calendar under a culture whose own calendar differs.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        // The culture is switched to th-TH only around the export and restored afterwards; a
        // leading byte-order mark is trimmed before comparing.
        var text = Encoding.UTF8.GetString(await ExportAsync(host, "CSV", Sample)).TrimStart('\uFEFF');
        CultureInfo.CurrentCulture = culture;

        // Line endings are normalised to \n first. Only fields holding a comma, quote or line
        // break are quoted, inner quotes are doubled, 300m prints as 300 and dates as yyyy-MM-dd.
        Assert.Equal("Party,Amount,Date\n\"Ravi, Stores\",1500.5,2026-05-02\n\"Say \"\"hi\"\"\nthere\",300,2026-05-10\n", text.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task Excel_export_reads_back_with_the_same_cells()
    {
        await using var host = await CreateHostAsync();

        // The workbook is reopened with ClosedXML, so cells are checked by type: the amount as a
        // number and the DateOnly as a date.
        using var workbook = new XLWorkbook(new MemoryStream(await ExportAsync(host, "Excel", Sample)));

        var sheet = workbook.Worksheets.Single();
        // The sheet's name is the title, with its comma and quotes kept.
        Assert.Equal("Party, \"Q1\" sales", sheet.Name);
        Assert.Equal("Amount", sheet.Cell(1, 2).GetString());
        Assert.Equal("Ravi, Stores", sheet.Cell(2, 1).GetString());
        Assert.Equal(1500.5, sheet.Cell(2, 2).GetDouble());
        Assert.Equal(new DateTime(2026, 5, 10), sheet.Cell(3, 3).GetDateTime());
    }

    [Fact]
    public async Task Pdf_export_holds_title_headers_cells_and_page_footer_and_a_long_table_runs_onto_more_pages()
    {
        await using var host = await CreateHostAsync();
        // Sixty short rows, a long name and a value with quotes and a line break make 62 rows,
        // which the test expects to fill three pages.
        var rows = Enumerable.Range(1, 60).Select(i => (IReadOnlyList<object>)[$"Party {i}", i * 10m, new DateOnly(2026, 5, 1)]).ToList();
        const string longName = "Shree Ganesh Agro Industries and Cold Storage Private Limited, Warehouse No. 7, Nashik Road";
        rows.AddRange([[longName, 1m, new DateOnly(2026, 5, 2)], ["Paid in full, \"thanks\"\nsee note", 2m, new DateOnly(2026, 5, 3)]]);

        var pdf = await ExportAsync(host, "PDF", Sample with { Rows = rows });

        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        var path = Path.GetTempFileName();
        await File.WriteAllBytesAsync(path, pdf);
        // With -raw and "-" as output, pdftotext writes the text to standard output, with a form
        // feed between pages.
        var text = Process.Start(new ProcessStartInfo("pdftotext", ["-raw", path, "-"]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd();
        File.Delete(path);
        var pages = text.Split('\f', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, pages.Length);
        // The title and the column headers repeat on every page.
        Assert.All(pages, p => Assert.Contains("Party, \"Q1\" sales", p));
        Assert.All(pages, p => Assert.Contains("Amount", p));
        // The footer reads page number over page count.
        Assert.Contains("1 / 3", pages[0]);
        Assert.Contains("3 / 3", pages[2]);
        Assert.Contains("Party 1 ", text);
        Assert.Contains("Party 60", pages[2]);
        // Row 60's amount, 60 × 10 = 600, prints with two decimals, and dates as day, short month
        // name and year.
        Assert.Contains("600.00", text);
        Assert.Contains("01-May-2026", text);
        // Wrapped within their cells, so each value reads back whole, its line break kept apart.
        var words = string.Join(' ', text.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries));
        // Spaces and line breaks are collapsed first, since wrapping can split a value at any
        // space.
        Assert.Contains(longName, words);
        Assert.Contains("Paid in full, \"thanks\" see note", words);
    }

    [Fact]
    public void Formulas_follow_precedence_functions_and_division_by_zero_and_report_bad_input()
    {
        // With a = 2 and b = 3: a + b * 4 is 2 + 12 = 14, multiplication first; (a + b) * 4 is 20;
        // -a + b - 2 is -2 + 3 - 2 = -1.
        var engine = new FormulaEngine();
        var values = new Dictionary<string, decimal> { ["a"] = 2, ["b"] = 3, ["zero"] = 0 };

        Assert.Equal(14m, engine.Evaluate("a + b * 4", values));
        Assert.Equal(20m, engine.Evaluate("(a + b) * 4", values));
        Assert.Equal(-1m, engine.Evaluate("-a + b - 2", values));
        // IF returns b because 2 < 3; function names match in any case; dividing by zero yields 0
        // instead of throwing.
        Assert.Equal(3m, engine.Evaluate("IF(a < b, b, a)", values));
        Assert.Equal(9m, engine.Evaluate("sum(a, b, 4)", values));
        Assert.Equal(2.5m, engine.Evaluate("AVG(a, b)", values));
        Assert.Equal(0m, engine.Evaluate("a / zero", values));
        // An unknown name fails at evaluation, while Validate reports it against the allowed set;
        // an unclosed bracket or an unknown symbol is a syntax error from either call.
        Assert.Throws<FormulaEvaluationException>(() => engine.Evaluate("a + missing", values));
        Assert.Throws<FormulaValidationException>(() => engine.Validate("a + missing", new HashSet<string> { "a" }));
        Assert.Throws<FormulaSyntaxException>(() => engine.Validate("a + (b", new HashSet<string> { "a", "b" }));
        Assert.Throws<FormulaSyntaxException>(() => engine.Evaluate("a $ b", values));
        // x and y refer to each other and z only to a, so just x and y are reported.
        Assert.Equal(["x", "y"], engine.DetectCircularReferences(new Dictionary<string, string> { ["x"] = "y + 1", ["y"] = "x * 2", ["z"] = "a" }));
        // Names that only reference a cycle are not in it.
        Assert.Equal(["x", "y"], engine.DetectCircularReferences(new Dictionary<string, string> { ["w"] = "x + 1", ["x"] = "y + 1", ["y"] = "x * 2", ["v"] = "w" }));
    }
}
