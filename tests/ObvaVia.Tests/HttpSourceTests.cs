/*
 * Runs a bare HttpListener on a free loopback port that answers by path and counts hits per path,
 * then drives HttpSource against it. It checks that a 404 fails on the first request, that a 503
 * is retried, and that a 200 carrying an HTML content type is refused.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using ObvaVia.Sources;
using ObvaVia.Stubs;
using Xunit;

namespace ObvaVia.Tests;

public class HttpSourceTests
{
    [Fact]
    public async Task RefusalsFailAtOnceServerErrorsAreRetriedAndHtmlIsRefused()
    {
        var port = StaticServer.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var hits = new Dictionary<string, int>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                var path = c.Request.Url!.AbsolutePath;
                // The count is taken before answering, so flaky.bin gets 503 on its first hit and
                // 200 on later ones.
                var n = hits[path] = hits.GetValueOrDefault(path) + 1;
                (c.Response.StatusCode, c.Response.ContentType) = path switch
                {
                    "/flaky.bin" when n == 1 => (503, "text/plain"),
                    "/page.bin" => (200, "text/html"),
                    "/flaky.bin" => (200, "application/octet-stream"),
                    _ => (404, "text/plain"),
                };
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes("ok"));
                c.Response.Close();
            }
        });
        // The delay function returns zero, so the retry after the 503 runs without waiting.
        var source = new HttpSource(new HttpClient(), $"http://127.0.0.1:{port}", _ => TimeSpan.Zero);

        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => source.GetBytesAsync("missing.bin", CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // A single hit shows that a 404 is not retried.
        Assert.Equal(1, hits["/missing.bin"]);

        Assert.Equal("ok", await source.GetTextAsync("flaky.bin", CancellationToken.None));
        Assert.Equal(2, hits["/flaky.bin"]);

        var page = await Assert.ThrowsAsync<HttpRequestException>(() => source.GetBytesAsync("page.bin", CancellationToken.None));
        // The HTML refusal comes out as HttpRequestException wrapping InvalidDataException, so
        // callers catch one type for both kinds of failure.
        Assert.IsType<InvalidDataException>(page.InnerException);
        listener.Stop();
    }
}
