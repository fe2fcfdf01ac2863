// Stand-in for the game's patch server, not the real server: a static file server on 127.0.0.1.
using System.Net;
using System.Net.Sockets;

namespace ObvaVia.Stubs;

/// <summary>
/// Serves the files under one folder at http://127.0.0.1:PORT/: a GET of a file answers 200 with
/// its bytes and a content type that is never HTML, anything else 404.
/// </summary>
internal sealed class StaticServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public StaticServer(string root, int port = 0)
    {
        _root = Path.GetFullPath(root);
        Port = port == 0 ? FreePort() : port;
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}/";

    /// <summary>A port that nothing listens on right now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/')));
        if (context.Request.HttpMethod != "GET" || !path.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        var bytes = File.ReadAllBytes(path);
        response.ContentType = Path.GetExtension(path) switch
        {
            ".json" => "application/json",
            ".txt" or ".ini" or ".md" => "text/plain; charset=utf-8",
            ".png" => "image/png",
            _ => "application/octet-stream",
        };
        response.ContentLength64 = bytes.Length;
        try { response.OutputStream.Write(bytes); }
        catch (Exception ex) when (ex is HttpListenerException or IOException) { }
    }

    public void Dispose() => _listener.Close();
}
