using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SmartInput.App.Services.Tests;

/// <summary>
/// An HTTP service on a free loopback port that answers each request with the test's handler:
/// the stand-in for an outside server (Foundry Local, Azure Translator, the update feed).
/// </summary>
internal sealed class LoopbackService : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public LoopbackService(Func<HttpListenerContext, CancellationToken, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                lock (Requests)
                    Requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery}");
                _ = Task.Run(async () =>
                {
                    try { await handle(context, _stop.Token); }
                    catch (Exception) { context.Response.StatusCode = 500; }
                    try { context.Response.Close(); } catch (Exception) { }
                });
            }
        });
    }

    public Uri Address { get; }

    /// <summary>Every request's method and path with query, in arrival order.</summary>
    public List<string> Requests { get; } = [];

    public static async Task Write(HttpListenerContext context, string body, int status = 200, string type = "application/json")
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public static string Body(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Close();
    }
}

/// <summary>Sends every request to the loopback service instead of the host it names: the handler
/// seam of a client whose address is fixed (Azure Translator).</summary>
internal sealed class ToLoopback(Uri service) : DelegatingHandler(new SocketsHttpHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.RequestUri = new Uri(service, request.RequestUri!.PathAndQuery);
        return base.SendAsync(request, cancellationToken);
    }
}
