using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ASE.Netplay;

/// <summary>Which protocol the router opened the port with.</summary>
public enum PortMappingProtocol
{
    Pcp,
    NatPmp,
    Upnp
}

/// <summary>
/// Where a port opened on the router leads, and so whether its address is worth telling
/// a peer: a public one can be dialled from outside, one behind a second router cannot.
/// </summary>
public enum MappingReach
{
    Public,        // Worth telling: the port is a public address and port.
    BehindAnotherNat // serving a private network: a wrong address sent along is worse than none.
}

/// <summary>
/// A UDP port opened on the home router so that someone outside the house can reach this
/// computer on it: PCP on the default gateways (with NAT-PMP for a router that answers
/// PCP in NAT-PMP's version), then UPnP (SSDP discovery, then a SOAP <c>AddPortMapping</c>
/// to the router's own connection service). What comes back is the port the router
/// granted, and, where it said, its outside address (see <see cref="Reach"/>).
///
/// The mapping is renewed until it is released. Nothing checks afterwards that packets
/// sent to the port actually arrive.
/// </summary>
public sealed class PortMapping
{
    public const string Description = "ASE online play";

    private const byte PcpVersion = 2;
    private const byte PcpMap = 1;
    /// <summary>
    /// A MAP request is always 60 bytes, and a MAP answer must be at least that long.
    /// </summary>
    private const int PcpSize = 60;
    private const int UdpProtocol = 17;
    /// <summary>
    /// 262144 bytes (256 KiB) is the most that is read from any HTTP answer.
    /// </summary>
    private const int MaxDocument = 262144;

    private static readonly string[] SearchTargets =
    [
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
        "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];

    /// The connection services that are asked, in the order they are preferred.
    private static readonly string[] ConnectionServices =
    [
        "urn:schemas-upnp-org:service:WANIPConnection:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];

    private readonly PortMapperOptions _options;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _renewals = new();
    private int _released;

    // PCP and NAT-PMP state, so the mapping can be renewed and released.
    private readonly IPEndPoint? _gateway;
    private readonly byte[]? _nonce;      // PCP's, as the mapping opcode requires.
    private readonly IPAddress? _local;   // the source address the mapping is tied to.
    // UPnP state.
    private readonly UpnpService? _upnp;
    private readonly HttpClient? _http;

    private PortMapping(PortMappingProtocol protocol, int internalPort, int externalPort,
        IPAddress? external, IPAddress router, PortMapperOptions options, Action<string> log,
        IPEndPoint? gateway = null, byte[]? nonce = null, IPAddress? local = null,
        UpnpService? upnp = null, HttpClient? http = null, bool permanent = false)
    {
        Protocol = protocol;
        InternalPort = internalPort;
        ExternalPort = externalPort;
        ExternalAddress = external;
        Router = router;
        Permanent = permanent;
        _options = options;
        _log = log;
        _gateway = gateway;
        _nonce = nonce;
        _local = local;
        _upnp = upnp;
        _http = http;
    }

    public PortMappingProtocol Protocol { get; }
    public int InternalPort { get; }
    public int ExternalPort { get; private set; }

    /// The address the router says it forwards the port from, when it said: PCP's answer
    /// and NAT-PMP's external-address request carry it; a UPnP mapping leaves it unknown.
    public IPAddress? ExternalAddress { get; private set; }

    /// <summary>
    /// True when the router only took a permanent mapping (UPnP error 725): it stands
    /// until it is released rather than lapsing when renewals stop.
    /// </summary>
    public bool Permanent { get; }

    /// <summary>The router the port was asked of.</summary>
    public IPAddress Router { get; }

    public string ProtocolName => Protocol switch
    {
        PortMappingProtocol.Pcp => "PCP",
        PortMappingProtocol.NatPmp => "NAT-PMP",
        _ => "UPnP"
    };

    /// <summary>
    /// Asks a router to forward a UDP port to this computer, and keeps the mapping
    /// renewed until <see cref="Release"/>. Null when no router could be asked, or none
    /// opened the port: a port that cannot be opened is said so (by
    /// <paramref name="log"/>), never pretended.
    /// </summary>
    public static async Task<PortMapping?> Open(int internalPort, Action<string> log,
        PortMapperOptions? options = null, CancellationToken cancel = default)
    {
        options ??= PortMapperOptions.Default;
        log ??= _ => { };
        using var search = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The SSDP search starts before any gateway is asked, so its wait runs alongside the PCP
        // and NAT-PMP attempts instead of after them.
        var upnpSearch = FindUpnp(options, log, search.Token);   // SSDP listens while the gateway is asked
        PortMapping? mapping = null;
        // Gateways given in the options replace the interfaces' own.
        foreach (var gateway in options.Gateways ?? DefaultGateways())
        {
            // PCP uses the caller's token, not the search's, so cancelling the SSDP wait never
            // cuts short a gateway exchange.
            mapping = await OpenPcp(new IPEndPoint(gateway, options.PmpPort), internalPort, options, log, cancel)
                .ConfigureAwait(false);
            if (mapping is not null) break;
        }
        if (mapping is null)
        {
            foreach (var service in await upnpSearch.ConfigureAwait(false))
            {
                mapping = await OpenUpnp(service, internalPort, options, log, cancel).ConfigureAwait(false);
                if (mapping is not null) break;
            }
        }
        else
        {
            search.Cancel();   // the router is there: do not wait out a silent network's SSDP wait
            try { await upnpSearch.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        if (mapping is null)
        {
            log("no router opened the port (none answered UPnP, NAT-PMP or PCP, or they refused)");
            return null;
        }
        // A mapping that opened after the caller gave up is removed rather than left on the
        // router.
        if (cancel.IsCancellationRequested)
        {
            // Release the mapping even when the caller's cancellation won the race.
            await mapping.Release().ConfigureAwait(false);
            return null;
        }

        log($"the router ({mapping.Router}, {mapping.ProtocolName}) forwards UDP port {mapping.ExternalPort} to port {mapping.InternalPort} of this computer"
            + (mapping.ExternalAddress is null ? "" : $"; its outside address is {mapping.ExternalAddress}")
            + (mapping.Permanent ? " (it only takes permanent mappings: removed when the session ends)" : ""));
        return mapping;
    }

    /// <summary>Removes the mapping again and stops renewing it.</summary>
    public async Task Release()
    {
        // Only the first call sends the removal and disposes the client. Later calls only cancel
        // renewals again, so calling Release twice is harmless.
        if (Interlocked.Exchange(ref _released, 1) != 0)
        {
            _renewals.Cancel();
            return;
        }
        // Renewals are cancelled before the removal goes out, so a renewal waiting on its timer
        // does not re-add a mapping that is being removed.
        _renewals.Cancel();
        try
        {
            if (Protocol != PortMappingProtocol.Upnp)
            {
                // A PCP or NAT-PMP mapping is removed by asking for it again with lifetime 0;
                // PCP's with the same nonce and source address as the mapping asked for.
                if (Protocol == PortMappingProtocol.Pcp && _gateway is not null && _nonce is not null && _local is not null)
                    await PcpRequest(_gateway, _local, _nonce, InternalPort, ExternalPort, null, 0, default).ConfigureAwait(false);
                else if (Protocol == PortMappingProtocol.NatPmp && _gateway is not null)
                    await PmpMap(_gateway, InternalPort, ExternalPort, 0, default).ConfigureAwait(false);
            }
            else if (_upnp is not null && _http is not null)
            {
                // Release takes no token, so this fixed bound is what keeps a silent router from
                // holding it up.
                using var soap = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                await Soap(_http, _upnp, "DeletePortMapping", [("NewRemoteHost", ""),
                        ("NewExternalPort", ExternalPort.ToString()), ("NewProtocol", "UDP")], soap.Token)
                    .ConfigureAwait(false);
                _log($"router: removed the UDP port mapping (external {ExternalPort})");
            }
        }
        catch (Exception ex) when (ex is SocketException or HttpRequestException or IOException or OperationCanceledException)
        {
            _log($"router: the mapping's removal was not confirmed ({ex.GetType().Name})");
        }
        finally { _http?.Dispose(); }
    }

    private void KeepRenewing(int grantedSeconds)
    {
        // Zero or less means the router granted no lifetime, or the mapping is permanent, so there
        // is nothing to renew.
        if (grantedSeconds <= 0) return;
        // Half the granted lifetime, but no more often than MinRenewal so a small grant
        // does not hammer the router.
        var every = TimeSpan.FromSeconds(grantedSeconds / 2.0);
        if (every < _options.MinRenewal) every = _options.MinRenewal;
        var token = _renewals.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The first renewal waits one full interval, because the mapping was granted
                    // just now.
                    await Task.Delay(every, token).ConfigureAwait(false);
                    if (Protocol != PortMappingProtocol.Upnp && _gateway is not null)
                    {
                        var response = Protocol == PortMappingProtocol.Pcp && _nonce is not null && _local is not null
                            ? await PcpRequest(_gateway, _local, _nonce, InternalPort, ExternalPort, null,
                                _options.LifetimeSeconds, token).ConfigureAwait(false)
                            : await PmpMap(_gateway, InternalPort, ExternalPort, _options.LifetimeSeconds, token)
                                .ConfigureAwait(false);
                        if (response is null) _log($"{ProtocolName}: the mapping's renewal was not answered; it gets out of date");
                    }
                    else if (_upnp is not null && _http is not null)
                    {
                        using var soap = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                        try
                        {
                            // A UPnP mapping is always built with its local address, so _local is
                            // set on this path.
                            var result = await AddUpnpMapping(_http, _upnp, _local!, InternalPort, ExternalPort,
                                    _options.LifetimeSeconds, soap.Token).ConfigureAwait(false);
                            if (!result.Ok) _log($"UPnP: the mapping's renewal was refused (error {result.ErrorCode})");
                        }
                        catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !token.IsCancellationRequested)
                        {
                            _log($"UPnP: the mapping's renewal was not answered ({ex.GetType().Name}); it gets out of date");
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            // Release() disposes the client; whatever ends a renewal ends renewing, and says why.
            catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
            {
                _log($"router: renewing the mapping failed ({ex.GetType().Name})");
            }
        }, token);
    }

    // ------------------------------------------------------------------ reachability

    /// <summary>
    /// What a mapping on this router is good for: when the router's outside address is
    /// public and agrees with the public address STUN saw, a peer at the router's address
    /// reaches this computer and the mapping is worth offering; otherwise it serves a
    /// private network. An unknown router address defers to the STUN reading.
    /// </summary>
    public static MappingReach Reach(IPAddress? routerExternal, IPAddress? stunPublic)
    {
        if (routerExternal is null) return MappingReach.Public;   // unknown: defer to the STUN reading
        if (IsPrivateOrShared(routerExternal)) return MappingReach.BehindAnotherNat;   // a router behind a router
        // Both addresses are normalised first, so an IPv4-mapped IPv6 reading compares equal to
        // the plain IPv4 one.
        if (stunPublic is not null && !Normal(routerExternal).Equals(Normal(stunPublic)))
            return MappingReach.BehindAnotherNat;   // the outside world had a different address for us
        return MappingReach.Public;
    }

    /// <summary>
    /// True for an IPv4 address that is not one anyone outside the house could dial: the
    /// private ranges (10/8, 172.16/12, 192.168/16), carrier-grade NAT (100.64/10),
    /// loopback, 0/8 and link-local (169.254/16).
    /// </summary>
    public static bool IsPrivateOrShared(IPAddress address)
    {
        // Normal lets an IPv4-mapped IPv6 address be judged by its IPv4 bytes. Any other IPv6
        // address is never counted as private here.
        var b = Normal(address).GetAddressBytes();
        if (b.Length != 4) return false;   // not an IPv4 address
        // The mask 0xF0 == 16 takes second bytes 16 to 31 (172.16/12). The mask 0xC0 == 0x40 takes
        // 64 to 127 (100.64/10).
        return b[0] == 10 || b[0] == 127 || b[0] == 0
            || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && (b[1] & 0xC0) == 0x40);
    }

    private static IPAddress Normal(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;

    // ------------------------------------------------------------------ discovery

    /// <summary>
    /// Only a router on the local network is worth asking: an answer from elsewhere is
    /// not taken as a router's.
    /// </summary>
    private static bool OnLocalNetwork(IPAddress address, PortMapperOptions options)
    {
        address = Normal(address);
        // Loopback counts as local only when the options allow it.
        if (IPAddress.IsLoopback(address)) return options.AllowLoopback;
        // Only IPv4 routers are asked, whether by PCP, NAT-PMP or UPnP.
        return address.AddressFamily == AddressFamily.InterNetwork
            && IsPrivateOrShared(address)
            && !address.Equals(IPAddress.Any);
    }

    /// <summary>The IPv4 gateways of the network interfaces that are up.</summary>
    private static List<IPAddress> DefaultGateways()
    {
        var gateways = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var g in nic.GetIPProperties().GatewayAddresses)
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork
                        && !g.Address.Equals(IPAddress.Any) && !gateways.Contains(g.Address))
                        gateways.Add(g.Address);
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException) { }
        return gateways;
    }

    /// <summary>The local address the route to <paramref name="router"/> leaves from: a connected UDP socket names it, sending nothing.</summary>
    private static IPAddress LocalAddressFor(IPAddress router)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a UDP socket only picks the route and the source address; no datagram goes
        // out.
        socket.Connect(new IPEndPoint(router, 9));
        return ((IPEndPoint)socket.LocalEndPoint!).Address;
    }

    // ------------------------------------------------------------------ PCP and NAT-PMP

    /// <summary>
    /// PCP on a gateway; a router that answers in NAT-PMP's version (it speaks NAT-PMP and
    /// not PCP) is asked again by NAT-PMP.
    /// </summary>
    private static async Task<PortMapping?> OpenPcp(IPEndPoint gateway, int internalPort, PortMapperOptions options,
        Action<string> log, CancellationToken cancel)
    {
        if (!OnLocalNetwork(gateway.Address, options)) return null;
        IPAddress local;
        try { local = LocalAddressFor(gateway.Address); }
        catch (SocketException) { return null; }

        // The same nonce must accompany every renewal and the release, which is why the mapping
        // keeps it.
        var nonce = RandomNumberGenerator.GetBytes(12);
        byte[]? reply;
        try
        {
            // The external port suggested is the internal one. The router may grant a different
            // one, which is then read back.
            reply = await PcpRequest(gateway, local, nonce, internalPort, internalPort, null,
                options.LifetimeSeconds, cancel, acceptPmp: true).ConfigureAwait(false);
        }
        catch (SocketException) { return null; }   // a host that cannot be reached (an unroutable address): a router there simply is not answering
        if (reply is null) return null;
        // A version-0 answer is a NAT-PMP router refusing PCP's version.
        if (reply[0] == 0) return await OpenNatPmp(gateway, internalPort, options, log, cancel).ConfigureAwait(false);
        // The PCP response carries its result code at byte 3 and its lifetime at byte 4.
        var result = reply[3];
        if (result != 0)
        {
            log($"the router ({gateway.Address}) refused the port by PCP: {PcpResult(result)}");
            return null;   // PCP answered with a refusal
        }
        // The 32-bit lifetime is clamped: 0xFFFFFFFF seconds becomes int.MaxValue.
        var lifetime = (int)Math.Min(int.MaxValue, U32(reply, 4));
        var external = U16(reply, 42);
        var ip = Normal(new IPAddress(reply.AsSpan(44, 16)));
        var mapping = new PortMapping(PortMappingProtocol.Pcp, internalPort, external,
            ip.Equals(IPAddress.Any) ? null : ip, gateway.Address, options, log, gateway, nonce, local);
        mapping.KeepRenewing(lifetime);
        return mapping;
    }

    /// <summary>
    /// PCP's MAP request, 60 bytes: version 2, opcode MAP 1, the lifetime, the source
    /// address (IPv6-mapped), then the 12-byte nonce, protocol, internal port, suggested
    /// external port and suggested external address. The answer must be a MAP response
    /// for the same nonce, protocol and port; with <paramref name="acceptPmp"/> a NAT-PMP
    /// "unsupported version" answer is taken too.
    /// </summary>
    private static async Task<byte[]?> PcpRequest(IPEndPoint gateway, IPAddress local, byte[] nonce, int internalPort,
        int suggestedPort, IPAddress? suggestedAddress, int lifetime, CancellationToken cancel, bool acceptPmp = false)
    {
        // Layout: 0 version, 1 opcode, 2–3 reserved, 4 lifetime, 8 client address (16 bytes), 24
        // nonce (12), 36 protocol, 37–39 reserved, 40 internal port, 42 external port, 44 external
        // address (16).
        var request = new byte[PcpSize];
        request[0] = PcpVersion;
        request[1] = PcpMap;
        PutU32(request, 4, (uint)lifetime);
        // PCP carries IPv4 addresses in their IPv4-mapped IPv6 form, hence MapToIPv6 here and at
        // byte 44.
        local.MapToIPv6().GetAddressBytes().CopyTo(request, 8);
        nonce.CopyTo(request, 24);
        request[36] = UdpProtocol;
        PutU16(request, 40, internalPort);
        PutU16(request, 42, suggestedPort);
        (suggestedAddress ?? IPAddress.Any).MapToIPv6().GetAddressBytes().CopyTo(request, 44);
        // A response sets the top bit of the opcode (0x81). Matching the nonce, protocol and port
        // keeps a stray or stale reply from being taken as this one.
        return await Exchange(gateway, request, cancel, r =>
            (acceptPmp && r.Length >= 4 && r[0] == 0 && U16(r, 2) == 1)
            || (r.Length >= PcpSize && r[0] == PcpVersion && r[1] == (PcpMap | 0x80)
                && r.AsSpan(24, 12).SequenceEqual(nonce) && r[36] == UdpProtocol && U16(r, 40) == internalPort)).ConfigureAwait(false);
    }

    /// <summary>
    /// The NAT-PMP mapping: a MAP for UDP (opcode 1) on the internal port, the lifetime
    /// asked for, then the router's external address (opcode 0).
    /// </summary>
    private static async Task<PortMapping?> OpenNatPmp(IPEndPoint gateway, int internalPort, PortMapperOptions options,
        Action<string> log, CancellationToken cancel)
    {
        byte[]? reply;
        byte[]? addressReply;
        try
        {
            reply = await PmpMap(gateway, internalPort, internalPort, options.LifetimeSeconds, cancel)
                .ConfigureAwait(false);
            if (reply is null) return null;
            // A non-zero NAT-PMP result code, at bytes 2–3, is a refusal.
            if (U16(reply, 2) != 0)
            {
                log($"the router ({gateway.Address}) refused the port by NAT-PMP: {PmpResult(U16(reply, 2))}");
                return null;
            }
            // The address request is two zero bytes (version 0, opcode 0). Its answer has opcode
            // 0x80, with the address at bytes 8–11.
            addressReply = await Exchange(gateway, [0, 0], cancel,
                r => r.Length >= 12 && r[0] == 0 && r[1] == 0x80).ConfigureAwait(false);
        }
        catch (SocketException) { return null; }
        // A failed or refused address request still leaves the mapping usable; only its outside
        // address stays unknown.
        var external = addressReply is not null && U16(addressReply, 2) == 0 ? new IPAddress(addressReply.AsSpan(8, 4)) : null;
        // The NAT-PMP answer gives the granted external port at byte 10 and the lifetime at byte
        // 12.
        var mapping = new PortMapping(PortMappingProtocol.NatPmp, internalPort, U16(reply, 10),
            external is null || external.Equals(IPAddress.Any) ? null : external, gateway.Address,
            options, log, gateway);
        mapping.KeepRenewing((int)Math.Min(int.MaxValue, U32(reply, 12)));
        return mapping;
    }

    private static Task<byte[]?> PmpMap(IPEndPoint gateway, int internalPort, int suggestedPort, int lifetime,
        CancellationToken cancel)
    {
        // Request layout: 0 version 0, 1 opcode 1 (UDP), 2–3 reserved, 4 internal port, 6
        // suggested external port, 8 lifetime. Lifetime 0 removes the mapping.
        var request = new byte[12];
        request[1] = 1;
        PutU16(request, 4, internalPort);
        PutU16(request, 6, suggestedPort);
        PutU32(request, 8, (uint)lifetime);
        // The answer is opcode 0x81, and its internal port, at byte 8, must match the request's.
        return Exchange(gateway, request, cancel,
            r => r.Length >= 16 && r[0] == 0 && r[1] == 0x81 && U16(r, 8) == internalPort);
    }

    /// <summary>
    /// One request over UDP with doubling timeouts (250 ms, 500 ms, 1 s, then give up);
    /// datagrams that do not answer it are skipped until the current timeout runs out.
    /// </summary>
    private static async Task<byte[]?> Exchange(IPEndPoint to, byte[] request, CancellationToken cancel,
        Func<byte[], bool> fits)
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Connect(to);
        // 1100 bytes holds the largest PCP message.
        var buffer = new byte[1100];
        foreach (var wait in new[] { 250, 500, 1000 })
        {
            // The request is sent again each round, so the three rounds wait 1.75 s in all.
            await s.SendAsync(request, SocketFlags.None, cancel).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(wait);
            try
            {
                int n;
                byte[] r;
                do
                {
                    n = await s.ReceiveAsync(buffer, SocketFlags.None, timeout.Token).ConfigureAwait(false);
                    // A datagram that does not fit does not restart the timer; the round still
                    // ends at its own deadline.
                    r = buffer[..n];
                }
                while (!fits(r));
                return r;
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
        }
        return null;
    }

    private static string PcpResult(int code) => code switch
    {
        1 => "unsupported version",
        2 => "not authorised (the router does not let programs open ports)",
        3 => "malformed request",
        4 => "unsupported opcode",
        7 => "network failure",
        8 => "no resources",
        9 => "unsupported protocol",
        10 => "user quota exceeded",
        11 => "cannot provide an outside address",
        12 => "address mismatch",
        _ => $"error {code}"
    };

    private static string PmpResult(int code) => code switch
    {
        1 => "unsupported version",
        2 => "not authorised (the router does not let programs open ports)",
        3 => "network failure",
        4 => "out of resources",
        5 => "unsupported opcode",
        _ => $"error {code}"
    };

    // ------------------------------------------------------------------ UPnP discovery and description

    private sealed record UpnpService(Uri Control, string ServiceType, IPAddress Router);

    /// <summary>
    /// The port-mapping services of the first local UPnP device that answers SSDP with a
    /// usable description; the search is sent twice within the wait. Devices whose
    /// description is elsewhere or unusable are skipped.
    /// </summary>
    private static async Task<List<UpnpService>> FindUpnp(PortMapperOptions options, Action<string> log,
        CancellationToken cancel)
    {
        var services = new List<UpnpService>();
        var seen = new HashSet<string>();
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            s.Bind(new IPEndPoint(IPAddress.Any, 0));
            // A TTL of 2 keeps the multicast search near the local network.
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
        }
        catch (SocketException) { return services; }   // no multicast route at all: SSDP cannot find the router here

        var deadline = DateTime.UtcNow + options.SsdpWait;
        // A lost first search is sent once more after 600 ms, if the wait is longer than that.
        var resendAt = DateTime.UtcNow + TimeSpan.FromMilliseconds(600);
        var resent = false;
        var buffer = new byte[2048];
        void Search()
        {
            foreach (var st in SearchTargets)
            {
                var request = "M-SEARCH * HTTP/1.1\r\n"
                    + $"HOST: {options.SsdpTarget}\r\n"
                    + "MAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n";
                try { s.SendTo(Encoding.ASCII.GetBytes(request), options.SsdpTarget); }
                catch (SocketException) { }
            }
        }

        Search();
        using var http = NewHttpClient();
        // The search stops at the first device whose description yields a service, or at the
        // deadline.
        while (services.Count == 0)
        {
            var time = DateTime.UtcNow;
            if (time >= deadline || cancel.IsCancellationRequested) break;
            if (!resent && time >= resendAt)
            {
                Search();
                resent = true;
            }
            // Before the resend, a receive waits no later than the resend time. After it, the
            // receive waits until the deadline.
            var step = resent ? deadline : (resendAt < deadline ? resendAt : deadline);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(step - time);
            SocketReceiveFromResult result;
            try { result = await s.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { continue; }
            catch (SocketException) { continue; }

            var from = (IPEndPoint)result.RemoteEndPoint;
            var location = SsdpLocation(Encoding.ASCII.GetString(buffer, 0, result.ReceivedBytes));
            // Each LOCATION is asked for at most once, however many search targets a device
            // answers.
            if (location is null || !seen.Add(location) || !OnLocalNetwork(from.Address, options)) continue;
            // The description has to be on the answering device's own address: one that
            // names somewhere else is not asked.
            if (!Uri.TryCreate(location, UriKind.Absolute, out var locationUri) || locationUri.Scheme != Uri.UriSchemeHttp
                || !IPAddress.TryParse(locationUri.Host, out var locationHost) || !Normal(locationHost).Equals(Normal(from.Address)))
            {
                log($"a UPnP device at {from.Address} gave its description at {location}, which is not on its own address: ignored");
                continue;
            }
            try
            {
                using var timeoutHttp = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeoutHttp.CancelAfter(TimeSpan.FromSeconds(3));
                var xml = await GetLimited(http, locationUri, timeoutHttp.Token).ConfigureAwait(false);
                // The answering address becomes the router that every control URL in the
                // description is checked against.
                services.AddRange(ParseDescription(xml, locationUri, Normal(from.Address)));
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or XmlException or InvalidOperationException)
            {
                if (!cancel.IsCancellationRequested)
                    log($"the UPnP device at {from.Address} did not give a usable description");
            }
        }
        return services;
    }

    /// <summary>
    /// LOCATION out of an SSDP response, whose header names are case-insensitive; null
    /// when there is none.
    /// </summary>
    private static string? SsdpLocation(string text)
    {
        // Anything not beginning with an HTTP status line, such as a request, has no LOCATION to
        // take.
        if (!text.StartsWith("HTTP/1.", StringComparison.OrdinalIgnoreCase)) return null;
        foreach (var line in text.Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            // A line with no header name, such as the status line, is skipped.
            if (colon <= 0) continue;
            if (!line[..colon].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase)) continue;
            return line[(colon + 1)..].Trim();
        }
        return null;
    }

    /// <summary>The connection services a description offers, on known connection-service URNs only, in preference order.</summary>
    private static List<UpnpService> ParseDescription(string xml, Uri location, IPAddress router)
    {
        var document = SafeXml(xml);
        var services = new List<UpnpService>();
        // URLBase is read only as a direct child of the root. Without it, relative control URLs
        // resolve against the description's own location.
        var baseText = document.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
        var baseUri = Uri.TryCreate(baseText, UriKind.Absolute, out var given) ? given : location;
        foreach (var service in document.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            var type = service.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value.Trim();
            var control = service.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value.Trim();
            if (type is null || string.IsNullOrEmpty(control) || !ConnectionServices.Contains(type)) continue;
            // A relative controlURL is resolved against the base; an absolute one stands on its
            // own.
            if (!Uri.TryCreate(baseUri, control, out var uri) || uri.Scheme != Uri.UriSchemeHttp) continue;
            // The control URL has to be on the router's own address, compared as an
            // address, or the request would be aimed somewhere else.
            if (!IPAddress.TryParse(uri.Host, out var host) || !Normal(host).Equals(router)) continue;
            services.Add(new UpnpService(uri, type, router));
        }
        // OrderBy is stable, so services of the same type keep the order the description gave
        // them.
        return services.OrderBy(f => Array.IndexOf(ConnectionServices, f.ServiceType)).ToList();
    }

    // ------------------------------------------------------------------ UPnP mapping

    /// <summary>
    /// AddPortMapping for the configured lease; when the router answers 725 (only
    /// permanent leases), a permanent mapping is asked for instead and the mapping is
    /// marked as one (<see cref="Permanent"/>).
    /// </summary>
    private static async Task<PortMapping?> OpenUpnp(UpnpService service, int internalPort,
        PortMapperOptions options, Action<string> log, CancellationToken cancel)
    {
        var http = NewHttpClient();
        IPAddress local;
        try { local = LocalAddressFor(service.Router); }
        catch (SocketException) { http.Dispose(); return null; }

        try
        {
            // Lease 0 asks for a permanent mapping. It is only reached after the router answered
            // 725 to the configured lease.
            foreach (var lease in new[] { options.LifetimeSeconds, 0 })
            {
                using var soap = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                soap.CancelAfter(TimeSpan.FromSeconds(3));
                var result = await AddUpnpMapping(http, service, local, internalPort, internalPort, lease, soap.Token)
                    .ConfigureAwait(false);
                // A refused attempt may still have taken effect: when the port's mapping
                // is already ours, it is kept.
                if (!result.Ok && !await IsUpnpMappingOurs(http, service, local, internalPort, internalPort, cancel).ConfigureAwait(false))
                {
                    if (result.ErrorCode == 725 && lease != 0)   // 725 ONLY_PERMANENT_LEASE_SUPPORTED
                    {
                        log("the router only takes permanent mappings: asking for one with the same description");
                        continue;
                    }
                    log($"the router refused to forward UDP port {internalPort} ({service.ServiceType}, {service.Control}): {result.Error}");
                    http.Dispose();
                    return null;
                }
                var mapping = new PortMapping(PortMappingProtocol.Upnp, internalPort, internalPort, null, service.Router,
                    options, log, http: http, local: local, upnp: service, permanent: lease == 0);
                // The router grants no lifetime in UPnP, so half the lease is passed on and halved
                // again. For example, a 3600 s lease gives 1800 and a renewal every 900 s, unless
                // MinRenewal is longer.
                if (lease != 0) mapping.KeepRenewing(Math.Max(60, lease / 2));
                return mapping;
            }
        }
        catch (Exception ex) when (ex is SocketException or HttpRequestException or IOException or OperationCanceledException
                                   && !cancel.IsCancellationRequested)
        {
            // A control URL that refuses or does not answer: the next service gets its turn.
            log($"the router did not answer at {service.Control} ({ex.GetType().Name})");
        }
        // Reached only from the catch, since every other path through the loop returns.
        http.Dispose();
        return null;
    }

    /// <summary>True only when the port's current mapping is ours: same internal client and port, answered without a SOAP fault.</summary>
    private static async Task<bool> IsUpnpMappingOurs(HttpClient http, UpnpService service, IPAddress local,
        int internalPort, int externalPort, CancellationToken cancel)
    {
        // An empty NewRemoteHost names the mapping for any remote host, the same as AddPortMapping
        // and DeletePortMapping use.
        var entry = await Soap(http, service, "GetSpecificPortMappingEntry", [("NewRemoteHost", ""),
                ("NewExternalPort", externalPort.ToString()), ("NewProtocol", "UDP")], cancel).ConfigureAwait(false);
        // The internal port is compared as the text the router sent back.
        return entry.Ok && entry.Value("NewInternalPort") == internalPort.ToString()
            && IPAddress.TryParse(entry.Value("NewInternalClient"), out var client) && Normal(client).Equals(Normal(local));
    }

    private static Task<SoapResult> AddUpnpMapping(HttpClient http, UpnpService service, IPAddress local,
        int internalPort, int externalPort, int lease, CancellationToken cancel) =>
        Soap(http, service, "AddPortMapping", [("NewRemoteHost", ""), ("NewExternalPort", externalPort.ToString()),
            ("NewProtocol", "UDP"), ("NewInternalPort", internalPort.ToString()),
            ("NewInternalClient", local.ToString()), ("NewEnabled", "1"), ("NewPortMappingDescription", Description),
            ("NewLeaseDuration", lease.ToString())], cancel);

    private sealed record SoapResult(bool Ok, XDocument? Body, int ErrorCode, string? Error)
    {
        /// <summary>The text of the first element named <paramref name="name"/>, on any namespace, anywhere in the answer.</summary>
        public string? Value(string name) => Body?.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
    }

    private static async Task<SoapResult> Soap(HttpClient http, UpnpService service, string action,
        (string Name, string Value)[] args, CancellationToken cancel)
    {
        var body = new StringBuilder();
        body.Append("<?xml version=\"1.0\"?>\r\n");
        body.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
        body.Append($"<u:{action} xmlns:u=\"{service.ServiceType}\">");
        // Only the values are escaped. Argument names and the action go in as they are, so they
        // must be plain element names.
        foreach (var (name, value) in args) body.Append($"<{name}>{SecurityElement.Escape(value)}</{name}>");
        body.Append($"</u:{action}></s:Body></s:Envelope>\r\n");

        using var request = new HttpRequestMessage(HttpMethod.Post, service.Control)
        {
            Content = new StringContent(body.ToString(), Encoding.UTF8)
        };
        // Content-Type and SOAPAction as UPnP control asks for; no 100-continue, and the
        // connection is closed after the answer.
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=\"utf-8\"");
        // The quoted value is added without validation so that it is sent exactly as written.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{service.ServiceType}#{action}\"");
        request.Headers.ExpectContinue = false;
        request.Headers.ConnectionClose = true;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // This bound sits inside the client's own 5 s timeout, so it is the one that normally
        // fires.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
            .ConfigureAwait(false);
        var text = await ReadLimited(response, timeout.Token).ConfigureAwait(false);
        XDocument? document = null;
        // A body that is not XML is tolerated; success rests on the HTTP status alone.
        try { document = SafeXml(text); } catch (XmlException) { }
        if (response.IsSuccessStatusCode) return new SoapResult(true, document, 0, null);

        // With no errorCode the code stays 0, and the error names the HTTP status instead.
        int.TryParse(document?.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorCode")?.Value.Trim(), out var code);
        var message = document?.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value.Trim();
        return new SoapResult(false, document, code,
            code == 0 ? $"HTTP {(int)response.StatusCode}" : $"error {code}{(string.IsNullOrEmpty(message) ? "" : $" ({message})")}");
    }

    /// <summary>The HTTP client the mapping's SOAP talks over: no proxies, no redirects, short timeouts.</summary>
    private static HttpClient NewHttpClient() => new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(2),
        PooledConnectionLifetime = TimeSpan.FromSeconds(10)
    }) { Timeout = TimeSpan.FromSeconds(5) };

    private static async Task<string> GetLimited(HttpClient http, Uri uri, CancellationToken cancel)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await ReadLimited(response, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// An answer bigger than <see cref="MaxDocument"/> bytes is refused, before it is read
    /// when its length is announced, otherwise as soon as it grows past the bound.
    /// </summary>
    private static async Task<string> ReadLimited(HttpResponseMessage response, CancellationToken cancel)
    {
        // An announced length over the bound is refused before any of the body is read.
        if (response.Content.Headers.ContentLength is > MaxDocument)
            throw new HttpRequestException("The router's answer is too large.");
        using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
        {
            memory.Write(buffer, 0, n);
            if (memory.Length > MaxDocument)
                throw new HttpRequestException("The router's answer is too large.");
        }
        // GetBuffer avoids a copy; only the first Length bytes are decoded, always as UTF-8.
        return Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
    }

    /// <summary>
    /// XML from the network: DTDs ignored, size bounded; the resolver is off, so nothing
    /// fetches anything.
    /// </summary>
    private static XDocument SafeXml(string xml)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersInDocument = 512 * 1024
        };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// All of PCP's and NAT-PMP's fields are big-endian; these helpers read and write them in that
    /// order.
    /// </summary>
    private static int U16(byte[] b, int at) => (b[at] << 8) | b[at + 1];
    private static uint U32(byte[] b, int at) => ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];
    private static void PutU16(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }
    private static void PutU32(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }
}
