// Stands in for ASE's invitation website (NetplayWebUrl): the mailbox through which a host's
// invitation and a guest's answer cross, as src/Netplay/WebMailbox.cs speaks to it. It holds only
// the sealed blobs, in memory: offers kept ten minutes, one answer each, the host's key required to
// wait for or read the answer and to withdraw; the guests' results are logged.
// `ase-stubs web <port>` listens on http://127.0.0.1:<port>/ until stopped.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ASE.Stubs;

public sealed class WebSite : IDisposable
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private const string KeyHeader = "X-ASE-Key";

    private sealed class Offer
    {
        public required string Key, Blob, Version;
        public required DateTime Made;
        public string? Answer;
    }

    private readonly Dictionary<string, Offer> _offers = new();
    private readonly HttpListener _listener = new();

    /// <summary>The site's clock; tests move it on to expire offers.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public Uri Address { get; }

    /// <summary>The results guests reported, as logged.</summary>
    public List<string> Results { get; } = new();

    /// <summary>Listen on a loopback port (0: a free one).</summary>
    public WebSite(int port = 0)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Serve();
    }

    public static async Task<int> Run(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: ase-stubs web <port>");
            return 2;
        }
        using var site = new WebSite(port);
        Console.WriteLine($"invitation website on {site.Address}");
        await Stopping.Signal();
        return 0;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            var response = context.Response;
            try
            {
                string? body;
                lock (_offers)
                    (response.StatusCode, body) = Handle(context.Request, response);
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    response.ContentType = body.StartsWith('<') ? "text/html; charset=utf-8" : "application/json";
                    await response.OutputStream.WriteAsync(bytes);
                }
                response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or IOException or System.Text.Json.JsonException)
            {
                response.Abort();
            }
        }
    }

    private (int, string?) Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var parts = request.Url!.AbsolutePath.Trim('/').Split('/');
        // The invitation page a link opens in a browser: its secret (after #) never reaches the site.
        if (parts is ["j", _] && request.HttpMethod == "GET")
            return (200, "<!DOCTYPE html><title>ASE invitation</title><p>An invitation to play with ASE. " +
                "<a id=go href=#>Open in ASE</a>, or paste this page's address into ASE's Join with a code.</p>" +
                "<script>go.href = 'ase:' + location.href</script>");
        if (parts is not ["v1", "offers", var id, ..] || parts.Length > 4)
            return (404, null);
        var tail = parts.Length == 4 ? parts[3] : "";
        var key = request.Headers[KeyHeader];
        JsonNode? Body() => JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());

        if (tail == "" && request.HttpMethod == "PUT")
        {
            if (_offers.TryGetValue(id, out var held) && Now() - held.Made < Lifetime)
                return (409, null);
            var json = Body();
            if (string.IsNullOrEmpty(key) || (string?)json?["offer"] is not { } blob)
                return (400, null);
            _offers[id] = new Offer { Key = key, Blob = blob, Version = (string?)json["version"] ?? "", Made = Now() };
            return (201, null);
        }
        if (!_offers.TryGetValue(id, out var offer))
            return (404, null);
        if (Now() - offer.Made >= Lifetime)
        {
            _offers.Remove(id);
            return (410, null);
        }
        var isHost = key == offer.Key;
        switch (tail, request.HttpMethod)
        {
            case ("", "GET"):
                return offer.Answer != null ? (409, null)
                    : (200, new JsonObject { ["offer"] = offer.Blob, ["version"] = offer.Version }.ToJsonString());
            case ("", "DELETE"):
                if (!isHost)
                    return (403, null);
                _offers.Remove(id);
                return (204, null);
            case ("answer", "POST"):
                if (offer.Answer != null)
                    return (409, null);
                if ((string?)Body()?["answer"] is not { } answer)
                    return (400, null);
                offer.Answer = answer;
                return (201, null);
            case ("answer", "GET"):
                if (!isHost)
                    return (403, null);
                if (offer.Answer == null)
                {
                    response.AddHeader("Retry-After", "2");
                    return (202, null);
                }
                return (200, new JsonObject { ["answer"] = offer.Answer }.ToJsonString());
            case ("result", "POST"):
                Results.Add($"result for {id}: {Body()?.ToJsonString()}");
                Console.WriteLine(Results[^1]);
                return (204, null);
            default:
                return (405, null);
        }
    }

    public void Dispose() => _listener.Close();
}
