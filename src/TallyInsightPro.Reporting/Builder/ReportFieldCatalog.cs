/*
 * Whitelists the tables and columns that reports may reference and holds the fixed SQL join text
 * that reaches each table from VoucherEntries. Callers check identifiers with IsKnownTable and
 * IsKnownColumn, then call OrderTablesForJoin to get the joins needed, in a dependency-safe order,
 * and pass each result to GetJoinClause. All the SQL fragments are constants in this class, so no
 * user text is ever spliced into a join.
 */
namespace TallyInsightPro.Reporting.Builder;

/// <summary>
/// The whitelist of tables/columns available to the builder. Anything not
/// listed here is rejected by the query composer to prevent SQL injection
/// through user-supplied identifiers.
/// </summary>
public static class ReportFieldCatalog
{
    public const string FactTable = "VoucherEntries";

    /// <summary>
    /// Table keys are matched case-sensitively here, while column names are compared ignoring case
    /// in IsKnownColumn.
    /// </summary>
    private static readonly Dictionary<string, string[]> ColumnsByTable = new()
    {
        [FactTable] = new[]
        {
            "VoucherEntryId", "VoucherId", "LedgerId", "StockItemId", "GodownId",
            "CostCentreId", "Quantity", "Rate", "Amount", "IsDebit"
        },

        ["Vouchers"] = new[]
        {
            "VoucherId", "CompanyId", "VoucherTypeId", "VoucherNumber",
            "VoucherDate", "ReferenceNumber", "NarrationText", "TotalAmount"
        },

        ["VoucherTypes"] = new[] { "VoucherTypeId", "Name", "AffectsStock" },

        ["Ledgers"] = new[] { "LedgerId", "Name", "GroupId", "OpeningBalance", "GstNumber" },

        ["Groups"] = new[] { "GroupId", "Name", "ParentGroupId", "Nature" },

        ["StockItems"] = new[] { "StockItemId", "Name", "StockGroupId", "HsnCode", "GstRate", "ReorderLevel" },

        ["StockGroups"] = new[] { "StockGroupId", "Name", "ParentStockGroupId" },

        ["Godowns"] = new[] { "GodownId", "Name" },

        ["CostCentres"] = new[] { "CostCentreId", "Name", "CostCategoryId" },

        ["Companies"] = new[] { "CompanyId", "Name" }
    };

    // Join clause needed to reach a table from VoucherEntries.
    private static readonly Dictionary<string, string> JoinClauseByTable = new()
    {
        ["Vouchers"] = "INNER JOIN Vouchers ON Vouchers.VoucherId = VoucherEntries.VoucherId",
        ["VoucherTypes"] = "INNER JOIN VoucherTypes ON VoucherTypes.VoucherTypeId = Vouchers.VoucherTypeId",
        ["Ledgers"] = "LEFT JOIN Ledgers ON Ledgers.LedgerId = VoucherEntries.LedgerId",
        ["Groups"] = "LEFT JOIN Groups ON Groups.GroupId = Ledgers.GroupId",
        ["StockItems"] = "LEFT JOIN StockItems ON StockItems.StockItemId = VoucherEntries.StockItemId",
        ["StockGroups"] = "LEFT JOIN StockGroups ON StockGroups.StockGroupId = StockItems.StockGroupId",
        ["Godowns"] = "LEFT JOIN Godowns ON Godowns.GodownId = VoucherEntries.GodownId",
        ["CostCentres"] = "LEFT JOIN CostCentres ON CostCentres.CostCentreId = VoucherEntries.CostCentreId",
        ["Companies"] = "INNER JOIN Companies ON Companies.CompanyId = Vouchers.CompanyId"
    };

    /// <summary>Deterministic order of the joined tables.</summary>
    private static readonly string[] JoinOrder =
    {
        "Vouchers", "VoucherTypes", "Companies", "Ledgers", "Groups",
        "StockItems", "StockGroups", "Godowns", "CostCentres"
    };

    // Tables whose join clause goes through another joined table.
    private static readonly Dictionary<string, string> JoinPrerequisiteByTable = new()
    {
        ["VoucherTypes"] = "Vouchers",
        ["Companies"] = "Vouchers",
        ["Groups"] = "Ledgers",
        ["StockGroups"] = "StockItems"
    };

    /// <summary>
    /// The tables to join, in JoinOrder: the referenced ones plus those their join clauses go
    /// through. The fact table is never joined.
    /// </summary>
    public static IReadOnlyList<string> OrderTablesForJoin(IEnumerable<string> referencedTables)
    {
        // Example: the input {VoucherEntries, Groups} becomes {Groups}, then Ledgers is added, and
        // the result is [Ledgers, Groups]. Names that are not in JoinOrder are dropped silently.
        var needed = referencedTables.Where(t => t != FactTable).ToHashSet();
        foreach (var (table, prerequisite) in JoinPrerequisiteByTable)
        {
            if (needed.Contains(table)) needed.Add(prerequisite);
        }

        return JoinOrder.Where(needed.Contains).ToList();
    }

    /// <summary>
    /// Returns false for any table not in the dictionary, including a table name that differs only
    /// in case.
    /// </summary>
    public static bool IsKnownColumn(string table, string column) =>
        ColumnsByTable.TryGetValue(table, out var columns) &&
        columns.Contains(column, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the join dictionary, so every known table except the fact table has a join clause.
    /// </summary>
    public static bool IsKnownTable(string table) =>
        table == FactTable || JoinClauseByTable.ContainsKey(table);

    /// <summary>Every qualified column name in the whitelist.</summary>
    public static IReadOnlySet<string> AllKnownFieldNames() =>
        ColumnsByTable
            .SelectMany(kv => kv.Value.Select(c => $"{kv.Key}.{c}"))
            .ToHashSet();

    /// <summary>
    /// Throws KeyNotFoundException for the fact table or an unknown table, so callers should only
    /// pass names from OrderTablesForJoin.
    /// </summary>
    public static string GetJoinClause(string table) => JoinClauseByTable[table];

    /// <summary>
    /// The fact table comes first, then the tables in JoinOrder. Each of those has a column entry,
    /// so the indexer does not throw.
    /// </summary>
    public static IReadOnlyList<(string Table, IReadOnlyList<string> Columns)> GetTablesWithColumns() =>
        (new[] { FactTable }.Concat(JoinOrder))
            .Select(t => (t, (IReadOnlyList<string>)ColumnsByTable[t]))
            .ToList();
}
