
namespace ASE.Netplay;

/// <summary>
/// Connects the emulated machine's serial port to a netplay peer.
///
/// Bytes the machine transmits are buffered and sent together with the state of its
/// RTS and DTR lines; what the peer sends is fed to the MFP's receiver and its lines
/// are applied to the MFP's GPIP inputs.
///
/// All device access is confined to the main thread: the transmit buffer is appended
/// to during the frame, and flushed once per frame.
/// </summary>
public static class SerialCable
{
    /// <summary>Lines state followed by zero or more raw characters put on the line.</summary>
    public const byte MsgSerialBytes = 0x47;

    /*
     * state bit 0 = RTS, bit 1 = DTR.
     * A frame that carries a byte is sent. A byte-less frame goes out only when the lines
     * change or, unchanged, every LinesRepeatFrames; the receiver holds the last report.
     */
    private const byte LineRts = 1;
    private const byte LineDtr = 2;
    private const int LinesRepeatFrames = 25;

    /// <summary>
    /// Each method reads this once into a local, so a concurrent Unplug cannot null it partway
    /// through.
    /// </summary>
    private static volatile Link? _link;
    private static int _outCount;

    public static bool Plugged => _link is not null;

    public static void Plug(NetTransport transport, uint peer)
    {
        var current = _link;
        // Re-plugging the same transport and peer keeps the existing link, so its heard remote
        // lines and send counters survive.
        if (current is not null && ReferenceEquals(current.Transport, transport) &&
            current.Peer == peer)
            return;
        _link = new Link { Transport = transport, Peer = peer };
    }

    public static void Unplug() => _link = null;

    /// <summary>SerialPort transmit callback: buffers the byte until the next send.</summary>
    public static void Transmit(byte b)
    {
        // The buffer doubles when full, so a burst within one frame is never truncated.
        if (_outCount == _out.Length)
            Array.Resize(ref _out, _out.Length * 2);
        _out[_outCount++] = b;
    }

    /// <summary>
    /// Called once per frame: applies the peer's lines, then sends the buffered bytes, or
    /// the local lines when they changed or have not been sent for LinesRepeatFrames.
    /// </summary>
    public static void EndFrame()
    {
        var link = _link;
        // This also runs when unplugged: a null link drives both GPIP lines to their inactive high
        // level.
        if (!MachineInput.Deterministic)
            ApplyRemoteLines(link);
        if (link is null)
        {
            // While unplugged, transmitted bytes are discarded each frame so the buffer cannot
            // grow.
            _outCount = 0;
            return;
        }

        int lines = LocalLines();
        // The counter advances only on a byte-less frame with unchanged lines. At 25 the lines are
        // sent again to refresh the peer's held report.
        if (_outCount == 0 && lines == link.SentLines && ++link.FramesSinceSent < LinesRepeatFrames)
            return;
        Send(link, lines);
    }

    /// <summary>Sends the buffered bytes without waiting for the end of the frame.</summary>
    public static void Flush()
    {
        var link = _link;
        if (link is not null && _outCount > 0)
            Send(link, LocalLines());
    }

    private static void Send(Link link, int lines)
    {
        // Three buffered bytes give a 5-byte message: the id, the lines, then the bytes.
        var payload = new byte[2 + _outCount];
        payload[0] = MsgSerialBytes;
        payload[1] = (byte)lines;
        Array.Copy(_out, 0, payload, 2, _outCount);
        // The buffer and counters are reset before sending. A transport exception is ignored, and
        // those bytes are not sent again.
        _outCount = 0;
        link.SentLines = lines;
        link.FramesSinceSent = 0;
        try
        {
            link.Transport.SendMessage(link.Peer, payload);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>bit 0 = this machine drives RTS, bit 1 = DTR.</summary>
    private static int LocalLines()
    {
        var ym = ASEMain._ym;
        // Unless bit 6 of register 7 is set, both lines are reported inactive.
        if (ym is null || (ym.ReadRegister(7) & (1 << 6)) == 0)
            return 0;
        byte r = ym.ReadRegister(14);
        // Port bits are active low: bit 3 clear means RTS is driven, and bit 4 clear means DTR is
        // driven.
        return ((r & (1 << 3)) == 0 ? LineRts : 0) | ((r & (1 << 4)) == 0 ? LineDtr : 0);
    }

    private static void ApplyRemoteLines(Link? link)
    {
        var mfp = ASEMain._mfp;
        if (mfp is null)
            return;
        int remote = link?.RemoteLines ?? -1;
        bool rts = remote >= 0 && (remote & LineRts) != 0;
        bool dtr = remote >= 0 && (remote & LineDtr) != 0;
        /* The GPIP inputs are active low. */
        if (rts != ((mfp.GPIP & (1 << 2)) == 0))
            mfp.SetGPIOBit(2, !rts);
        if (dtr != ((mfp.GPIP & (1 << 1)) == 0))
            mfp.SetGPIOBit(1, !dtr);
    }

    /// <returns>True when the message was RS-232 (handled here, not surfaced as game input).</returns>
    public static bool OnMessage(uint peer, byte[] message)
    {
        if (message.Length == 0 || message[0] != MsgSerialBytes)
            return false;
        var link = _link;
        // A serial message from another peer, or one too short to carry lines, is still consumed
        // so it never reaches game input.
        if (link is null || peer != link.Peer || message.Length < 2)
            return true;
        // Only the two line bits are kept. Any other bits in the state byte are ignored.
        link.RemoteLines = message[1] & (LineRts | LineDtr);
        if (message.Length > 2)
            MfpUsart.Receive(message.AsSpan(2));
        return true;
    }

    private static byte[] _out = new byte[256];

    private sealed class Link
    {
        public NetTransport Transport = null!;
        public uint Peer;
        /// <summary>What the peer drove last, until it says otherwise (-1 = not heard yet).</summary>
        public volatile int RemoteLines = -1;
        public int SentLines = -1;
        public int FramesSinceSent;
    }
}
