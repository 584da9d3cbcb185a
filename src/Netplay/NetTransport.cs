using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace ASE.Netplay;

/// <summary>
/// The one place online network play touches the network. In host mode it binds
/// the port guests reach and answers discovery queries and Hellos; in guest mode
/// it finds hosts on the local network and joins one, by a found host, a typed
/// address or an invitation code.
/// </summary>
public sealed class NetTransport : IDisposable
{
    public const int DefaultPort = 19850;
    /// <summary>The first message type byte of session traffic; lower types are
    /// the transport's own control messages.</summary>
    public const byte FirstSessionMessage = NetWire.FirstSessionMessage;

    private const long HelloInterval = 500;
    private const long ConnectTimeout = 10000;
    private const long CodeConnectTimeout = 300000;
    private const long CodeHelloSlowAfter = 20000;
    private const long CodeHelloSlowInterval = 2000;
    private const long StunTimeout = 3000;
    private const long StunFirstRetry = 250;
    private const int StunTries = 4;
    private const long StunKeepAliveInterval = 20000;
    private const long PunchInterval = 200;
    private const long JoinTimeout = 10000;
    private const long SilenceTimeout = 10000;
    private const long QueryInterval = 1000;
    private const long PeersRefresh = 250;
    private const long NetworksRefresh = 10000;
    private const int SocketBuffer = 1 << 20;

    public bool IsHost { get; }

    /// <summary>The UDP port this socket is bound to.</summary>
    public int Port { get; }
    public int PortV6 { get; }
    public bool HasIPv6 => _v6 != null;

    // Everything the rest of the program reads or changes is handed across as this:
    // commands (connect, accept, send, let go) in one direction, events the other
    private readonly ConcurrentQueue<Action> _commands = new();
    // events out
    private readonly ConcurrentQueue<NetEvent> _events = new();
    // peer (connection id → peer)
    private readonly Dictionary<uint, NetPeer> _peers = new();
    // buffers, used on the loop's thread only
    private readonly NetPeer.Received _received = new();
    private readonly byte[] _rx = new byte[2048];
    private readonly byte[] _plain = new byte[2048];
    private readonly byte[] _tx = new byte[2048];

    private readonly Socket _v4;
    private readonly Socket? _v6;
    // a loopback socket that wakes the loop when a command is posted
    private readonly Socket? _wake;
    private int _wakePending;

    private readonly Thread _thread;
    private volatile bool _stop;

    // when the peer list is next published
    private long _nextPeersRefresh;

    // host state
    private string _name;
    private readonly string _aseVersion;
    private readonly CookieJar _cookies;
    private int _maxGuests;
    // The invitation code's secret in force, or null.
    private byte[]? _codeSecret;
    // its 4-byte tag, which is all that travels
    private byte[]? _codeTag;

    // STUN state
    private List<StunQuery>? _stun;
    private long _stunDeadline;
    private IPEndPoint? _stunKeepAlive;
    private long _nextKeepAlive;

    // punching state
    private IPEndPoint[]? _punchTargets;
    private long _punchUntil;
    private long _nextPunch;

    // guest state
    private Attempt? _attempt;

    // discovery state
    private int _discoveryPort;
    private long _nextQuery;
    private string _game = "";
    private bool _accepting = true;
    // Match Queries to replies: only a nonce this machine really sent counts
    private readonly Queue<ulong> _queryNonces = new();
    // this machine's networks (address, mask), refreshed now and then
    private List<(byte[] Address, byte[] Mask)> _localNetworks = new();
    private long _networksAt = -NetworksRefresh;

    // endpoints already noted in the log, so each is reported once
    private readonly HashSet<IPEndPoint> _noted = new();

    private NetTransport(bool isHost, Socket v4, Socket? v6, Socket? wake,
                         string name, string aseVersion, int maxGuests)
    {
        IsHost = isHost;
        _v4 = v4;
        _v6 = v6;
        _wake = wake;
        _name = name ?? "";
        _aseVersion = aseVersion ?? "";
        _maxGuests = maxGuests;

        // Read back from the bound socket, so port 0 yields the port the system chose.
        Port = ((IPEndPoint)v4.LocalEndPoint!).Port;
        PortV6 = v6 != null ? ((IPEndPoint)v6.LocalEndPoint!).Port : 0;
        if (isHost) _cookies = new CookieJar();

        // A background thread, so it does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = "ASE netplay" };
        _thread.Start();
    }

    /// <summary>
    /// Host mode: bind the port guests reach, for IPv4 and, where the system has
    /// it, on a separate IPv6 socket.
    /// </summary>
    public static NetTransport? StartHost(int port, string name, string aseVersion,
                                          int maxGuests, out string? error)
    {
        error = null;
        Socket? v4 = null, v6 = null, wake = null;
        try { v4 = OpenSocket(AddressFamily.InterNetwork, port, exclusive: true); }
        catch (SocketException ex)
        {
            error = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"UDP port {port} is already in use (another ASE hosting a game, or another program). Choose another port."
                : $"UDP port {port} could not be opened: {ex.Message}";
            return null;
        }
        try { v6 = Socket.OSSupportsIPv6 ? OpenSocket(AddressFamily.InterNetworkV6, port, exclusive: true) : null; }
        catch (SocketException) { v6 = null; }   // v4 alone is fine
        wake = OpenWakeSocket();
        return new NetTransport(isHost: true, v4, v6, wake, name, aseVersion, maxGuests);
    }

    /// <summary>
    /// Guest mode: an ephemeral port for discovery and the direct connect — or,
    /// given one, that port, since a player behind a router with the port
    /// forwarded is reachable only there. If it cannot be had, any port will do.
    /// </summary>
    public static NetTransport? StartGuest(string name, string aseVersion,
                                           out string? error, int port = 0)
    {
        error = null;
        Socket v4;
        Socket? v6 = null;
        try
        {
            v4 = OpenGuestSocket(AddressFamily.InterNetwork, port);
            v4.EnableBroadcast = true;   // 255.255.255.255 and the subnet broadcast
        }
        catch (SocketException ex) { error = "The network could not be opened: " + ex.Message; return null; }
        try { v6 = Socket.OSSupportsIPv6 ? OpenGuestSocket(AddressFamily.InterNetworkV6, port) : null; }
        catch (SocketException) { v6 = null; }
        return new NetTransport(isHost: false, v4, v6, OpenWakeSocket(), name, aseVersion, 0);
    }

    /// <summary>
    /// A guest's socket, on the given port when it can be had, otherwise on any
    /// free port.
    /// </summary>
    private static Socket OpenGuestSocket(AddressFamily family, int port)
    {
        if (port != 0)
            try { return OpenSocket(family, port, exclusive: true); }
            catch (SocketException) { }   // busy, or family not available on this stack
        return OpenSocket(family, 0, exclusive: false);
    }

    private static Socket OpenSocket(AddressFamily family, int port, bool exclusive)
    {
        var s = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // IPv6Only lets the IPv4 and IPv6 sockets hold the same port number side by side.
            if (family == AddressFamily.InterNetworkV6) s.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
            if (exclusive && OperatingSystem.IsWindows()) s.ExclusiveAddressUse = true;   // no silent takeover
            if (OperatingSystem.IsWindows())
                s.IOControl(-1744830452, new byte[4], null);   // SIO_UDP_CONNRESET off
            s.ReceiveBufferSize = SocketBuffer;
            s.SendBufferSize = SocketBuffer;
            // Non-blocking: Drain relies on an empty socket throwing.
            s.Blocking = false;
            s.Bind(new IPEndPoint(family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, port));
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>A loopback socket for waking the loop: one byte in sets the loop free.</summary>
    private static Socket? OpenWakeSocket()
    {
        try
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            s.Blocking = false;
            return s;
        }
        catch (SocketException) { return null; }   // wake-less: the loop then polls every 5 ms
    }

    /// <summary>The next event, in order, or false when there are none.</summary>
    public bool TryGetEvent(out NetEvent e) => _events.TryDequeue(out e!);

    /// <summary>
    /// Hook: a complete session message from a connected peer, handled on the
    /// network thread. When it returns true the message is not queued as an event.
    /// </summary>
    public Func<uint, byte[], bool>? MessageHook { get; set; }

    /// <summary>
    /// Hook: an unreliable datagram from a connected peer. When it returns true
    /// the datagram is not queued as an event.
    /// </summary>
    public Func<uint, byte, byte[], bool>? DatagramHook { get; set; }

    // a snapshot of the peers, refreshed by the network thread
    public IReadOnlyList<PeerInfo> Peers => _peerInfo;
    private volatile PeerInfo[] _peerInfo = Array.Empty<PeerInfo>();

    /// <summary>Host: change the name announced for next time someone asks.</summary>
    public void SetName(string name) => Post(() => _name = name ?? "");
    /// <summary>Host: the game being linked, for the lobby listing.</summary>
    public void SetGame(string title) => Post(() => _game = title ?? "");
    /// <summary>Host: whether guests are being let in at all (the listing shows it).</summary>
    public void SetAccepting(bool accepting) => Post(() => _accepting = accepting);

    /// <summary>Guest: keep asking the local network who is linking, until stopped.</summary>
    public void StartDiscovery(int port) => Post(() => { _discoveryPort = port; _nextQuery = 0; });
    public void StopDiscovery() => Post(() => _discoveryPort = 0);

    /// <summary>
    /// Guest: join a game. Every candidate endpoint is sent a Hello, and the first
    /// to answer wins. With an invitation code the host is asked by the code's tag,
    /// and the code's secret goes into the keys.
    /// </summary>
    public void Connect(IReadOnlyList<IPEndPoint> candidates, InviteCode? code = null) =>
        Post(() => BeginAttempt(candidates, code));

    /// <summary>Host: the invitation code's secret, or null for none. A guest
    /// that gives its tag is let in with the code.</summary>
    public void SetCode(byte[]? secret) => Post(() => { _codeSecret = secret?.ToArray(); _codeTag = secret == null ? null : InviteCode.TagOf(secret); });

    /// <summary>
    /// Ask which address THIS socket shows the world. The binding has to come
    /// from the same socket, so asking is done by it and the outcome appears as a
    /// StunResult. Any previous query is abandoned.
    /// </summary>
    public void QueryStun(IReadOnlyList<IPEndPoint> servers) => Post(() =>
    {
        var now = Now();
        _stun = servers.Select(s => new StunQuery { Server = s, Id = RandomNumberGenerator.GetBytes(12), NextSend = now }).ToList();
        _stunDeadline = now + StunTimeout;
    });

    /// <summary>
    /// Keep the way the world reaches this socket open: a binding request to the
    /// given server every so often keeps the router's mapping alive.
    /// </summary>
    public void KeepMappingAlive(IPEndPoint server) => Post(() => { _stunKeepAlive = server; _nextKeepAlive = Now() + StunKeepAliveInterval; });

    /// <summary>
    /// Start sending punch packets to the targets for a while, so the routers
    /// between the two sides let the other side's packets through.
    /// </summary>
    public void Punch(IReadOnlyList<IPEndPoint> targets, long durationMs = 30000) => Post(() =>
    {
        _punchTargets = targets.Where(t => t.AddressFamily == AddressFamily.InterNetwork || _v6 != null).ToArray();
        _punchUntil = Now() + durationMs;
        _nextPunch = 0;
    });

    /// <summary>Host: let a player who asked to join in.</summary>
    public void Accept(uint peer) => Post(() =>
    {
        // Only a peer awaiting a decision can be accepted. An Accept arriving after that peer
        // timed out or closed does nothing.
        if (_peers.TryGetValue(peer, out var p) && p.State == NetPeer.States.AwaitingDecision)
            AcceptPeer(p);
    });

    /// <summary>Host: turn a player away. They are sent a last packet rather than
    /// left to wait out the timeout.</summary>
    public void Reject(uint peer, string reason = "") => Post(() =>
    {
        if (_peers.TryGetValue(peer, out var p) && p.State != NetPeer.States.Closed)
        {
            p.SendMessage(Message(NetWire.MsgReject, reason));
            // Flushed before Close, so the Reject leaves while the peer can still send.
            Flush(p);
            p.Close(NetWire.CloseRejected, reason);
        }
    });

    /// <summary>Send a complete session message to one peer.</summary>
    public void SendMessage(uint peer, byte[] message)
    {
        // Checked on the caller's thread, so a bad message throws at the call instead of vanishing
        // on the loop.
        if (message == null || message.Length == 0 || message[0] < FirstSessionMessage
            || message.Length > NetWire.MaxMessage)
            throw new ArgumentException("Not a session message.", nameof(message));
        // The array is read when the loop runs the command, not at this call.
        Post(() => { if (_peers.TryGetValue(peer, out var p) && p.State == NetPeer.States.Connected) p.SendMessage(message); });
    }

    /// <summary>Send an unreliable datagram to one peer.</summary>
    public void SendDatagram(uint peer, byte channel, byte[] data)
        => Post(() => { if (_peers.TryGetValue(peer, out var p) && p.State == NetPeer.States.Connected) p.SendDatagram(channel, data); });

    /// <summary>Close the link to one peer.</summary>
    public void Disconnect(uint peer) => Post(() =>
    {
        if (_peers.TryGetValue(peer, out var p)) CloseLocally(p, NetWire.CloseNormal, "disconnected");
    });

    /// <summary>
    /// Tell everyone there is no game any more and let go of the port. Calling it
    /// twice, or having never hosted, is harmless.
    /// </summary>
    public void Dispose()
    {
        if (_stop) return;
        Post(() =>
        {
            foreach (var p in _peers.Values)
                CloseLocally(p, IsHost ? NetWire.CloseHostEnded : NetWire.CloseNormal,
                             IsHost ? "the host ended the game" : "disconnected");
            foreach (var p in _peers.Values) Flush(p);   // best effort
            // Set inside the command, so the loop exits right after the flush.
            _stop = true;
        });
        // From the loop's own thread, for example inside a hook, joining would never return.
        // Otherwise the wait is at most 500 ms.
        if (Thread.CurrentThread != _thread) _thread.Join(500);
        // Covers a join that timed out before the command ran. The socket calls then throw
        // ObjectDisposedException, which ends Run.
        _stop = true;   // in case the loop did not get to the command
        _v4.Dispose();
        _v6?.Dispose();
        _wake?.Dispose();
    }

    /// <summary>
    /// Give a command to the loop, and wake it so it is dealt with now rather
    /// than at the next timeout.
    /// </summary>
    private void Post(Action command)
    {
        if (_stop) return;
        _commands.Enqueue(command);
        // Only the first Post since the last drain sends a wake byte; later ones see the flag
        // already at 1 and skip the send. The commands they queue are still run by the RunCommands
        // that follows the drain in the same pass.
        if (_wake != null && Interlocked.Exchange(ref _wakePending, 1) == 0)
            try { _wake.SendTo([1], _wake.LocalEndPoint!); } catch (Exception) { }
    }

    // the whole of the network code
    private void Run()
    {
        var readable = new List<Socket>(3);
        // error reporting throttle, so a bad spot in the network does not spam the console
        long lastError = long.MinValue;
        while (!_stop)
        {
            try
            {
                // Select trims the list down to the readable sockets, so it has to be refilled on
                // every pass.
                readable.Clear();
                readable.Add(_v4);
                if (_v6 != null) readable.Add(_v6);
                if (_wake != null) readable.Add(_wake);
                // Actively talking needs the connection watched, which is the
                // timeout that ends this wait; otherwise only commands, datagrams
                // and stops need to wake. Without a wake socket the loop checks
                // commands only at each Select's return, hence the short timeout.
                var active = _peers.Count > 0 || _attempt != null || _discoveryPort != 0;
                // Select takes microseconds: 5 ms without a wake socket, 10 ms while active, 100
                // ms when idle.
                var wait = _wake == null ? 5000 : active ? 10_000 : 100_000;
                Socket.Select(readable, null, null, wait);
                if (_stop) break;
                foreach (var sock in readable)
                {
                    if (sock == _wake) DrainWake();
                    else Drain(sock);
                }
                RunCommands();
                Tick(Now());
            }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                // a socket dying under us, e.g. an interface going; the next Select wait fails
                // immediately in that case, so throttle
                var now = Now();
                // At most one error line per second.
                if (now - lastError > 1000) { _events.Enqueue(new NetLog("Network error: " + ex.Message, true, false)); lastError = now; }
            }
        }
        // Peers and keys are disposed on the loop thread, after it stops.
        foreach (var p in _peers.Values) p.Dispose();
        _peers.Clear();
        _attempt?.Keys.Dispose();
        _attempt = null;
    }

    /// <summary>Empty the wake socket and allow the next wake-up.</summary>
    private void DrainWake()
    {
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        // At most 64 reads per pass. The flag normally keeps no more than one byte in flight, so
        // the cap only bounds the loop.
        try { for (int i = 0; i < 64 && _wake!.Poll(0, SelectMode.SelectRead); i++) _wake.ReceiveFrom(_rx, ref any); }
        catch (SocketException) { }
        // Cleared only after the socket is emptied. A wake byte sent from here on stays queued and
        // wakes the next Select. A command posted while the flag was still 1 is picked up by the
        // RunCommands just after.
        Volatile.Write(ref _wakePending, 0);
    }

    /// <summary>Read every datagram waiting on the socket and hand each on; a
    /// socket error (none left, or one reported back) ends the drain.</summary>
    private void Drain(Socket socket)
    {
        EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
        try
        {
            while (true)
            {
                // The socket is non-blocking, so an empty socket throws here, and that exception
                // is what ends the loop.
                var length = socket.ReceiveFrom(_rx, ref from);
                // _rx is overwritten by the next datagram, so a handler that keeps any bytes from
                // this span must copy them, as OnRetry and OnHello do.
                Dispatch(_rx.AsSpan(0, length), (IPEndPoint)from, socket);
            }
        }
        catch (SocketException) { }
    }

    private void RunCommands()
    {
        while (_commands.TryDequeue(out var c)) c();
    }

    // everything read off a socket; anything else on it is not ASE and is
    // dropped
    /// <summary>One arrived datagram.</summary>
    private void Dispatch(ReadOnlySpan<byte> data, IPEndPoint from, Socket socket)
    {
        var now = Now();

        // a protected packet of an established connection
        if (data.Length >= NetWire.ProtectedHeader + NetWire.TagSize && data[0] == NetWire.Protected)
        {
            var connectionId = BinaryPrimitives.ReadUInt32BigEndian(data[1..]);
            if (_peers.TryGetValue(connectionId, out var peer) && peer.State != NetPeer.States.Closed)
                ReceiveProtected(peer, data, from, socket, now);
            return;
        }

        // a STUN response
        if (Stun.IsStun(data)) { OnStun(data, from); return; }

        // ClearPacket writes the 4-byte magic, then the version, then the type. So data[4] is the
        // version and data[5] is the type.
        if (data.Length < NetWire.ClearHeader || !data[..4].SequenceEqual(NetWire.Magic)) return;
        // The version is not checked here. Only a Hello is refused for it, and an Announce reports
        // it.
        var version = data[4];
        var r = new WireReader(data[NetWire.ClearHeader..]);
        switch (data[5])
        {
            case NetWire.Query when IsHost && data.Length >= NetWire.QuerySize:
                OnQuery(ref r, from, socket); break;
            case NetWire.Announce when !IsHost && _discoveryPort != 0:
                OnAnnounce(ref r, version, from); break;
            // Guests pad every Hello to MaxDatagram (see SendHello), so any other length is
            // dropped unread.
            case NetWire.Hello when IsHost && data.Length == NetWire.MaxDatagram:
                OnHello(ref r, version, from, socket, now); break;
            case NetWire.Retry when _attempt != null: OnRetry(ref r, from); break;
            case NetWire.Welcome when _attempt != null: OnWelcome(ref r, from, socket, now); break;
            case NetWire.Refuse when _attempt != null: OnRefuse(ref r, version); break;
            case NetWire.Punch when !IsHost && data.Length == NetWire.PunchSize: OnPunch(ref r, from); break;
        }
    }

    // Everything that waits for time: STUN, punching, the connect attempt,
    // discovery and the peers' timers.
    private void Tick(long now)
    {
        TickStun(now);
        TickPunch(now);
        if (_attempt != null)
        {
            // The timeout was fixed when the attempt began: 300 s with a code, which the
            // five-minute text assumes, otherwise 10 s.
            if (now - _attempt.StartedAt > _attempt.Timeout)
            {
                var tried = string.Join(", ", _attempt.Candidates.Select(c => c.ToString()));
                FailAttempt(_attempt.CodeTag != null
                    ? $"No answer from the host in five minutes ({tried}). If the host is on a "
                      + "phone's connection, or its router lets nothing in, it has to paste your answer "
                      + "code while you are still trying."
                    : $"No answer from {tried}. Check the address and the port, and that the host's "
                      + "firewall or router lets UDP through on that port.",
                    noAnswer: true);
            }
            else if (now >= _attempt.NextHello)
            {
                // every candidate gets a Hello, and the first one to answer wins
                for (int i = 0; i < _attempt.Candidates.Length; i++) SendHello(i);
                // With a code, Hellos slow from every 500 ms to every 2 s after 20 s. With 3
                // candidates that is about 120 Hellos in the first 20 s, then 3 every 2 s until
                // the five minutes are up.
                var awaitingTheHost = _attempt.CodeTag != null && now - _attempt.StartedAt > CodeHelloSlowAfter;
                _attempt.NextHello = now + (awaitingTheHost ? CodeHelloSlowInterval : HelloInterval);
            }
        }
        if (_discoveryPort != 0 && now >= _nextQuery) { SendQueries(); _nextQuery = now + QueryInterval; }
        // time out silent peers, send what is due, and drop finished ones
        List<NetPeer>? dead = null;
        foreach (var p in _peers.Values)
        {
            if (p.State != NetPeer.States.Closed)
            {
                // A host closes a Joining peer that sent no JOIN within 10 s, even if it keeps
                // sending packets.
                if (IsHost && p.State == NetPeer.States.Joining && now - p.CreatedAt > JoinTimeout)
                    p.Close(NetWire.CloseProtocolError, "no JOIN");
                else if (now - p.LastHeard > SilenceTimeout)
                {
                    // The text assumes SilenceTimeout is 10 s.
                    Report(p, p.State, "no answer for 10 seconds: the connection was lost");
                    p.Close(NetWire.CloseNormal, "timed out");
                }
            }
            // Closed peers are flushed too, so their close goes out. A peer is removed only once
            // Finished.
            Flush(p);
            if (p.Finished) (dead ??= new()).Add(p);
        }
        if (dead != null)
        {
            // Removed after the foreach, because changing a Dictionary while enumerating it
            // throws.
            foreach (var p in dead) { _peers.Remove(p.LocalId); p.Dispose(); }
            // Forces a publish this tick, so the snapshot drops the removed peers at once.
            _nextPeersRefresh = now;
        }
        if (now >= _nextPeersRefresh) { PublishPeers(); _nextPeersRefresh = now + PeersRefresh; }
    }

    private void Flush(NetPeer p) => p.Flush(Now(), _plain, _tx, SendRaw);

    /// <summary>
    /// Publish a snapshot of the peers for the rest of the program.
    /// </summary>
    private void PublishPeers()
    {
        var list = new List<PeerInfo>(_peers.Count);
        foreach (var p in _peers.Values)
        {
            if (p.State == NetPeer.States.Closed) continue;
            var state = p.State switch
            {
                NetPeer.States.AwaitingDecision => PeerStates.AwaitingDecision,
                NetPeer.States.Connected => PeerStates.Connected,
                _ => PeerStates.Joining
            };
            list.Add(new PeerInfo(p.LocalId, p.Name, p.AseVersion, p.Address, state,
                p.Rtt.HasSample ? p.Rtt.Srtt : -1, p.Retransmissions, p.BytesIn, p.BytesOut, p.WithCode));
        }
        // A new array each time and a volatile swap, so a reader on another thread sees one whole
        // list, old or new.
        _peerInfo = list.ToArray();
    }

    // Guest: discovery

    /// <summary>
    /// Ask the local networks who is hosting: broadcast to 255.255.255.255, to
    /// loopback and to each IPv4 network's own broadcast address.
    /// </summary>
    private void SendQueries()
    {
        // The last four nonces are kept. At one query a second, an Announce answering a query
        // older than about four seconds is ignored.
        var nonce = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        _queryNonces.Enqueue(nonce);
        while (_queryNonces.Count > 4) _queryNonces.Dequeue();   // on the loop's own thread

        var q = ClearPacket(stackalloc byte[NetWire.QuerySize], NetWire.Query);
        q.U64(nonce);
        q.PadTo(NetWire.QuerySize);

        // A set, so a network broadcast that equals one already listed is sent once.
        var targets = new HashSet<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };   // 255.255.255.255, 127.0.0.1
        foreach (var (address, mask) in LocalNetworks(Now()))
        {
            if (address.Length != 4) continue;
            var bcast = new byte[4];
            for (int i = 0; i < 4; i++) bcast[i] = (byte)(address[i] | ~mask[i]);
            targets.Add(new IPAddress(bcast));
        }
        foreach (var t in targets) SendRaw(_v4, q.Written, new IPEndPoint(t, _discoveryPort));
    }

    /// <summary>Host: answer "who is hosting a link".</summary>
    private void OnQuery(ref WireReader r, IPEndPoint from, Socket socket)
    {
        var nonce = r.U64();
        // Only senders on a local network get an answer.
        if (!r.Ok || !IsLocal(from.Address)) return;    // local networks only

        // The host counts itself: with _maxGuests 3 and 2 guests connected, linked is 3, the
        // maximum is 4, and a new guest would be let in (3 <= 3).
        var linked = 1 + _peers.Values.Count(p => p.State == NetPeer.States.Connected);
        // The Announce is written into a QuerySize buffer, so it is never larger than the Query it
        // answers. The name, version and game have to fit in it together.
        var a = ClearPacket(stackalloc byte[NetWire.QuerySize], NetWire.Announce);
        a.U64(nonce);
        a.Str(_name);
        a.Str(_aseVersion);
        a.Str(_game);
        a.U8((byte)Math.Min(linked, 255));
        a.U8((byte)Math.Min(_maxGuests + 1, 255));
        a.U8(_accepting && linked <= _maxGuests ? (byte)1 : (byte)0);   // whether a new guest would be let in
        SendRaw(socket, a.Written, from);
    }

    /// <summary>Guest: a host answered a query this machine sent.</summary>
    private void OnAnnounce(ref WireReader r, byte version, IPEndPoint from)
    {
        var nonce = r.U64();
        var name = r.Str();
        var aseVersion = r.Str();
        var game = r.Str();
        var linked = r.U8();
        var maximumGuests = r.U8();
        var acceptsGuests = r.U8() != 0;
        // Only an answer to one of the last four nonces counts.
        if (!r.Ok || !_queryNonces.Contains(nonce)) return;

        // A host on another protocol version is still reported, flagged as incompatible.
        _events.Enqueue(new HostFound(from, name, aseVersion, game, linked, maximumGuests, acceptsGuests, version == NetWire.ProtocolVersion));
    }

    /// <summary>Is this address the same network this one is on (or this machine
    /// itself)?</summary>
    private bool IsLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal) return true;
        var bytes = address.GetAddressBytes();
        if (bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254) return true;

        foreach (var (subnet, mask) in LocalNetworks(Now()))
        {
            // Byte lengths differ between IPv4 (4) and IPv6 (16), so families never cross.
            if (subnet.Length != bytes.Length) continue;
            bool same = true;
            for (int i = 0; i < bytes.Length && same; i++)
                same = (bytes[i] & mask[i]) == (subnet[i] & mask[i]);
            if (same) return true;
        }
        return false;
    }

    /// <summary>(subnet, mask) for each of this machine's addresses, refreshed
    /// lazily: network cards do not appear and vanish every frame.</summary>
    private List<(byte[] Address, byte[] Mask)> LocalNetworks(long now)
    {
        // Cached for 10 s. _networksAt starts at -NetworksRefresh, so the first call always reads
        // the interfaces.
        if (now - _networksAt < NetworksRefresh) return _localNetworks;
        var list = new List<(byte[], byte[])>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = ua.Address.GetAddressBytes();
                    int prefix = ua.PrefixLength;
                    // /0 and full-length prefixes (/32, /128) give no network to match or
                    // broadcast on.
                    if (prefix <= 0 || prefix >= address.Length * 8) continue;
                    var mask = new byte[address.Length];
                    // Bits are set from the top: prefix 20 gives 255.255.240.0.
                    for (int i = 0; i < prefix; i++) mask[i / 8] |= (byte)(0x80 >> i % 8);
                    list.Add((address, mask));
                }
            }
        }
        catch (NetworkInformationException) { }  // treated as "no network yet", not as an error
        catch (PlatformNotSupportedException) { }
        // An exception partway through leaves a partial or empty list cached for 10 s.
        _localNetworks = list;
        _networksAt = now;
        return list;
    }

    /// <summary>This machine's addresses worth telling someone to connect to:
    /// neither loopback nor link-local.</summary>
    public static List<IPAddress> LocalAddresses()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    var a = ua.Address;
                    bool v4 = a.AddressFamily == AddressFamily.InterNetwork
                           && !IsLinkLocalV4(a);
                    // Global only: no link-local (no address to dial), and no
                    // site-local, which is unique-local's old spelling
                    bool v6 = a.AddressFamily == AddressFamily.InterNetworkV6
                           && !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal && !a.IsIPv6Multicast
                           && (a.GetAddressBytes()[0] & 0xe0) == 0x20;   // 2000::-3fff:: only
                    // An address on two interfaces is listed once.
                    if ((v4 || v6) && !list.Contains(a)) list.Add(a);
                }
            }
        }
        catch (NetworkInformationException) { }  // treated as "no network yet", not as an error
        catch (PlatformNotSupportedException) { }
        return list;
    }

    private static bool IsLinkLocalV4(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

    /// <summary>Send the STUN requests that are due, again a few times with
    /// doubling intervals, and report once every server has answered or the time
    /// is up. Also sends the keep-alive request when it is due.</summary>
    private void TickStun(long now)
    {
        if (_stun != null)
        {
            foreach (var q in _stun)
            {
                if (q.Mapped != null || q.Tries >= StunTries || now < q.NextSend) continue;
                var socket = q.Server.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6;
                // With no socket of that family the query is marked spent, so it is never sent and
                // its server is missing from the result.
                if (socket == null) { q.Tries = StunTries; continue; }   // no route that way
                SendRaw(socket, Stun.BindingRequest(q.Id), q.Server);
                // Sends go out at 0, 250, 750 and 1750 ms. After the fourth try none follow, and
                // the deadline is at 3000 ms.
                q.NextSend = now + (StunFirstRetry << q.Tries);   // 250, 500, 1000, 2000
                q.Tries++;
            }
            // All is true for an empty server list, so querying no servers reports an empty
            // StunResult on the next tick.
            if (_stun.All(q => q.Mapped != null) || now >= _stunDeadline)
            {
                var list = _stun.Where(q => q.Mapped != null).Select(q => (q.Server, q.Mapped!)).ToList();
                // Cleared first; OnStun then ignores any late responses, since _stun is null.
                _stun = null;
                _events.Enqueue(new StunResult(list));
            }
        }
        if (_stunKeepAlive != null && now >= _nextKeepAlive)
        {
            var socket = _stunKeepAlive.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6;
            // A fresh id that no query holds, so its response matches nothing in OnStun.
            if (socket != null) SendRaw(socket, Stun.BindingRequest(RandomNumberGenerator.GetBytes(12)), _stunKeepAlive);
            _nextKeepAlive = now + StunKeepAliveInterval;
        }
    }

    /// <summary>A STUN response: the mapped address for the query it answers.</summary>
    private void OnStun(ReadOnlySpan<byte> data, IPEndPoint from)
    {
        if (_stun == null || !Stun.TryParseResponse(data, out var id, out var mapped)) return;
        foreach (var q in _stun)
        {
            // The id and the server endpoint must both match; only the first answer for a query is
            // kept.
            if (q.Mapped == null && id.SequenceEqual(q.Id) && SameEndpoint(q.Server, from))
                q.Mapped = mapped;
        }
    }

    /// <summary>While punching, send a punch packet to each target every
    /// 200 ms.</summary>
    private void TickPunch(long now)
    {
        if (_punchTargets == null) return;
        if (now >= _punchUntil) { _punchTargets = null; return; }
        if (now < _nextPunch) return;
        var p = ClearPacket(stackalloc byte[NetWire.PunchSize], NetWire.Punch);
        // Without a code in force here, the tag slot holds random bytes, which a guest's code tag
        // will not match.
        p.Bytes(_codeTag ?? RandomNumberGenerator.GetBytes(CodeText.TagSize));
        p.Bytes(RandomNumberGenerator.GetBytes(4));   // filler
        foreach (var t in _punchTargets)
            SendRaw(t.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6, p.Written, t);
        _nextPunch = now + PunchInterval;
    }

    /// <summary>
    /// Guest: start a connect attempt, unless one is running or a peer is
    /// already linked.
    /// </summary>
    private void BeginAttempt(IReadOnlyList<IPEndPoint> candidates, InviteCode? code)
    {
        // One attempt at a time; a guest links to one host only.
        if (_attempt != null || _peers.Count > 0) { _events.Enqueue(new ConnectFailed("Already connected or connecting.")); return; }
        // IPv6 candidates are dropped when there is no IPv6 socket.
        var usable = candidates.Where(c => c.AddressFamily == AddressFamily.InterNetwork || _v6 != null).ToArray();
        if (usable.Length == 0) { _events.Enqueue(new ConnectFailed("That address cannot be reached from this computer (IPv6 is not available here).")); return; }
        var now = Now();
        _attempt = new Attempt
        {
            Candidates = usable,
            Cookies = new byte[usable.Length][],
            Keys = new KeyExchange(),
            Nonce = RandomNumberGenerator.GetBytes(NetWire.NonceSize),
            ConnectionId = NewConnectionId(),
            StartedAt = now,
            NextHello = now,
            CodeSecret = code == null ? null : code.Secret.ToArray(),   // a copy: the caller's InviteCode object is not ours to change
            CodeTag = code?.Tag,
            Timeout = code != null ? CodeConnectTimeout : ConnectTimeout
        };
    }

    private void SendHello(int candidate)
    {
        var a = _attempt!;
        var cookie = a.Cookies[candidate];
        var hello = ClearPacket(stackalloc byte[NetWire.MaxDatagram], NetWire.Hello);
        hello.Bytes(a.Nonce);
        hello.Bytes(a.Keys.PublicKey);
        hello.U32(a.ConnectionId);
        hello.U8((byte)(cookie?.Length ?? 0));
        if (cookie != null) hello.Bytes(cookie);
        hello.U8(a.CodeTag != null ? NetWire.HelloWithCode : (byte)0);
        if (a.CodeTag != null) hello.Bytes(a.CodeTag);
        hello.PadTo(NetWire.MaxDatagram);
        var target = a.Candidates[candidate];
        SendRaw(target.AddressFamily == AddressFamily.InterNetwork ? _v4 : _v6, hello.Written, target);
    }

    /// <summary>The index of the candidate this endpoint is, or -1.</summary>
    private int CandidateIndex(IPEndPoint from)
    {
        for (int i = 0; i < _attempt!.Candidates.Length; i++)
            if (SameEndpoint(_attempt.Candidates[i], from)) return i;
        return -1;
    }

    /// <summary>
    /// With a code, take an endpoint the host answered from as one more candidate
    /// (at most 16). Returns its index, or -1.
    /// </summary>
    private int AdoptCandidate(IPEndPoint from, string? why = null)
    {
        var a = _attempt!;
        // Only with a code, and at most 16 candidates. Cookies grows with Candidates, so the two
        // arrays stay index for index.
        if (a.CodeSecret == null || a.Candidates.Length >= 16) return -1;
        a.Candidates = [.. a.Candidates, from];
        a.Cookies = [.. a.Cookies, null];   // its own Retry before a Hello is sent to it
        _events.Enqueue(new NetLog(why ?? $"The host answered from {from}, an address its code did not have.", false, true));
        return a.Candidates.Length - 1;
    }

    /// <summary>Log a note about an endpoint, once per endpoint and for at most
    /// 32 of them.</summary>
    private void NoteOnce(IPEndPoint from, string text)
    {
        // _noted is never cleared, so this transport logs at most 32 such notes in its whole life.
        if (_noted.Count >= 32 || !_noted.Add(from)) return;
        _events.Enqueue(new NetLog(text, false, true));
    }

    /// <summary>Guest: a punch packet from the host.</summary>
    private void OnPunch(ref WireReader r, IPEndPoint from)
    {
        var a = _attempt;
        var tag = r.Bytes(CodeText.TagSize);
        if (!r.Ok) return;
        // Punches that arrive after the link is made are ignored without a note.
        if (a == null && _peers.Count > 0) return;   // already linked
        if (a == null || a.CodeTag == null)
        {
            NoteOnce(from, $"The host's way in arrived from {from}, but this computer is no longer joining with its code: join again, and the host pastes your new answer code.");
            return;
        }
        if (!tag.SequenceEqual(a.CodeTag))
        {
            NoteOnce(from, $"A Punch from {from} was ignored: it is for another code.");
            return;
        }
        // Already a candidate, so Hellos already go there.
        if (CandidateIndex(from) >= 0) return;
        var source = Unmapped(from.Address);
        // The punch's source address must be one of the code's addresses; only the port may differ
        // from the candidates.
        if (!a.Candidates.Any(c => Unmapped(c.Address).Equals(source)))
        {
            NoteOnce(from, $"A Punch from {from} was ignored: {from.Address} is none of the code's addresses.");
            return;
        }
        int candidate = AdoptCandidate(from,
            $"The host opened the way from {from}: trying there too.");
        if (candidate >= 0) SendHello(candidate);
    }

    private static IPAddress Unmapped(IPAddress a) => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;

    private void OnRetry(ref WireReader r, IPEndPoint from)
    {
        var nonce = r.Bytes(NetWire.NonceSize);
        var cookie = r.Bytes(NetWire.CookieSize);
        var candidate = CandidateIndex(from);
        if (!r.Ok || !nonce.SequenceEqual(_attempt!.Nonce)) return;
        // Likewise, a Retry from an unknown endpoint counts only when AdoptCandidate accepts it.
        if (candidate < 0 && (candidate = AdoptCandidate(from)) < 0) return;
        // Copied, because the span points into _rx, which the next datagram overwrites.
        _attempt.Cookies[candidate] = cookie.ToArray();
        SendHello(candidate);   // at once, not at the next NextHello
    }

    private void OnWelcome(ref WireReader r, IPEndPoint from, Socket socket, long now)
    {
        var nonce = r.Bytes(NetWire.NonceSize);
        var hostNonce = r.Bytes(NetWire.NonceSize);
        var publicKey = r.Bytes(NetWire.PublicKeySize);
        var connectionId = r.U32();
        var a = _attempt!;
        if (!r.Ok || !nonce.SequenceEqual(a.Nonce)) return;
        // A Welcome from an endpoint that is not a candidate is taken only with a code, which
        // adopts it.
        if (CandidateIndex(from) < 0 && AdoptCandidate(from) < 0) return;
        var secret = a.Keys.Agree(publicKey);
        // A failed agreement drops this Welcome but leaves the attempt running.
        if (secret == null) return;
        var protection = PacketProtection.Create(secret, a.Nonce, hostNonce, a.Keys.PublicKey, publicKey, isHost: false, codeSecret: a.CodeSecret);
        // The shared secret is wiped once PacketProtection.Create has used it, on both the guest
        // and the host side.
        CryptographicOperations.ZeroMemory(secret);
        var peer = new NetPeer(a.ConnectionId, connectionId, false, from, socket, protection, now) { WithCode = a.CodeSecret != null };
        _peers[peer.LocalId] = peer;
        a.Keys.Dispose();
        _attempt = null;
        peer.SendMessage(Message(NetWire.MsgJoin, _name, _aseVersion));
        Flush(peer);
        _events.Enqueue(new JoinPending(peer.LocalId, from));
        _nextPeersRefresh = now;
    }

    private void OnRefuse(ref WireReader r, byte hostVersion)
    {
        var nonce = r.Bytes(NetWire.NonceSize);
        var reason = r.U8();
        if (!r.Ok || !nonce.SequenceEqual(_attempt!.Nonce)) return;
        string text = reason switch
        {
            NetWire.RefuseVersion => $"The host runs a different version of the online-play protocol ({hostVersion}, this ASE speaks 1): both players need the same version of ASE.",
            NetWire.RefuseFull => "The game is full.",
            NetWire.RefuseCode => "That invitation code is no longer valid: ask the host for a new one.",
            _ => "The host is not letting anyone in right now."
        };
        FailAttempt(text);
    }

    private void FailAttempt(string reason, bool noAnswer = false)
    {
        _attempt!.Keys.Dispose();
        _attempt = null;
        _events.Enqueue(new ConnectFailed(reason, noAnswer));
    }

    /// <summary>
    /// Host: a guest's Hello. Nothing is kept for an address until it has sent
    /// back a valid cookie, so answering stays stateless until then.
    /// </summary>
    private void OnHello(ref WireReader r, byte version, IPEndPoint from, Socket socket, long now)
    {
        var nonce = r.Bytes(NetWire.NonceSize);
        var publicKey = r.Bytes(NetWire.PublicKeySize);
        var connectionId = r.U32();
        int cookieLength = r.U8();
        var cookie = r.Bytes(cookieLength);
        bool withCode = (r.U8() & NetWire.HelloWithCode) != 0;
        var tag = withCode ? r.Bytes(CodeText.TagSize) : ReadOnlySpan<byte>.Empty;
        if (!r.Ok) return;
        // The version is checked after the whole Hello is read, because the Refuse has to carry
        // the nonce. It comes before the cookie check.
        if (version != NetWire.ProtocolVersion) { SendRefuse(nonce, NetWire.RefuseVersion, from, socket); return; }
        if (withCode) NoteOnce(from, $"A guest with a code reached this computer from {from}.");
        // A Hello repeated from the same endpoint with the same nonce, while that peer is still
        // Joining, gets the stored Welcome again; no new keys or peer are made. This comes before
        // the capacity check, so a guest that already holds a place is not refused as full.
        foreach (var existing in _peers.Values)
        {
            if (existing.GuestNonce != null && existing.State == NetPeer.States.Joining
                && SameEndpoint(existing.Address, from) && nonce.SequenceEqual(existing.GuestNonce))
            { SendRaw(socket, existing.WelcomePacket, from); return; }   // the Welcome was lost on the way back
        }
        int occupied = _peers.Values.Count(p => p.State != NetPeer.States.Closed);
        // Every peer not yet Closed holds a place, joining and waiting ones included.
        if (!_accepting || occupied >= _maxGuests) { SendRefuse(nonce, _accepting ? NetWire.RefuseFull : NetWire.RefuseNotAccepting, from, socket); return; }
        // Nothing is kept and no keys are made until the address returns a cookie made for it.
        // Until then the answer is a Retry built from the guest's nonce and a fresh cookie.
        if (!_cookies.Check(from, cookie, now))
        {
            var retry = ClearPacket(stackalloc byte[38], NetWire.Retry);
            retry.Bytes(nonce);
            retry.Bytes(_cookies.Make(from, now));
            SendRaw(socket, retry.Written, from);
            return;
        }
        // a code the host does not have in force
        if (withCode && (_codeTag == null || !tag.SequenceEqual(_codeTag)))
        {
            SendRefuse(nonce, NetWire.RefuseCode, from, socket);
            return;
        }
        var keys = new KeyExchange();
        try
        {
            var secret = keys.Agree(publicKey);
            // When the key agreement fails, nothing is sent and no peer is kept; the finally still
            // disposes the keys.
            if (secret == null) return;
            var hostNonce = RandomNumberGenerator.GetBytes(NetWire.NonceSize);
            // Both sides pass the code's secret only when the Hello carried the tag: the guest
            // passes its a.CodeSecret, and the host passes its _codeSecret when withCode.
            var protection = PacketProtection.Create(secret, nonce, hostNonce, publicKey, keys.PublicKey, isHost: true, codeSecret: withCode ? _codeSecret : null);
            CryptographicOperations.ZeroMemory(secret);
            // GuestNonce is copied out of _rx for the same reason. A repeated Hello is matched
            // against it later.
            var peer = new NetPeer(NewConnectionId(), connectionId, true, from, socket, protection, now)
                { GuestNonce = nonce.ToArray(), WithCode = withCode };
            // Allocated on the heap rather than the stack, because it is kept as WelcomePacket for
            // those resends.
            var welcome = new byte[107];
            var w = ClearPacket(welcome, NetWire.Welcome);
            w.Bytes(nonce);
            w.Bytes(hostNonce);
            w.Bytes(keys.PublicKey);
            w.U32(peer.LocalId);
            peer.WelcomePacket = welcome;
            _peers[peer.LocalId] = peer;
            SendRaw(socket, welcome, from);
        }
        finally { keys.Dispose(); }
        _nextPeersRefresh = now;
    }

    private void SendRefuse(ReadOnlySpan<byte> guestNonce, byte reason, IPEndPoint to, Socket socket)
    {
        var r = ClearPacket(stackalloc byte[23], NetWire.Refuse);
        r.Bytes(guestNonce);
        r.U8(reason);
        SendRaw(socket, r.Written, to);
    }

    /// <summary>
    /// Host: let a waiting guest in and tell it so.
    /// </summary>
    private void AcceptPeer(NetPeer p)
    {
        p.State = NetPeer.States.Connected;
        p.SendMessage(Message(NetWire.MsgAccept, _name, _aseVersion, _game));
        Flush(p);
        _events.Enqueue(new PeerConnected(p.LocalId, p.Name, p.AseVersion, _game, p.Address));
        _nextPeersRefresh = Now();
    }

    /// <summary>A protected packet for a known connection: the peer checks and
    /// opens it, and the messages and datagrams it held are handed on.</summary>
    private void ReceiveProtected(NetPeer peer, ReadOnlySpan<byte> data, IPEndPoint from, Socket socket, long now)
    {
        _received.Clear();
        // Kept so that a close carried by this packet is reported with the state the peer had
        // before it.
        var priorState = peer.State;
        // _received is shared by all peers, hence the Clear before. When Receive returns false the
        // packet is dropped.
        if (!peer.Receive(data, from, socket, now, _plain, _received)) return;
        if (_received.Moved) _events.Enqueue(new NetLog($"{Label(peer)} moved to {from}.", false, false));
        foreach (var message in _received.Messages)
        {
            // Stops at the first message that closed the peer, for example a Reject.
            if (peer.State == NetPeer.States.Closed) break;
            OnMessage(peer, message);
        }
        // Checked after the messages, so an Accept in the same packet lets that packet's datagrams
        // through.
        if (peer.State == NetPeer.States.Connected)
            foreach (var (channel, payload) in _received.Datagrams) OnDatagram(peer, channel, payload);
        // A protocol error is reported instead of the remote close.
        if (_received.ProtocolError && peer.State != NetPeer.States.Closed)
        {
            Report(peer, peer.State, "the other side sent something this version of ASE does not understand");
            peer.Close(NetWire.CloseProtocolError, "protocol error");
        }
        else if (_received.Closed && priorState != NetPeer.States.Closed)
            Report(peer, priorState, CloseText(_received.CloseReason));
        Flush(peer);
    }

    /// <summary>An unreliable datagram a peer sent: offered to the hook first,
    /// queued as an event otherwise.</summary>
    private void OnDatagram(NetPeer peer, byte channel, byte[] payload)
    {
        // Read once into a local, since the property can be set from another thread. The hook runs
        // on the network thread.
        var hook = DatagramHook;
        if (hook != null)
        {
            // A throwing hook is logged and the datagram dropped. The exception does not reach
            // Run's catch.
            try { if (hook(peer.LocalId, channel, payload)) return; }
            catch (Exception ex) { _events.Enqueue(new NetLog("A datagram could not be handled: " + ex.Message, true, false)); return; }
        }
        _events.Enqueue(new DatagramReceived(peer.LocalId, channel, payload));
    }

    /// <summary>
    /// A reliable message from a peer: session traffic goes to the hook or the
    /// event queue; the lower types are the join handshake.
    /// </summary>
    private void OnMessage(NetPeer peer, byte[] message)
    {
        var r = new WireReader(message);
        var type = r.U8();

        if (type >= FirstSessionMessage)
        {
            // session traffic only from a connected peer
            if (peer.State != NetPeer.States.Connected) return;
            var hook = MessageHook;
            if (hook != null)
            {
                // Same rule as for datagrams: an exception is logged and the message is not
                // queued.
                try { if (hook(peer.LocalId, message)) return; }
                catch (Exception ex) { _events.Enqueue(new NetLog("A session message could not be handled: " + ex.Message, true, false)); return; }
            }
            _events.Enqueue(new MessageReceived(peer.LocalId, message));
            return;
        }

        switch (type)
        {
            // guest asking the host to join
            case NetWire.MsgJoin when IsHost && peer.State == NetPeer.States.Joining:
                peer.Name = r.Str(); peer.AseVersion = r.Str();
                if (r.Ok)
                {
                    // An empty or blank name is replaced, so the interface always has something to
                    // show.
                    if (string.IsNullOrWhiteSpace(peer.Name)) peer.Name = "(no name)";
                    peer.State = NetPeer.States.AwaitingDecision;
                    _events.Enqueue(new JoinRequest(peer.LocalId, peer.Name, peer.AseVersion, peer.Address, peer.WithCode));
                    _nextPeersRefresh = Now();
                }
                break;

            // host telling a guest it's in
            case NetWire.MsgAccept when !IsHost && peer.State == NetPeer.States.Joining:
                peer.Name = r.Str(); peer.AseVersion = r.Str(); peer.Game = r.Str();
                if (r.Ok) { peer.State = NetPeer.States.Connected; _events.Enqueue(new PeerConnected(peer.LocalId, peer.Name, peer.AseVersion, peer.Game, peer.Address)); _nextPeersRefresh = Now(); }
                break;

            // On a guest a Reject counts in any state.
            case NetWire.MsgReject when !IsHost:
                var reason = r.Str();
                _events.Enqueue(new ConnectFailed(string.IsNullOrEmpty(reason) ? "The host declined." : "The host declined: " + reason));
                peer.Close(NetWire.CloseNormal, "declined");
                break;
        }
    }

    /// <param name="reason">Why the link ended, from the packet or from the timeout.</param>
    private void Report(NetPeer peer, NetPeer.States state, string reason)
    {
        bool wasConnected = state == NetPeer.States.Connected;
        // A guest never connected sees a failed connect. A host says nothing about a Joining peer,
        // for which no JoinRequest was raised. Anyone else gets PeerLeft.
        if (!IsHost && !wasConnected)
            _events.Enqueue(new ConnectFailed(Capitalised(reason)));
        else if (IsHost && state == NetPeer.States.Joining) return;  // the interface never heard of it
        else _events.Enqueue(new PeerLeft(peer.LocalId, peer.Name, reason, wasConnected));
        _nextPeersRefresh = Now();
    }

    private void CloseLocally(NetPeer peer, byte reason, string text)
    {
        if (peer.State == NetPeer.States.Closed) return;
        // Same rule as Report: a host raises no PeerLeft for a Joining peer.
        if (!IsHost || peer.State != NetPeer.States.Joining)
            _events.Enqueue(new PeerLeft(peer.LocalId, peer.Name, text, peer.State == NetPeer.States.Connected));
        peer.Close(reason, text);
        _nextPeersRefresh = Now();
    }

    private string CloseText(byte reason) => reason switch
    {
        NetWire.CloseHostEnded => "the host ended the game",
        NetWire.CloseRejected => "declined",
        NetWire.CloseProtocolError => "the other side reported a protocol error",
        _ => IsHost ? "left the game" : "the host closed the connection"
    };

    private static string Capitalised(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Label(NetPeer p) => !string.IsNullOrEmpty(p.Name) ? p.Name : p.Address.ToString();

    /// <summary>A non zero id nothing of this host's already carries. Random rather than a count, so a stale
    /// peer still sending cannot collide with a reused one.</summary>
    private uint NewConnectionId()
    {
        uint id;
        // Drawn again if it is zero or already in use.
        do id = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4));
        while (id == 0 || _peers.ContainsKey(id));
        return id;
    }

    /// <summary>The start of every packet: signature, protocol version, type.</summary>
    private static WireWriter ClearPacket(Span<byte> buffer, byte type)
    {
        var w = new WireWriter(buffer);
        w.Bytes(NetWire.Magic);
        w.U8(NetWire.ProtocolVersion);
        w.U8(type);
        return w;
    }

    /// <summary>A message: its type byte, then each field as a string.</summary>
    private static byte[] Message(byte type, params string[] fields)
    {
        // Sized exactly from StrSize, so the writer fills it with nothing left over.
        var message = new byte[1 + fields.Sum(WireWriter.StrSize)];
        var w = new WireWriter(message);
        w.U8(type);
        foreach (var field in fields) w.Str(field);
        return message;
    }

    /// <summary>Same address and port, with IPv4-mapped IPv6 addresses read as IPv4.</summary>
    private static bool SameEndpoint(IPEndPoint a, IPEndPoint b)
    {
        if (a.Port != b.Port) return false;
        var x = a.Address.IsIPv4MappedToIPv6 ? a.Address.MapToIPv4() : a.Address;
        var y = b.Address.IsIPv4MappedToIPv6 ? b.Address.MapToIPv4() : b.Address;
        return x.Equals(y);
    }

    private void SendRaw(Socket? socket, ReadOnlySpan<byte> data, IPEndPoint to)
    {
        if (socket == null) return;
        try { socket.SendTo(data, SocketFlags.None, to); }
        catch (SocketException) { }   // unreachable right now, or the socket is closing; a packet was already lost
    }

    /// <summary>
    /// Stopwatch ticks converted to milliseconds; wall-clock changes do not affect it.
    /// </summary>
    private static long Now() => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));

    /// <summary>One STUN question, with the reply that answered it (null until it
    /// does).</summary>
    private sealed class StunQuery
    {
        public IPEndPoint Server = null!;
        public byte[] Id = null!;
        public int Tries;
        public long NextSend;
        public IPEndPoint? Mapped;
    }

    /// <summary>
    /// What a connect attempt holds until the host's Welcome arrives and it
    /// becomes a NetPeer.
    /// </summary>
    private sealed class Attempt
    {
        /// <summary>Where the host may be found; each is sent a Hello and the
        /// first to answer wins.</summary>
        public IPEndPoint[] Candidates = null!;
        /// <summary>The code's secret, when there is one; it goes into the keys,
        /// never onto the wire.</summary>
        public byte[]? CodeSecret;
        /// <summary>
        /// Sent in every Hello; the secret never is.
        /// </summary>
        public byte[]? CodeTag;
        /// <summary>The host's cookie for each candidate (null until that candidate's Retry).</summary>
        public byte[]?[] Cookies = null!;
        public long Timeout;
        public KeyExchange Keys = null!;
        public byte[] Nonce = null!;
        public uint ConnectionId;
        public long StartedAt;
        public long NextHello;
    }
}
