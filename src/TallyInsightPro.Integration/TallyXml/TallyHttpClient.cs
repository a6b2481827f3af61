/*
 * Sends request XML to a Tally Prime HTTP server and returns the sanitized response body as a
 * stream. Every call runs through one Polly pipeline built in the constructor and shared across
 * calls. Retry is the outer strategy around the circuit breaker, so each retry attempt counts
 * toward the breaker's failure ratio. Connection failures and an open circuit are rethrown as
 * TallyUnreachableException.
 */
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;

namespace TallyInsightPro.Integration.TallyXml;

/// <summary>
/// POSTs TDL XML to a local Tally Prime instance ("HTTP XML Server") with exponential-backoff
/// retry (3 attempts) and a circuit breaker on transient/connection failures. The response body
/// is sanitized before it is handed back as a stream.
/// </summary>
public sealed class TallyHttpClient : ITallyHttpClient, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly ResiliencePipeline<HttpResponseMessage> _pipeline;

    public TallyHttpClient(string host, int port, TimeSpan? timeout = null)
    {
        // Requests post to the root path, so the host and port alone select the server. The
        // timeout defaults to five minutes, and a timeout surfaces as TaskCanceledException, which
        // both strategies handle.
        _httpClient = new HttpClient { BaseAddress = new Uri($"http://{host}:{port}/"), Timeout = timeout ?? TimeSpan.FromMinutes(5) };

        // Retry makes up to four tries (one plus three retries), waiting about 1 s, then 2 s, then
        // 4 s. The breaker opens for 30 s once at least 4 calls in a 30 s window fail at a ratio
        // of 0.8 or more. Its BrokenCircuitException is not in the retry predicate, so it is not
        // retried.
        _pipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
            .AddRetry(new RetryStrategyOptions<HttpResponseMessage>
            {
                MaxRetryAttempts = 3,
                BackoffType = DelayBackoffType.Exponential,
                Delay = TimeSpan.FromSeconds(1),
                ShouldHandle = new PredicateBuilder<HttpResponseMessage>().Handle<HttpRequestException>().Handle<TaskCanceledException>()
            })
            .AddCircuitBreaker(new CircuitBreakerStrategyOptions<HttpResponseMessage>
            {
                FailureRatio = 0.8,
                MinimumThroughput = 4,
                SamplingDuration = TimeSpan.FromSeconds(30),
                BreakDuration = TimeSpan.FromSeconds(30),
                ShouldHandle = new PredicateBuilder<HttpResponseMessage>().Handle<HttpRequestException>().Handle<TaskCanceledException>()
            })
            .Build();
    }

    public async Task<Stream> PostRequestAsync(string requestXml, CancellationToken ct = default)
    {
        try
        {
            var response = await _pipeline.ExecuteAsync(
                async token =>
                {
                    // The content is built inside the callback so that each attempt sends its own
                    // body.
                    using var content = new StringContent(requestXml, System.Text.Encoding.UTF8, "text/xml");
                    return await _httpClient.PostAsync(string.Empty, content, token);
                },
                ct);
            // Non-success status codes are not retried by the pipeline. They throw here with
            // StatusCode set, so the second catch filter lets them pass unchanged.
            response.EnsureSuccessStatusCode();
            var raw = await response.Content.ReadAsStringAsync(ct);
            return TallyXmlSanitizer.SanitizeToStream(raw);
        }
        catch (BrokenCircuitException ex)
        {
            throw new TallyUnreachableException("Tally Prime is not responding (circuit open). Confirm Tally is running with the XML server enabled on the configured port.", ex);
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException || ex.StatusCode is null)
        {
            throw new TallyUnreachableException("Could not connect to Tally Prime. Confirm it is running with the XML server (Gateway of Tally > F1 > Advanced Configuration > Enable ODBC/HTTP Server) enabled.", ex);
        }
    }

    public void Dispose() => _httpClient.Dispose();
}

public sealed class TallyUnreachableException(string message, Exception inner) : Exception(message, inner);
