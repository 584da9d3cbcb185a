namespace ASE.Netplay;

/// <summary>
/// 128 bits of key state (codes 0..127), two joysticks' states, and the
/// two mouse buttons. 20 bytes on the wire.
/// </summary>
public sealed class InputState
{
    /// <summary>
    /// Serialized size: 2×8 + 1 + 1 + 1 + 1.
    /// </summary>
    public const int Size = 20;

    /// <summary>
    /// Codes 0..63 live in _keys0 and 64..127 in _keys1; code 70 is bit 6 of _keys1.
    /// </summary>
    private ulong _keys0;
    private ulong _keys1;
    public byte Joy0;
    public byte Joy1;
    public int Buttons; // bit 0 left, bit 1 right
    public bool Mouse; // gating: the machine track sees mouse unplug

    public bool KeyDown(int code) => code < 64
        ? (_keys0 >> code & 1) != 0
        : (_keys1 >> (code - 64) & 1) != 0;

    private void SetKey(int code, bool down)
    {
        if (code < 64) _keys0 = down ? _keys0 | (1UL << code) : _keys0 & ~(1UL << code);
        else _keys1 = down ? _keys1 | (1UL << (code - 64)) : _keys1 & ~(1UL << (code - 64));
    }

    /// <summary>
    /// Track one event into this state — keymap-level keys only; synthesized
    /// keystrokes belong to the emulated keyboard's state.
    /// </summary>
    public void Track(InputEvent e)
    {
        switch (e.Kind)
        {
            case EventKind.Key:
                // The low seven bits are the key code, and a set 0x80 bit means release: 0x05
                // presses code 5, 0x85 releases it.
                SetKey(e.A & 0x7F, (e.A & 0x80) == 0);
                break;
            case EventKind.Joysticks:
                Joy0 = (byte)e.A;
                Joy1 = (byte)e.B;
                break;
            case EventKind.MouseButton:
                // A nonzero selects the right button (bit 1) and zero the left (bit 0); B nonzero
                // presses it.
                int bit = e.A != 0 ? 2 : 1;
                Buttons = e.B != 0 ? Buttons | bit : Buttons & ~bit;
                break;
            case EventKind.ConnectMouse:
                Mouse = e.A != 0;
                break;
        }
    }

    /// <summary>
    /// What this player's machine contributes to the machine: keys and ports
    /// always (no exceptions anywhere in the line), mouse only while
    /// its own machine sees one plugged in. Mouse motion belongs
    /// to the mouse it is attached to: it is sent as local input and paced on
    /// every machine and never folds into the state.
    /// </summary>
    public InputState Contribution()
    {
        var c = Clone();
        // A player whose own machine has no mouse plugged in contributes no button presses.
        if (!c.Mouse) c.Buttons = 0;
        return c;
    }

    /// <summary>
    /// The events that take this state to match the target, mouse connection
    /// first, keys in code order, then ports, then buttons — the change order
    /// lockstep applies on every machine.
    /// </summary>
    public void DiffTo(InputState target, List<InputEvent> output)
    {
        // Connect goes first and disconnect goes last, so button changes always apply while a
        // mouse is present.
        if (target.Mouse && !Mouse) output.Add(new InputEvent(EventKind.ConnectMouse, 1));
        for (int half = 0; half < 2; half++)
        {
            ulong a = half == 0 ? _keys0 : _keys1, b = half == 0 ? target._keys0 : target._keys1;
            ulong diff = a ^ b;
            // The loop ends once no changed bits remain, so it stops at the highest changed code
            // and emits codes in ascending order.
            for (int bit = 0; diff != 0; bit++, diff >>= 1)
            {
                if ((diff & 1) == 0) continue;
                int code = half * 64 + bit;
                // This is the same encoding Track reads: the bare code for a press, code | 0x80
                // for a release.
                output.Add(new InputEvent(EventKind.Key, target.KeyDown(code) ? code : code | 0x80));
            }
        }
        // Both ports travel in one event whenever either differs.
        if (Joy0 != target.Joy0 || Joy1 != target.Joy1) output.Add(new InputEvent(EventKind.Joysticks, target.Joy0, target.Joy1));
        int d = Buttons ^ target.Buttons;
        // The right button is emitted before the left.
        if ((d & 0b10) != 0) output.Add(new InputEvent(EventKind.MouseButton, 1, (target.Buttons & 0b10) != 0 ? 1 : 0));
        if ((d & 0b01) != 0) output.Add(new InputEvent(EventKind.MouseButton, 0, (target.Buttons & 0b01) != 0 ? 1 : 0));
        if (!target.Mouse && Mouse) output.Add(new InputEvent(EventKind.ConnectMouse, 0));
    }

    /// <summary>Key states and ports low — the reactivation releases.</summary>
    public void ReleaseKeysAndPorts() => _keys0 = _keys1 = Joy0 = Joy1 = 0;

    /// <summary>All inputs released — the contributions a machine restarts on.</summary>
    public void Clear()
    {
        _keys0 = _keys1 = Joy0 = Joy1 = 0;
        Buttons = 0;
        Mouse = false;
    }

    /// <summary>
    /// Fold another player's contribution into the machine state — key and
    /// port releases from every machine count, so any player's keys survive
    /// the others releasing theirs.
    /// </summary>
    public void Combine(InputState other)
    {
        // Keys are ORed, so a key reads as down while any player holds it.
        _keys0 |= other._keys0;
        _keys1 |= other._keys1;
        // Port bits are ORed too, so two players' directions on one port merge bitwise.
        Joy0 |= other.Joy0;
        Joy1 |= other.Joy1;
        // Buttons count only from players whose mouse is connected.
        if (other.Mouse)
        {
            Mouse = true;
            Buttons |= other.Buttons;
        }
    }

    public void CopyFrom(InputState other)
    {
        _keys0 = other._keys0;
        _keys1 = other._keys1;
        Joy0 = other.Joy0;
        Joy1 = other.Joy1;
        Buttons = other.Buttons;
        Mouse = other.Mouse;
    }

    public InputState Clone()
    {
        var c = new InputState();
        c.CopyFrom(this);
        return c;
    }

    public bool SameAs(InputState other) => _keys0 == other._keys0 && _keys1 == other._keys1
        && Joy0 == other.Joy0 && Joy1 == other.Joy1 && Buttons == other.Buttons && Mouse == other.Mouse;

    public byte[] ToBytes()
    {
        var b = new byte[Size];
        var w = new WireWriter(b);
        w.U64(_keys0);
        w.U64(_keys1);
        w.U8(Joy0);
        w.U8(Joy1);
        // Buttons are truncated to a byte, and FromBytes keeps only the low two bits.
        w.U8((byte)Buttons);
        w.U8((byte)(Mouse ? 1 : 0));
        return b;
    }

    public static InputState? FromBytes(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        var s = new InputState
        {
            _keys0 = r.U64(),
            _keys1 = r.U64(),
            Joy0 = r.U8(),
            Joy1 = r.U8(),
            Buttons = r.U8() & 3,
            Mouse = r.U8() != 0,
        };
        // Returns null if the reader reports any failed read.
        return r.Ok ? s : null;
    }
}

/// <summary>
/// The player-input track's resolvers: one input state per
/// player, folded into a single machine state that guards every change —
/// synthesized events are added only where the machine's keyboard is not
/// already pressed, released only on the last release or deactivation.
/// The folded machine state stays live while frames are held.
/// Apply works on the player-state copy an event arrived for;
/// Settle runs after frames that changed no input.
/// </summary>
public sealed class InputMerger
{
    private readonly InputState[] _players;
    private readonly InputState _machine;
    private readonly InputState _combined = new();

    public InputMerger(IReadOnlyList<InputState> players, InputState machine)
    {
        // Copies are taken, so later changes to the caller's states never reach the merger.
        _players = [.. players.Select(p => p.Clone())];
        _machine = machine.Clone();
    }

    public int Players => _players.Length;
    /// <summary>
    /// Returns copies, so callers cannot alter the merger's state.
    /// </summary>
    public InputState Player(int p) => _players[p].Clone();
    public InputState Machine => _machine.Clone();

    /// <summary>Resync after an apply whose synthesized events were dropped
    /// at the event-queue bound.</summary>
    public void Settle(List<InputEvent> output) => Update(output);

    /// <summary>
    /// Apply one event from player <paramref name="player"/>'s input.
    /// Mouse motion paces locally and never changes
    /// shared state.
    /// </summary>
    public void Apply(int player, InputEvent e, List<InputEvent> output)
    {
        var p = _players[player];
        if (e.Kind == EventKind.MouseMotion)
        {
            // Motion is forwarded only while this player's mouse is connected, and zero deltas are
            // dropped. It is never tracked.
            if (p.Mouse && (e.A != 0 || e.B != 0))
                output.Add(e);
            return;
        }
        p.Track(e);
        Update(output);
    }

    /// <summary>
    /// The local player's machine stops being fed: its contribution
    /// releases, its mouse disconnects — while it waits in a
    /// freeze and on every other machine.
    /// </summary>
    public void Leave(InputState local, List<InputEvent> output)
    {
        // The machine state becomes exactly this player's contribution, and the per-player states
        // are left as they are.
        InputState resolved = local.Contribution();
        _machine.DiffTo(resolved, output);
        _machine.CopyFrom(resolved);
    }

    private void Update(List<InputEvent> output)
    {
        // The fold is rebuilt from scratch each time, because an OR cannot undo one player's
        // release.
        _combined.Clear();
        foreach (var p in _players) _combined.Combine(p);
        // Nothing is emitted when the fold already matches the machine.
        if (_combined.SameAs(_machine)) return;
        _machine.DiffTo(_combined, output);
        // The machine is copied after the diff, so the next diff starts from what was just
        // emitted.
        _machine.CopyFrom(_combined);
    }
}
