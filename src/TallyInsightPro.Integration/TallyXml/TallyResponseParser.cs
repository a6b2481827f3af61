using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using TallyInsightPro.Integration.TallyXml.Dtos;

namespace TallyInsightPro.Integration.TallyXml;

/// <summary>
/// Parses the XML that TallyPrime returns over HTTP into strongly-typed DTOs.
///
/// All methods stream: they read element-by-element rather than loading the whole
/// document into memory, so a voucher export that's hundreds of megabytes parses in
/// constant memory. The caller owns disposing the stream.
/// </summary>
public static class TallyResponseParser
{
    /// <summary>
    /// Lazy like every public parser here: nothing is read until the result is enumerated, and the
    /// stream must stay open until enumeration finishes.
    /// </summary>
    public static IEnumerable<TallyVoucherDto> ParseVouchers(Stream xmlStream)
        => ParseElements(xmlStream, "VOUCHER", ParseVoucher);

    /// <summary>
    /// Counts the matching elements in the response without mapping them to DTOs.
    /// </summary>
    public static int CountElements(Stream xmlStream, string elementName)
        => ParseElements(xmlStream, elementName, static _ => true).Count();

    /// <summary>
    /// A missing or malformed GUID becomes Guid.Empty and an unparseable date becomes default, so
    /// several companies can share those values. The financial year ends the day before the same
    /// date a year after STARTINGFROM (BOOKSFROM is when the books begin, not the year's end).
    /// </summary>
    public static IEnumerable<TallyCompanyDto> ParseCompanies(Stream xmlStream) =>
        ParseElements(xmlStream, "COMPANY", element => new TallyCompanyDto
        {
            Guid = Guid.TryParse((string?)element.Element("GUID"), out var g) ? g : Guid.Empty,
            Name = (string?)element.Element("NAME") ?? string.Empty,
            FinancialYearFrom = ParseTallyDate((string?)element.Element("STARTINGFROM")),
            FinancialYearTo = ParseTallyDate((string?)element.Element("STARTINGFROM")) is var start && start != default
                ? start.AddYears(1).AddDays(-1)
                : default
        });

    /// <summary>
    /// Groups and ledgers take their name from the NAME attribute, not a child element; a missing
    /// ALTERID reads as 0.
    /// </summary>
    public static IEnumerable<TallyGroupDto> ParseGroups(Stream xmlStream) =>
        ParseElements(xmlStream, "GROUP", element => new TallyGroupDto
        {
            Name = (string?)element.Attribute("NAME") ?? string.Empty,
            Guid = (string?)element.Element("GUID") ?? string.Empty,
            AlterId = ReadLong(element.Element("ALTERID")),
            ParentName = (string?)element.Element("PARENT"),
            Nature = (string?)element.Element("PRIMARYGROUP") ?? (string?)element.Element("REPORTINGGROUP")
        });

    public static IEnumerable<TallyLedgerDto> ParseLedgers(Stream xmlStream) =>
        ParseElements(xmlStream, "LEDGER", element => new TallyLedgerDto
        {
            Name = (string?)element.Attribute("NAME") ?? string.Empty,
            Guid = (string?)element.Element("GUID") ?? string.Empty,
            AlterId = ReadLong(element.Element("ALTERID")),
            ParentGroupName = (string?)element.Element("PARENT") ?? string.Empty,
            OpeningBalance = ReadDecimal(element.Element("OPENINGBALANCE")),
            GstNumber = (string?)element.Element("PARTYGSTIN")
        });

    /// <summary>
    /// GstRate stays null only when GSTRATE is absent; a present but unparseable value becomes 0.
    /// </summary>
    public static IEnumerable<TallyStockItemDto> ParseStockItems(Stream xmlStream) =>
        ParseElements(xmlStream, "STOCKITEM", element => new TallyStockItemDto
        {
            Name = (string?)element.Attribute("NAME") ?? string.Empty,
            Guid = (string?)element.Element("GUID") ?? string.Empty,
            AlterId = ReadLong(element.Element("ALTERID")),
            StockGroupName = (string?)element.Element("PARENT"),
            BaseUnitSymbol = (string?)element.Element("BASEUNITS"),
            HsnCode = (string?)element.Element("HSNCODE") ?? (string?)element.Element("GSTHSNNAME"),
            GstRate = element.Element("GSTRATE") is { } rate ? ReadDecimal(rate) : null
        });

    /// <summary>
    /// Core incremental-parsing primitive. XContainer.Elements(name) over a
    /// XDocument.Load would build the entire tree first; this yields one element at a
    /// time and lets the caller persist-and-discard before the next one loads.
    /// </summary>
    private static IEnumerable<T> ParseElements<T>(Stream xmlStream, string elementName, Func<XElement, T> parseOne)
    {
        // Whitespace nodes are dropped so the reader lands directly on sibling elements when
        // checking what follows a subtree.
        var settings = new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            // Tally's HTTP response can contain an internal DTD subset; we don't want
            // to network-fetch or execute anything from it.
            DtdProcessing = DtdProcessing.Ignore,
        };

        using var reader = XmlReader.Create(xmlStream, settings);

        // Skip straight to the <DATA> envelope — everything before it is protocol
        // noise we don't care about.
        if (!reader.ReadToFollowing("DATA")) yield break;

        // Matches by local tag name anywhere after DATA, including nested elements with the same
        // name.
        var found = reader.ReadToFollowing(elementName);
        while (found)
        {
            // XNode.ReadFrom materialises just this one subtree, leaving the reader
            // positioned on the node after it — which may already be the next sibling.
            // This is what keeps memory flat across hundreds of MB of voucher data.
            var element = (XElement)XNode.ReadFrom(reader);
            yield return parseOne(element);

            // ReadFrom may already leave the reader on the next sibling; calling ReadToFollowing
            // unconditionally would skip past it and lose every second element.
            found = (reader.NodeType == XmlNodeType.Element && reader.Name == elementName)
                || reader.ReadToFollowing(elementName);
        }
    }

    private static TallyVoucherDto ParseVoucher(XElement element)
    {
        // REMOTEID is used as the GUID only when the GUID element is absent; with neither present
        // the GUID is empty.
        var voucher = new TallyVoucherDto
        {
            Guid = (string?)element.Element("GUID") ?? (string?)element.Attribute("REMOTEID") ?? string.Empty,
            AlterId = ReadLong(element.Element("ALTERID")),
            VoucherTypeName = (string?)element.Element("VOUCHERTYPENAME") ?? string.Empty,
            VoucherNumber = (string?)element.Element("VOUCHERNUMBER"),
            Date = ParseTallyDate((string?)element.Element("DATE")),
            Reference = (string?)element.Element("REFERENCE"),
            Narration = (string?)element.Element("NARRATION")
        };

        // Tally uses two nearly-identical list names; prefer ALLLEDGERENTRIES and fall
        // back to LEDGERENTRIES when it is absent.
        var ledgerLists = element.Elements("ALLLEDGERENTRIES.LIST").ToList();
        // Only one list kind is ever used, so entries under LEDGERENTRIES.LIST are ignored
        // whenever any ALLLEDGERENTRIES.LIST exists.
        if (ledgerLists.Count == 0) ledgerLists = element.Elements("LEDGERENTRIES.LIST").ToList();

        foreach (var entry in ledgerLists)
        {
            voucher.LedgerEntries.Add(ParseLedgerEntry(entry));
        }

        var inventoryLists = element.Elements("ALLINVENTORYENTRIES.LIST").ToList();
        if (inventoryLists.Count == 0) inventoryLists = element.Elements("INVENTORYENTRIES.LIST").ToList();

        foreach (var entry in inventoryLists)
        {
            voucher.InventoryEntries.Add(ParseInventoryEntry(entry));
        }

        return voucher;
    }

    private static TallyLedgerEntryDto ParseLedgerEntry(XElement element) => new()
    {
        LedgerName = (string?)element.Element("LEDGERNAME") ?? string.Empty,
        Amount = ReadDecimal(element.Element("AMOUNT"))
    };

    private static TallyInventoryEntryDto ParseInventoryEntry(XElement element) => new()
    {
        StockItemName = (string?)element.Element("STOCKITEMNAME") ?? string.Empty,
        GodownName = (string?)element.Element("GODOWNNAME"),
        // Prefer ACTUALQTY; fall back to BILLEDQTY when it is missing or empty.
        Quantity = ParseQuantity(FirstNonEmpty(element.Element("ACTUALQTY"), element.Element("BILLEDQTY"))),
        Rate = ParseRate((string?)element.Element("RATE")),
        Amount = ReadDecimal(element.Element("AMOUNT"))
    };

    /// <summary>
    /// An ACTUALQTY that is present but empty still falls back to BILLEDQTY.
    /// </summary>
    private static string? FirstNonEmpty(XElement? first, XElement? second)
        => string.IsNullOrEmpty(first?.Value) ? second?.Value : first!.Value;

    /// <summary>
    /// NumberStyles.Any accepts thousands separators, parentheses and currency symbols; any failure
    /// becomes 0 rather than an error.
    /// </summary>
    private static long ReadLong(XElement? element)
        => element is not null && long.TryParse(element.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static decimal ReadDecimal(XElement? element)
        => element is not null && decimal.TryParse(element.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Expects exactly eight digits, e.g. "20240401" gives 1 April 2024; anything else yields
    /// DateOnly.MinValue.
    /// </summary>
    private static DateOnly ParseTallyDate(string? raw)
        => raw is not null && DateOnly.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : default;

    /// <summary>
    /// Tally quantities come back as e.g. "12 Nos" or "5 Kg.". We only want the number
    /// — the unit is tracked separately via the stock item's BASEUNITS.
    /// </summary>
    private static decimal ParseQuantity(string? raw)
    {
        if (raw is null) return 0;
        // "12.5 Nos" gives "12.5"; a leading unit or a sign after the digits ends the number
        // early, which then parses as 0.
        var numericPart = new string(raw.TrimStart().TakeWhile(c => char.IsDigit(c) || c == '-' || c == '.').ToArray());
        return decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Rates come back as e.g. "125.50/Nos" — again we only want the number.
    /// </summary>
    private static decimal ParseRate(string? raw)
    {
        if (raw is null) return 0;
        var slash = raw.IndexOf('/');
        // "125.50/Nos" gives "125.50"; without a slash the whole text is parsed.
        var numericPart = slash >= 0 ? raw[..slash] : raw;
        return decimal.TryParse(numericPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
