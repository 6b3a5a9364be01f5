/*
 * STAND-IN plumbing: a tiny HTTP server on localhost, on a free port, that hands each request to
 * a function. The licence and update stand-ins are built on it.
 */
using System.Net;
using System.Net.Sockets;

namespace OneMoreSync.Stubs;

public abstract class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected LocalHttpServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://localhost:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address the server answers on, ending in a slash.</summary>
    public string Url { get; }

    /// <summary>The status, content type and body to answer a request with.</summary>
    protected abstract (int Status, string Type, byte[] Body) Answer(string method, string path, byte[] body);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            using var input = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(input);
            var (status, type, body) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, input.ToArray());
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
