namespace ASE.Netplay;

/// <summary>
/// The lockstep frame exchange: every player's inputs
/// travel as a stream of frames; the host relays each stream to the other
/// players, and a peer sends its own stream to the host. Delivery is by
/// complete frame, and cumulative acknowledgement travels with it;
/// a frame is taken only when every player's stream holds it.
///
/// Each player produces its inputs for frame <c>t</c> for <c>t ≥ delay</c>;
/// below that, everyone's inputs are empty.
/// </summary>
public sealed class LockstepExchange
{
    /// <summary>Session channel.</summary>
    public const byte Channel = 1;
    /// <summary>
    /// One frame record's event count must fit its single count byte; ReadRecord rejects counts
    /// above this.
    /// </summary>
    public const int MaxEventsPerFrame = 100;
    /// <summary>Most UI commands one frame may carry from each player.</summary>
    public const int MaxCommandsPerFrame = 16;
    /// <summary>Stream block header: player, first frame, frame count.</summary>
    private const int StreamHeader = 7;

    public ushort Epoch { get; }
    public int Players { get; }
    public int Me { get; }
    public int Delay { get; }
    public bool IsHost => Me == 0;

    private readonly object _lock = new();
    private readonly Stream[] _streams;
    private readonly long[,] _acked;
    private readonly long[] _peerFrame;
    /// <summary>
    /// -1 makes frame 0 the first frame Take accepts.
    /// </summary>
    private long _taken = -1;
    private readonly int[] _rotation;

    public LockstepExchange(ushort epoch, int players, int me, int delay)
    {
        if (players < 1 || players > MaxCommandsPerFrame || me < 0 || me >= players || delay < 1)
            throw new ArgumentException("Not a lockstep epoch.");
        Epoch = epoch;
        Players = players;
        Me = me;
        Delay = delay;
        _streams = new Stream[players];
        for (int q = 0; q < players; q++)
            _streams[q] = new Stream { Low = delay, Next = delay };
        _acked = new long[players, players];
        _rotation = new int[players];
        for (int n = 0; n < players; n++)
            for (int q = 0; q < players; q++)
                _acked[n, q] = delay;
        _peerFrame = new long[players];
    }

    /// <summary>
    /// Record this machine's inputs and commands for frame
    /// <paramref name="frame"/>, the next in sequence. The frame exists;
    /// what delivery it rides is separate.
    /// </summary>
    public void Produce(long frame, IReadOnlyList<InputEvent> events, int commands)
    {
        if (events.Count > MaxEventsPerFrame || commands > MaxCommandsPerFrame)
            throw new ArgumentException("Too much input for one frame.");
        lock (_lock)
        {
            Stream mine = _streams[Me];
            if (frame != mine.Next)
                throw new InvalidOperationException(
                    $"Input for frame {frame} produced out of order (expected {mine.Next}).");
            // The events are copied, so the caller may reuse its list.
            mine.Frames[frame] = new FrameInput { Events = [.. events], Commands = commands };
            mine.Next = frame + 1;
        }
    }

    public long Produced { get { lock (_lock) return _streams[Me].Next; } }

    /// <summary>
    /// Is every player's frame <paramref name="frame"/> inside its stream,
    /// with all the commands it announces? Below
    /// <see cref="Delay"/>, frames are empty for every player and always ready.
    /// </summary>
    public bool Ready(long frame, out int missing)
    {
        missing = -1;
        if (frame < Delay) return true;
        lock (_lock)
        {
            for (int q = 0; q < Players; q++)
            {
                Stream s = _streams[q];
                // A frame past Next, or one no longer held, counts as missing.
                if (frame >= s.Next || !s.Frames.TryGetValue(frame, out FrameInput input))
                {
                    missing = q;
                    return false;
                }
                // Commands arrive apart from frame records, so a frame waits until every command
                // it announces has arrived.
                if (input.Commands > 0
                    && (!s.Commands.TryGetValue(frame, out List<FrameCommand> c)
                        || c.Count < input.Commands))
                {
                    missing = q;
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Take frame <paramref name="frame"/>: events and commands in player
    /// order. Frames must be taken in order. Frames not yet acknowledged
    /// stay in the streams for retransmission.
    /// </summary>
    public void Take(long frame,
        List<(int Player, InputEvent Event)> events,
        List<(int Player, FrameCommand Command)> commands)
    {
        lock (_lock)
        {
            if (frame != _taken + 1)
                throw new InvalidOperationException(
                    $"Frame {frame} taken out of order (expected {_taken + 1}).");
            if (frame >= Delay)
            {
                for (int q = 0; q < Players; q++)
                {
                    Stream s = _streams[q];
                    // Throws if this frame is not held; Ready must have reported it first.
                    FrameInput input = s.Frames[frame];
                    foreach (InputEvent e in input.Events)
                        events.Add((q, e));
                    if (input.Commands > 0)
                        foreach (FrameCommand c in s.Commands[frame].Take(input.Commands))
                            commands.Add((q, c));
                }
            }
            // _taken advances below Delay as well, so the order check stays continuous.
            _taken = frame;
            Trim();
        }
    }

    /// <summary>
    /// Drop delivered streams. The host keeps everything any other peer has
    /// not acknowledged; a peer keeps its own frames the
    /// host has not acknowledged. Nothing past the last taken frame is dropped.
    /// </summary>
    private void Trim()
    {
        for (int q = 0; q < Players; q++)
        {
            Stream s = _streams[q];
            // Untaken frames are never dropped.
            long retain = _taken + 1;
            if (IsHost)
            {
                // For each stream, the host keeps frames down to the lowest acknowledgement of any
                // peer other than its owner. With three players, stream 1 waits on _acked[2, 1].
                for (int m = 1; m < Players; m++)
                    if (m != q) retain = Math.Min(retain, _acked[m, q]);
            }
            else if (q == Me)
                retain = Math.Min(retain, _acked[0, Me]);
            // Low never passes Next, so frames not yet received are not skipped.
            while (s.Low < retain && s.Low < s.Next)
            {
                s.Frames.Remove(s.Low);
                s.Low++;
            }
            // Commands for frames already taken are no longer needed.
            if (s.Commands.Count > 0)
                foreach (long old in s.Commands.Keys.Where(f => f <= _taken).ToList())
                    s.Commands.Remove(old);
        }
    }

    /// <summary>
    /// The newest frame player <paramref name="player"/> has reported
    /// running in its datagrams — how far that machine has got.
    /// </summary>
    public long PeerFrame(int player) { lock (_lock) return _peerFrame[player]; }

    /// <summary>
    /// One forwarding pass: the host forwards to a
    /// receiver every other player's unacknowledged frames, opening on a
    /// different stream each time; a peer sends only its own stream
    /// to its host. Datagrams stay within 1100 bytes.
    /// </summary>
    public byte[] BuildDatagram(int to, long currentFrame)
    {
        if (to == Me || to < 0 || to >= Players || (!IsHost && to != 0)) throw new ArgumentException("No such peer.", nameof(to));
        var buffer = new byte[NetWire.MaxDatagramData];
        var w = new WireWriter(buffer);
        lock (_lock)
        {
            w.U16(Epoch);
            // A negative frame is clamped to 0 before the unsigned cast.
            w.U32((uint)Math.Max(currentFrame, 0));
            if (IsHost)
            {
                // How far the receiver's own stream has arrived here.
                w.U8(1);
                w.U8((byte)to);
                w.U32((uint)_streams[to].Next);
            }
            else
            {
                w.U8((byte)(Players - 1));
                for (int q = 0; q < Players; q++)
                    if (q != Me)
                    {
                        w.U8((byte)q);
                        w.U32((uint)_streams[q].Next);
                    }
            }
            // The block count is reserved here and patched once the blocks are written.
            int countPos = w.Position;
            w.U8(0);
            int sent = 0;
            // The host forwards; a peer returns only its own stream.
            int[] targets = IsHost
                ? [.. Enumerable.Range(0, Players).Where(q => q != to)]
                : [Me];
            // Every assembled message opens on a different stream.
            int rotation = targets.Length > 1 ? _rotation[to]++ % targets.Length : 0;
            for (int r = 0; r < targets.Length; r++)
            {
                int q = targets[(rotation + r) % targets.Length];
                Stream s = _streams[q];
                // Sending resumes at the receiver's acknowledgement, or at the oldest frame still
                // held if that is later.
                long start = Math.Max(_acked[to, q], s.Low);
                // 9 = the 7-byte block header + the smallest record (2 bytes).
                if (start >= s.Next || w.Remaining < 9) continue;
                int block = w.Position;
                w.U8((byte)q);
                w.U32((uint)start);
                int sizePos = w.Position;
                w.U16(0);
                int frames = 0;
                // The frame count must fit the block's U16 count field.
                for (long f = start; f < s.Next && frames < ushort.MaxValue; frames++, f++)
                {
                    FrameInput input = s.Frames[f];
                    // Only whole records are written.
                    if (RecordSize(input) > w.Remaining) break;
                    WriteRecord(ref w, input);
                }
                // A block that got no frames is rewound, so no empty header goes out.
                if (frames == 0) { w.Position = block; continue; }
                int end = w.Position;
                w.Position = sizePos;
                w.U16((ushort)frames);
                w.Position = end;
                sent++;
            }
            int blocksEnd = w.Position;
            w.Position = countPos;
            w.U8((byte)sent);
            w.Position = blocksEnd;
        }
        return buffer.AsSpan(0, w.Position).ToArray();
    }

    /// <summary>
    /// Take a datagram in; false if it is stale, alien, or malformed.
    /// Acknowledgements and frames are accepted from the host always, and
    /// from a peer only while this machine is the host — and a frame's
    /// sender must be the player whose stream it carries.
    /// Delivery is cumulative; a frame may arrive any number
    /// of times, and only the next expected frame of a stream is kept.
    /// </summary>
    public bool OnDatagram(int from, ReadOnlySpan<byte> data)
    {
        if (from == Me || from < 0 || from >= Players || (!IsHost && from != 0)) return false;
        var r = new WireReader(data);
        ushort epoch = r.U16();
        uint currentFrame = r.U32();
        if (!r.Ok || epoch != Epoch) return false;
        lock (_lock)
        {
            // Max keeps reordered datagrams from moving the reported frame backwards.
            _peerFrame[from] = Math.Max(_peerFrame[from], currentFrame);
            int heads = r.U8();
            for (int i = 0; i < heads && r.Ok; i++)
            {
                int q = r.U8();
                long n = r.U32();
                // Mirrors BuildDatagram: the host accepts heads about streams other than the
                // sender's, and a peer accepts only its own.
                bool valid = q < Players && (IsHost ? q != from : q == Me);
                if (!r.Ok || !valid) return false;
                // An acknowledgement is capped at what this machine holds and never moves
                // backwards.
                _acked[from, q] = Math.Max(_acked[from, q], Math.Min(n, _streams[q].Next));
            }
            int blocks = r.U8();
            for (int i = 0; i < blocks && r.Ok; i++)
            {
                int q = r.U8();
                long start = r.U32();
                int count = r.U16();
                // The host takes only the sender's own stream; a peer takes every stream but its
                // own.
                bool valid = q < Players && (IsHost ? q == from : q != Me);
                if (!r.Ok || !valid) return false;
                Stream s = _streams[q];
                for (int k = 0; k < count; k++)
                {
                    // Every record is parsed even when it is not kept, so the reader reaches the
                    // next one.
                    FrameInput input = ReadRecord(ref r);
                    if (input == null) return false;
                    // Duplicates and frames past a gap are dropped. The next head reports Next, so
                    // the sender resends from there.
                    if (start + k == s.Next)
                    {
                        s.Frames[s.Next] = input;
                        s.Next++;
                    }
                }
            }
            // New acknowledgements may release held frames.
            Trim();
        }
        // False on a read failure, but acknowledgements and frames accepted before the failure
        // stay.
        return r.Ok;
    }

    private static int RecordSize(FrameInput input)
    {
        // 2 = event count byte + commands byte, plus per event one kind byte and its payload. A
        // key event and a joystick event give 2 + 2 + 3 = 7.
        int n = 2;
        foreach (InputEvent e in input.Events)
            n += 1 + EventSize(e.Kind);
        return n;
    }

    private static int EventSize(EventKind kind) => kind switch
    {
        EventKind.Joysticks => 2,
        EventKind.MouseMotion => 4,
        _ => 1,
    };

    private static void WriteRecord(ref WireWriter w, FrameInput input)
    {
        w.U8((byte)input.Events.Length);
        foreach (InputEvent e in input.Events)
        {
            w.U8((byte)e.Kind);
            switch (e.Kind)
            {
                case EventKind.Joysticks:
                    w.U8((byte)e.A);
                    w.U8((byte)e.B);
                    break;
                case EventKind.MouseMotion:
                    // Motion deltas travel as signed 16-bit values, and ReadRecord casts them back
                    // to short.
                    w.U16((ushort)(short)e.A);
                    w.U16((ushort)(short)e.B);
                    break;
                case EventKind.MouseButton:
                    // Bit 0 is the button (1 = right) and bit 1 is pressed.
                    w.U8((byte)((e.A != 0 ? 1 : 0) | (e.B != 0 ? 2 : 0)));
                    break;
                default:
                    // Key and ConnectMouse carry the low byte of A.
                    w.U8((byte)(e.A & 0xFF));
                    break;
            }
        }
        w.U8((byte)input.Commands);
    }

    private static FrameInput? ReadRecord(ref WireReader r)
    {
        int count = r.U8();
        // The count is checked before allocating.
        if (count > MaxEventsPerFrame) return null;
        var events = new InputEvent[count];
        for (int i = 0; i < count; i++)
        {
            var kind = (EventKind)r.U8();
            switch (kind)
            {
                case EventKind.Key: events[i] = new InputEvent(kind, r.U8()); break;
                case EventKind.ConnectMouse: events[i] = new InputEvent(kind, r.U8() != 0 ? 1 : 0); break;
                case EventKind.Joysticks: events[i] = new InputEvent(kind, r.U8(), r.U8()); break;
                case EventKind.MouseMotion: events[i] = new InputEvent(kind, (short)r.U16(), (short)r.U16()); break;
                case EventKind.MouseButton: { byte b = r.U8(); events[i] = new InputEvent(kind, b & 1, (b >> 1) & 1); break; }
                // An unknown kind has no known size, so the whole datagram is rejected.
                default: return null;
            }
        }
        int commands = r.U8();
        if (!r.Ok || commands > MaxCommandsPerFrame) return null;
        return new FrameInput { Events = events, Commands = commands };
    }

    /// <summary>
    /// Record one UI command for position <paramref name="frame"/> of player
    /// <paramref name="player"/>'s stream. This machine's own UI adds only to
    /// its own stream; the host accepts a peer's commands
    /// for that peer's stream only; a peer accepts commands from the host for
    /// every stream but its own. Returns false for commands not
    /// addressed to this machine, for frames already taken, and past the
    /// per-frame bound.
    /// </summary>
    public bool AddCommand(int from, int player, long frame, FrameCommand command)
    {
        if (player < 0 || player >= Players || command == null || command.Drive is < 0 or > 1) return false;
        // Own UI may write only its own stream. The host accepts a peer's commands only for that
        // peer's stream. A peer accepts only from the host, and never for its own stream.
        if (from == Me ? player != Me : IsHost ? player != from : from != 0 || player == Me) return false;
        lock (_lock)
        {
            // Frames already taken can no longer change.
            if (frame <= _taken) return false;
            Stream s = _streams[player];
            if (!s.Commands.TryGetValue(frame, out List<FrameCommand>? list))
                s.Commands[frame] = list = [];
            if (list.Count >= MaxCommandsPerFrame) return false;
            list.Add(command);
        }
        return true;
    }

    /// <summary>Wire form of one position-addressed command.</summary>
    public static byte[] EncodeCommand(byte type, ushort epoch, int player, long frame, FrameCommand command)
    {
        byte[] p = command.Payload ?? [];
        // 14 = type 1 + epoch 2 + player 1 + frame 4 + kind 1 + drive 1 + size 4.
        var b = new byte[14 + p.Length];
        var w = new WireWriter(b);
        w.U8(type);
        w.U16(epoch);
        w.U8((byte)player);
        w.U32((uint)frame);
        w.U8((byte)command.Kind);
        w.U8((byte)command.Drive);
        // A null payload is sent as size 0xFFFFFFFF, so it stays distinct from an empty one;
        // DecodeCommand maps it back to null.
        w.U32((uint)(command.Payload == null ? -1 : p.Length));
        w.Bytes(p);
        return b;
    }

    /// <summary>
    /// Parse a command message; only the two UI commands ride them — media
    /// changes and disk flushes. Everything else on the
    /// channel is session control.
    /// </summary>
    public static bool DecodeCommand(ReadOnlySpan<byte> message,
        out ushort epoch, out int player, out long frame, out FrameCommand command)
    {
        var r = new WireReader(message);
        // The type byte is skipped; the caller has already dispatched on it.
        r.U8();
        epoch = r.U16();
        player = r.U8();
        frame = r.U32();
        var kind = (CommandKind)r.U8();
        int drive = r.U8();
        uint size = r.U32();
        byte[]? payload = size == uint.MaxValue
            ? null
            : r.Bytes((int)Math.Min(size, int.MaxValue)).ToArray();
        command = null;
        // The message must be consumed exactly; trailing bytes reject it.
        if (!r.Ok || r.Remaining != 0 || kind is not (CommandKind.Media or CommandKind.FdcFlush or CommandKind.Nop) || drive > 1)
            return false;
        command = new FrameCommand(kind, drive, payload);
        return true;
    }

    /// <summary>
    /// One player's inputs at one frame: its events and the number of UI
    /// commands that belong to it.
    /// </summary>
    private sealed class FrameInput
    {
        public InputEvent[] Events;
        public int Commands;
    }

    private sealed class Stream
    {
        public long Low;                // first frame still in hand
        public long Next;               // the next frame to be produced (or received)
        public readonly Dictionary<long, FrameInput> Frames = [];
        public readonly Dictionary<long, List<FrameCommand>> Commands = [];
    }
}
