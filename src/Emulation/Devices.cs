// Stand-in for the real ST's chips (memory, MFP and its USART, YM2149, the keyboard's ACIA and IKBD, the
// floppy drives and WD1772, the video timing): only the state and members the rest of ASE uses, no cycles.
namespace ASE;

/// <summary>PAL timing of the ST's video.</summary>
public static class VideoTiming
{
    /// <summary>
    /// 313 × 512 = 160,256 cycles, divided by 8,021,247 Hz, gives about 19.98 ms a frame.
    /// Lockstep.DelayFor converts round trips into frames with this.
    /// </summary>
    public const int SCANLINES_PER_FRAME = 313;

    /// <summary>313 lines of 512 cycles at the PAL ST's 8.021247 MHz: about 50.05 frames a second.</summary>
    public const double FRAME_SECONDS = SCANLINES_PER_FRAME * 512 / 8_021_247.0;
}

/// <summary>The ROM (the TOS image) and the stand-in's RAM.</summary>
public sealed class Memory
{
    /// <summary>
    /// 64 KiB. The serial ring at 0x200..0x2FF and its index byte at 1 both lie inside it.
    /// </summary>
    public const int RamSize = 64 * 1024;

    /// <summary>The TOS image's bytes; null when there is none and the machine does not run.</summary>
    public byte[] ROM;
    public readonly byte[] RAM = new byte[RamSize];
}

/// <summary>The MFP 68901: only its general-purpose inputs (active low).</summary>
public sealed class Mfp
{
    /// <summary>
    /// The inputs are active low, so 0xFF means every line is inactive.
    /// </summary>
    public byte GPIP = 0xFF;

    /// <summary>
    /// Example: with GPIP at 0xFF, SetGPIOBit(3, false) gives 0xF7. Setting it high again gives
    /// 0xFF.
    /// </summary>
    public void SetGPIOBit(int bit, bool high) =>
        GPIP = high ? (byte)(GPIP | 1 << bit) : (byte)(GPIP & ~(1 << bit));
}

/// <summary>The YM2149's registers; port A (register 14) carries the serial port's RTS (bit 3) and DTR (bit 4).</summary>
public sealed class Ym
{
    internal readonly byte[] Registers = new byte[16];

    /// <summary>At power-on the stand-in's program makes both ports outputs and asserts RTS and DTR (low).</summary>
    public Ym()
    {
        // 0xC0 sets bits 6 and 7, which make I/O ports A and B outputs.
        Registers[7] = 0xC0;
        // Bits 3 and 4 are clear, so RTS and DTR are low, which is asserted. The low three bits
        // are set.
        Registers[14] = 0x07;
    }

    /// <summary>
    /// &amp; 15 keeps any register number within the 16 registers, so a read never goes out of
    /// bounds.
    /// </summary>
    public byte ReadRegister(int register) => Registers[register & 15];
}

/// <summary>
/// Bytes arriving on a serial line from another thread: kept until the machine's next frame takes them into
/// a 256-byte ring in RAM (its write index in RAM at <c>indexAt</c>).
/// </summary>
internal sealed class ReceivePort(int indexAt, int ringAt)
{
    /// <summary>
    /// Receive runs on another thread, so every use of the inbox is under its lock.
    /// </summary>
    private readonly List<byte> _inbox = new();

    public void Receive(ReadOnlySpan<byte> bytes)
    {
        lock (_inbox)
            foreach (var b in bytes) _inbox.Add(b);
    }

    /// <summary>The frame's step: what arrived goes into the ring.</summary>
    public void Step(byte[] ram)
    {
        lock (_inbox)
        {
            // The index is a byte in RAM, so ++ wraps from 255 to 0 and the slot stays within the
            // 256-byte ring. Example: at index 255 one byte goes to ringAt+255 and the index
            // becomes 0. Past 256 bytes in a frame, the oldest are overwritten.
            foreach (var b in _inbox) ram[ringAt + ram[indexAt]++] = b;
            _inbox.Clear();
        }
    }

    /// <summary>The n-th newest byte received (0 = the last).</summary>
    public byte Last(byte[] ram, int n) => ram[ringAt + (byte)(ram[indexAt] - 1 - n)];
}

/// <summary>The MFP's USART, the serial port: what arrives from the null-modem cable.</summary>
public static class MfpUsart
{
    /// <summary>
    /// The write index is RAM[1], and the ring is 0x200..0x2FF.
    /// </summary>
    internal static readonly ReceivePort Port = new(1, 0x200);

    public static void Receive(ReadOnlySpan<byte> bytes) => Port.Receive(bytes);
}

/// <summary>
/// The keyboard's ACIA and the IKBD behind it: keys held, joysticks, the mouse. The bytes it delivers in a
/// frame (key make and break codes) are what the stand-in's program sends out of its MIDI and serial ports.
/// Called from the UI thread in live play, so everything is under one lock.
/// </summary>
public static class ACIA
{
    private static readonly object _lock = new();
    /// <summary>
    /// Indexed by code &amp; 0x7F: true while the key's make has come without its break.
    /// </summary>
    private static readonly bool[] _keys = new bool[128];
    private static readonly List<byte> _delivered = new();
    private static byte _joy0, _joy1;
    /// <summary>
    /// The mouse starts at the screen centre, and Reset puts it back there.
    /// </summary>
    private static int _mouseX = ASEMain.ScreenWidth / 2, _mouseY = ASEMain.ScreenHeight / 2, _buttons; // buttons: bit 1 left, bit 0 right

    public static bool MouseConnected { get; private set; } = true;

    /// <summary>Mouse motion is divided by this when above 0, else by the MouseSensitivity setting.</summary>
    public static float MouseDivisorOverride;

    public static void PushIkbd(byte code)
    {
        lock (_lock)
        {
            // A break code has bit 7 set and clears the key. A make code sets it.
            _keys[code & 0x7F] = (code & 0x80) == 0;
            // Every code is kept in order until TakeDelivered, including repeats and breaks.
            _delivered.Add(code);
        }
    }

    public static void SetJoysticks(byte joy0, byte joy1)
    {
        lock (_lock) { _joy0 = joy0; _joy1 = joy1; }
    }

    public static void MouseMotion(int dx, int dy)
    {
        float divisor = MouseDivisorOverride > 0 ? MouseDivisorOverride : Config.ConfigOptions.RunninConfig.MouseSensitivity;
        // A divisor below 0.1, including zero or a negative setting, is replaced by 1 so motion
        // never blows up. Example: dx 5 with divisor 2 is 2.5, which MathF.Round takes to 2
        // (halves go to even).
        if (divisor < 0.1f) divisor = 1;
        lock (_lock)
        {
            if (!MouseConnected) return;
            // Clamped to 0..ScreenWidth-1, so the pointer never leaves the screen.
            _mouseX = Math.Clamp(_mouseX + (int)MathF.Round(dx / divisor), 0, ASEMain.ScreenWidth - 1);
            _mouseY = Math.Clamp(_mouseY + (int)MathF.Round(dy / divisor), 0, ASEMain.ScreenHeight - 1);
        }
    }

    public static void MouseButtonChanged(bool left, bool pressed)
    {
        // Left is bit 1 (value 2) and right is bit 0 (value 1), as in the field's comment.
        int bit = left ? 2 : 1;
        lock (_lock)
        {
            // While unplugged, button changes are ignored, so nothing can be held.
            if (MouseConnected) _buttons = pressed ? _buttons | bit : _buttons & ~bit;
        }
    }

    /// <summary>The mouse plugged in or out: out, its buttons are let go.</summary>
    public static void ConnectMouse(bool connected)
    {
        lock (_lock)
        {
            MouseConnected = connected;
            // Unplugging lets both buttons go.
            if (!connected) _buttons = 0;
        }
    }

    /// <summary>The connection as a session starts with it, nothing else changed.</summary>
    public static void RestoreMouseConnection(bool connected)
    {
        // Unlike ConnectMouse, buttons are not cleared here.
        lock (_lock) MouseConnected = connected;
    }

    /// <summary>The bytes delivered since the last call.</summary>
    internal static byte[] TakeDelivered()
    {
        lock (_lock)
        {
            var bytes = _delivered.ToArray();
            _delivered.Clear();
            return bytes;
        }
    }

    internal static void Reset()
    {
        // Keys, joysticks, buttons and the connection are left as they are. Only pending bytes and
        // the pointer position reset.
        lock (_lock) { _delivered.Clear(); _mouseX = ASEMain.ScreenWidth / 2; _mouseY = ASEMain.ScreenHeight / 2; }
    }

    /// <summary>What the screen shows of it.</summary>
    internal static (bool[] Keys, byte Joy0, byte Joy1, int X, int Y, int Buttons, bool Mouse) View()
    {
        // The key array is cloned so the caller never sees later changes or races the lock.
        lock (_lock) return ((bool[])_keys.Clone(), _joy0, _joy1, _mouseX, _mouseY, _buttons, MouseConnected);
    }

    internal static void Save(Snapshot.Writer w)
    {
        lock (_lock)
        {
            // The order here is the format: Load reads the same fields in the same order. The 128
            // keys are one byte each.
            foreach (var k in _keys) w.Bool(k);
            w.U8(_joy0); w.U8(_joy1);
            w.I16((short)_mouseX); w.I16((short)_mouseY); w.U8((byte)_buttons);
            w.Bool(MouseConnected);
            // A count goes first so Load knows how many delivered bytes follow.
            w.U16((ushort)_delivered.Count);
            w.Bytes(_delivered.ToArray());
        }
    }

    internal static void Load(Snapshot.Reader r)
    {
        lock (_lock)
        {
            for (int i = 0; i < _keys.Length; i++) _keys[i] = r.Bool();
            _joy0 = r.U8(); _joy1 = r.U8();
            _mouseX = r.I16(); _mouseY = r.I16(); _buttons = r.U8();
            MouseConnected = r.Bool();
            _delivered.Clear();
            // Reads the 16-bit count, then that many bytes.
            _delivered.AddRange(r.Bytes(r.U16()));
        }
    }
}

/// <summary>The floppy disk controller. The stand-in never writes a disk, so no operation is ever pending.</summary>
public static class WD1772
{
    /// <summary>Writes a pending write back to its disk image: with the stand-in there is none.</summary>
    public static void FlushPendingOp() { }
}

/// <summary>A floppy drive: the disk image inserted (its bytes) and the file it came from.</summary>
public sealed class FloppyDrive
{
    private string _path;
    private byte[] _image;

    /// <summary>The inserted image's file name; "" when empty.</summary>
    public string DisplayName => _path == null ? "" : Path.GetFileName(_path);

    /// <summary>
    /// The path and the image are kept together, so DisplayName and the image always describe one
    /// disk.
    /// </summary>
    internal void Insert(string path, byte[] image) { _path = path; _image = image; }

    public void SaveMedia(Snapshot.Writer w, bool sourceNameOnly = false) =>
        WriteMedia(w, sourceNameOnly ? DisplayName : _path, _image);

    /// <summary>A disk as <see cref="SaveMedia"/> writes it; a null image is an empty drive.</summary>
    internal static void WriteMedia(Snapshot.Writer w, string path, byte[] image)
    {
        // An empty drive is written as a single false byte with no path or length.
        w.Bool(image != null);
        if (image == null) return;
        w.Str(path);
        w.I32(image.Length);
        w.Bytes(image);
    }

    /// <summary>The disk <see cref="SaveMedia"/> wrote. <paramref name="keepPendingOp"/> would keep the
    /// controller's pending operation; the stand-in has none.</summary>
    public void RestoreMedia(Snapshot.Reader r, bool keepPendingOp)
    {
        // An empty drive clears both fields. A full one reads the path, a 32-bit length and the
        // bytes, as WriteMedia wrote them.
        if (!r.Bool()) { _path = null; _image = null; return; }
        string path = r.Str();
        _image = r.Bytes(r.I32());
        _path = path;
    }

    /// <summary>For the machine's hash: the disk, not where it came from.</summary>
    internal void WriteContents(Snapshot.Writer w)
    {
        // No path is written, so the same disk hashes the same whatever file it came from.
        w.Bool(_image != null);
        if (_image == null) return;
        w.I32(_image.Length);
        w.Bytes(_image);
    }
}
