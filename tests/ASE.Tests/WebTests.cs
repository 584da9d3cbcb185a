/*
 * Tests invitation links end to end: two WebMailbox clients talk to a stub WebSite whose clock
 * reads a test field, so expiry can be checked without waiting. The host publishes an offer under
 * a fresh WebCode, and the guest works from a copy rebuilt by parsing that code's link. The guest
 * reads the offer, answers it and reports a result, and each step is checked for Ok, Pending,
 * Taken, Refused, Expired or Unreachable. Further tests cover WebCode parsing and sealing, and
 * LinkScheme registration in temporary XDG directories, which runs in a non-parallel collection
 * because environment variables belong to the whole process.
 */
using ASE.Netplay;
using ASE.Stubs;
using Xunit;

namespace ASE.Tests;

/// <summary>Invitation links: WebMailbox against the stub website, WebCode, and the ase: link type.</summary>
public class WebTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own stub site, which
    /// Dispose shuts down.
    /// </summary>
    private readonly WebSite _site = new();
    /// <summary>
    /// The site's clock, which tests move forward to reach expiry.
    /// </summary>
    private DateTime _now = DateTime.UtcNow;

    /// <summary>
    /// The lambda reads the field on each call, so later changes to _now are seen by the site.
    /// </summary>
    public WebTests() => _site.Now = () => _now;

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// The version string "1.2.3" is what a guest later reads back as HostVersion.
    /// </summary>
    private WebMailbox Mailbox() => new(_site.Address, "1.2.3", null);

    /// <summary>The guest's own view of a link: same id and secret, not the host's key.</summary>
    private static WebCode GuestSide(WebCode host)
    {
        // The base URI is arbitrary: only the id and secret carried by the link survive the round
        // trip.
        Assert.True(WebCode.TryParse(host.Link(new Uri("http://x/")), out var guest, out _));
        return guest!;
    }

    [Fact]
    public async Task AnInvitationAndItsAnswerCrossTheSite()
    {
        using var host = Mailbox();
        using var guest = Mailbox();
        var code = WebCode.Create();
        var link = GuestSide(code);
        var ct = CancellationToken.None;

        Assert.True((await host.PublishOffer(code, "the offer", ct)).Ok);
        // Before any answer arrives, WaitAnswer returns Pending with a positive RetryAfter instead
        // of blocking.
        var waiting = await host.WaitAnswer(code, ct);
        Assert.Equal(WebStatus.Pending, waiting.Status);
        Assert.True(waiting.RetryAfter > TimeSpan.Zero);

        var read = await guest.ReadOffer(link, ct);
        // HostVersion comes from the host mailbox's version string, not the guest's.
        Assert.Equal((WebStatus.Ok, "the offer", "1.2.3"), (read.Status, read.Text, read.HostVersion));
        Assert.True((await guest.PostAnswer(link, "the answer", ct)).Ok);
        var answer = await host.WaitAnswer(code, ct);
        Assert.Equal((WebStatus.Ok, "the answer"), (answer.Status, answer.Text));
        Assert.True((await guest.PostResult(link, true, "punch", NatKind.Easy, NatKind.Symmetric, ct)).Ok);
        // The site records the result with the code's id, the method and the NAT kinds.
        Assert.Contains(_site.Results, r => r.Contains(code.Id) && r.Contains("punch") && r.Contains("Symmetric"));

        // One answer each: the link is used up for anybody else.
        var second = await guest.PostAnswer(link, "another answer", ct);
        // A second answer on the same link is refused as Taken and comes with a message.
        Assert.Equal(WebStatus.Taken, second.Status);
        Assert.False(string.IsNullOrEmpty(second.Message));
        // Once answered, the offer can no longer be read either.
        Assert.Equal(WebStatus.Taken, (await guest.ReadOffer(link, ct)).Status);
    }

    [Fact]
    public async Task OnlyTheHostsKeyWaitsOrWithdrawsAndATakenIdIsRefused()
    {
        using var mailbox = Mailbox();
        var code = WebCode.Create();
        var ct = CancellationToken.None;
        Assert.True((await mailbox.PublishOffer(code, "offer", ct)).Ok);
        var other = GuestSide(code);

        // The id is already in use, so publishing under it again from a guest-side code is Taken.
        Assert.Equal(WebStatus.Taken, (await mailbox.PublishOffer(other, "someone else's", ct)).Status);
        // The guest-side code lacks the host's key, so it can neither wait nor withdraw, yet it
        // can still read the offer.
        Assert.Equal(WebStatus.Refused, (await mailbox.WaitAnswer(other, ct)).Status);
        var refused = await mailbox.WithdrawOffer(other, ct);
        Assert.Equal(WebStatus.Refused, refused.Status);
        Assert.False(string.IsNullOrEmpty(refused.Message));
        Assert.Equal("offer", (await mailbox.ReadOffer(other, ct)).Text);

        // Withdrawn by its host, the link stops working.
        Assert.True((await mailbox.WithdrawOffer(code, ct)).Ok);
        var gone = await mailbox.ReadOffer(other, ct);
        // A withdrawn offer reads as Expired, with a message.
        Assert.Equal(WebStatus.Expired, gone.Status);
        Assert.False(string.IsNullOrEmpty(gone.Message));
    }

    [Fact]
    public async Task ALinkStopsWorkingAfterTenMinutes()
    {
        using var mailbox = Mailbox();
        var code = WebCode.Create();
        var ct = CancellationToken.None;
        Assert.True((await mailbox.PublishOffer(code, "offer", ct)).Ok);
        // At nine minutes the offer is still readable; one more minute, ten in all, makes both
        // waiting and answering Expired.
        _now += TimeSpan.FromMinutes(9);
        Assert.True((await mailbox.ReadOffer(GuestSide(code), ct)).Ok);
        _now += TimeSpan.FromMinutes(1);
        Assert.Equal(WebStatus.Expired, (await mailbox.WaitAnswer(code, ct)).Status);
        Assert.Equal(WebStatus.Expired, (await mailbox.PostAnswer(GuestSide(code), "late", ct)).Status);
    }

    [Fact]
    public async Task ASiteThatIsDownIsUnreachable()
    {
        // The port is kept so that, once the site is disposed, a mailbox can aim at the now-closed
        // address.
        var port = _site.Address.Port;
        _site.Dispose();
        using var mailbox = new WebMailbox(new Uri($"http://127.0.0.1:{port}/"), "1.2.3", null);
        var reply = await mailbox.ReadOffer(WebCode.Create(), CancellationToken.None);
        Assert.Equal(WebStatus.Unreachable, reply.Status);
        // The Unreachable message names the host that could not be reached.
        Assert.Contains("127.0.0.1", reply.Message);
    }

    [Fact]
    public void LinksAndTypedCodesParse()
    {
        var code = WebCode.Create();
        var link = code.Link(new Uri("https://example.org/some/page"));
        // Link keeps the base's scheme and host but replaces its path with /j/.
        Assert.StartsWith("https://example.org/j/", link);

        // A link, an ase: link from the invitation page, and the code typed with misreadings.
        var typed = code.ToText().ToLowerInvariant().Replace('0', 'o').Replace('1', 'l').Replace("-", " - ");
        foreach (var text in new[] { link, "ase:" + link, "  " + typed + " " })
        {
            Assert.True(WebCode.TryParse(text, out var parsed, out var error), text);
            Assert.Null(error);
            Assert.Equal((code.Id, code.Secret), (parsed!.Id, parsed.Secret));
        }

        // Cutting the link at # drops the secret, and the error says so.
        Assert.False(WebCode.TryParse(link[..link.IndexOf('#')], out _, out var noSecret));
        Assert.Contains("after the #", noSecret);
        // Removes one character of the id after /j/, so the link is no longer recognised as an
        // invitation.
        Assert.False(WebCode.TryParse(link.Remove(link.IndexOf("/j/") + 4, 1), out _, out var short1));
        Assert.Contains("not an ASE invitation", short1);
        // Dropping the last character shortens the secret, which is reported like a missing one.
        Assert.False(WebCode.TryParse(link[..^1], out _, out var short2));
        Assert.Contains("after the #", short2);
        // A typed code a letter short is not a link: it is left to the invitation code's parser.
        Assert.False(WebCode.TryParse(code.ToText()[1..], out _, out var notLink));
        Assert.Null(notLink);
    }

    /// <summary>
    /// A sealed blob opens only for a code with the same id and secret and the same purpose string.
    /// </summary>
    [Fact]
    public void ABlobOpensOnlyUnderItsOwnCodeAndPurpose()
    {
        var code = WebCode.Create();
        var blob = code.Seal("offer", "the offer");
        Assert.Equal("the offer", code.Open("offer", blob));
        Assert.Equal("the offer", GuestSide(code).Open("offer", blob));
        Assert.Null(WebCode.Create().Open("offer", blob));
        Assert.Null(code.Open("answer", blob));
        // Replacing the blob's last four characters makes Open fail and return null.
        Assert.Null(code.Open("offer", blob[..^4] + "AAA="));
    }
}

/// <summary>
/// Tests in this collection never run in parallel, since they change process-wide XDG variables.
/// </summary>
[CollectionDefinition(nameof(LinkSchemeTests), DisableParallelization = true)]
public class LinkSchemeCollection;

/// <summary>The ase: link type in a temporary home (the variables are the process's: restored after).</summary>
[Collection(nameof(LinkSchemeTests))]
public class LinkSchemeTests
{
    [Fact]
    public void RegisterAndUnregisterTheFreedesktopWay()
    {
        // On platforms where LinkScheme is unsupported, the test passes without doing anything.
        if (!LinkScheme.Supported)
            return;
        var home = Directory.CreateTempSubdirectory("ase-links-").FullName;
        // Original values, which may be null, are saved so the finally block can restore them.
        var saved = new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" }.ToDictionary(v => v, Environment.GetEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            var mimeApps = Path.Combine(home, "config", "mimeapps.list");
            var desktop = Path.Combine(home, "data", "applications", "ase-invitation-links.desktop");
            Directory.CreateDirectory(Path.GetDirectoryName(mimeApps)!);
            // A pre-existing file with other associations checks that Register prepends its own
            // entry and that Unregister restores the file exactly.
            File.WriteAllLines(mimeApps, ["[Added Associations]", "x-scheme-handler/ase=old.desktop;",
                "[Default Applications]", "text/plain=editor.desktop;", "x-scheme-handler/ase=other.desktop;"]);
            Assert.False(LinkScheme.IsRegistered);

            Assert.True(LinkScheme.Register(out var error), error);
            Assert.True(LinkScheme.IsRegistered);
            var entry = File.ReadAllLines(desktop);
            Assert.Contains("MimeType=x-scheme-handler/ase;", entry);
            // The Exec line holds the launcher signature with backslashes doubled, and the
            // signature ends with the %u URL placeholder.
            Assert.Contains("Exec=" + LinkScheme.LauncherSignature.Replace("\\", "\\\\"), entry);
            Assert.EndsWith(" %u", LinkScheme.LauncherSignature);
            // The new handler comes first in Default Applications, and other.desktop stays after
            // it.
            Assert.Contains("x-scheme-handler/ase=ase-invitation-links.desktop;other.desktop;", File.ReadAllLines(mimeApps));

            Assert.True(LinkScheme.Unregister(out error), error);
            Assert.False(LinkScheme.IsRegistered);
            Assert.False(File.Exists(desktop));
            // Unregister restores every original line, and the Added Associations section is never
            // touched.
            Assert.Equal(["[Added Associations]", "x-scheme-handler/ase=old.desktop;", "[Default Applications]",
                "text/plain=editor.desktop;", "x-scheme-handler/ase=other.desktop;"], File.ReadAllLines(mimeApps));

            // In a home with no mimeapps.list at all, the section is made.
            File.Delete(mimeApps);
            Assert.True(LinkScheme.Register(out error), error);
            // With no mimeapps.list at all, Register writes just the Default Applications section
            // with its one entry.
            Assert.Equal(["[Default Applications]", "x-scheme-handler/ase=ase-invitation-links.desktop;"], File.ReadAllLines(mimeApps));
            Assert.True(LinkScheme.IsRegistered);
        }
        finally
        {
            // Setting a variable to null removes it, so variables that were unset before are unset
            // again.
            foreach (var (name, value) in saved)
                Environment.SetEnvironmentVariable(name, value);
            // The temporary home is deleted recursively, desktop entry and all.
            Directory.Delete(home, true);
        }
    }
}
