using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace ASE.Netplay
{
    /// <summary>
    /// The session layer over <see cref="NetTransport"/>. As a host it invites friends; as a guest it
    /// looks for hosts on the local network, or joins one by address or invitation code. The MIDI and
    /// serial cables are plugged to match the session: a new guest is told by one message what kind of
    /// game the host runs, so it only rewires its cables once it knows.
    /// All public interaction happens on the UI thread through the pump timer.
    /// </summary>
    public static class NetSession
    {
        // --- Session messages (small control records riding alongside cable traffic) ---
        public const byte MsgKindOfGame = 70;

        /// <summary>
        /// A null-modem cable has two ends, so such a host takes one guest.
        /// </summary>
        public const int NullModemGuests = 1;

        public const int MaxGuests = 15;
        public const int MaxNameLength = 32;

        private static NetTransport? _transport;
        private static DispatcherTimer? _pump;
        private static string _game = "";

        // The invitation this host gave out, and the one this guest joined with.
        private static InviteCode? _invitation;
        private static InviteCode? _joinedWith;

        // The answer code this guest made.
        private static string? _answerText;

        // What this computer is behind, from asking the STUN servers, and the sweep waiting for
        // their answers.
        private static NatKind _nat = NatKind.Unknown;
        private static TaskCompletionSource<StunResult>? _stunWaiter;

        // The router port asked for, and the task asking: it yields the mapping, or null.
        private static Task<PortMapping?>? _routerTask;
        private static int _routerPort;

        // The removal of the last router port, for Shutdown to wait on.
        private static Task? _routerClosing;

        // The exchange over the website: the link this host put up, the one this guest joined
        // through, the wait for an answer, and whether the guest's result was reported. The
        // mailbox is kept while its site stays the same.
        private static WebMailbox? _mailbox;
        private static WebCode? _hostLink;
        private static WebCode? _guestLink;
        private static CancellationTokenSource? _linkWait;
        private static bool _linkReported;

        // While the guest's answer is still being posted, a connection's report waits here and
        // goes out after the post.
        private static bool _answerPending;
        private static (bool Connected, IPEndPoint? Address)? _pendingReport;

        // --- The host's ring of guests, with their names and ASE versions -------------------

        private static readonly List<uint> _ring = new();             // this host's ring, in order
        private static readonly Dictionary<uint, string> _names = new();
        private static readonly Dictionary<uint, string> _versions = new();

        /// <summary>Shown when no player name is set.</summary>
        private const string NameMissing =
            "Type your name first: it is what the other players see.";

        // --- State for the netplay window ---
        public enum Roles { None, Host, Guest }
        /// <summary>What a host's session is for: playing together on one machine (on the local
        /// network or the Internet), or linking each player's own machine by a MIDI or a null-modem
        /// cable.</summary>
        public enum HostKinds { TogetherLocal, TogetherInternet, MidiCable, NullModem }

        /// <summary>What the host told a guest its game is.</summary>
        public enum GameKinds { Unknown, Shared, MidiCable, NullModem }

        public enum GuestStates { Searching, Connecting, WaitingForAccept, Connected }
        public enum GuestWays { LocalNetwork, Internet }
        public static Roles Role { get; private set; }
        public static GuestStates GuestState { get; private set; }
        public static uint HostPeer { get; private set; }
        public static HostKinds HostKind { get; private set; }
        public static GuestWays GuestWay { get; private set; }
        public static GameKinds HostGame { get; private set; }
        public static int Port => _transport?.Port ?? 0;
        public static bool HasIPv6 => _transport?.HasIPv6 ?? false;
        public static bool Active => _transport != null;
        public static IReadOnlyList<PeerInfo> Peers => _transport?.Peers ?? Array.Empty<PeerInfo>();
        public static string Remote { get; private set; } = "";

        /// <summary>Raised once per event from the transport, on the UI thread, from the pump timer.</summary>
        public static event Action<NetEvent>? EventReceived;
        public static event Action? StateChanged;

        /// <summary>Once per pump, after EventReceived. Lets the dialog refresh peer list etc.</summary>
        public static event Action? Pumped;

        static NetSession()
        {
            // Starting or stopping the lockstep rewires the cables, which stay unplugged while it
            // runs.
            Lockstep.Changed += () =>
            {
                RewireCables();
                StateChanged?.Invoke();
            };
        }

        /// <summary>Start hosting on the configured port. A null-modem host takes one guest, any
        /// other up to <see cref="MaxGuests"/>.</summary>
        public static bool StartHosting(HostKinds kind, out string error)
        {
            if (!CheckCanStart(requireName: true, out error))
                return false;
            var transport = NetTransport.StartHost(Config.ConfigOptions.RunninConfig.NetplayPort, PlayerName,
                Config.Version, kind == HostKinds.NullModem ? NullModemGuests : MaxGuests, out error);
            if (transport == null)
                return false;
            _game = CurrentGame();
            transport.SetGame(_game);
            HostKind = kind;
            Begin(transport, Roles.Host);
            ColoredConsole.WriteLine($"Online play: hosting [[green]]{_game}[[/green]] on UDP port {transport.Port}" +
                (transport.HasIPv6 ? " (IPv4 and IPv6)" : " (IPv4)"),
                Config.ConfigOptions.DebugModes.Quiet);
            return true;
        }

        /// <summary>Start looking for hosts: LocalNetwork broadcasts on the configured port; Internet
        /// binds the configured port, or another one when it is taken.</summary>
        public static bool StartSearching(GuestWays way, out string error)
        {
            if (!CheckCanStart(requireName: false, out error))
                return false;
            int configured = Config.ConfigOptions.RunninConfig.NetplayPort;
            var transport = NetTransport.StartGuest(PlayerName, Config.Version, out error, way == GuestWays.Internet ? configured : 0);
            if (transport == null)
                return false;
            // Say so when the configured port was taken: a port forwarded by hand does not reach the
            // one in use.
            if (way == GuestWays.Internet && transport.Port != configured)
                ColoredConsole.WriteLine($"Online play: UDP port {configured} is in use on this computer; " +
                    $"joining from port {transport.Port}, which a port forwarded by hand does not reach",
                    Config.ConfigOptions.DebugModes.Quiet);
            GuestWay = way;
            Begin(transport, Roles.Guest);
            GuestState = GuestStates.Searching;
            if (way == GuestWays.LocalNetwork)
                transport.StartDiscovery(Config.ConfigOptions.RunninConfig.NetplayPort);
            // A WAN guest with no code yet doesn't broadcast: he has nowhere to send it.
            return true;
        }

        /// <summary>Join a host found on the local network. Returns an error to show, or null if an
        /// attempt has started.</summary>
        public static string? Join(IPEndPoint address, string label)
        {
            if (Role != Roles.Guest || GuestState != GuestStates.Searching)
                return "Already connecting.";
            if (string.IsNullOrWhiteSpace(PlayerName))
                return NameMissing;
            Remote = label;
            GuestState = GuestStates.Connecting;
            _transport!.SetName(PlayerName);
            _transport.StopDiscovery();
            _transport.Connect(new[] { address }, null);
            StateChanged?.Invoke();
            return null;
        }

        /// <summary>Join a host by a typed address: an IP address or a name, followed by :port when it
        /// is not the configured one. Returns whether an attempt has started, and an error to show.</summary>
        public static async Task<(bool Started, string? Error)> Join(string text)
        {
            if (Role != Roles.Guest || GuestState != GuestStates.Searching)
                return (false, "Already connecting.");
            if (string.IsNullOrWhiteSpace(PlayerName))
                return (false, NameMissing);
            if (!TryParseAddress(text, Config.ConfigOptions.RunninConfig.NetplayPort, out var host, out var port))
                return (false, $"'{text}' is not an address. Type an IP address or a name, followed by :port if it is not {Config.ConfigOptions.RunninConfig.NetplayPort}.");
            IPAddress[] addresses;
            if (IPAddress.TryParse(host, out var literal))
                addresses = new[] { literal };
            else
            {
                // A name is looked up first, with the dialog showing the attempt meanwhile.
                GuestState = GuestStates.Connecting;
                Remote = host;
                StateChanged?.Invoke();
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    addresses = await Dns.GetHostAddressesAsync(host, timeout.Token);
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
                {
                    addresses = Array.Empty<IPAddress>();
                }
                // The lookup was awaited, so the session may have ended or changed meanwhile.
                if (Role != Roles.Guest)
                    return (false, null);   // the session ended while the name was looked up
                // Set back to Searching before the result is checked, so a failed lookup leaves
                // the guest free to try again.
                GuestState = GuestStates.Searching;
                if (addresses.Length == 0)
                {
                    StateChanged?.Invoke();
                    return (false, "The name '" + host + "' could not be found.");
                }
            }
            Remote = host;
            GuestState = GuestStates.Connecting;
            _transport!.SetName(PlayerName);
            _transport.StopDiscovery();
            // Every address the name resolved to is tried, all at the same port.
            _transport.Connect(addresses.Select(a => new IPEndPoint(a, port)).ToArray(), null);
            StateChanged?.Invoke();
            return (true, null);
        }

        public static void Accept(uint peer) => _transport?.Accept(peer);

        public static void Reject(uint peer) => _transport?.Reject(peer, "");

        public static void Kick(uint peer) => _transport?.Disconnect(peer);

        /// <summary>True while the netplay dialog is open: a guest that leaves goes back to searching
        /// in it.</summary>
        public static bool WindowOpen { get; set; }

        /// <summary>Leave the host this guest is with, and search again when the dialog is open.</summary>
        public static void Leave()
        {
            if (Role != Roles.Guest || _transport == null)
                return;
            // The dialog switches back to searching in place rather than closing.
            var way = GuestWay;
            Stop();
            if (WindowOpen)
                StartSearching(way, out _);
        }

        /// <summary>Stop hosting or looking, returning to no session. Safe to call from anywhere.</summary>
        public static void Stop()
        {
            if (_transport == null)
                return;
            // _transport is cleared first. Anything this teardown sets off that calls back, such
            // as RewireCables through Lockstep.Changed, then sees no session, and the pump loop
            // stops draining the old transport.
            var transport = _transport;
            _transport = null;
            _pump?.Stop();
            if (Role == Roles.Host)
                ColoredConsole.WriteLine("Online play: no longer hosting", Config.ConfigOptions.DebugModes.Quiet);
            Lockstep.Detach("the online game ended");
            Role = Roles.None;
            GuestState = GuestStates.Searching;
            Remote = "";
            HostPeer = 0;
            HostGame = GameKinds.Unknown;
            // Nothing is plugged into the cables any more, and the host-side ring is cleared.
            MidiCable.Unplug();
            SerialCable.Unplug();
            _ring.Clear();
            _names.Clear();
            _versions.Clear();
            _invitation = null;
            _joinedWith = null;
            _answerText = null;
            _nat = NatKind.Unknown;
            // A sweep still waiting on answers that will now never come: finish it empty.
            _stunWaiter?.TrySetResult(new StunResult(Array.Empty<(IPEndPoint, IPEndPoint)>()));
            _stunWaiter = null;
            CloseRouterPort();
            CancelLink();
            _guestLink = null;
            AnswerThroughWeb = false;
            _answerPending = false;
            _pendingReport = null;
            // Disposed last, once nothing reads it any more.
            transport.Dispose();
            StateChanged?.Invoke();
        }

        /// <summary>On exit: stop, and give the router port's removal a bounded moment to finish.</summary>
        public static void Shutdown()
        {
            Stop();
            try
            {
                // The release gets 2.5 s at most. A release that failed throws an
                // AggregateException here, which is ignored.
                _routerClosing?.Wait(TimeSpan.FromSeconds(2.5));
            }
            catch (AggregateException)
            {
            }
        }

        private static bool CheckCanStart(bool requireName, out string error)
        {
            error = null!;
            if (_transport != null)
            {
                error = Role == Roles.Host ? "This ASE is already hosting a game."
                    : "This ASE is already looking for a game.";
                return false;
            }
            if (requireName && string.IsNullOrWhiteSpace(PlayerName))
            {
                error = NameMissing;
                return false;
            }
            return true;
        }

        private static void Begin(NetTransport transport, Roles role)
        {
            _transport = transport;
            Role = role;
            Remote = "";
            HostPeer = 0;
            HostGame = GameKinds.Unknown;
            // The cables ride the same transport: see MidiCable and SerialCable. Messages are offered
            // to the MIDI cable first, then to the serial cable, then to the lockstep.
            transport.MessageHook = (peer, message) => MidiCable.OnMessage(peer, message) || SerialCable.OnMessage(peer, message)
                || Lockstep.OnNetworkMessage(peer, message);
            transport.DatagramHook = Lockstep.OnNetworkDatagram;
            // One timer, made on first use and restarted for each session.
            _pump ??= new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Input, (_, _) => Pump());
            _pump.Start();
            StateChanged?.Invoke();
        }

        private static string PlayerName
        {
            get
            {
                var name = (Config.ConfigOptions.RunninConfig.NetplayPlayerName ?? "").Trim();
                // Trimmed, then cut to MaxNameLength characters.
                return name.Length > MaxNameLength ? name[..MaxNameLength] : name;
            }
        }

        private static string CurrentGame()
        {
            if (HardDiskGames.Active && !string.IsNullOrEmpty(HardDiskGames.Title))
                return HardDiskGames.Title;
            var disk = ASEMain.Drive(0).DisplayName;
            return string.IsNullOrEmpty(disk) ? "No disk" : Path.GetFileNameWithoutExtension(disk);
        }

        private static void Pump()
        {
            var transport = _transport;
            if (transport == null)
                return;
            // A host's game name follows what is in its drive.
            if (Role == Roles.Host)
            {
                var game = CurrentGame();
                if (game != _game)
                {
                    _game = game;
                    transport.SetGame(game);
                }
            }
            // A handler can tear the session down: drain no further then.
            while (transport == _transport && transport.TryGetEvent(out var ev))
            {
                Handle(ev);
                EventReceived?.Invoke(ev);
            }
            Pumped?.Invoke();
        }

        private static void Handle(NetEvent ev)
        {
            switch (ev)
            {
                case NetLog log:
                    // The transport announces, the session says: errors always, notable lines at the
                    // normal level, the rest only when verbose.
                    ColoredConsole.WriteLine($"Online play: {(log.Error ? "[[red]]" + log.Text + "[[/red]]" : log.Text)}",
                        log.Error ? Config.ConfigOptions.DebugModes.Quiet
                        : log.Notable ? Config.ConfigOptions.DebugModes.Normal : Config.ConfigOptions.DebugModes.Verbose);
                    break;
                case JoinPending:
                    if (Role == Roles.Guest && GuestState == GuestStates.Connecting)
                    {
                        GuestState = GuestStates.WaitingForAccept;
                        StateChanged?.Invoke();
                    }
                    break;
                case JoinRequest req:
                    ColoredConsole.WriteLine($"Online play: [[cyan]]{req.Name}[[/cyan]] (ASE {req.AseVersion}) asks to join from {req.Address}",
                        Config.ConfigOptions.DebugModes.Quiet);
                    break;
                case PeerConnected pc:
                    ColoredConsole.WriteLine(Role == Roles.Host
                        ? $"Online play: [[green]]{pc.Name}[[/green]] joined from {pc.Address}"
                        : $"Online play: joined [[green]]{pc.Name}[[/green]]'s game ({pc.Game}, ASE {pc.AseVersion}) at {pc.Address}",
                        Config.ConfigOptions.DebugModes.Quiet);
                    if (Role == Roles.Guest)
                    {
                        GuestState = GuestStates.Connected;
                        HostPeer = pc.Peer;
                        Remote = pc.Name;
                        RewireCables();
                        // Sent only for a guest that joined through a link, and held while its
                        // answer is still being posted.
                        ReportLink(connected: true, pc.Address);   // typically no-op on a LAN join
                        StateChanged?.Invoke();
                    }
                    else
                    {
                        // Tell the new guest what kind of game this is: 1 MIDI cable, 2 null-modem
                        // cable, 0 playing together.
                        byte hostGame = HostKind switch { HostKinds.MidiCable => 1,
                            HostKinds.NullModem => 2, _ => 0 };
                        _transport!.SendMessage(pc.Peer, new[] { MsgKindOfGame, hostGame });
                        // The ring keeps join order, so a new guest goes at the end of the MIDI
                        // chain, and the null-modem cable always links the first guest.
                        _ring.Add(pc.Peer);
                        _names[pc.Peer] = pc.Name;
                        _versions[pc.Peer] = pc.AseVersion;
                        UpdateRing();
                        Lockstep.GuestsChanged(SharingGuests());
                    }
                    break;
                case PeerLeft pl:
                    ColoredConsole.WriteLine($"Online play: {(string.IsNullOrEmpty(pl.Name) ? "a player" : pl.Name)} — {pl.Reason}", Config.ConfigOptions.DebugModes.Quiet);
                    if (Role == Roles.Guest)
                    {
                        GuestState = GuestStates.Searching;
                        HostPeer = 0;
                        // Leave stops this transport, so the pump loop drains nothing further from
                        // it.
                        Leave();   // keeps the search window's session going (or closes a closed one)
                    }
                    else if (_ring.Remove(pl.Peer))
                    {
                        // Close the ring up.
                        _names.Remove(pl.Peer);
                        _versions.Remove(pl.Peer);
                        UpdateRing();
                        Lockstep.GuestsChanged(SharingGuests());
                    }
                    break;
                case ConnectFailed cf:
                    ColoredConsole.WriteLine($"Online play: [[yellow]]{cf.Reason}[[/yellow]]", Config.ConfigOptions.DebugModes.Quiet);
                    // No answer at all: report the link as not opening.
                    if (cf.NoAnswer)
                        ReportLink(false, null);
                    if (Role == Roles.Guest)
                    {
                        GuestState = GuestStates.Searching;
                        HostPeer = 0;
                        Leave();   // and keep searching with the same window, as with PeerLeft
                    }
                    break;
                case MessageReceived mr:
                    {
                        // The kind of game is taken only from the connected host, only as exactly
                        // two bytes, and only when the lockstep did not claim the message.
                        bool fromConnectedHost = Role == Roles.Guest && GuestState == GuestStates.Connected && mr.Peer == HostPeer;
                        if (!Lockstep.OnSessionMessage(_transport!, mr.Peer, mr.Data, fromConnectedHost) && fromConnectedHost
                            && mr.Data.Length == 2 && mr.Data[0] == MsgKindOfGame)
                        {
                            // The host declares what kind of game this is (see PeerConnected above).
                            HostGame = mr.Data[1] switch { 1 => GameKinds.MidiCable, 2 => GameKinds.NullModem, _ => GameKinds.Shared };
                            RewireCables();
                            if (HostGame == GameKinds.MidiCable)
                                ColoredConsole.WriteLine($"Online play: MIDI ports linked through {Remote}'s ring", Config.ConfigOptions.DebugModes.Quiet);
                            else if (HostGame == GameKinds.NullModem)
                                ColoredConsole.WriteLine($"Online play: serial port linked to {Remote}'s by a null-modem cable", Config.ConfigOptions.DebugModes.Quiet);
                            StateChanged?.Invoke();
                        }
                        break;
                    }
                case DatagramReceived:
                    break;
                case StunResult st:
                    _stunWaiter?.TrySetResult(st);
                    break;
            }
        }

        // --- The ring and the cables ---

        /// <summary>Rewire the cables after the ring changed and say what it now is, unless the
        /// lockstep is running.</summary>
        private static void UpdateRing()
        {
            RewireCables();
            // While the lockstep runs, the ring is not announced here.
            if (Lockstep.Active)
                return;   // the lockstep's own log said what there is to say
            if (HostKind == HostKinds.MidiCable)
                ColoredConsole.WriteLine(_ring.Count == 0
                    ? "Online play: MIDI ports back to the configured MIDI"
                    : $"Online play: MIDI ring — {MidiLinkText}", Config.ConfigOptions.DebugModes.Quiet);
            else if (HostKind == HostKinds.NullModem)
                ColoredConsole.WriteLine(_ring.Count == 0
                    ? "Online play: nothing in the serial port any more"
                    : $"Online play: serial port linked by a null-modem cable — {SerialLinkText}",
                    Config.ConfigOptions.DebugModes.Quiet);
        }

        /// <summary>Plug the cables to match the session: MIDI for a MIDI host's ring or a guest of
        /// one, serial for a null-modem host's first guest or a guest of one; nothing while the
        /// lockstep runs.</summary>
        private static void RewireCables()
        {
            // Worked out afresh from the whole state each time, so it can run after any change.
            // While the lockstep runs, both cables are unplugged.
            bool hosting = _transport != null && !Lockstep.Active && Role == Roles.Host;
            bool guesting = _transport != null && !Lockstep.Active && Role == Roles.Guest && GuestState == GuestStates.Connected;
            if (hosting && HostKind == HostKinds.MidiCable)
                MidiCable.PlugHost(_transport!, _ring);
            else if (guesting && HostGame == GameKinds.MidiCable)
                MidiCable.PlugGuest(_transport!, HostPeer);
            else
                MidiCable.Unplug();
            // The serial cable links only the first guest, and only once there is one.
            if (hosting && HostKind == HostKinds.NullModem && _ring.Count > 0)
                SerialCable.Plug(_transport!, _ring[0]);
            else if (guesting && HostGame == GameKinds.NullModem)
                SerialCable.Plug(_transport!, HostPeer);
            else
                SerialCable.Unplug();
        }

        // --- Playing together (the lockstep) ---

        private static List<Lockstep.Guest> SharingGuests() => _ring.Select(p => new Lockstep.Guest(
            p, _names.GetValueOrDefault(p, "?"), _versions.GetValueOrDefault(p, ""),
            Peers.FirstOrDefault(i => i.Id == p)?.RttMs ?? -1)).ToList();

        /// <summary>Start the playing together with the current guests: the host's toolbar menu
        /// only. Returns the error to show, or null once it is running.</summary>
        public static string? StartSharing()
        {
            if (Role != Roles.Host || _transport == null)
                return "Host a game first.";
            if (HostKind is HostKinds.MidiCable or HostKinds.NullModem)
                // Every player of a cable game runs their own machine: there is nothing to mirror.
                return "This is a cable game: every player runs their own ST.";
            return Lockstep.Start(_transport, SharingGuests());
        }

        public static void StopSharing()
            => Lockstep.Stop("the host stopped playing together", tellGuests: true);

        /// <summary>The MIDI ring as this player sees it, or null when there is none.</summary>
        public static string? MidiLinkText
        {
            get
            {
                if (Lockstep.Active)
                    return null;   // the status line already says everything
                if (Role == Roles.Host && HostKind != HostKinds.MidiCable)
                    return null;
                if (Role == Roles.Host)
                    return _ring.Count == 0 ? null
                        : "you → " + string.Join(" → ", _ring.Select(p => _names.GetValueOrDefault(p, "?"))) + " → back to you";
                return Role == Roles.Guest && GuestState == GuestStates.Connected && HostGame == GameKinds.MidiCable
                    ? $"through {Remote}'s ring" : null;
            }
        }

        public static string? SerialLinkText
        {
            get
            {
                if (Lockstep.Active)
                    return null;   // the status line already says everything
                if (Role == Roles.Host && HostKind == HostKinds.NullModem && _ring.Count > 0)
                    return $"you ↔ {_names.GetValueOrDefault(_ring[0], "?")}";
                return Role == Roles.Guest && GuestState == GuestStates.Connected && HostGame == GameKinds.NullModem
                    ? $"you ↔ {Remote}" : null;
            }
        }

        // --- WAN invitation through STUN ----------------------------------------------------------

        /// <summary>The code the host reads to a friend across the Internet.</summary>
        public static string? InvitationText => _invitation?.ToText();

        /// <summary>The answer a guest made: imported into the host through its clipboard field, or
        /// posted on the web for it to fetch.</summary>
        public static string? AnswerText => _answerText;

        /// <summary>True once this ASE has joined with an invitation code.</summary>
        public static bool JoinedWithCode => _joinedWith != null;

        /// <summary>What this computer is behind, from asking the STUN servers.</summary>
        public static NatKind Nat => _nat;

        /// <summary>The STUN servers asked, for the dialog to name.</summary>
        public static string StunServers => string.Join(" and ", StunList().Select(s => s.host));

        /// <summary>The STUN servers set by NetplayStunServers ("host[:port], ..."), or the public ones when it is empty.</summary>
        private static IReadOnlyList<(string host, int port)> StunList() =>
            string.IsNullOrWhiteSpace(Config.ConfigOptions.RunninConfig.NetplayStunServers) ? Stun.Servers
            : Config.ConfigOptions.RunninConfig.NetplayStunServers.Split(',')
                .Select(s => TryParseAddress(s, Stun.DefaultPort, out var host, out var port) ? (host, port) : default)
                .Where(s => s.host != null).ToList();

        /// <summary>The router set by NetplayRouter ("address[:port]"), asked instead of the system's gateways;
        /// null when it is empty.</summary>
        private static PortMapperOptions? RouterOptions()
        {
            // The router must be a literal IP address. With no port given, the defaults stand for
            // both the PMP port and the SSDP target.
            if (!TryParseAddress(Config.ConfigOptions.RunninConfig.NetplayRouter, 0, out var host, out var port)
                    || !IPAddress.TryParse(host, out var router))
                return null;
            var defaults = PortMapperOptions.Default;
            return new PortMapperOptions
            {
                Gateways = new[] { router },
                PmpPort = port == 0 ? defaults.PmpPort : port,
                SsdpTarget = new IPEndPoint(router, port == 0 ? defaults.SsdpTarget.Port : port),
                AllowLoopback = IPAddress.IsLoopback(router),
            };
        }

        /// <summary>Ask the router and the STUN servers what this computer looks like and make the
        /// invitation code. Returns an error to show, or null.</summary>
        public static async Task<string?> CreateInvitation()
        {
            if (Role != Roles.Host || _transport == null)
                return "Host a game first.";
            var transport = _transport;

            // The router and STUN asked together, not back to back.
            var routerTask = OpenRouterPort(transport.Port);
            var mapped = await AskStun();
            var mapping = await routerTask;
            // The session may have ended or been replaced while the router and STUN were being
            // asked.
            if (transport != _transport)
                return null;   // the session ended while it waited: nothing to advertise to one
            var locals = NetTransport.LocalAddresses();
            _nat = ASE.Netplay.Nat.Classify(locals, mapped);

            var candidates = new List<IPEndPoint>();
            var publicV4 = mapped.FirstOrDefault(m => m.AddressFamily == AddressFamily.InterNetwork);
            // The port the router opened first, then STUN's address for this socket when it differs.
            var opened = UseRouterPort(mapping, publicV4);
            if (opened != null)
                candidates.Add(opened);
            if (publicV4 != null && !publicV4.Equals(opened))
                candidates.Add(publicV4);
            foreach (var a in locals.Where(a => a.AddressFamily == AddressFamily.InterNetwork
                    && !a.Equals(publicV4?.Address)).Take(2))
                candidates.Add(new IPEndPoint(a, transport.Port));
            if (transport.HasIPv6)   // two at most, or the code grows long on a net with privacy addressing
                foreach (var a in locals.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Take(2))
                    candidates.Add(new IPEndPoint(a, transport.PortV6));
            if (candidates.Count == 0)
                return "This computer has no network address to give out.";
            // A port the router opened makes this host reachable directly.
            _invitation = InviteCode.Create(opened != null ? NatKind.PortOpen : _nat, candidates);
            transport.SetCode(_invitation.Secret);
            ColoredConsole.WriteLine(publicV4 != null
                ? $"Online play: invitation code made — public address {publicV4} ({ASE.Netplay.Nat.Describe(_nat)})"
                : "Online play: invitation code made without a public address: the STUN servers did not answer",
                Config.ConfigOptions.DebugModes.Quiet);
            await PublishLink(transport, _invitation);
            StateChanged?.Invoke();
            return null;
        }

        /// <summary>Import an answer code from a friend into the open session.</summary>
        public static string? UseAnswer(string text)
        {
            if (Role != Roles.Host || _transport == null)
                return "Host a game first.";
            var answer = AnswerCode.Parse(text, out var error);
            if (answer == null)
                return error;
            // The tag must match the current invitation, so making a new invitation refuses
            // answers to the old one.
            if (_invitation == null || !answer.Tag.AsSpan().SequenceEqual(_invitation.Tag))
                return "That answer is for another invitation code, or an older one: ask the player to join with your current code.";
            _transport.Punch(answer.Candidates, 30000);
            ColoredConsole.WriteLine($"Online play: opening the way to {string.Join(", ", answer.Candidates)}",
                Config.ConfigOptions.DebugModes.Quiet);
            return null;
        }

        /// <summary>Join with a code: an invitation, or an invitation link. An invitation makes a
        /// guest and punches toward its host's candidates; a link reads the code from the website
        /// first, and the answer goes back over the same link when it can, through the clipboard
        /// otherwise. Returns an error to show, or null once attempts are under way.</summary>
        public static async Task<string?> JoinWithCode(string text)
        {
            if (string.IsNullOrWhiteSpace(PlayerName))
                return NameMissing;
            // A link is read from the website, and the code it holds then goes through the same
            // parsing as a typed one.
            if (WebCode.TryParse(text, out var link, out var linkError))
            {
                if (WebAddress is not { } web)
                    return "Invitation links go through a website, and this ASE is set to use none (NetplayWebUrl): ask the host for the code instead.";
                var read = await Mailbox(web).ReadOffer(link!, CancellationToken.None);
                if (!read.Ok)
                    return read.Message;
                text = read.Text;
                ColoredConsole.WriteLine($"Online play: invitation read from {web.Host} (the host has ASE {read.HostVersion})",
                    Config.ConfigOptions.DebugModes.Quiet);
                if (read.HostVersion != Config.Version)
                    ColoredConsole.WriteLine($"Online play: [[yellow]]the host has ASE {read.HostVersion} and this is {Config.Version}[[/yellow]]: the cables work between versions that have them, playing together on one machine needs the same one",
                        Config.ConfigOptions.DebugModes.Quiet);
            }
            else if (linkError != null)
                return linkError;
            var code = InviteCode.Parse(text, out var error);
            if (code == null)
                return error;

            // With no session yet, an Internet guest is started for the code.
            if (_transport == null && !StartSearching(GuestWays.Internet, out error))
                return error;
            // Also refuses a host, or a guest already connecting.
            if (Role != Roles.Guest || GuestState != GuestStates.Searching)
                return "Already connecting.";
            var transport = _transport!;
            _joinedWith = code;
            _answerText = null;
            _guestLink = link;
            _linkReported = false;
            // When joining through a link, a connection report is held until the answer has been
            // posted.
            _answerPending = link != null;
            _pendingReport = null;
            AnswerThroughWeb = false;
            Remote = "the host";
            GuestState = GuestStates.Connecting;
            transport.SetName(PlayerName);
            transport.StopDiscovery(); // a searching WAN guest was broadcasting for nobody
            transport.Connect(code.Candidates, code);
            StateChanged?.Invoke();
            ColoredConsole.WriteLine($"Online play: joining with a code — trying {string.Join(", ", code.Candidates)}",
                Config.ConfigOptions.DebugModes.Quiet);

            // Ask the router and STUN at once, while the attempts to the host run, then make the answer.
            var routerTask = OpenRouterPort(transport.Port);
            var mapped = await AskStun();
            var mapping = await routerTask;
            // As in CreateInvitation, the session may have been left, or joined again with another
            // code, while this waited.
            if (transport != _transport || _joinedWith != code)
                return null;   // the session was left or swapped while this waited
            var locals = NetTransport.LocalAddresses();
            _nat = ASE.Netplay.Nat.Classify(locals, mapped);
            var answer = new List<IPEndPoint>();
            var publicV4 = mapped.FirstOrDefault(m => m.AddressFamily == AddressFamily.InterNetwork);
            var opened = UseRouterPort(mapping, publicV4);
            if (opened != null)
                answer.Add(opened);   // as in the host's invitation: the router's port first
            if (publicV4 != null && !publicV4.Equals(opened))
                answer.Add(publicV4);
            foreach (var a in locals.Where(a => a.AddressFamily == AddressFamily.InterNetwork
                    && !a.Equals(publicV4?.Address)).Take(2))
                answer.Add(new IPEndPoint(a, transport.Port));
            if (transport.HasIPv6)   // two at most, or the code grows long on a net with privacy addressing
                foreach (var a in locals.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).Take(2))
                    answer.Add(new IPEndPoint(a, transport.PortV6));
            // With nothing to offer there is no answer to send.
            if (answer.Count > 0)
                _answerText = new AnswerCode(code.Tag, answer).ToText();
            // Posted only when joining through a link, with an answer made and a website set.
            if (link != null && _answerText != null && WebAddress is { } site)
            {
                // Through the site the host is watching, and reported whether it got there.
                var sent = await Mailbox(site).PostAnswer(link, _answerText, CancellationToken.None);
                if (transport != _transport || _joinedWith != code)
                    return null;   // the attempt ended while crossing the Internet: nothing to say about it
                AnswerThroughWeb = sent.Ok;
                ColoredConsole.WriteLine(sent.Ok
                    ? $"Online play: answer sent to the host through {site.Host}"
                    : $"Online play: [[yellow]]the answer could not go through {site.Host}[[/yellow]]: {sent.Message} Send the host the answer code instead.",
                    Config.ConfigOptions.DebugModes.Quiet);
            }
            // Cleared even when nothing was posted, for lack of an answer or of a website, so a
            // held report no longer waits.
            _answerPending = false;

            // A connection that already happened ran ahead of the answer, and its report was held
            // behind the post above: send it now.
            if (_pendingReport is { } held)
            {
                _pendingReport = null;
                ReportLink(held.Connected, held.Address);
            }
            ColoredConsole.WriteLine(publicV4 != null
                ? $"Online play: answer code made — public address {publicV4} ({ASE.Netplay.Nat.Describe(_nat)}); the host's NAT: {ASE.Netplay.Nat.Describe(code.Nat)}"
                : "Online play: answer code made without a public address: the STUN servers did not answer",
                Config.ConfigOptions.DebugModes.Quiet);
            // Warned only when both sides are behind a symmetric NAT and no router port was opened
            // here.
            if (_nat == NatKind.Symmetric && code.Nat == NatKind.Symmetric && opened == null)
                ColoredConsole.WriteLine("Online play: [[yellow]]both computers are behind a symmetric NAT[[/yellow]]: a direct connection is unlikely. IPv6, a port forwarded in the host's router, or a VPN such as Tailscale or ZeroTier are the ways round it.",
                    Config.ConfigOptions.DebugModes.Quiet);
            StateChanged?.Invoke();
            return null;
        }

        // --- Invitation links ---

        /// <summary>The exchange over the web: whether a link is up, delivered, expired, or
        /// failed.</summary>
        public static LinkStates Link { get; private set; }
        public enum LinkStates { None, Making, Ready, Used, Expired, Failed }

        /// <summary>The invitation link to hand out, and its code alone.</summary>
        public static string? LinkText { get; private set; }
        public static string? LinkCode { get; private set; }

        /// <summary>Why there is no link, when making one failed.</summary>
        public static string? LinkProblem { get; private set; }

        /// <summary>True when this guest's answer reached the website.</summary>
        public static bool AnswerThroughWeb { get; private set; }

        /// <summary>The website for invitation links (NetplayWebUrl), or null when none is set or it
        /// is not an http or https address.</summary>
        public static Uri? WebAddress =>
            Uri.TryCreate(Config.ConfigOptions.RunninConfig.NetplayWebUrl?.Trim(), UriKind.Absolute, out var web)
            && (web.Scheme == Uri.UriSchemeHttps || web.Scheme == Uri.UriSchemeHttp) ? web : null;

        private static WebMailbox Mailbox(Uri web)
        {
            // One mailbox per website: a changed address disposes the old one.
            if (_mailbox == null || _mailbox.Web != web)
            {
                _mailbox?.Dispose();
                _mailbox = new WebMailbox(web, Config.Version, null);
            }
            return _mailbox;
        }

        /// <summary>The router's port forwarding: not asked, opened, refused, or opened behind another
        /// NAT where it leads nowhere.</summary>
        public enum RouterStates { NotAsked, Opened, NotOpened, BehindAnotherNat }
        public static RouterStates Router { get; private set; }
        /// <summary>The mapping the router granted, for the dialog's address line; null when none was.</summary>
        public static PortMapping? RouterMapping { get; private set; }

        private static Task<PortMapping?> OpenRouterPort(int port)
        {
            // One ask per port: the session's second ask reuses the first.
            if (_routerTask != null && _routerPort == port)
                return _routerTask;
            // A session on another port: its mapping goes first.
            CloseRouterPort();
            _routerPort = port;
            return _routerTask = AskRouter(port);
        }

        internal static async Task<PortMapping?> AskRouter(int port)
        {
            try
            {
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why messages
                // are posted back to it.
                return await PortMapping.Open(port,
                    message => Dispatcher.UIThread.Post(() =>
                        ColoredConsole.WriteLine("Online play: " + message, Config.ConfigOptions.DebugModes.Quiet)),
                    RouterOptions(), default).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => ColoredConsole.WriteLine(
                    "Online play: asking the router to open the port failed: " + ex.Message,
                    Config.ConfigOptions.DebugModes.Quiet));
                return null;
            }
        }

        private static void CloseRouterPort()
        {
            // A caller that needs the removal done before going on waits on _routerClosing:
            // Shutdown does.
            var task = _routerTask;
            // The task is dropped at once. A background task waits for the open to finish and
            // releases whatever it granted, so an open still running is not left behind.
            _routerTask = null;
            Router = RouterStates.NotAsked;
            RouterMapping = null;
            if (task != null)
                _routerClosing = Task.Run(async () =>
                {
                    // Waits for the open to finish first.
                    var mapping = await task.ConfigureAwait(false);
                    if (mapping != null)
                        await mapping.Release().ConfigureAwait(false);
                });
        }

        /// <summary>Record the router's mapping and give the endpoint it opens from outside, or null
        /// when there is none or it lies behind another NAT.</summary>
        private static IPEndPoint? UseRouterPort(PortMapping? mapping, IPEndPoint? publicV4)
        {
            RouterMapping = mapping;
            if (mapping == null)
            {
                Router = RouterStates.NotOpened;
                return null;
            }
            // A router whose outside address is not the one the Internet sees stands behind another
            // NAT, and the port it opened does not reach this computer.
            if (PortMapping.Reach(mapping.ExternalAddress, publicV4?.Address) == MappingReach.BehindAnotherNat)
            {
                Router = RouterStates.BehindAnotherNat;
                ColoredConsole.WriteLine($"Online play: [[yellow]]the router's outside address ({mapping.ExternalAddress}) is not the one the Internet sees " +
                    $"({publicV4?.Address.ToString() ?? "unknown"})[[/yellow]]: there is another NAT beyond it, the operator's (CG-NAT) or a second router's, " +
                    "and the port it opened leads nowhere.",
                    Config.ConfigOptions.DebugModes.Quiet);
                return null;
            }
            Router = RouterStates.Opened;
            // With no external address from the router, STUN's public one stands in; with neither,
            // there is no endpoint.
            var outside = mapping.ExternalAddress ?? publicV4?.Address;
            return outside != null ? new IPEndPoint(outside, mapping.ExternalPort) : null;
        }

        /// <summary>Ask the STUN servers what this computer looks like, by one datagram from this
        /// same socket to each (the socket that sends is the socket any hole is made through).</summary>
        private static async Task<IReadOnlyList<IPEndPoint>> AskStun()
        {
            var servers = new List<IPEndPoint>();
            var names = new Dictionary<IPEndPoint, string>();
            foreach (var (host, port) in StunList())
            {
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // Only the first IPv4 address of each server, within 3 s; a server that fails
                    // to resolve is skipped.
                    var ipv4 = (await Dns.GetHostAddressesAsync(host, timeout.Token)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ipv4 != null)
                    {
                        servers.Add(new IPEndPoint(ipv4, port));
                        names[servers[^1]] = host;
                    }
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
                {
                }
            }
            var transport = _transport;
            // With no server resolved or no session left, nothing is sent and nothing is mapped.
            if (servers.Count == 0 || transport == null)
                return Array.Empty<IPEndPoint>();
            var waiter = new TaskCompletionSource<StunResult>();
            // An earlier sweep still waiting is finished empty before it is replaced.
            _stunWaiter?.TrySetResult(new StunResult(Array.Empty<(IPEndPoint, IPEndPoint)>())); // throw away an old one
            _stunWaiter = waiter;
            transport.QueryStun(servers);
            // Completed when the pump hands a StunResult to Handle, or completed empty by Stop or
            // by a newer sweep.
            var result = await waiter.Task;
            // Keep the first server's mapping alive for as long as the socket lives.
            if (transport == _transport)
                transport.KeepMappingAlive(servers[0]);
            foreach (var (server, answer) in result.Answers)
                ColoredConsole.WriteLine($"Online play: {names.GetValueOrDefault(server, server.ToString())} sees this computer as {answer}",
                    Config.ConfigOptions.DebugModes.Quiet);
            return result.Answers.Select(a => a.Mapped).ToList();
        }

        // --- Joining over the website -------------------------------------------

        /// <summary>Put the invitation link up and, once it is, wait for an answer through it. A code
        /// the site says is taken is tried again with a fresh one, three times at most.</summary>
        private static async Task PublishLink(NetTransport transport, InviteCode invitation)
        {
            CancelLink();
            if (WebAddress is not { } web)
                return;
            Link = LinkStates.Making;
            StateChanged?.Invoke();
            // Only Taken tries again with a fresh code; three collisions leave the link Failed.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var link = WebCode.Create();
                var pub = await Mailbox(web).PublishOffer(link, invitation.ToText(), CancellationToken.None);
                // The session or the invitation was replaced during the post, so the newer one's
                // state is left alone.
                if (transport != _transport || invitation != _invitation)
                    return; // the hosting this was filed under is over
                if (pub.Status == WebStatus.Taken)
                    continue;   // the code collided: try a fresh one
                if (!pub.Ok)
                {
                    Link = LinkStates.Failed;
                    LinkProblem = pub.Message;
                    ColoredConsole.WriteLine("Online play: [[yellow]]no invitation link[[/yellow]]: " + pub.Message,
                        Config.ConfigOptions.DebugModes.Quiet);
                    return;
                }
                _hostLink = link;
                Link = LinkStates.Ready;
                LinkText = link.Link(web);
                LinkCode = link.ToText();
                ColoredConsole.WriteLine($"Online play: invitation link made — {web.Host} keeps it, encrypted, for ten minutes and one player",
                    Config.ConfigOptions.DebugModes.Quiet);
                var cancel = _linkWait = new CancellationTokenSource();
                // Not awaited: the wait runs on until an answer arrives, the link expires or
                // fails, or CancelLink cancels it.
                _ = WaitForAnswer(Mailbox(web), link, transport, cancel.Token);
                return;
            }
            Link = LinkStates.Failed;
            LinkProblem = "The website could not file the invitation.";
        }

        private static async Task WaitForAnswer(WebMailbox mailbox, WebCode link,
            NetTransport transport, CancellationToken cancel)
        {
            var failures = 0;
            while (true)
            {
                WebReply reply;
                try
                {
                    reply = await mailbox.WaitAnswer(link, cancel);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // The session or the link may have been replaced during the await; a stale wait
                // stops without touching state.
                if (cancel.IsCancellationRequested || transport != _transport || _hostLink != link)
                    return;
                TimeSpan wait;
                switch (reply.Status)
                {
                    case WebStatus.Ok:
                        Link = LinkStates.Used;
                        // The link counts as Used even when the answer it brought cannot be used.
                        var error = UseAnswer(reply.Text);
                        ColoredConsole.WriteLine(error == null
                            ? "Online play: a player answered the invitation link: opening the way to them"
                            : "Online play: [[yellow]]the answer through the link could not be used[[/yellow]]: " + error,
                            Config.ConfigOptions.DebugModes.Quiet);
                        StateChanged?.Invoke();
                        return;
                    case WebStatus.Expired:
                        Link = LinkStates.Expired;
                        ColoredConsole.WriteLine("Online play: the invitation link expired unused (the code still works)",
                            Config.ConfigOptions.DebugModes.Quiet);
                        StateChanged?.Invoke();
                        return;
                    case WebStatus.Refused:
                    case WebStatus.Invalid:
                        Link = LinkStates.Failed;
                        LinkProblem = reply.Message;
                        ColoredConsole.WriteLine("Online play: [[yellow]]the invitation link stopped working[[/yellow]]: " + reply.Message,
                            Config.ConfigOptions.DebugModes.Quiet);
                        StateChanged?.Invoke();
                        return;
                    case WebStatus.Pending:
                        // Still waiting: the failure count restarts and the site's own wait is
                        // kept; a zero wait asks again at once.
                        failures = 0;
                        wait = reply.RetryAfter;
                        break;
                    default:
                        // Down, unreachable, or a reply that makes no sense: back off, honouring a
                        // Retry-After the site sent.
                        failures++;
                        // Doubling from 2 s: one failure waits 2 s, two wait 4 s, then 8 and 16,
                        // and from five failures on 30 s, since 1 << 5 is 32.
                        wait = reply.RetryAfter > TimeSpan.Zero ? reply.RetryAfter
                            : TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(failures, 5)));
                        break;
                }
                try
                {
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, cancel);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private static void CancelLink()
        {
            _linkWait?.Cancel();
            _linkWait = null;
            // A link still up is withdrawn from the site.
            if (_hostLink != null && Link == LinkStates.Ready && _mailbox != null)
            {
                var mailbox = _mailbox;
                var code = _hostLink;
                _ = Task.Run(() => mailbox.WithdrawOffer(code, CancellationToken.None));
            }
            _hostLink = null;
            Link = LinkStates.None;
            LinkProblem = null;
            LinkCode = null;
            LinkText = null;
        }

        /// <summary>Tell the site, once, how the guest's connection through a link turned out; held
        /// back while the answer is still being posted.</summary>
        private static void ReportLink(bool connected, IPEndPoint? address)
        {
            var link = _guestLink;
            var code = _joinedWith;
            // Reported only for a guest that joined through a link, only once, and only when a
            // mailbox exists.
            if (link == null || code == null || _linkReported || _mailbox == null)
                return;
            if (_answerPending)
            {
                _pendingReport = (connected, address);
                return;
            }
            // Not reported when the answer went back through the clipboard.
            if (!AnswerThroughWeb)
                return;   // the answer went back through the clipboard
            _linkReported = true;
            // A connected report always comes from PeerConnected, which carries the address.
            var path = connected ? WayIn(address!, code) : null;
            var mailbox = _mailbox;
            var nat = _nat;
            _ = Task.Run(() => mailbox.PostResult(link, connected, path, code.Nat, nat, CancellationToken.None));
        }

        /// <summary>Which way the guest got to the host, worded for the report: IPv6, the local
        /// network, one of the invitation's endpoints (the router's port when it was the first), or a
        /// punched hole.</summary>
        private static string WayIn(IPEndPoint address, InviteCode code)
        {
            // An IPv4 address mapped into IPv6 is compared as IPv4, on both sides.
            var a = address.Address.IsIPv4MappedToIPv6 ? address.Address.MapToIPv4() : address.Address;
            if (a.AddressFamily == AddressFamily.InterNetworkV6)
                return "ipv6";
            // A private address says nothing about the invitation's endpoints: another network's
            // address can be the same string.
            if (PortMapping.IsPrivateOrShared(a))
                return "lan";
            int match = code.Candidates.ToList().FindIndex(c =>
                (c.Address.IsIPv4MappedToIPv6 ? c.Address.MapToIPv4() : c.Address).Equals(a) && c.Port == address.Port);
            if (match >= 0)
                return code.Nat == NatKind.PortOpen && match == 0 ? "router" : "direct";
            return "punch";
        }

        /// <summary>One line on the session for the status bar, or null when there is none.</summary>
        public static string? StatusText
        {
            get
            {
                if (_transport == null)
                    return null;
                // The lockstep's own status line takes precedence while it runs.
                if (Lockstep.StatusText is { } sharing)
                    return sharing;
                var peers = Peers;
                if (Role == Roles.Host)
                {
                    var connected = peers.Where(p => p.State == PeerStates.Connected).ToList();
                    int asking = peers.Count(p => p.State == PeerStates.AwaitingDecision);
                    // One connected player shows a name and round trip; more show a count.
                    var text = connected.Count switch
                    {
                        0 => $"Hosting on port {Port}",
                        1 => "Hosting · " + connected[0].Name + " " + Rtt(connected[0]),
                        _ => $"Hosting · {connected.Count} players",
                    };
                    return asking > 0 ? $"{text} · {asking} asking to join" : text;
                }
                return GuestState switch
                {
                    GuestStates.Connecting => "Connecting to " + Remote + "…",
                    GuestStates.WaitingForAccept => "Waiting for " + Remote + " to accept…",
                    GuestStates.Connected => "Online · " + Remote + " " + Rtt(peers.FirstOrDefault()),
                    _ => null,
                };
            }
        }

        /// <summary>A peer's round trip, or nothing when it is not known.</summary>
        public static string Rtt(PeerInfo? peer)
        {
            if (peer == null || peer.RttMs < 0)
                return "";
            // Under 1 ms shows as "<1 ms", otherwise as whole milliseconds.
            return peer.RttMs < 1 ? "<1 ms" : $"{peer.RttMs:F0} ms";
        }

        /// <summary>Split a typed address into host and port: "host", "host:port", "[ipv6]" or
        /// "[ipv6]:port"; a bare IPv6 address takes the default port.</summary>
        public static bool TryParseAddress(string text, int defaultPort, out string host, out int port)
        {
            host = null!;
            port = defaultPort;
            text = (text ?? "").Trim();
            if (text.Length == 0)
                return false;
            string? portText = null;
            if (text.StartsWith('['))
            {
                int close = text.IndexOf(']');
                // A bracket never closed fails, and so does anything after "]" other than ":port".
                if (close < 0)
                    return false;
                host = text.Substring(1, close - 1);
                var rest = text.Substring(close + 1);
                if (rest.Length > 0)
                {
                    if (!rest.StartsWith(':'))
                        return false;
                    portText = rest.Substring(1);
                }
            }
            else if (text.Count(c => c == ':') == 1)
            {
                int colon = text.IndexOf(':');
                host = text.Substring(0, colon);
                portText = text.Substring(colon + 1);
            }
            else
                host = text;
            // A port must lie between 1 and 65535.
            if (portText != null && (!int.TryParse(portText, out port) || port < 1 || port > IPEndPoint.MaxPort))
                return false;
            // An empty host, as from "[]" or ":7000", fails, and so does any whitespace inside
            // one.
            return host.Length > 0 && !host.Any(char.IsWhiteSpace);
        }
    }
}
