namespace ASE.Netplay;

/// <summary>
/// Receiving half of the reliable channel: reassembles messages from segments that
/// may arrive reordered, and produces the packet-level selective acknowledgement.
/// </summary>
internal sealed class ReliableReceiver
{
    /// <summary>Segments further ahead than this are dropped.</summary>
    private const uint MaxAhead = 4096;

    /// <summary>
    /// Segments at or after _next that wait to be delivered, at most MaxAhead past it. _next itself
    /// never stays here, because the loop below drains it at once.
    /// </summary>
    private readonly Dictionary<uint, (byte Flags, byte[] Data)> _ahead = new();
    private readonly List<byte[]> _parts = new();
    private uint _next;
    private int _partsSize;
    private bool _inMessage;

    private ulong _largestPacket;

    public bool AckPending { get; set; }

    /// <summary>False if the stream is corrupt (then the connection must be abandoned).</summary>
    public bool OnSegment(uint seq, byte flags, ReadOnlySpan<byte> data, ulong packet,
        List<byte[]> delivered)
    {
        /* Even a duplicate gets an ack: the sender may be waiting on a lost one. */
        AckPending = true;
        // The largest packet number goes back in every ack. The sender counts lost packets from
        // it.
        if (packet > _largestPacket)
            _largestPacket = packet;

        if (ReliableSender.SeqLess(seq, _next))
            return true;
        // Once not behind, the unsigned difference is the distance ahead. When a copy is already
        // held, that copy is kept and the new one is dropped.
        if (seq - _next >= MaxAhead || _ahead.ContainsKey(seq))
            return true;

        _ahead[seq] = (flags, data.ToArray());

        while (_ahead.Remove(_next, out var s))
        {
            _next++;
            if ((s.Flags & NetWire.SegmentFirst) != 0)   // first segment of a message
            {
                // A first segment inside an unfinished message, or a later one with no message
                // open, means the stream is corrupt.
                if (_inMessage)
                    return false;
                _inMessage = true;
                _parts.Clear();
                _partsSize = 0;
            }
            else if (!_inMessage)
            {
                return false;
            }

            _partsSize += s.Data.Length;
            // Checked before adding, so an oversized message fails as soon as its parts pass
            // MaxMessage.
            if (_partsSize > NetWire.MaxMessage)
                return false;
            _parts.Add(s.Data);

            if ((s.Flags & NetWire.SegmentLast) != 0)   // last segment of a message
            {
                var message = new byte[_partsSize];
                int off = 0;
                foreach (var p in _parts)
                {
                    p.CopyTo(message, off);
                    off += p.Length;
                }
                _parts.Clear();
                _inMessage = false;
                delivered.Add(message);
            }
        }
        return true;
    }

    public void WriteAck(ref WireWriter w)
    {
        ulong low = 0, high = 0;
        // Bit i of low reports seq _next + 1 + i, and bit i of high reports seq _next + 65 + i.
        // That covers only 128 slots, though up to MaxAhead segments may be held.
        if (_ahead.Count > 0)
        {
            for (int i = 0; i < 64; i++)
                if (_ahead.ContainsKey(_next + 1u + (uint)i))
                    low |= 1UL << i;
            for (int i = 0; i < 64; i++)
                if (_ahead.ContainsKey(_next + 65u + (uint)i))
                    high |= 1UL << i;
        }

        w.U8((byte)NetMessage.Ack);
        w.U32(_next);
        w.U64(low);
        w.U64(high);
        w.U64(_largestPacket);
        AckPending = false;
    }
}
