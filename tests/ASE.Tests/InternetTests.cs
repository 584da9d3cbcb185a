/*
 * Tests the netplay internet path against stub STUN and router servers on loopback: an invitation
 * code made and joined, STUN answers, NAT classification, port mapping by PCP, NAT-PMP and UPnP,
 * and the errors code parsing reports. Next polls a transport's event queue, throwing away events
 * of other types, until one of the wanted type comes. Tests that await several events must
 * therefore ask for them in the order they arrive.
 */
using System.Net;
using System.Net.Sockets;
using ASE.Netplay;
using ASE.Stubs;
using Xunit;

namespace ASE.Tests;

/// <summary>Invitation codes, STUN and the router's port, against the stub servers on loopback.</summary>
public class InternetTests
{
    private static readonly IPAddress Loop = IPAddress.Loopback;

    /// <summary>
    /// It polls every 10 ms for 1000 rounds, so it gives up after roughly ten seconds of delays.
    /// </summary>
    private static async Task<T> Next<T>(NetTransport transport) where T : NetEvent
    {
        for (var waited = 0; waited < 10000; waited += 10)
        {
            while (transport.TryGetEvent(out var e))
                if (e is T wanted) return wanted;
            await Task.Delay(10);
        }
        throw new TimeoutException($"no {typeof(T).Name}");
    }

    [Fact]
    public async Task GuestJoinsWithTheHostsInvitationCode()
    {
        // Two servers give two answers, and Classify needs two equal ones to say Easy; one answer
        // alone gives Unknown below.
        using var stun1 = new StunServer();
        using var stun2 = new StunServer();
        using var host = NetTransport.StartHost(0, "Host", Config.Version, 15, out _)!;
        using var guest = NetTransport.StartGuest("Guest", Config.Version, out _)!;

        // The host's side, as NetSession.CreateInvitation makes the code.
        host.QueryStun([new(Loop, stun1.Port), new(Loop, stun2.Port)]);
        var mapped = (await Next<StunResult>(host)).Answers.Select(a => a.Mapped).ToList();
        Assert.All(mapped, m => Assert.Equal(new IPEndPoint(Loop, host.Port), m));
        var nat = Nat.Classify(NetTransport.LocalAddresses(), mapped);
        Assert.Equal(NatKind.Easy, nat);
        var invitation = InviteCode.Create(nat, [mapped[0]]);
        // The host keeps the secret so that the guest's join carrying this code is recognised, and
        // WithCode is checked below.
        host.SetCode(invitation.Secret);

        // The guest's side, as NetSession.JoinWithCode takes it.
        var code = InviteCode.Parse(invitation.ToText(), out var error);
        Assert.Null(error);
        guest.Connect(code!.Candidates, code);
        var request = await Next<JoinRequest>(host);
        Assert.True(request.WithCode);
        // Neither side reports PeerConnected until the host accepts.
        host.Accept(request.Peer);
        Assert.Equal("Host", (await Next<PeerConnected>(guest)).Name);
        Assert.Equal("Guest", (await Next<PeerConnected>(host)).Name);
    }

    [Theory]
    [InlineData(Router.Modes.Pcp, PortMappingProtocol.Pcp)]
    [InlineData(Router.Modes.Pmp, PortMappingProtocol.NatPmp)]
    [InlineData(Router.Modes.Upnp, PortMappingProtocol.Upnp)]
    public async Task RouterForwardsThePortUntilReleased(Router.Modes mode, PortMappingProtocol protocol)
    {
        using var router = new Router(mode);
        using var game = new UdpClient(new IPEndPoint(Loop, 0));
        var port = ((IPEndPoint)game.Client.LocalEndPoint!).Port;
        // NetSession asks the router that NetplayRouter names.
        Config.ConfigOptions.RunninConfig.NetplayRouter = $"127.0.0.1:{router.Port}";
        var mapping = await NetSession.AskRouter(port);

        Assert.NotNull(mapping);
        Assert.Equal(protocol, mapping.Protocol);
        Assert.Equal(Loop, mapping.Router);
        // A UPnP mapping reports no external address, while PCP and NAT-PMP report the stub's
        // loopback address.
        Assert.Equal(mode == Router.Modes.Upnp ? null : Loop, mapping.ExternalAddress);
        // The stub lists exactly the one external port until Release removes it.
        Assert.Equal(new[] { mapping.ExternalPort }, router.Mapped());
        await mapping.Release();
        Assert.Empty(router.Mapped());
    }

    [Fact]
    public async Task RouterRefusesAPortAnotherClientMapped()
    {
        using var router = new Router(Router.Modes.Pcp);
        // Every protocol is aimed at the stub: PmpPort for PCP and NAT-PMP, SsdpTarget for UPnP
        // discovery.
        var options = new PortMapperOptions
        {
            Gateways = [Loop], PmpPort = router.Port, SsdpTarget = new(Loop, router.Port),
            AllowLoopback = true, SsdpWait = TimeSpan.FromMilliseconds(300)
        };
        var first = await PortMapping.Open(40001, _ => { }, options);
        var said = new List<string>();
        // A second client's mapping of the same port carries another PCP nonce.
        Assert.Null(await PortMapping.Open(40001, said.Add, options));
        Assert.Contains(said, s => s.Contains("refused the port by PCP: not authorised"));
        await first!.Release();
    }

    [Fact]
    public async Task AUpnpRenewalNobodyAnswersIsSaid()
    {
        // There is no using here, because the router is disposed halfway through.
        var router = new Router(Router.Modes.Upnp);
        var options = new PortMapperOptions
        {
            Gateways = [Loop], PmpPort = router.Port, SsdpTarget = new(Loop, router.Port),
            AllowLoopback = true, LifetimeSeconds = 60
        };
        var said = new List<string>();
        // The callback locks because renewals may report from another thread while the test reads
        // the list under the same lock.
        var mapping = await PortMapping.Open(40002, s => { lock (said) said.Add(s); }, options);
        Assert.NotNull(mapping);
        // the router goes away; the first renewal comes 30 s later
        router.Dispose();
        // 32 s leaves a 2 s margin after the 30 s renewal.
        await Task.Delay(TimeSpan.FromSeconds(32));
        lock (said) Assert.Contains(said, s => s.Contains("renewal was not answered"));
        await mapping.Release();
    }

    [Fact]
    public void NatAndReachAreReadFromTheAddresses()
    {
        IPEndPoint At(string a, int port) => new(IPAddress.Parse(a), port);
        var own = new[] { IPAddress.Parse("192.168.1.20") };
        // No answers give Unknown. An answer equal to an own address gives Open. One answer from
        // behind a private address gives Unknown. Two equal answers give Easy, and the same
        // address with ports 19850 and 40000 gives Symmetric.
        Assert.Equal(NatKind.Unknown, Nat.Classify(own, []));
        Assert.Equal(NatKind.Open, Nat.Classify([IPAddress.Parse("203.0.113.5")], [At("203.0.113.5", 19850)]));
        Assert.Equal(NatKind.Unknown, Nat.Classify(own, [At("203.0.113.5", 19850)]));
        Assert.Equal(NatKind.Easy, Nat.Classify(own, [At("203.0.113.5", 19850), At("203.0.113.5", 19850)]));
        Assert.Equal(NatKind.Symmetric, Nat.Classify(own, [At("203.0.113.5", 19850), At("203.0.113.5", 40000)]));

        var outside = IPAddress.Parse("203.0.113.5");
        Assert.Equal(MappingReach.Public, PortMapping.Reach(null, outside));
        Assert.Equal(MappingReach.Public, PortMapping.Reach(outside, outside));
        Assert.Equal(MappingReach.Public, PortMapping.Reach(outside, null));
        Assert.Equal(MappingReach.BehindAnotherNat, PortMapping.Reach(outside, IPAddress.Parse("198.51.100.7")));
        Assert.Equal(MappingReach.BehindAnotherNat, PortMapping.Reach(IPAddress.Parse("100.64.3.4"), null));
        Assert.Equal(MappingReach.BehindAnotherNat, PortMapping.Reach(IPAddress.Parse("10.0.0.138"), outside));
    }

    [Fact]
    public void CodesRoundTripAndSayWhatIsWrong()
    {
        var secret = Enumerable.Range(1, InviteCode.SecretSize).Select(i => (byte)i).ToArray();
        // One IPv4 and one IPv6 candidate check that both families round-trip.
        var candidates = new[] { new IPEndPoint(IPAddress.Parse("203.0.113.5"), 19850), new IPEndPoint(IPAddress.Parse("2001:db8::7"), 19851) };
        var invitation = new InviteCode(secret, NatKind.PortOpen, candidates).ToText();
        // Parsing accepts the code lower-cased and with every '0' typed as 'o'.
        var read = InviteCode.Parse(invitation.ToLowerInvariant().Replace('0', 'o'), out _)!;
        Assert.Equal(secret, read.Secret);
        Assert.Equal(NatKind.PortOpen, read.Nat);
        Assert.Equal(candidates, read.Candidates);

        // The answer code carries the invitation's tag, which equals TagOf of the secret.
        var answer = new AnswerCode(read.Tag, [new IPEndPoint(IPAddress.Parse("198.51.100.7"), 40000)]).ToText();
        var back = AnswerCode.Parse(answer, out _)!;
        Assert.Equal(InviteCode.TagOf(secret), back.Tag);
        Assert.Equal(new IPEndPoint(IPAddress.Parse("198.51.100.7"), 40000), back.Candidates.Single());

        // If the middle character is a '-' separator, the next character is taken, so a real code
        // character changes.
        var middle = invitation.Length / 2 + (invitation[invitation.Length / 2] == '-' ? 1 : 0);
        var changed = invitation[..middle] + (invitation[middle] == 'A' ? 'B' : 'A') + invitation[(middle + 1)..];
        // Changing one character is caught as a mistake, and each kind of code pasted in the wrong
        // place gets its own message.
        Assert.Null(InviteCode.Parse(changed, out var error));
        Assert.StartsWith("The code has a mistake in it", error);
        Assert.Null(InviteCode.Parse(answer, out error));
        Assert.StartsWith("That is an answer code", error);
        Assert.Null(AnswerCode.Parse(invitation, out error));
        Assert.StartsWith("That is your own invitation code", error);
        Assert.Null(InviteCode.Parse(" ", out error));
        Assert.Equal("Paste the code first.", error);
    }

    [Fact]
    public async Task StunServerTellsTheSenderItsAddress()
    {
        using var server = new StunServer();
        using var client = new UdpClient(new IPEndPoint(Loop, 0));
        var id = Enumerable.Range(0, Stun.TransactionIdSize).Select(i => (byte)(i * 7)).ToArray();
        var request = Stun.BindingRequest(id);
        // A binding request is not taken for a response.
        Assert.False(Stun.TryParseResponse(request, out _, out _));
        await client.SendAsync(request, new IPEndPoint(Loop, server.Port));
        var answer = (await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;

        // XOR-MAPPED-ADDRESS, the one read when both are there.
        Assert.True(Stun.TryParseResponse(answer, out var answerId, out var mapped));
        Assert.Equal(id, answerId);
        Assert.Equal(client.Client.LocalEndPoint, mapped);
        // The plain MAPPED-ADDRESS alone, as an RFC 3489 server answers: the XOR one (last, 12 bytes) cut off.
        var plain = answer[..^12];
        // The header's length, 24, drops to 12; only its low byte changes, since it is under 256.
        plain[3] -= 12;
        Assert.True(Stun.TryParseResponse(plain, out _, out mapped));
        Assert.Equal(client.Client.LocalEndPoint, mapped);
    }
}
