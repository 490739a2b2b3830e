// STAND-IN for the licence server, not the real service. An HTTP listener on 127.0.0.1 that takes
// the requests License sends (POST v1/licenses/activate, validate, deactivate) and refuses every
// one of them: no key is ever accepted here, and no stored licence ever validates.
using System.Net;
using System.Text;

namespace GlanceSwitch.Stubs;

public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseServer(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public Uri Address { get; }

    /// <summary>How many requests came in, for a check that none was made.</summary>
    public int Requests;

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            Interlocked.Increment(ref Requests);
            var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            var reason = path switch
            {
                "/v1/licenses/activate" => "This licence key is not valid.",
                "/v1/licenses/validate" => "This licence is not valid.",
                "/v1/licenses/deactivate" => "This licence is not active on this PC.",
                _ => null,
            };
            context.Response.StatusCode = reason is null ? 404 : 400;
            var body = Encoding.UTF8.GetBytes($$"""{"ok":false,"error":"{{reason ?? "Not found."}}"}""");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
