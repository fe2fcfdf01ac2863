using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace ObvaVia.Sources;

internal sealed class HttpSource : IFileFetcher
{
    private const int Tries = 3;
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    // Files a cache may serve stale; requested with Cache-Control: no-cache.
    private static readonly string[] NoCacheExtensions = [".txt", ".ini", ".json"];

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    // Twin host for this source, or null when none was handed in.
    private readonly string? _fallbackUrl;
    private readonly Func<int, TimeSpan> _backoff;

    // Set when the preferred host fails in transport on a pass, or refuses
    // a path that the fallback then serves.
    private volatile bool _onFallback;

    // The host requests currently go to.
    public string ActiveBaseUrl => _onFallback && _fallbackUrl != null ? _fallbackUrl : _baseUrl;

    // Launcher zone and its twin. A host under a zone with a twin keeps its
    // prefix and trades the zone for the twin, so one replica answering
    // bare 404s cannot take the download down with it.
    internal const string MainZone = ".gameserver.example";
    internal const string TwinZone = null!;

    /// <param name="backoff">Wait before retry n+1; defaults to 3^n s.</param>
    /// <param name="twinZone">Zone to switch to, or null for no fallback.</param>
    public HttpSource(
        HttpClient http,
        string baseUrl,
        Func<int, TimeSpan>? backoff = null,
        string? twinZone = null)
    {
        _http = http;
        // A trailing slash lets a relative path be appended by plain concatenation.
        _baseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + '/';
        _fallbackUrl = FallbackFor(_baseUrl, twinZone);
        _backoff = backoff ?? (attempt => TimeSpan.FromSeconds(Math.Pow(3, attempt)));
    }

    // `baseUrl` with the zone under the host swapped for `twinZone`; null
    // when there is nothing to switch to (no twin, an unparsable URL, or a
    // host outside main's zone).
    internal static string? FallbackFor(string baseUrl, string? twinZone = null)
    {
        // Without a twin zone or an absolute URL there is no host to rewrite.
        if (string.IsNullOrEmpty(twinZone) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return null;
        var host = uri.Host;
        // A host equal to the zone itself has no prefix to keep, so it gets no twin.
        if (!host.EndsWith(MainZone, StringComparison.OrdinalIgnoreCase) ||
            host.Length == MainZone.Length)
            return null;
        // The zone suffix is cut by length, which is safe because EndsWith has just matched it.
        var builder = new UriBuilder(uri)
        {
            Host = host[..^MainZone.Length] + twinZone,
        };
        // Leave a default port implicit.
        if (uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri.AbsoluteUri;
    }

    public async Task<string> GetTextAsync(string path, CancellationToken ct)
        => Encoding.UTF8.GetString(await GetBytesAsync(path, ct));

    public async Task<byte[]> GetBytesAsync(string path, CancellationToken ct)
    {
        // Each segment is escaped on its own so slashes still separate folders; "a b/c.txt"
        // becomes "a%20b/c.txt".
        var rel = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
        Exception? last = null;
        // A switch is a new address rather than a failure, so try it at once
        // rather than after a backoff meant to pace a sick host.
        bool switched = false;
        // Each pass aims at one host: after a transport fault the next pass goes to the twin, so
        // with a twin the primary gets one try and the twin the remaining two.
        for (int attempt = 0; attempt < Tries; attempt++)
        {
            // The backoff index starts at zero, so with the default the waits before tries 2 and 3
            // are 1 s and 3 s.
            if (attempt > 0 && !switched)
                await Task.Delay(_backoff(attempt - 1), ct);
            switched = false;
            // Read once per pass so the URL used and the later checks agree even if another
            // download flips the shared flag mid-try.
            var onFallback = _onFallback && _fallbackUrl != null;
            // A definitive refusal from this try, handled after the catch.
            PermanentFailure? permanent = null;
            try
            {
                return await GetOnceAsync((onFallback ? _fallbackUrl : _baseUrl) + rel, path, ct);
            }
            catch (PermanentFailure ex)
            {
                permanent = ex;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                or TimeoutException or InvalidDataException
                || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                last = ex;
                // A dead transport may be one host's alone; the next pass
                // tries its twin instead of another sweep of this one.
                if (!onFallback && _fallbackUrl != null) { switched = true; _onFallback = true; }
                continue;
            }

            // The primary answered with a definitive refusal. A published
            // path only the fallback holds is still good, so ask it once.
            if (!onFallback && _fallbackUrl != null)
            {
                try
                {
                    var bytes = await GetOnceAsync(_fallbackUrl + rel, path, ct);
                    _onFallback = true;
                    return bytes;
                }
                catch (PermanentFailure ex)
                {
                    // Both hosts refused; the twin's refusal is reported since it was the last
                    // answer.
                    throw new HttpRequestException(
                        $"Download failed: {path} ({ex.Message})", null, ex.Status);
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException
                    or TimeoutException or InvalidDataException
                    || ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    // A passing fault on the twin says nothing against the
                    // primary's refusal; the primary's is the one to name.
                }
            }
            // Reached only after a refusal, so permanent is set; a refusal is never retried on the
            // same host.
            throw new HttpRequestException(
                $"Download failed: {path} ({permanent!.Message})", null, permanent.Status);
        }
        // Reached only when every try ended in a passing fault; last holds the most recent one.
        throw new HttpRequestException($"Download failed after {Tries} tries: {path} ({last?.Message})", last);
    }

    // A refusal from the far end that retrying will not change, unlike 5xx,
    // 408 and 429; Status keeps the far-end code in the user-facing error.
    private sealed class PermanentFailure(HttpStatusCode status) : Exception(status.ToString())
    {
        public HttpStatusCode Status { get; } = status;
    }

    private async Task<byte[]> GetOnceAsync(string url, string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (NoCacheExtensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        // The stall timeout covers headers too: a server that accepts but
        // never answers aborts here.
        using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Bounds the wait for headers only; body reads get their own window per chunk.
        headerCts.CancelAfter(StallTimeout);
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, headerCts.Token);
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            // 5xx plus 408/429 are the genuinely transient ones: a replica
            // blipping, being shut down, throttling. Everything else (400,
            // 404, ...) is the far end refusing this exact request.
            bool transient = status >= 500;
            if (!transient)
            {
                transient = response.StatusCode == HttpStatusCode.RequestTimeout ||
                    response.StatusCode == HttpStatusCode.TooManyRequests;
            }
            if (!transient)
                throw new PermanentFailure(response.StatusCode);
            // Carries the status so the caller's error mapping sees a server answer, while
            // retrying it as a passing fault.
            throw new HttpRequestException($"HTTP {status}", null, response.StatusCode);
        }
        // Catch-all 404 page: a misdirected request can answer 200 with
        // HTML instead of the file.
        if (response.Content.Headers.ContentType?.MediaType == "text/html")
            throw new InvalidDataException("got an HTML page instead of the file");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // Sized path: one exact-length array, no MemoryStream to copy out of.
        if (response.Content.Headers.ContentLength is { } length and <= int.MaxValue)
        {
            var result = new byte[length];
            for (int filled = 0; filled < result.Length;)
            {
                var read = await ReadWithStallTimeoutAsync(stream, result.AsMemory(filled), ct);
                // A zero read before the promised length means the body was cut short; raising
                // IOException makes it retryable.
                if (read == 0)
                    throw new IOException($"Connection closed after {filled} of {length} bytes.");
                filled += read;
            }
            return result;
        }
        using var buffer = new MemoryStream();
        // 81920 bytes keeps each chunk below the large object heap threshold.
        var chunk = new byte[81920];
        int n;
        while ((n = await ReadWithStallTimeoutAsync(stream, chunk, ct)) > 0)
            buffer.Write(chunk, 0, n);
        return buffer.ToArray();
    }

    // One stall window per read, not one per download: a large file over a
    // link slower than the window completes, since the clock restarts after
    // every chunk that actually arrives.
    private static async Task<int> ReadWithStallTimeoutAsync(
        Stream stream, Memory<byte> into, CancellationToken ct)
    {
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readCts.CancelAfter(StallTimeout);
        return await stream.ReadAsync(into, readCts.Token);
    }

}
