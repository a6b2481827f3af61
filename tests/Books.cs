/*
 * Builds a stored test company for query and report tests. CreateAsync seeds the company first,
 * then ledgers under seven groups and any requested stock items. Line and Stock then turn names
 * into voucher entries, which AddVoucherAsync stores under voucher types it keeps one per name.
 * Line, Stock and AddVoucherAsync all read ids that CreateAsync seeded, so CreateAsync must run
 * first.
 */
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;

namespace TallyInsightPro.Tests;

/// <summary>
/// A company's masters stored for a test: ledgers under groups of each nature, stock items, and
/// vouchers dated relative to today so the tests do not age.
/// </summary>
public sealed class Books
{
    public static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    private readonly TestHost _host;
    /// <summary>
    /// The financial year runs from a year before Today to a year after it, so a voucher dated up
    /// to about 365 days ago still falls inside it.
    /// </summary>
    public Company Company { get; } = new() { Name = "Acme Traders", FinancialYearFrom = Today.AddYears(-1), FinancialYearTo = Today.AddYears(1) };
    public Dictionary<string, Ledger> Ledgers { get; } = [];
    public Dictionary<string, StockItem> Items { get; } = [];
    private readonly Dictionary<string, VoucherType> _types = [];

    private Books(TestHost host) => _host = host;

    /// <summary>
    /// Ledgers: Ravi Stores and Metro Mart (Asset), Kiran Traders and Output GST (Liability), Sales and
    /// Interest Received (Income), Purchase and Rent (Expense).
    /// </summary>
    public static async Task<Books> CreateAsync(TestHost host, params (string Name, decimal? ReorderLevel)[] items)
    {
        // The company is seeded before anything else because every group, ledger and item below
        // copies its CompanyId.
        var books = new Books(host);
        await host.SeedAsync(books.Company);
        var id = books.Company.CompanyId;
        // Groups are never passed to SeedAsync directly; each one reaches it only as some ledger's
        // Group. TallyGuid reuses the name, so the names must stay distinct.
        Group G(string name, AccountNature nature) => new() { CompanyId = id, Name = name, Nature = nature, TallyGuid = name };
        var (debtors, creditors, income, expense) = (G("Sundry Debtors", AccountNature.Asset), G("Sundry Creditors", AccountNature.Liability),
            G("Indirect Incomes", AccountNature.Income), G("Indirect Expenses", AccountNature.Expense));
        var (taxes, sales, purchase) = (G("Duties & Taxes", AccountNature.Liability), G("Sales Accounts", AccountNature.Income), G("Purchase Accounts", AccountNature.Expense));
        foreach (var (name, group) in new[] { ("Ravi Stores", debtors), ("Metro Mart", debtors), ("Kiran Traders", creditors), ("Interest Received", income), ("Rent", expense),
                     ("Output GST", taxes), ("Sales", sales), ("Purchase", purchase) })
            books.Ledgers[name] = new Ledger { CompanyId = id, Name = name, Group = group, TallyGuid = name };
        foreach (var (name, reorder) in items)
            books.Items[name] = new StockItem { CompanyId = id, Name = name, ReorderLevel = reorder, TallyGuid = name };
        await host.SeedAsync([.. books.Ledgers.Values, .. books.Items.Values]);
        return books;
    }

    /// <summary>
    /// Looks the ledger up by name, so an unknown name throws KeyNotFoundException; the entry
    /// carries only the ledger's id.
    /// </summary>
    public VoucherEntry Line(string ledger, decimal amount, bool debit) => new() { LedgerId = Ledgers[ledger].LedgerId, Amount = amount, IsDebit = debit };

    public VoucherEntry Stock(string item, decimal quantity, decimal amount, bool debit) =>
        new() { StockItemId = Items[item].StockItemId, Quantity = quantity, Amount = amount, IsDebit = debit };

    public async Task AddVoucherAsync(string type, int daysAgo, decimal total, params VoucherEntry[] entries)
    {
        // Voucher types are cached by name, so each name is seeded once per Books and later
        // vouchers reuse its id.
        if (!_types.TryGetValue(type, out var voucherType))
        {
            _types[type] = voucherType = new VoucherType { CompanyId = Company.CompanyId, Name = type };
            await _host.SeedAsync(voucherType);
        }
        // VoucherNumber joins type and days, so AddVoucherAsync("Sales", 3, ...) gives "Sales-3"
        // dated Today minus three days. Two such calls share a number but get distinct TallyGuids.
        // The total is stored as given and is not checked against the entries.
        await _host.SeedAsync(new Voucher
        {
            CompanyId = Company.CompanyId, VoucherTypeId = voucherType.VoucherTypeId, TallyGuid = Guid.NewGuid().ToString(),
            VoucherNumber = $"{type}-{daysAgo}", VoucherDate = Today.AddDays(-daysAgo), TotalAmount = total, Entries = [.. entries]
        });
    }
}
