// STAND-IN, NOT TALLY: a small HTTP server on this machine that answers the export requests
// TallyInsightPro's TallyRequestBuilder builds, from an XML data file read again on every request,
// in the shape TallyResponseParser reads. It exists because Tally itself cannot run here.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TallyStandIn;

/// <summary>
/// The data file holds COMPANY elements (NAME, GUID, STARTINGFROM, BOOKSFROM) whose GROUP, LEDGER,
/// STOCKITEM and VOUCHER children are returned as they stand.
/// </summary>
public sealed class TallyStandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataFile;

    public TallyStandInServer(int port, string dataFile)
    {
        _dataFile = dataFile;
        // Loopback only, by name and by address, as the Tally host setting may give either.
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            byte[] body;
            try
            {
                body = Encoding.UTF8.GetBytes(Answer(XDocument.Load(context.Request.InputStream), XDocument.Load(_dataFile)).ToString());
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                body = Encoding.UTF8.GetBytes(ex.Message);
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>Builds the ENVELOPE answering one request from the data file.</summary>
    public static XElement Answer(XDocument request, XDocument data)
    {
        var companies = data.Root!.Elements("COMPANY").ToList();
        var companyName = (string?)request.Descendants("SVCURRENTCOMPANY").FirstOrDefault();
        var company = companies.FirstOrDefault(c => (string?)c.Element("NAME") == companyName);
        var collectionType = ((string?)request.Descendants("COLLECTION").Elements("TYPE").FirstOrDefault() ?? string.Empty).ToUpperInvariant();

        IEnumerable<XElement> items = collectionType switch
        {
            "COMPANY" => companies.Select(c => new XElement("COMPANY",
                c.Elements().Where(e => e.Name.LocalName is "NAME" or "GUID" or "STARTINGFROM" or "BOOKSFROM"))),
            "VOUCHER" => VouchersInWindow(company, request),
            _ => company?.Elements(collectionType) ?? [],
        };

        return new XElement("ENVELOPE",
            new XElement("HEADER", new XElement("VERSION", "1"), new XElement("STATUS", "1")),
            new XElement("BODY", new XElement("DATA", new XElement("COLLECTION", items))));
    }

    /// <summary>Vouchers dated between the two $$Date:"yyyyMMdd" values of the request's date formula.</summary>
    private static IEnumerable<XElement> VouchersInWindow(XElement? company, XDocument request)
    {
        var dates = Regex.Matches((string?)request.Descendants("SYSTEM").FirstOrDefault() ?? string.Empty, "\\$\\$Date:\"(\\d{8})\"")
            .Select(m => m.Groups[1].Value).ToList();
        if (company is null || dates.Count != 2) return [];
        return company.Elements("VOUCHER").Where(v =>
            string.CompareOrdinal((string?)v.Element("DATE"), dates[0]) >= 0 && string.CompareOrdinal((string?)v.Element("DATE"), dates[1]) <= 0);
    }

    public void Dispose() => _listener.Close();
}
