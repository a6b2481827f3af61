/*
 * Builds the XML request strings sent to Tally's HTTP server, each an EXPORT envelope carrying an
 * inline TDL COLLECTION definition. In every envelope, the HEADER ID names the same collection
 * declared in its TDL block. The company-scoped requests add SVCURRENTCOMPANY so that Tally
 * exports from that company. Because the strings come from XElement.ToString, text values such as
 * company names are XML-escaped and the output is indented.
 */
using System.Xml.Linq;

namespace TallyInsightPro.Integration.TallyXml;

/// <summary>
/// Builds the TDL COLLECTION XML export envelopes for each entity.
/// </summary>
public static class TallyRequestBuilder
{
    /// <summary>
    /// Lists companies without SVCURRENTCOMPANY. The native methods ask for each company's name,
    /// GUID and its two start dates.
    /// </summary>
    public static string BuildCompanyListRequest()
    {
        var collection = new XElement("COLLECTION",
            new XAttribute("NAME", "TIPCompanyCollection"),
            new XAttribute("ISMODIFY", "No"),
            new XElement("TYPE", "Company"),
            new XElement("NATIVEMETHOD", "NAME,GUID,STARTINGFROM,BOOKSFROM"));

        var tdlMessage = new XElement("TDLMESSAGE", collection);

        return new XElement("ENVELOPE",
            new XElement("HEADER",
                new XElement("VERSION", "1"),
                new XElement("TALLYREQUEST", "EXPORT"),
                new XElement("TYPE", "COLLECTION"),
                new XElement("ID", "TIPCompanyCollection")),
            new XElement("BODY",
                new XElement("DESC",
                    new XElement("STATICVARIABLES", new XElement("SVEXPORTFORMAT", "$$SysName:XML")),
                    new XElement("TDL", tdlMessage))))
            .ToString();
    }

    /// <summary>Exports a master collection (Ledger/StockItem/Group/Unit) for one company.</summary>
    public static string BuildMasterCollectionRequest(string companyName, string collectionType, string tdlNativeMethodFields)
    {
        // collectionType and tdlNativeMethodFields are placed verbatim as TYPE and NATIVEMETHOD.
        // The field list is therefore a comma-separated set of method names, as in the probe's
        // "GUID,ALTERID".
        var collection = new XElement("COLLECTION",
            new XAttribute("NAME", "TIPCollection"),
            new XAttribute("ISMODIFY", "No"),
            new XElement("TYPE", collectionType),
            new XElement("NATIVEMETHOD", tdlNativeMethodFields));

        var tdlMessage = new XElement("TDLMESSAGE", collection);

        return new XElement("ENVELOPE",
            new XElement("HEADER",
                new XElement("VERSION", "1"),
                new XElement("TALLYREQUEST", "EXPORT"),
                new XElement("TYPE", "COLLECTION"),
                new XElement("ID", "TIPCollection")),
            new XElement("BODY",
                new XElement("DESC",
                    new XElement("STATICVARIABLES",
                        new XElement("SVEXPORTFORMAT", "$$SysName:XML"),
                        new XElement("SVCURRENTCOMPANY", companyName)),
                    new XElement("TDL", tdlMessage))))
            .ToString();
    }

    /// <summary>Exports vouchers within a date window for one company.</summary>
    public static string BuildVoucherExportRequest(string companyName, DateOnly fromDate, DateOnly toDate)
    {
        // Formats a date as eight digits, year then month then day with no separators, which is
        // the form passed to $$Date in the filter.
        string tallyDate(DateOnly d) => d.ToString("yyyyMMdd");
        // Both bounds are inclusive, so equal from and to dates select the vouchers of that single
        // day.
        var filter = $"$Date >= $$Date:\"{tallyDate(fromDate)}\" AND $Date <= $$Date:\"{tallyDate(toDate)}\"";
        // The FILTER value must match the NAME of the formula declared in the SYSTEM element
        // below, or the date window is not tied to this collection.
        var collection = new XElement("COLLECTION",
            new XAttribute("NAME", "TIPVoucherCollection"),
            new XAttribute("ISMODIFY", "No"),
            new XElement("TYPE", "Voucher"),
            new XElement("FILTER", "TIPVoucherDateFilter"),
            new XElement("FETCH", "GUID,ALTERID,VOUCHERTYPENAME,VOUCHERNUMBER,DATE,REFERENCE,NARRATION,ALLLEDGERENTRIES.LIST,ALLINVENTORYENTRIES.LIST"));
        // Defines TIPVoucherDateFilter as a Formulae system entry beside the collection inside the
        // same TDLMESSAGE.
        var tdlMessage = new XElement("TDLMESSAGE",
            collection,
            new XElement("SYSTEM", new XAttribute("TYPE", "Formulae"), new XAttribute("NAME", "TIPVoucherDateFilter"), filter));

        // The envelope matches the master request apart from the collection ID.
        return new XElement("ENVELOPE",
            new XElement("HEADER",
                new XElement("VERSION", "1"),
                new XElement("TALLYREQUEST", "EXPORT"),
                new XElement("TYPE", "COLLECTION"),
                new XElement("ID", "TIPVoucherCollection")),
            new XElement("BODY",
                new XElement("DESC",
                    new XElement("STATICVARIABLES",
                        new XElement("SVEXPORTFORMAT", "$$SysName:XML"),
                        new XElement("SVCURRENTCOMPANY", companyName)),
                    new XElement("TDL", tdlMessage))))
            .ToString();
    }

    /// <summary>Cheap probe: exports only GUID + ALTERID for one collection, used by statistics/change-detection.</summary>
    public static string BuildAlterIdProbeRequest(string companyName, string collectionType)
        => BuildMasterCollectionRequest(companyName, collectionType, "GUID,ALTERID");
}
