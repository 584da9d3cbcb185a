namespace ASE.Netplay;

/// <summary>
/// Pure wire helpers: constants and packet-building and packet-reading cursors.
/// No sockets here; everything operates on byte buffers, so it is
/// unit-testable and binary-clean.
///
/// Numeric representations: 16-bit, 32-bit and 64-bit unsigned, all big-endian.
/// </summary>
internal static class NetWire
{
    /// <summary>
    /// Every relay datagram, request and response. A datagram larger than this is unusable
    /// space on some legitimate path (PPPoE and many VPNs sit near 1450); reassembling
    /// application messages is not the relay's job, so nothing here is sized for it.
    /// </summary>
    public const int MaxDatagram = 1200;

    public const byte ProtocolVersion = 1;

    /// <summary>Length of the clear header of an unencrypted relay datagram.</summary>
    public const int ClearHeader = 6;

    // Clear relay message types. Numbers are part of the wire format; never renumber.
    public const byte Query = 0x01;
    public const byte Announce = 0x02;
    public const byte Hello = 0x03;
    public const byte Retry = 0x04;
    public const byte Welcome = 0x05;
    public const byte Refuse = 0x06;
    public const byte Punch = 0x07;

    public const int PunchSize = 14;

    /// <summary>HELLO's single defined flag: an entry code follows.</summary>
    public const byte HelloWithCode = 0x01;

    /// <summary>
    /// A QUERY is sent padded to this size (and refused otherwise) so the relay cannot be
    /// used to amplify a flood at a victim.
    /// </summary>
    public const int QuerySize = 512;

    public const int NonceSize = 16;
    public const int QueryNonceSize = 8;
    public const int PublicKeySize = 65;
    public const int CookieSize = 16;

    public const byte RefuseVersion = 0x01;
    public const byte RefuseNotAccepting = 0x02;
    public const byte RefuseFull = 0x03;
    public const byte RefuseCode = 0x04;

    // --- encrypted relay envelope (WELCOME and what follows it) ------------------

    /// <summary>Type byte of an encrypted relay message.</summary>
    public const byte Protected = 0x10;

    /// <summary>Header size of an encrypted relay message.</summary>
    public const int ProtectedHeader = 13;

    public const int TagSize = 16;

    /// <summary>Largest plaintext that fits under MaxDatagram.</summary>
    public const int MaxPlaintext = MaxDatagram - ProtectedHeader - TagSize;

    // --- session framing (carried after decryption) -------------------------------

    public const byte FramePing = 0x01;
    public const byte FramePong = 0x02;
    public const byte FrameAck = 0x03;
    public const byte FrameSegment = 0x04;
    public const byte FrameDatagram = 0x05;
    public const byte FrameClose = 0x06;

    /// <summary>Size of an ACK frame.</summary>
    public const int AckFrameSize = 29;

    /// <summary>PING/PONG: frame + u64 timestamp.</summary>
    public const int PingFrameSize = 1 + 8;

    /// <summary>
    /// 8 bytes, so a full segment is 1100 + 8 = 1108, and a full datagram frame is 1100 + 4 = 1104.
    /// Both stay under MaxPlaintext.
    /// </summary>
    public const int SegmentFrameHeader = 1 + 4 + 2 + 1;
    public const int DatagramFrameHeader = 1 + 2 + 1;

    public const byte SegmentFirst = 0x01;
    public const byte SegmentLast = 0x02;
    public const int MaxSegmentData = 1100;
    public const int MaxDatagramData = 1100;

    /// <summary>A reassembled message may not exceed this no matter what the headers claim.</summary>
    public const int MaxMessage = 16 * 1024 * 1024;

    /// <summary>Protocol magic bytes.</summary>
    public static ReadOnlySpan<byte> Magic => "ASEN"u8;

    // --- game messages (decoded after a session is established) --------------------

    public const byte MsgJoin = 0x01;
    public const byte MsgAccept = 0x02;
    public const byte MsgReject = 0x03;

    /// <summary>Lower message types are reserved for session control; the game uses these and up.</summary>
    public const byte FirstSessionMessage = 0x40;

    // CLOSE reasons.
    public const byte CloseNormal = 0x00;
    public const byte CloseRejected = 0x01;
    public const byte CloseHostEnded = 0x02;
    public const byte CloseProtocolError = 0x03;

    /// <summary>Upper bound on any wire string, so malformed data cannot force big allocations.</summary>
    public const int MaxString = 64;
}

/// <summary>Append-only big-endian cursor over a caller-owned buffer.</summary>
internal ref struct WireWriter
{
    private readonly Span<byte> _buf;
    public int Position;

    public WireWriter(Span<byte> buffer)
    {
        _buf = buffer;
        Position = 0;
    }

    /// <summary>
    /// A slice of the caller's buffer, not a copy.
    /// </summary>
    public readonly Span<byte> Written => _buf[..Position];
    public readonly int Remaining => _buf.Length - Position;

    /// <summary>
    /// The writer does no bounds checking of its own, so writing past the end throws from span
    /// indexing. Size the buffer first, for example with StrSize.
    /// </summary>
    public void U8(byte v) => _buf[Position++] = v;

    public void U16(ushort v)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(_buf[Position..], v);
        Position += 2;
    }

    public void U32(uint v)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(_buf[Position..], v);
        Position += 4;
    }

    public void U64(ulong v)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(_buf[Position..], v);
        Position += 8;
    }

    public void Bytes(ReadOnlySpan<byte> v)
    {
        v.CopyTo(_buf[Position..]);
        Position += v.Length;
    }

    /// <summary>UTF-8 with a one-byte length. Strings longer than <see cref="NetWire.MaxString"/>
    /// bytes are shortened by whole characters until they fit.</summary>
    public void Str(string v)
    {
        var encoded = Truncated(v);
        U8((byte)encoded.Length);
        Bytes(encoded);
    }

    /// <summary>Zero-fill up to a fixed field size.</summary>
    public void PadTo(int size)
    {
        // The size is an absolute offset from the start of the buffer, not a count to append. It
        // does nothing if Position is already at or past it; a QUERY passes QuerySize here.
        if (Position < size)
        {
            _buf.Slice(Position, size - Position).Clear();
            Position = size;
        }
    }

    /// <summary>Bytes a <see cref="Str"/> call would consume, capped to what it can send.</summary>
    public static int StrSize(string v) => 1 + Truncated(v).Length;

    /// <summary>
    /// Drops one trailing char and re-encodes until the UTF-8 form is at most MaxString bytes, so
    /// the length always fits the one-byte prefix. For example, 70 ASCII chars lose six and send 64
    /// bytes. Null is sent as an empty string.
    /// </summary>
    private static byte[] Truncated(string v)
    {
        if (v is null) v = "";
        var bytes = System.Text.Encoding.UTF8.GetBytes(v);
        while (bytes.Length > NetWire.MaxString && v.Length > 0)
        {
            v = v[..^1];
            bytes = System.Text.Encoding.UTF8.GetBytes(v);
        }
        return bytes;
    }
}

/// <summary>
/// Bounds-checked big-endian cursor. Every accessor returns a neutral value and flips
/// <see cref="Ok"/> false on underrun; callers check once after reading a message instead of
/// on every field, so a truncated packet cannot index past the buffer.
/// </summary>
internal ref struct WireReader
{
    private readonly ReadOnlySpan<byte> _buf;
    public int Position;
    public bool Ok;

    public WireReader(ReadOnlySpan<byte> buffer)
    {
        _buf = buffer;
        Position = 0;
        Ok = true;
    }

    public readonly int Remaining => _buf.Length - Position;

    private bool Take(int n)
    {
        // Once Ok is false, every later read fails even if bytes remain, so a message cannot
        // resume mid-field after an underrun. A negative count also fails.
        if (!Ok || n < 0 || Remaining < n)
        {
            Ok = false;
            return false;
        }
        return true;
    }

    public byte U8() => Take(1) ? _buf[Position++] : (byte)0;

    public ushort U16()
    {
        // Failed reads return 0, so callers must check Ok before trusting any value.
        if (!Take(2)) return 0;
        var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_buf[Position..]);
        Position += 2;
        return v;
    }

    public uint U32()
    {
        if (!Take(4)) return 0;
        var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_buf[Position..]);
        Position += 4;
        return v;
    }

    public ulong U64()
    {
        if (!Take(8)) return 0;
        var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(_buf[Position..]);
        Position += 8;
        return v;
    }

    /// <summary>A view onto the next <paramref name="n"/> bytes; empty on underrun.</summary>
    public ReadOnlySpan<byte> Bytes(int n)
    {
        // The returned span aliases the reader's buffer, so it is only valid while that buffer is
        // unchanged.
        if (!Take(n)) return ReadOnlySpan<byte>.Empty;
        var v = _buf.Slice(Position, n);
        Position += n;
        return v;
    }

    /// <summary>Reads a length-prefixed UTF-8 string; over <see cref="NetWire.MaxString"/> is
    /// treated as malformed rather than read.</summary>
    public string Str()
    {
        var n = U8();
        // A prefix over MaxString fails before Bytes runs, so a hostile length never allocates or
        // reads. For example, a prefix of 200 sets Ok false and returns "".
        if (n > NetWire.MaxString) { Ok = false; return ""; }
        var b = Bytes(n);
        if (!Ok) return "";
        return System.Text.Encoding.UTF8.GetString(b);
    }
}
