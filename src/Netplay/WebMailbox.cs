using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ASE.Netplay;

/// <summary>
/// The invitation website, as NetSession uses it: the host files its invitation there under a
/// link's id, sealed with the link's secret, and waits for the answer a guest posts back the same
/// way. The site only ever holds sealed blobs; the host proves itself with the link's key.
/// </summary>
/// <remarks>The protocol, HTTP and JSON (stubs/WebSite.cs speaks it):
/// <c>PUT /v1/offers/{id}</c> {offer, version} with the key -> 201, 409 when the id is taken;
/// <c>GET /v1/offers/{id}</c> -> 200 {offer, version}, 409 once answered;
/// <c>DELETE /v1/offers/{id}</c> with the key -> 204;
/// <c>POST /v1/offers/{id}/answer</c> {answer} -> 201, 409 when one already came;
/// <c>GET /v1/offers/{id}/answer</c> with the key -> 200 {answer}, or 202 and Retry-After while none has;
/// <c>POST /v1/offers/{id}/result</c> {connected, path, host, guest, version} -> 204.
/// 403 is a wrong key, 404 an unknown id, 410 an expired offer.</remarks>
public sealed class WebMailbox : IDisposable
{
    /// <summary>The header carrying the host's key.</summary>
    public const string KeyHeader = "X-ASE-Key";

    public Uri Web { get; }
    private readonly string _version;
    private readonly HttpClient _http;

    public WebMailbox(Uri web, string aseVersion, HttpMessageHandler? handler)
    {
        Web = web;
        _version = aseVersion;
        _http = handler != null ? new HttpClient(handler, false) : new HttpClient();
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ASE/" + aseVersion);
    }

    public Task<WebReply> PublishOffer(WebCode code, string offer, CancellationToken ct) =>
        Send(HttpMethod.Put, code, "", new JsonObject { ["offer"] = code.Seal("offer", offer), ["version"] = _version },
            true, ct);

    /// <summary>The host's invitation behind a link, opened; <c>HostVersion</c> is the host's ASE.</summary>
    public async Task<WebReply> ReadOffer(WebCode code, CancellationToken ct)
    {
        var reply = await Send(HttpMethod.Get, code, "", null, false, ct);
        if (!reply.Ok)
            return reply;
        var body = JsonNode.Parse(reply.Text!);
        var offer = code.Open("offer", (string?)body?["offer"] ?? "");
        return offer == null
            ? new WebReply(WebStatus.Invalid, Message: "The invitation on the website does not open with this link: check that it was copied whole.")
            : new WebReply(WebStatus.Ok, offer, HostVersion: (string?)body?["version"]);
    }

    public Task<WebReply> PostAnswer(WebCode code, string answer, CancellationToken ct) =>
        Send(HttpMethod.Post, code, "/answer", new JsonObject { ["answer"] = code.Seal("answer", answer) }, false, ct);

    /// <summary>The guest's answer, opened: <c>Pending</c> (with <c>RetryAfter</c>) while there is none.</summary>
    public async Task<WebReply> WaitAnswer(WebCode code, CancellationToken ct)
    {
        var reply = await Send(HttpMethod.Get, code, "/answer", null, true, ct);
        if (!reply.Ok)
            return reply;
        var answer = code.Open("answer", (string?)JsonNode.Parse(reply.Text!)?["answer"] ?? "");
        return answer == null
            ? new WebReply(WebStatus.Invalid, Message: "The answer on the website does not open with this invitation's secret.")
            : new WebReply(WebStatus.Ok, answer);
    }

    public Task<WebReply> WithdrawOffer(WebCode code, CancellationToken ct) =>
        Send(HttpMethod.Delete, code, "", null, true, ct);

    /// <summary>How the guest's connection through the link turned out, for the site's records.</summary>
    public Task<WebReply> PostResult(WebCode code, bool connected, string? path, NatKind host, NatKind guest,
        CancellationToken ct) =>
        Send(HttpMethod.Post, code, "/result", new JsonObject
        {
            ["connected"] = connected, ["path"] = path, ["host"] = host.ToString(), ["guest"] = guest.ToString(),
            ["version"] = _version,
        }, false, ct);

    private async Task<WebReply> Send(HttpMethod method, WebCode code, string tail, JsonObject? body, bool withKey,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(Web, $"/v1/offers/{code.Id}{tail}"));
        if (withKey)
            request.Headers.Add(KeyHeader, code.Key);
        if (body != null)
            request.Content = JsonContent.Create(body);
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var retry = response.Headers.RetryAfter?.Delta ?? TimeSpan.Zero;
            return response.StatusCode switch
            {
                HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.NoContent => new WebReply(WebStatus.Ok, text),
                HttpStatusCode.Accepted => new WebReply(WebStatus.Pending, RetryAfter: retry > TimeSpan.Zero ? retry : TimeSpan.FromSeconds(2)),
                HttpStatusCode.Conflict => new WebReply(WebStatus.Taken, Message: tail == "" && method == HttpMethod.Put
                    ? "The website already has an invitation under that id."
                    : "Another player already answered this invitation: ask the host for a new link."),
                HttpStatusCode.NotFound => new WebReply(WebStatus.Expired,
                    Message: "This invitation link is not on the website (any more): the host may have withdrawn it. Ask the host for a new one."),
                HttpStatusCode.Gone => new WebReply(WebStatus.Expired,
                    Message: "This invitation link has expired (they last ten minutes): ask the host for a new one."),
                HttpStatusCode.Forbidden => new WebReply(WebStatus.Refused,
                    Message: "The website refused: the invitation was not made by this ASE."),
                >= HttpStatusCode.InternalServerError => new WebReply(WebStatus.Unreachable, RetryAfter: retry,
                    Message: $"The invitation website {Web.Host} is not working right now ({(int)response.StatusCode})."),
                _ => new WebReply(WebStatus.Invalid,
                    Message: $"The invitation website {Web.Host} did not understand ASE ({(int)response.StatusCode})."),
            };
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new WebReply(WebStatus.Unreachable,
                Message: $"The invitation website {Web.Host} could not be reached: {e.Message}");
        }
    }

    public void Dispose() => _http.Dispose();
}
