/*
 * Contract for posting request XML to Tally and receiving the response stream.
 */
namespace TallyInsightPro.Integration.TallyXml;

public interface ITallyHttpClient
{
    Task<Stream> PostRequestAsync(string requestXml, CancellationToken ct = default);
}
