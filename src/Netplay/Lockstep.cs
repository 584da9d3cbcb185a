using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Avalonia.Threading;

namespace ASE.Netplay;

/// <summary>
/// The computers playing one Atari together. The host's machine is THE machine: a guest's input goes to
/// the host, the host passes everybody's input on to everybody, and every machine applies it at the same
/// frame, Delay frames after it was made. A machine only waits when a frame's input from some player has
/// not arrived yet.
///
/// Starting, and starting again when somebody joins or leaves or a machine drifts apart, is an epoch: the
/// host's snapshot goes to every guest, everybody restarts from it together, and every machine's hash is
/// compared with the host's now and then.
/// </summary>
public static class Lockstep
{
    // Session-message types: the first byte of a message.
    public const byte MsgStart   = 65;   // host→guest  : the new epoch, its seed, its delay, the machine
    /// <summary>
    /// 66, 68 and 69 are checked by length and epoch on arrival. A message from the wrong side is
    /// ignored.
    /// </summary>
    public const byte MsgReady   = 66;   // guest→host  : this epoch's machine is started on my machine
    public const byte MsgCommand = 67;   // A→B         : a frame command
    public const byte MsgHash    = 68;   // guest→host  : my machine's hash at this frame (periodic)
    public const byte MsgStop    = 69;   // host→guest  : play is stopped

    /// <summary>A machine's hash goes to the host this often, for the desync check.</summary>
    private const int HashInterval = 50;

    /// <summary>
    /// How long a waiting machine goes before its own input datagram is sent again. It travels on the
    /// unreliable input channel, so a copy can be lost.
    /// </summary>
    private const long ResendMs = 30;

    /// <summary>"Waiting for the guest…" is shown only after the wait has lasted this long.</summary>
    private const long WaitShownMs = 400;

    /// <summary>
    /// How many drifts between the machines are allowed within a minute before the host stops. A re-start
    /// is not free (the whole machine goes to the joiner again), but more than three of them in a minute is
    /// a machine nobody can play.
    /// </summary>
    private const int MaxDesyncsPerMinute = 3;

    /// <summary>The network channel the input datagrams travel on.</summary>
    private const byte InputChannel = 1;

    //

    private static NetTransport _transport;                       // the live network, while in play
    private static bool _sharing;                                 // this is the host, and the machine is shared
    private static List<Guest> _guests = new();                   // who is playing on it
    /// <summary>
    /// ushort wraps after 65,535 epochs. A stale number is told apart only from the current one.
    /// </summary>
    private static ushort _lastEpoch;                             // so a new epoch is never "the old one again"
    private static bool _joined;                                  // this is a guest

    /// <summary>The machine in play right now; both the machine's own thread and this class read it.</summary>
    private static volatile Epoch _current;

    /// <summary>
    /// The controls and machine settings the user had for their own session, put back when the sharing
    /// stops. The machine itself keeps the host's settings while a guest plays on it.
    /// </summary>
    private static MachineSettings _userSettings;
    private static bool? _userAcsi, _userGemdos;

    /// <summary>
    /// The machine the USER had for their own session, while a guest plays on the host's: put back the
    /// next time they switch their machine on.
    /// </summary>
    private static UserMachine _userMachine;

    /// <summary>
    /// What the user's session machine is, while a guest's machine is the host's. Kept until it is put
    /// back where it was.
    /// </summary>
    private sealed record UserMachine(Config.ConfigOptions.STModels Model,
        Config.ConfigOptions.RAMConfigurations Ram, bool Mono, bool DriveB, bool Rtc);

    /// <summary>One player of a shared machine: the connection they play on, who they are, their version.</summary>
    public sealed record Guest(uint Peer, string Name, string AseVersion, double RttMs);

    public static event Action Changed;

    /// <summary>
    /// The host and guest flags are never both set: Start refuses while joined.
    /// </summary>
    public static bool Active => _sharing || _joined;

    public static bool IsHost => _sharing;

    public static bool IsGuest => _joined;

    /// <summary>
    /// 0 while no epoch is running.
    /// </summary>
    public static int Delay => _current?.Exchange.Delay ?? 0;

    /// <summary>The host shares its running machine with the guests who have joined.</summary>
    public static string Start(NetTransport transport, IReadOnlyList<Guest> guests)
    {
        if (_sharing || _joined) return "The game is already shared.";
        if (guests.Count == 0) return "Nobody has joined yet.";
        // Every guest must run the same version, since the machines must compute identical frames.
        Guest unsupported = guests.FirstOrDefault(g => g.AseVersion != Config.Version);
        if (unsupported != null)
            return $"{unsupported.Name} has ASE {unsupported.AseVersion} and you have {Config.Version}: playing one machine together needs the same" +
                " version on every computer. The MIDI cable works between any versions, the null-modem cable between any that have it.";
        if (MachineInput.Deterministic)
            return "Stop the recording or the playback first (Emulation menu).";
        if (ASEMain._mem?.ROM == null)
            return "The machine is not running.";

        var config = Config.ConfigOptions.RunninConfig;
        if (!HardDiskGames.Active)
        {
            if (config.GemdosDriveEnabled || config.AcsiImageEnabled)
                return "Your own hard disks cannot be shared: the program writes to the GEMDOS folder and the ACSI image as it runs, and the others would play with different disks. Switch them off in the Hard disk tab (library hard-disk games are fine).";
        }

        // The fields are set before BeginEpoch because it reads _transport and _guests. They are
        // reset again if it fails.
        _transport = transport;
        _sharing = true;
        _guests = guests.ToList();
        // Each new share starts with an empty desync window.
        _desyncs.Clear();
        string error = BeginEpoch("sharing the machine with " + Names(_guests));
        if (error != null)
        {
            _sharing = false;
            _guests = new List<Guest>();
            Changed?.Invoke();
            return error;
        }
        return null;
    }

    /// <summary>Whoever has connected has completed the handshake, or gone.</summary>
    public static void GuestsChanged(IReadOnlyList<Guest> connected)
    {
        if (!_sharing) return;

        // Guests with another version are left out, and each is logged only if they were not
        // already a player.
        var compatible = connected.Where(g => g.AseVersion == Config.Version).ToList();
        foreach (var g in connected.Where(g => g.AseVersion != Config.Version))
            if (!_guests.Any(old => old.Peer == g.Peer))
                ColoredConsole.WriteLine($"Online play: {g.Name} has ASE {g.AseVersion}, not {Config.Version}, and cannot join the shared machine", Config.ConfigOptions.DebugModes.Quiet);

        // The same peers in the same order means no new epoch. Any change, even a new order,
        // restarts.
        if (compatible.Select(g => g.Peer).SequenceEqual(_guests.Select(g => g.Peer)))
            return;
        // Nobody compatible is left, so sharing ends. The guests are not told because none remain.
        if (compatible.Count == 0)
        {
            Stop("everybody else left", false);
            return;
        }

        // Only names are kept, and only for the log line.
        var joined = compatible.Where(g => !_guests.Any(o => o.Peer == g.Peer)).Select(g => g.Name).ToList();
        var left = _guests.Where(o => !compatible.Any(g => g.Peer == o.Peer)).Select(g => g.Name).ToList();
        _guests = compatible;
        string error = BeginEpoch(joined.Count > 0 && left.Count > 0
            ? string.Join(", ", joined) + " joined and " + string.Join(", ", left) + " left"
            : joined.Count > 0 ? string.Join(", ", joined) + " joined" : string.Join(", ", left) + " left");
        // If a re-share fails, sharing ends and the guests are told.
        if (error != null) Stop("the machine could not be shared again (" + error + ")", true);
    }

    /// <summary>Ends playing together: the guests are told, and the user's own settings come back.</summary>
    public static void Stop(string reason, bool tellGuests = true)
    {
        if (!_sharing && !_joined) return;

        // _current is cleared first, so the network thread stops handing messages to this epoch.
        var epoch = _current;
        _current = null;
        if (_sharing && tellGuests && _transport != null)
        {
            var message = Message(MsgStop, w => w.Str(reason ?? ""));
            foreach (var g in _guests)
                Send(g.Peer, message);
        }

        _sharing = false;
        _joined = false;
        _guests = new List<Guest>();
        // The lockstep input mode is ended inside a pause. The return value is ignored.
        if (epoch != null && MachineInput.Mode == MachineInput.Modes.Lockstep)
            ASEMain.RunWhilePaused(() => MachineInput.End(reason == null ? "stopped playing together" : "stopped playing together: " + reason), out _);

        // Settings are restored only after the lockstep mode has ended.
        GiveBackSessionSettings();
        ColoredConsole.WriteLine("Online play: no longer playing together" + (reason == null ? "" : " (" + reason + ")") + "; the machine carries on here", Config.ConfigOptions.DebugModes.Quiet);
        Changed?.Invoke();
    }

    /// <summary>The player left without a word: the network this machine was playing through is gone.</summary>
    public static void Detach(string reason)
    {
        Stop(reason, tellGuests: false);
        // Stop sends nothing here, so the transport can be dropped after it.
        _transport = null;
    }

    //

    /// <summary>
    /// A new epoch: the machine(s) restart together from the host's snapshot. Starting to share, a player
    /// joining or leaving, and a guest's machine drifting apart are all this; only the reason for it differs.
    /// </summary>
    private static string BeginEpoch(string reason)
    {
        // Everything the new epoch runs on is the CURRENT one's, except the seed: the transport, the
        // guests, and the snapshot every machine is about to be (re)built from.
        var transport = _transport;
        var guests = _guests;
        var previous = _current;
        // The host is always player 0, and guests are 1..n in list order.
        int players = guests.Count + 1;
        // The input delay follows the distance to the guests.
        int delay = DelayFor(guests);
        // A fresh seed every epoch, including restarts after a desync.
        ulong seed = (ulong)Random.Shared.NextInt64();
        ushort number = ++_lastEpoch;

        byte[] snapshot = null; byte[] shared = null; InputState machine = null; InputState[] states = null;
        // Both snapshots and the input states are taken in one pause, so they describe the same
        // instant.
        if (!ASEMain.RunWhilePaused(() =>
        {
            snapshot = Snapshot.SaveToBytes(true, false);
            // The snapshot that goes to the guests.
            shared = Snapshot.SaveToBytes(true, true);
            if (previous != null && MachineInput.Mode == MachineInput.Modes.Lockstep)
            {
                // The machine's input and every player's own carry on from the previous epoch.
                machine = previous.Merger.Machine;
                states = new InputState[players];
                states[0] = previous.Merger.Player(0);
                for (int i = 0; i < guests.Count; i++)
                {
                    // p > 0 skips the host's slot 0 and a -1 for a guest not in the previous
                    // epoch. A new guest starts with nothing held.
                    int p = Array.IndexOf(previous.PeerOf, guests[i].Peer);
                    states[i + 1] = p > 0 ? previous.Merger.Player(p) : new();
                }
            }
            else
            {
                // The first epoch: this machine's own state is what every merger starts from, and the
                // guests start with nothing held.
                var own = MachineInput.LocalState;
                machine = own.Contribution();
                states = new InputState[players];
                states[0] = own;
                for (int p = 1; p < players; p++) states[p] = new();
            }
        }, out var pauseError)) return pauseError;

        var settings = MachineSettings.Capture();
        byte[] packed = Snapshot.Pack(w => w.Bytes(shared));
        var names = new[] { PlayerName }.Concat(guests.Select(g => g.Name)).ToArray();
        // Slot 0 is the host. On the host, PlayerOf starts at 1, so this 0 is never matched.
        var peers = new[] { 0u }.Concat(guests.Select(g => g.Peer)).ToArray();

        for (int i = 0; i < guests.Count; i++)
        {
            // Each guest learns its own player number.
            int you = i + 1;
            var message = Message(MsgStart, w =>
            {
                // This order must match OnStart's reads: number, seed, delay, players, you,
                // version, names, settings, merger state, player states, then the packed length
                // and bytes. A delay of 2..15 fits the byte, and OnStart accepts 1..60.
                w.U16(number); w.I64((long)seed); w.U8((byte)delay);
                w.U8((byte)players); w.U8((byte)you);
                w.Str(Config.Version);
                foreach (var n in names) w.Str(n);
                settings.Write(w);
                w.Bytes(machine.ToBytes());
                foreach (var s in states) w.Bytes(s.ToBytes());
                w.I32(packed.Length); w.Bytes(packed);
            });
            Send(guests[i].Peer, message);
        }

        // The host is player 0 (me = 0). The guests' starts are already sent before the host
        // restarts.
        var opened = new Epoch(transport, number, players, 0, delay, seed, peers, names, states, machine);
        if (!Restart(opened, snapshot, out var error)) return error;

        ColoredConsole.WriteLine($"Online play: playing together — {reason}; {delay} frames of delay (epoch {opened.Number})", Config.ConfigOptions.DebugModes.Quiet);
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// The new epoch, and the machine everybody is at, from it. The epoch is swapped in before the snapshot
    /// is loaded, so the machine begins its frames with it.
    /// </summary>
    private static bool Restart(Epoch epoch, byte[] snapshot, out string error)
    {
        Snapshot.SnapshotFile file;
        try { file = Snapshot.Parse(snapshot); }
        catch (Exception e)
        {
            error = $"the machine could not be read ({e.Message})";
            return false;
        }

        // The mouse capture this machine had is put back once the machine is restarted.
        bool captured = ASEMain.IsMouseCaptured;
        // Swapped in before the snapshot loads, so the machine's first frame already runs under
        // this epoch.
        _current = epoch;
        if (!ASEMain.RestartFromSnapshot(file, () => MachineInput.Begin(MachineInput.Modes.Lockstep, epoch, epoch.Seed, epoch.Merger.Machine.Mouse), out error))
        {
            // No machine to play in: the epoch is dropped, and everything frame-driven stops with it.
            // "EpochClosed" is not called: the caller is the one deciding what happens next.
            _current = null;
            if (MachineInput.Mode == MachineInput.Modes.Lockstep) ASEMain.RunWhilePaused(() => MachineInput.End("the shared machine could not be started"), out _);
            return false;
        }
        // Restarting drops the capture, so it is taken again if it was held.
        if (captured) ASEMain.CaptureMouse(true);
        // The window is told on the UI thread, since this can run on the network thread.
        Dispatcher.UIThread.Post(() => ASEMain.MainWindow?.OnSharedMachineChanged());
        error = null;
        return true;
    }

    /// <summary>
    /// The input delay in frames, from the round trips to the guests: the two furthest set it, and it is
    /// between 2 and 15 frames.
    /// </summary>
    private static int DelayFor(IReadOnlyList<Guest> guests)
    {
        // A guest whose round trip is not known yet is taken to be as far as the furthest known one
        // (50 ms when none is known), not zero, so the game does not start with too little delay.
        double known = guests.Where(g => g.RttMs >= 0).Select(g => g.RttMs).DefaultIfEmpty(50.0).Max();
        // Example: round trips 80, 40 and unknown. The unknown one counts as 80, giving 80, 80,
        // 40. The path is (80+80)/2 = 80 ms, and (80 + max(8, 40)) / 19.98 ≈ 6.01, which rounds up
        // to 7, plus 1 gives 8 frames. One guest at 20 ms: (10 + 8) / 19.98 rounds up to 1, plus 1
        // gives 2.
        var distances = guests.Select(g => g.RttMs < 0 ? known : g.RttMs).OrderByDescending(r => r).ToList();
        double longestPathMs = distances.Count >= 2 ? (distances[0] + distances[1]) / 2 : distances[0] / 2;
        double frameMs = VideoTiming.FRAME_SECONDS * 1000.0;
        return Math.Clamp((int)Math.Ceiling((longestPathMs + Math.Max(8.0, longestPathMs / 2)) / frameMs) + 1, 2, 15);
    }

    /// <summary>
    /// The host's first machine (and every later one): the guest restarts the machine from the host's
    /// snapshot, applies the host's own player's starting state, and is at the machine's frame 0.
    /// </summary>
    private static void OnStart(NetTransport transport, uint hostPeer, byte[] message)
    {
        Epoch epoch; byte[] start; MachineSettings settings; string version;
        bool firstStart; Config.ConfigOptions config; string error;
        try
        {
            var r = new Snapshot.Reader(message);
            // Skips the type byte.
            r.U8();
            ushort number = r.U16();
            ulong seed = (ulong)r.I64();
            int delay = r.U8();
            int players = r.U8();
            int you = r.U8();
            version = r.Str();
            // Bounds are checked before any array is sized from them. A guest is never player 0.
            if (players < 2 || players > 16 || you < 1 || you >= players || delay < 1 || delay > 60)
                throw new InvalidDataException("not a shared game this version understands");
            var names = new string[players];
            for (int i = 0; i < players; i++) names[i] = r.Str();
            settings = MachineSettings.Read(r);
            var machine = InputState.FromBytes(r.Bytes(InputState.Size))
                ?? throw new InvalidDataException("corrupt input state");
            var states = new InputState[players];
            for (int i = 0; i < players; i++)
                states[i] = InputState.FromBytes(r.Bytes(InputState.Size)) ?? throw new InvalidDataException("corrupt input state");
            int length = r.I32();
            // The snapshot was packed with Pack. Everything it holds is the snapshot.
            var unpacked = Snapshot.Unpack(r.Bytes(length));
            start = unpacked.Bytes(unpacked.Remaining);
            var peers = new uint[players];
            // A guest knows only the host's connection. The other slots stay 0, and PlayerOf on a
            // guest matches only slot 0.
            peers[0] = hostPeer;
            epoch = new Epoch(transport, number, players, you, delay, seed, peers, names, states, machine);
        }
        catch (Exception e)
        {
            LeaveWithError($"the host's machine could not be read ({e.Message})");
            return;
        }

        // Checked after a full parse, so a bad message and a wrong version give different errors.
        if (version != Config.Version)
        {
            LeaveWithError($"the host has ASE {version} and you have {Config.Version}: playing one machine together needs the same version");
            return;
        }

        // Only the first start captures the user's settings, so a later epoch cannot overwrite
        // them with the host's.
        firstStart = !_joined;
        if (firstStart)
        {
            // The user's own machine and controls are put back when this stops.
            var c = Config.ConfigOptions.RunninConfig;
            _userSettings = MachineSettings.Capture();
            _userAcsi = c.AcsiImageEnabled; _userGemdos = c.GemdosDriveEnabled;
            // ??= keeps a machine captured earlier that has not yet been put back.
            _userMachine ??= new(c.STModel, c.RAMConfiguration,
                c.MonochromeMonitor, c.DriveBEnabled, c.RealTimeClock);
            UpdateOverlay();
        }
        _transport = transport;
        _joined = true;

        // The host's machine, but this guest's mouse sensitivity. The hard disks are this PC's own, so
        // they are off while the host's machine runs here.
        config = Config.ConfigOptions.RunninConfig;
        // The host's settings apply, except this guest's mouse sensitivity.
        settings.MouseSensitivity = config.MouseSensitivity;
        settings.Apply();
        // Switched off after Apply so the host's settings cannot turn them back on.
        config.AcsiImageEnabled = false;
        config.GemdosDriveEnabled = false;

        // Restart from the host's machine, and answer.
        if (!Restart(epoch, start, out error))
        {
            LeaveWithError($"the host's machine could not be started here ({error})");
            return;
        }

        // The type byte plus a 16-bit epoch makes 3 bytes, the length the host's MsgReady check
        // requires.
        Send(hostPeer, Message(MsgReady, w => w.U16(epoch.Number)));
        ColoredConsole.WriteLine(firstStart
            ? $"Online play: playing together on {epoch.Names[0]}'s machine — {epoch.Exchange.Delay} frames of delay"
            : $"Online play: {epoch.Names[0]}'s machine again (epoch {epoch.Number})", Config.ConfigOptions.DebugModes.Quiet);
        Changed?.Invoke();
    }

    private static void LeaveWithError(string error)
    {
        ColoredConsole.WriteLine("Online play: [[red]]" + error + "[[/red]]", Config.ConfigOptions.DebugModes.None);
        // Stop runs before leaving, so the user's settings come back even when the session is
        // left.
        Stop(error, tellGuests: false);
        NetSession.Leave();
    }

    /// <summary>Puts the user's own machine settings and controls back.</summary>
    private static void GiveBackSessionSettings()
    {
        var config = Config.ConfigOptions.RunninConfig;
        if (_userSettings != null)
        {
            _userSettings.Apply();
            _userSettings = null;
        }
        if (_userAcsi != null)
        {
            config.AcsiImageEnabled = _userAcsi.Value;
            config.GemdosDriveEnabled = _userGemdos.Value;
            _userAcsi = _userGemdos = null;
        }
        UpdateOverlay();
    }

    /// <summary>Puts the user's own machine back, which playing on the host's machine left as the host's.</summary>
    public static void BeforePowerOn()
    {
        // Not while joined: the host's machine is still in use here.
        if (_userMachine == null || _joined) return;
        var c = Config.ConfigOptions.RunninConfig;
        c.STModel = _userMachine.Model;
        c.RAMConfiguration = _userMachine.Ram;
        c.MonochromeMonitor = _userMachine.Mono;
        c.DriveBEnabled = _userMachine.DriveB;
        c.RealTimeClock = _userMachine.Rtc;
        _userMachine = null;
        UpdateOverlay();
        Dispatcher.UIThread.Post(() => ASEMain.MainWindow?.OnSharedMachineChanged());
    }

    /// <summary>The machine now running is the user's own: there is nothing of theirs to put back.</summary>
    public static void ForgetUserMachine()
    {
        // A guest still has its own machine to get back, so nothing is forgotten.
        if (_joined) return; // playing together on ANOTHER's machine: theirs is still to be put back
        _userMachine = null;
        UpdateOverlay();
    }

    /// <summary>
    /// Where the user's own controls go when configs are written while the machine is shared: on every
    /// write (the overlay is reapplied each time), so a save made by anything else cannot take the host's
    /// settings into the config file. Removed when there is nothing of theirs to restore.
    /// </summary>
    private static void UpdateOverlay()
    {
        // The values are copied now, so the overlay keeps this moment's settings even after the
        // fields are cleared. Acsi and GEMDOS are always set together, so one check covers both.
        var settings = _userSettings;
        var acsi = _userAcsi;
        var gemdos = _userGemdos;
        var machine = _userMachine;
        Config.PersistOverlay = settings == null && acsi == null && machine == null ? null : c =>
        {
            if (settings != null)
            {
                c.CycleExactBus = settings.CycleExactBus;
                c.BusPhase = settings.BusPhase;
                c.MfpWaitCycles = settings.MfpWaitCycles;
                c.CpuSyncSliceCycles = settings.CpuSyncSliceCycles;
            }
            if (acsi != null)
            {
                c.AcsiImageEnabled = acsi.Value;
                c.GemdosDriveEnabled = gemdos.Value;
            }
            if (machine != null)
            {
                // The user's own machine, so that a config written while a machine is joined does not
                // hold the host's model, memory and drives. The machine is not restarted by this; the next
                // time the player switches their machine on it starts as this.
                c.STModel = machine.Model;
                c.RAMConfiguration = machine.Ram;
                c.MonochromeMonitor = machine.Mono;
                c.DriveBEnabled = machine.DriveB;
                c.RealTimeClock = machine.Rtc;
            }
        };
    }

    //

    /// <summary>Called from the network thread.</summary>
    public static bool OnNetworkMessage(uint peer, byte[] message)
    {
        // An empty message is left to other handlers.
        if (message.Length == 0) return false;
        switch (message[0])
        {
            case MsgCommand:
                var epoch = _current;
                // A command with no epoch running, or for another epoch, is consumed and dropped.
                if (epoch == null) return true;
                if (!LockstepExchange.DecodeCommand(message, out var commandEpoch, out int from, out long frame, out var command)
                    || commandEpoch != epoch.Number) return true;
                int player = epoch.PlayerOf(peer);
                // Relayed only after the exchange accepts it, so nothing it rejects reaches the
                // others.
                if (player < 0 || !epoch.Exchange.AddCommand(player, from, frame, command)) return true;
                // The host passes every machine's command on to the other guests.
                if (epoch.Exchange.IsHost)
                {
                    // Skips slot 0 (the host itself) and the sender.
                    for (int i = 1; i < epoch.PeerOf.Length; i++)
                        if (i != player) epoch.Transport.SendMessage(epoch.PeerOf[i], message);
                }
                return true;
            case MsgHash:
            {
                // Guest → host only. A wrong-length or wrong-epoch message is dropped.
                var host = _current;
                // 15 bytes: the type, a 16-bit epoch, a 32-bit frame and a 64-bit hash, as
                // EndFrame builds them.
                if (host == null || !host.Exchange.IsHost || message.Length != 15) return true;
                var r = new Snapshot.Reader(message);
                r.U8();
                ushort number = r.U16();
                long frameNumber = r.U32();
                ulong machineHash = (ulong)r.I64();
                int sender = host.PlayerOf(peer);
                // sender > 0 drops hashes from unknown connections and any claiming to be the
                // host.
                if (number == host.Number && sender > 0) host.RecordHash(sender, frameNumber, machineHash);
                return true;
            }
        }
        return false;
    }

    /// <summary>Called from the network thread; the machine's own thread reads what it receives.</summary>
    public static bool OnNetworkDatagram(uint peer, byte channel, byte[] data)
    {
        // Other channels are left to other handlers.
        if (channel != InputChannel) return false;
        var epoch = _current;
        if (epoch != null)
        {
            int player = epoch.PlayerOf(peer);
            // Every player's datagrams go to a host (who relays them), so a datagram can be from any player of that epoch.
            if (player >= 0) epoch.Exchange.OnDatagram(player, data);
        }
        return true;
    }

    //

    /// <summary>Called from the network thread.</summary>
    public static bool OnSessionMessage(NetTransport transport, uint peer, byte[] message, bool fromHost)
    {
        if (message.Length == 0) return false;
        switch (message[0])
        {
            case MsgStart when fromHost:
                OnStart(transport, peer, message);
                return true;
            case MsgStop when fromHost:
                // The host pressed stop — or closed. Honored at once, so no machine waits for inputs
                // that will never come.
                if (_joined)
                {
                    string reason;
                    // A missing or cut-off reason just counts as none.
                    try { var r = new Snapshot.Reader(message); r.U8(); reason = r.Str(); } catch { reason = ""; }
                    string who = _current?.Names[0] ?? "the host";
                    Stop(string.IsNullOrEmpty(reason) ? who + " stopped it" : who + " stopped it: " + reason, tellGuests: false);
                }
                return true;
            case MsgReady:
                // A guest's machine is started on THIS epoch.
                if (message.Length == 3 && _current is { } ready && ready.Exchange.IsHost
                    && ((message[1] << 8) | message[2]) == ready.Number)
                {
                    int player = ready.PlayerOf(peer);
                    // Only the host's wait text uses this, to show "Sending the machine to …".
                    if (player > 0) ready.Running[player] = true;
                }
                return true;
            case MsgStart:
            case MsgStop:
            case MsgCommand:
            case MsgHash:
                // A start or stop from anyone but the host is ignored; commands and hashes are handled on
                // the network path.
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The epoch ended while the machine was running: the host starts a fresh epoch for everybody, a guest
    /// leaves.
    /// </summary>
    private static void EpochClosed(Epoch epoch, string reason)
    {
        // An epoch that is no longer current, or already replaced, is ignored.
        if (!ReferenceEquals(epoch, _current)) return; // an epoch already replaced; just let the machine run
        _current = null;
        if (_sharing)
        {
            // Any epoch end while sharing restarts everybody from the host's machine.
            string error = BeginEpoch(reason ?? "the machine changed");
            if (error != null) Stop("the machine could not be shared again (" + error + ")", tellGuests: true);
        }
        else if (_joined)
        {
            LeaveWithError(reason ?? "the shared machine stopped");
        }
    }

    private static readonly Queue<long> _desyncs = new();

    /// <summary>The two machines' hashes disagreed at <paramref name="frame"/> of <paramref name="epoch"/>.</summary>
    private static void Desynced(Epoch epoch, int player, long frame)
    {
        if (!ReferenceEquals(epoch, _current) || !_sharing) return;

        // Entries older than 60 s drop out first. Example: a fourth drift within one minute makes
        // the count 4 and stops the share.
        long now = Environment.TickCount64;
        while (_desyncs.Count > 0 && now - _desyncs.Peek() > 60_000) _desyncs.Dequeue();
        _desyncs.Enqueue(now);
        string who = epoch.Names[player];

        if (_desyncs.Count > MaxDesyncsPerMinute)
        {
            Stop($"the machines kept drifting apart ({who}'s, at frame {frame})", tellGuests: true);
            return;
        }
        ColoredConsole.WriteLine($"Online play: [[yellow]]{who}'s machine drifted apart from yours at frame {frame} of epoch {epoch.Number}[[/yellow]]; sending it the machine again", Config.ConfigOptions.DebugModes.Quiet);
        string error = BeginEpoch($"{who}'s machine had drifted apart");
        if (error != null) Stop("the machine could not be shared again (" + error + ")");
    }

    //

    /// <summary>What is going on at the machine, for the bar under the game; null while nobody is playing.</summary>
    public static string StatusText
    {
        get
        {
            if (!Active) return null;
            var epoch = _current;
            if (epoch == null) return _sharing ? "Sharing the machine…" : "Waiting for the host's machine…";

            int waiting = epoch.WaitingFor;
            // WaitingSince is a long written by the machine's thread, so it is read with
            // Interlocked.
            if (waiting >= 0 && Environment.TickCount64 - Interlocked.Read(ref epoch.WaitingSince) >= WaitShownMs)
                return epoch.Exchange.IsHost && waiting > 0 && !epoch.Running[waiting]
                    ? "Sending the machine to " + epoch.Names[waiting] + "…"
                    : "Waiting for " + epoch.Names[waiting] + "…";

            string who = epoch.Exchange.IsHost
                ? (epoch.Names.Length == 2 ? epoch.Names[1] : $"{epoch.Names.Length - 1} players")
                : epoch.Names[0];
            return $"Playing together · {who} · {epoch.Exchange.Delay} frames";
        }
    }

    /// <summary>Who is playing on the machine now, host first.</summary>
    public static IReadOnlyList<string> Players => _current?.Names ?? [];

    /// <summary>A snapshot of the machine, to a new timestamped file, taken at a scheduled frame.</summary>
    public static bool ScheduleSnapshot(out string path)
    {
        path = ASEMain.NewTimestampedPath(Config.SnapshotsDir, "ase_snapshot", "snap");
        // The path is sent as the command's data. The others get a Nop instead, as BeginFrame
        // does.
        return MachineInput.Schedule(new FrameCommand(CommandKind.Snapshot, 0, Encoding.UTF8.GetBytes(path)));
    }

    //

    private static string PlayerName
    {
        get
        {
            string name = (Config.ConfigOptions.RunninConfig.NetplayPlayerName ?? "").Trim();
            // A blank name shows as "Host".
            return name.Length > 0 ? name : "Host";
        }
    }

    private static string Names(IEnumerable<Guest> guests) => string.Join(", ", guests.Select(g => g.Name));

    private static byte[] Message(byte type, Action<Snapshot.Writer> body)
    {
        using var memory = new MemoryStream();
        var w = new Snapshot.Writer(memory);
        w.U8(type);
        body(w);
        return memory.ToArray();
    }

    private static void Send(uint peer, byte[] message)
    {
        // Send failures are swallowed, so a dropped peer cannot break a stop or an epoch start.
        try { _transport?.SendMessage(peer, message); }
        catch { /* connection error or disconnected */ }
    }

    //

    /// <summary>
    /// One epoch of the shared machine, as the machine's thread sees it: the exchange of every player's
    /// input, the merger that turns it into the machine's, and the hashes for the desync check.
    /// </summary>
    private sealed class Epoch : MachineInput.IFrameSession
    {
        /// <summary>At most this many of this machine's own events go into one frame; the rest wait.</summary>
        private const int MaxEventsPerFrame = LockstepExchange.MaxEventsPerFrame;

        /// <summary>At most this many of this machine's own commands go into one frame; the rest wait.</summary>
        private const int MaxCommandsPerFrame = LockstepExchange.MaxCommandsPerFrame;

        public readonly NetTransport Transport;
        public readonly LockstepExchange Exchange;
        public readonly InputMerger Merger;
        public readonly ulong Seed;
        public readonly uint[] PeerOf;
        public readonly string[] Names;
        public readonly bool[] Running;
        public long WaitingSince;
        /// <summary>
        /// -1 while not waiting, otherwise the player whose input is missing. The status text reads
        /// it from the UI thread.
        /// </summary>
        public volatile int WaitingFor = -1;

        public ushort Number => Exchange.Epoch;

        private bool _synced;
        private long _nextFrame;
        private bool _desyncReported;
        private readonly List<InputEvent> _pending = new();
        private readonly List<FrameCommand> _pendingCommands = new();
        private readonly List<(int Player, InputEvent Event)> _events = new();
        private readonly List<(int Player, FrameCommand Command)> _commands = new();
        private long _lastSent = long.MinValue;
        private readonly object _hashLock = new();
        private readonly Dictionary<long, ulong> _ownHashes = new();
        private readonly Dictionary<(int Player, long Frame), ulong> _guestHashes = new();

        public Epoch(NetTransport transport, ushort number, int players, int me, int delay, ulong seed,
            uint[] peerOf, string[] names, InputState[] states, InputState machine)
        {
            Transport = transport;
            Exchange = new LockstepExchange(number, players, me, delay);
            Merger = new InputMerger(states, machine);
            Seed = seed;
            PeerOf = peerOf;
            Names = names;
            Running = new bool[players];
            // This machine's own slot is running from the start. The host marks guests as their
            // Ready arrives.
            Running[me] = true;
        }

        /// <summary>The player a connection plays; -1 for a connection that is not one of them.</summary>
        public int PlayerOf(uint peer)
        {
            // A guest hears only from the host, which is player 0.
            if (!Exchange.IsHost) return peer == PeerOf[0] ? 0 : -1;
            for (int p = 1; p < PeerOf.Length; p++)
                if (PeerOf[p] == peer) return p;
            return -1;
        }

        public bool Ready(long frame)
        {
            if (Exchange.Ready(frame, out int waiting))
            {
                WaitingFor = -1;
                return true;
            }
            // Only the first failed frame of a wait sets the time, so the shown delay counts from
            // the start of the wait.
            if (WaitingFor < 0) Interlocked.Exchange(ref WaitingSince, Environment.TickCount64);
            WaitingFor = waiting;
            return false;
        }

        public void Idle()
        {
            // Resends while waiting, at most every ResendMs, in case a copy on the unreliable
            // channel was lost.
            if (Environment.TickCount64 - _lastSent >= ResendMs) SendInput();
        }

        public bool BeginFrame(long frame, IReadOnlyList<FrameCommand> logged, IReadOnlyList<InputEvent> captured,
            out IReadOnlyList<FrameCommand> run, out IReadOnlyList<InputEvent> apply)
        {
            _nextFrame = frame;

            // This machine's own input: first how this player's state differs from the merger's, then what
            // was left over from earlier frames, then what was captured now.
            var input = new List<InputEvent>();
            if (!_synced)
            {
                _synced = true;
                // Once per epoch, the difference between the merger's view of this player and the
                // real local state goes out as events, so keys held across the restart stay held.
                Merger.Player(Exchange.Me).DiffTo(MachineInput.LocalState, input);
            }
            input.AddRange(_pending);
            input.AddRange(captured);
            _pending.Clear();
            // Beyond MaxEventsPerFrame, the rest are kept in order for the next frames.
            if (input.Count > MaxEventsPerFrame)
            {
                _pending.AddRange(input.Skip(MaxEventsPerFrame));
                input.RemoveRange(MaxEventsPerFrame, input.Count - MaxEventsPerFrame);
            }

            _pendingCommands.AddRange(logged);
            int count = Math.Min(_pendingCommands.Count, MaxCommandsPerFrame);
            // Example: input made at frame 100 with a delay of 4 is applied everywhere at frame
            // 104.
            long due = frame + Exchange.Delay;
            for (int i = 0; i < count; i++)
            {
                var command = _pendingCommands[i];
                // This machine's own command is added here too, since it is not relayed back to
                // its sender.
                Exchange.AddCommand(Exchange.Me, Exchange.Me, due, command);
                // A snapshot's file is this machine's own: the others get a command without it.
                var sent = command.Kind == CommandKind.Snapshot ? new FrameCommand(CommandKind.Nop, 0, null) : command;
                byte[] message = LockstepExchange.EncodeCommand(MsgCommand, Number, Exchange.Me, due, sent);
                if (Exchange.IsHost)
                {
                    for (int p = 1; p < PeerOf.Length; p++)
                        Transport.SendMessage(PeerOf[p], message);
                }
                else
                {
                    Transport.SendMessage(PeerOf[0], message);
                }
            }
            // Only the commands sent are removed. The rest wait for later frames.
            _pendingCommands.RemoveRange(0, count);
            Exchange.Produce(due, input, count);
            // This frame's input goes out at once, not only on resends.
            SendInput();

            var events = new List<InputEvent>();
            // At frame 0 the merger first settles its starting state into events.
            if (frame == 0) Merger.Settle(events);
            _events.Clear();
            _commands.Clear();
            Exchange.Take(frame, _events, _commands);
            foreach (var (player, e) in _events)
                Merger.Apply(player, e, events);
            run = _commands.Select(c => c.Command).ToList();
            apply = events;
            return true;
        }

        private void SendInput()
        {
            _lastSent = Environment.TickCount64;
            try
            {
                if (Exchange.IsHost)
                {
                    for (int p = 1; p < PeerOf.Length; p++)
                        Transport.SendDatagram(PeerOf[p], InputChannel, Exchange.BuildDatagram(p, _nextFrame));
                }
                else
                {
                    Transport.SendDatagram(PeerOf[0], InputChannel, Exchange.BuildDatagram(0, _nextFrame));
                }
            }
            catch (ObjectDisposedException) { /* the network is already gone */ }
        }

        public bool EndFrame(long completed)
        {
            _nextFrame = completed;
            // A hash every 50 completed frames, for example 50, 100 and 150.
            if (completed % HashInterval != 0) return true;

            ulong hash = MachineHash.Compute();
            if (Exchange.IsHost)
            {
                RecordHash(0, completed, hash);
            }
            else
            {
                var message = new byte[15];
                message[0] = MsgHash;
                BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(1), Number);
                // The frame is cut to 32 bits. The host reads it back with U32.
                BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(3), (uint)completed);
                BinaryPrimitives.WriteUInt64BigEndian(message.AsSpan(7), hash);
                Transport.SendMessage(PeerOf[0], message);
            }
            return true;
        }

        /// <summary>
        /// A machine's hash at a frame: the host's own is compared with the guests' that arrived first, a
        /// guest's with the host's. The first difference is reported once.
        /// </summary>
        public void RecordHash(int player, long frame, ulong hash)
        {
            int differs = -1;
            lock (_hashLock)
            {
                // After one reported drift, later hashes of this epoch are ignored.
                if (_desyncReported) return;
                if (player == 0)
                {
                    _ownHashes[frame] = hash;
                    for (int p = 1; p < Names.Length; p++)
                        if (_guestHashes.Remove((p, frame), out var theirs) && theirs != hash) differs = p;
                    // Only the last 1000 frames of the host's own hashes are kept for late guest
                    // hashes.
                    foreach (long old in _ownHashes.Keys.Where(f => f < frame - 1000).ToList())
                        _ownHashes.Remove(old);
                }
                else if (_ownHashes.TryGetValue(frame, out var own))
                {
                    if (own != hash) differs = player;
                }
                else if (_guestHashes.Count < 1000)
                {
                    _guestHashes[(player, frame)] = hash;
                }

                if (differs < 0) return;
                _desyncReported = true;
            }
            // Posted to the UI thread outside the lock. Desynced checks again that this epoch is
            // still current.
            Dispatcher.UIThread.Post(() => Desynced(this, differs, frame));
        }

        public void Leaving(InputState local, List<InputEvent> owed) => Merger.Leave(local, owed);

        public string Close(string reason)
        {
            // Runs on the UI thread. EpochClosed ignores it if a newer epoch has already taken
            // over.
            Dispatcher.UIThread.Post(() => EpochClosed(this, reason));
            return $"Online play: epoch {Number} of the shared machine ended{(reason == null ? "" : " (" + reason + ")")}";
        }
    }
}
