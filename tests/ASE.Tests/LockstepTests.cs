using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ASE.Netplay;
using Xunit;

namespace ASE.Tests;

/// <summary>Two ends of a shared machine, as Lockstep's epochs join LockstepExchange and InputMerger.</summary>
public class LockstepTests
{
    /// <summary>
    /// Both ends must share the epoch that every exchange message carries.
    /// </summary>
    private const ushort Epoch = 7;

    /// <summary>One machine: its exchange, its merger, and what it applied at each frame.</summary>
    private sealed class End(int me, int delay)
    {
        /// <summary>
        /// Two players; me is this end's player index.
        /// </summary>
        public readonly LockstepExchange Exchange = new(Epoch, 2, me, delay);
        public readonly InputMerger Merger = new([new InputState(), new InputState()], new InputState());
        public readonly List<string> Applied = [];
        public long Frame;

        /// <summary>A frame as Epoch.BeginFrame runs it: own input for Delay frames ahead, then the frame's input taken and merged.</summary>
        public void Run(List<InputEvent> input, int commands, List<(int, FrameCommand)>? taken = null)
        {
            // Input made at frame f is scheduled for f + Delay. With Delay 3, frame 0's key is
            // applied at frame 3.
            Exchange.Produce(Frame + Exchange.Delay, input, commands);
            var events = new List<(int Player, InputEvent Event)>();
            var output = new List<InputEvent>();
            // Take only yields frame Frame's events. Run is called only once Ready has reported
            // the frame complete.
            Exchange.Take(Frame, events, taken ?? []);
            foreach (var (player, e) in events) Merger.Apply(player, e, output);
            // Each entry is prefixed with its frame, so comparing the two lists also compares when
            // events were applied.
            Applied.AddRange(output.Select(e => $"{Frame}:{e}"));
            Frame++;
        }
    }

    /// <summary>Player p's own input at frame f: keys, the joysticks, the mouse and its buttons.</summary>
    private static List<InputEvent> InputOf(int p, long f) => (f % 11) switch
    {
        0 => [new(EventKind.Key, 0x10 + p)],
        4 => [new(EventKind.Key, 0x90 + p), new(EventKind.Joysticks, p + 1, (int)(f & 0xFF))],
        5 => [new(EventKind.ConnectMouse, 1), new(EventKind.MouseButton, p, 1)],
        7 => [new(EventKind.MouseMotion, p + 3, -(int)f), new(EventKind.MouseButton, p, 0)],
        _ => [],
    };

    [Fact]
    public void BothEndsApplyTheSameEventsAtTheSameFramesUnderLossAndReordering()
    {
        // A fixed seed makes the loss and delay pattern repeat on every run.
        var random = new Random(5);
        var ends = new[] { new End(0, 3), new End(1, 3) };
        var wire = new List<(int At, int To, byte[] Data)>();
        // The step cap ends a run that stops making progress instead of looping forever.
        for (int step = 0; step < 100_000 && ends.Any(e => e.Frame < 400); step++)
        {
            foreach (var (end, me) in ends.Select((e, i) => (e, i)))
            {
                // Even a ready end runs only two steps in three, so the ends drift apart in frame.
                if (end.Frame < 400 && end.Exchange.Ready(end.Frame, out _) && random.Next(3) > 0)
                    end.Run(InputOf(me, end.Frame), 0);
                // every step is a send, as a waiting machine's Idle sends again; a third is lost, the rest arrive late
                if (random.Next(3) > 0)
                    wire.Add((step + random.Next(1, 12), 1 - me, end.Exchange.BuildDatagram(1 - me, end.Frame)));
            }
            // ToList takes a copy, because the loop removes from wire.
            foreach (var d in wire.Where(d => d.At <= step).ToList())
            {
                wire.Remove(d);
                // Late, stale and repeated datagrams must all be accepted.
                Assert.True(ends[d.To].Exchange.OnDatagram(1 - d.To, d.Data));
            }
        }
        Assert.All(ends, e => Assert.Equal(400, e.Frame));
        // Over 200 applied events show the comparison below is not between two near-empty lists.
        Assert.True(ends[0].Applied.Count > 200);
        Assert.Equal(ends[0].Applied, ends[1].Applied);
        // Player 0's frame 0 key, 0x10 = 16, appears at frame 3 with Delay 3.
        Assert.Contains("3:InputEvent { Kind = Key, A = 16, B = 0 }", ends[0].Applied);   // frame 0's key, Delay frames later
    }

    [Fact]
    public void ACommandOfEachKindAFrameCarriesReachesTheOtherEnd()
    {
        var host = new End(0, 2);
        var guest = new End(1, 2);
        FrameCommand[] made = [new(CommandKind.Media, 1, [1, 2, 3]), new(CommandKind.FdcFlush, 0, null),
            new(CommandKind.Snapshot, 0, Encoding.UTF8.GetBytes("/snapshots/a.snap"))];

        // the guest's frame 0 carries them at frame 2; as Epoch.BeginFrame sends them, a snapshot goes as a Nop
        var messages = new List<byte[]>();
        foreach (var c in made)
        {
            Assert.True(guest.Exchange.AddCommand(1, 1, 2, c));
            // A snapshot names a path on the sender's machine, so a Nop takes its place on the
            // wire.
            var sent = c.Kind == CommandKind.Snapshot ? new FrameCommand(CommandKind.Nop, 0, null) : c;
            messages.Add(LockstepExchange.EncodeCommand(Lockstep.MsgCommand, Epoch, 1, 2, sent));
        }
        var guestTook = new List<(int, FrameCommand)>();
        var hostTook = new List<(int, FrameCommand)>();
        // The guest's frame 0 produces frame 2 and announces the three commands.
        guest.Run([], made.Length);
        host.Run([], 0);
        Assert.True(host.Exchange.OnDatagram(1, guest.Exchange.BuildDatagram(0, 1)));
        Assert.True(guest.Exchange.OnDatagram(0, host.Exchange.BuildDatagram(1, 1)));
        host.Run([], 0);
        guest.Run([], 0);

        // the frame is in, but the host waits for the commands it announces
        Assert.False(host.Exchange.Ready(2, out int missing));
        // Frame 2's input has arrived but its announced commands have not. Ready reports 1 here.
        Assert.Equal(1, missing);
        foreach (var m in messages)
        {
            Assert.True(LockstepExchange.DecodeCommand(m, out var epoch, out int player, out long frame, out var command));
            Assert.Equal((Epoch, 1, 2L), (epoch, player, frame));
            Assert.True(host.Exchange.AddCommand(1, player, frame, command));
        }
        // All three announced commands are now held, so frame 2 can run.
        Assert.True(host.Exchange.Ready(2, out _));
        host.Run([], 0, hostTook);
        guest.Run([], 0, guestTook);

        // The host sees the same count and order as the guest, with Nop where the guest took its
        // Snapshot.
        Assert.Equal([CommandKind.Media, CommandKind.FdcFlush, CommandKind.Nop], hostTook.Select(t => t.Item2.Kind));
        Assert.Equal([CommandKind.Media, CommandKind.FdcFlush, CommandKind.Snapshot], guestTook.Select(t => t.Item2.Kind));
        Assert.All(hostTook, t => Assert.Equal(1, t.Item1));
        Assert.Equal(1, hostTook[0].Item2.Drive);
        Assert.Equal(new byte[] { 1, 2, 3 }, hostTook[0].Item2.Payload);
        Assert.Null(hostTook[1].Item2.Payload);

        // a snapshot itself never rides the wire: its path is the sender's own
        Assert.False(LockstepExchange.DecodeCommand(LockstepExchange.EncodeCommand(Lockstep.MsgCommand, Epoch, 1, 2, made[2]), out _, out _, out _, out _));
    }

    [Fact]
    public void StartAndHashMessagesReadBackAsWritten()
    {
        // the start, written as Lockstep.BeginEpoch writes it for its second guest
        var held = new InputState();
        foreach (var e in new InputEvent[] { new(EventKind.Key, 0x2A), new(EventKind.Joysticks, 1, 0x81), new(EventKind.ConnectMouse, 1), new(EventKind.MouseButton, 1, 1) })
            held.Track(e);
        var settings = new MachineSettings { CycleExactBus = true, BusPhase = 2, MfpWaitCycles = 4, CpuSyncSliceCycles = 64, MouseSensitivity = 1.5f, MouseConnected = true };
        var machine = RandomNumberGenerator.GetBytes(3000);
        string[] names = ["Anna", "Ben", "Cy"];
        InputState[] states = [held, new(), held];
        using var memory = new MemoryStream();
        var w = new Snapshot.Writer(memory);
        // Type, epoch, frame -2, delay 4, players 3, you 2 and version, in the order OnStart reads
        // them.
        w.U8(Lockstep.MsgStart); w.U16(Epoch); w.I64(-2); w.U8(4); w.U8(3); w.U8(2); w.Str("1.0.0");
        foreach (var n in names) w.Str(n);
        settings.Write(w);
        w.Bytes(held.ToBytes());
        // One state per player; the three states match the players count written above.
        foreach (var s in states) w.Bytes(s.ToBytes());
        var packed = Snapshot.Pack(p => p.Bytes(machine));
        // Length-prefixed, so the reader knows how many bytes to hand to Unpack.
        w.I32(packed.Length); w.Bytes(packed);

        // read as Lockstep.OnStart reads it
        var r = new Snapshot.Reader(memory.ToArray());
        Assert.Equal(Lockstep.MsgStart, r.U8());
        Assert.Equal((Epoch, -2L, 4, 3, 2, "1.0.0"), (r.U16(), r.I64(), (int)r.U8(), (int)r.U8(), (int)r.U8(), r.Str()));
        Assert.Equal(names, names.Select(_ => r.Str()));
        var read = MachineSettings.Read(r);
        Assert.Equal((true, 2, 4, 64, 1.5f, true), (read.CycleExactBus, read.BusPhase, read.MfpWaitCycles, read.CpuSyncSliceCycles, read.MouseSensitivity, read.MouseConnected));
        Assert.True(InputState.FromBytes(r.Bytes(InputState.Size))!.SameAs(held));
        Assert.All(states, s => Assert.True(InputState.FromBytes(r.Bytes(InputState.Size))!.SameAs(s)));
        var unpacked = Snapshot.Unpack(r.Bytes(r.I32()));
        Assert.Equal(machine, unpacked.Bytes(unpacked.Remaining));
        // Nothing left over shows the reader consumed exactly what was written.
        Assert.Equal(0, r.Remaining);

        // the hash, written as Epoch.EndFrame writes it, read as Lockstep.OnNetworkMessage reads it
        var message = new byte[15];
        message[0] = Lockstep.MsgHash;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(1), Epoch);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(3), 150);
        BinaryPrimitives.WriteUInt64BigEndian(message.AsSpan(7), 0xFEDCBA9876543210);
        r = new Snapshot.Reader(message);
        Assert.Equal(Lockstep.MsgHash, r.U8());
        // The hash is read back as I64 and cast to ulong, which keeps all 64 bits.
        Assert.Equal((Epoch, 150L, 0xFEDCBA9876543210), (r.U16(), (long)r.U32(), (ulong)r.I64()));
    }
}

/// <summary>A shared game started as the program starts it: this machine hosts, Ben's end is an exchange and a merger.</summary>
[Collection("Machine")]
public sealed class SharedMachineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ase-shared-").FullName;

    public void Dispose()
    {
        // Stopped without telling guests, because Ben's end is a bare transport. This also runs
        // when the test fails.
        Lockstep.Stop(null, tellGuests: false);
        // The ROM path is global config, so it is cleared for later tests in the collection.
        Config.ConfigOptions.RunninConfig.TosImage = "";
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void TheHostsMouseMovesAndClicksTheSharedMachineOnBothEndsAndItsOwnAfterStop()
    {
        // the program's start (no window), then the machine switched on
        new App().OnFrameworkInitializationCompleted();
        var rom = Path.Combine(_dir, "tos.img");
        // 256 zero bytes are enough for ColdStart to switch the machine on.
        File.WriteAllBytes(rom, new byte[256]);
        Config.ConfigOptions.RunninConfig.TosImage = rom;
        ASEMain.ColdStart();

        using var host = NetTransport.StartHost(0, "Anna", Config.Version, 1, out _)!;
        using var ben = NetTransport.StartGuest("Ben", Config.Version, out _)!;
        var (benPeer, benHost) = TransportTests.Link(host, ben);
        // Both hooks must be set before Start, so the guest's messages and input datagrams reach
        // Lockstep.
        host.MessageHook = Lockstep.OnNetworkMessage;
        host.DatagramHook = Lockstep.OnNetworkDatagram;
        Assert.Null(Lockstep.Start(host, [new Lockstep.Guest(benPeer, "Ben", Config.Version, 20)]));

        // Ben's end, from the start message as Lockstep.OnStart reads it
        var r = new Snapshot.Reader(TransportTests.Next<MessageReceived>(ben, m => m.Data[0] == Lockstep.MsgStart).Data);
        // The remaining fields are skipped in the order the start message writes them.
        r.U8();
        ushort epoch = r.U16(); r.I64();
        int delay = r.U8(), players = r.U8(), you = r.U8();
        r.Str(); r.Str(); r.Str();
        MachineSettings.Read(r);
        var machine = InputState.FromBytes(r.Bytes(InputState.Size))!;
        InputState[] states = [InputState.FromBytes(r.Bytes(InputState.Size))!, InputState.FromBytes(r.Bytes(InputState.Size))!];
        // you is Ben's player index and delay is the host's chosen delay; the exchange must use
        // both.
        var exchange = new LockstepExchange(epoch, players, you, delay);
        var merger = new InputMerger(states, machine);

        // Anna moves her captured mouse and presses the left button
        var before = ACIA.View();
        MachineInput.MouseMotion(12, 0);
        MachineInput.MouseButton(true, true);
        var benApplied = new List<InputEvent>();
        long benFrame = 0;
        TransportTests.Until(() =>
        {
            if (exchange.Ready(benFrame, out _))
            {
                exchange.Produce(benFrame + delay, [], 0);
                var events = new List<(int Player, InputEvent Event)>();
                exchange.Take(benFrame++, events, []);
                foreach (var (player, e) in events) merger.Apply(player, e, benApplied);
            }
            // Ben resends on every pass, like a waiting machine, so a lost datagram only delays
            // frames.
            ben.SendDatagram(benHost, 1, exchange.BuildDatagram(0, benFrame));   // Lockstep's input channel
            while (ben.TryGetEvent(out var e))
                if (e is DatagramReceived d) exchange.OnDatagram(0, d.Data);
            // The host's machine runs a frame only once Ben's input for it has arrived.
            if (MachineInput.FrameReady()) ASEMain.RunFrame();
            return benFrame > 20 && ASEMain.FrameCount > 20;
        });
        var shared = ACIA.View();
        // Pressing the left button shows as 2 in the view's button bits.
        Assert.Equal((before.X + 12, 2, true), (shared.X, shared.Buttons, shared.Mouse));
        Assert.Contains(new InputEvent(EventKind.MouseMotion, 12, 0), benApplied);
        Assert.Contains(new InputEvent(EventKind.MouseButton, 1, 1), benApplied);

        // stopped, the machine is Anna's own again and still follows her mouse
        Lockstep.Stop(null, tellGuests: false);
        MachineInput.MouseMotion(-5, 0);
        // After Stop, motion reaches the machine at once, with no frame run in between.
        Assert.Equal(shared.X - 5, ACIA.View().X);
    }
}
