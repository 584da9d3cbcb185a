namespace ASE.Netplay;

/// <summary>
/// Sending half of the reliable channel: segment bookkeeping, the congestion window
/// and loss detection. Driven by the network thread only.
///
/// The congestion window starts at 16 and is multiplied by 0.7 on loss. Loss detection
/// is QUIC-style: a segment is lost once three later packets have been acknowledged,
/// or once it has been in flight for 9/8 of the larger of the smoothed and latest
/// round-trip times.
/// </summary>
internal sealed class ReliableSender
{
    public const int InitialWindow = 16;
    public const int MaxWindow = 128;
    /// <summary>Hard cap on the sequence span between the oldest unacknowledged
    /// segment and the newest one sent.</summary>
    public const int MaxSpan = 128;
    private const int MinWindow = 2;
    private const int Probes = 2;
    private const double Backoff = 0.7;
    private const ulong PacketThreshold = 3;
    private const double TimeThreshold = 9.0 / 8.0;
    private const int PersistentCongestion = 3;

    /// <summary>
    /// Data is the whole message, and a segment carries Length bytes of it from Offset. LastPacket
    /// 0 means the segment is not in a packet yet.
    /// </summary>
    internal sealed class Segment
    {
        public uint Seq;
        public byte Flags;
        public byte[] Data = null!;
        public int Offset, Length;
        public int Sends;
        public long LastSent;
        public ulong LastPacket;
        public bool Acked, Lost, InFlight;
    }

    private readonly List<Segment> _queue = new();
    private int _head;     // first segment that has not been acknowledged
    private int _sent;     // [_head, _head + _sent) have been transmitted
    private uint _nextSeq;

    private double _cwnd = InitialWindow;
    private double _ssthresh = MaxWindow;
    private int _inFlight;
    /// <summary>
    /// This is below any send time, so until the first loss every acked segment grows the window.
    /// </summary>
    private long _recoveryStart = long.MinValue;
    private ulong _largestAcked;
    private long _lastSend;
    private int _probeCount;

    public int Pending => _queue.Count - _head;
    public long Retransmissions { get; private set; }
    public int CongestionWindow => (int)_cwnd;

    public void Enqueue(byte[] message)
    {
        int offset = 0;
        do
        {
            int length = Math.Min(NetWire.MaxSegmentData, message.Length - offset);
            byte flags = 0;
            if (offset == 0)
                flags |= NetWire.SegmentFirst;   // first segment of a message
            if (offset + length == message.Length)
                flags |= NetWire.SegmentLast;   // last segment of a message
            _queue.Add(new Segment
            {
                Seq = _nextSeq++,
                Flags = flags,
                Data = message,
                Offset = offset,
                Length = length,
            });
            offset += length;
        }
        while (offset < message.Length);
    }

    public void OnAck(uint next, ulong sackLow, ulong sackHigh, ulong largestPacket,
        long now, RttEstimator rtt)
    {
        // Nothing is marked when next is beyond anything sent.
        if (SeqLess(_nextSeq, next))
            return;   /* acknowledges what we never sent: stale or corrupt */

        bool acked = false;
        for (int i = _head; i < _head + _sent; i++)
        {
            var s = _queue[i];
            if (s.Acked)
                continue;

            bool hit = SeqLess(s.Seq, next);
            if (!hit)
            {
                // This matches the receiver's bitmaps, where bit i stands for next + 1 + i. When
                // s.Seq equals next the subtraction wraps past 128, so the segment the receiver
                // still waits for is never a hit.
                uint ahead = s.Seq - next - 1;
                hit = ahead < 64 ? (sackLow & (1UL << (int)ahead)) != 0
                    : ahead < 128 && (sackHigh & (1UL << (int)ahead - 64)) != 0;
            }
            // A hit grows the window by 1 per ack below _ssthresh and by 1/_cwnd above it, about
            // one per window. For example, at 20 each ack adds 0.05. MaxWindow caps the growth.
            if (!hit)
                continue;

            /* Segments sent before the last recovery began do not grow the window. */
            if (s.LastSent > _recoveryStart)
                _cwnd = Math.Min(_cwnd + (_cwnd < _ssthresh ? 1 : 1 / _cwnd), MaxWindow);

            s.Acked = true;
            s.Lost = false;
            // Acked segments drop their reference to the message buffer.
            s.Data = null!;
            if (s.InFlight)
            {
                s.InFlight = false;
                _inFlight--;
            }
            acked = true;
        }

        if (largestPacket > _largestAcked)
            _largestAcked = largestPacket;
        if (acked)
            _probeCount = 0;

        DetectLosses(now, rtt);

        while (_sent > 0 && _queue[_head].Acked)
        {
            _queue[_head] = null!;
            _head++;
            _sent--;
        }
        // The list is compacted only when the popped slots exceed 1024 and are more than half of
        // it, so RemoveRange runs rarely.
        if (_head > 1024 && _head * 2 > _queue.Count)
        {
            _queue.RemoveRange(0, _head);
            _head = 0;
        }
    }

    private void DetectLosses(long now, RttEstimator rtt)
    {
        // With no packet acknowledged, there is nothing to count back from.
        if (_largestAcked == 0)
            return;

        // For example, Srtt 80 and Latest 100 give 112.5. The threshold never falls below 1.
        double threshold = Math.Max(TimeThreshold *
            Math.Max(rtt.Srtt, rtt.Latest), 1.0);

        for (int i = _head; i < _head + _sent; i++)
        {
            var s = _queue[i];
            // Segments whose packet is not built yet, or not older than the largest acked packet,
            // are not judged.
            if (s.Acked || s.Lost || s.LastPacket == 0 || s.LastPacket >= _largestAcked)
                continue;

            // For example, with largest acked packet 10, a segment last sent in packet 7 is lost,
            // while one in packet 8 waits for the timer.
            if (_largestAcked - s.LastPacket >= PacketThreshold ||
                now - s.LastSent >= threshold)
            {
                s.Lost = true;
                if (s.InFlight)
                {
                    s.InFlight = false;
                    _inFlight--;
                }
                OnCongestion(s.LastSent, now);
            }
        }
    }

    private void OnCongestion(long sentAt, long now)
    {
        // There is one reduction per recovery period: losses of segments sent before it began are
        // already paid for. For example, a window of 16 becomes 11.2, and never goes under
        // MinWindow.
        if (sentAt <= _recoveryStart)
            return;
        _recoveryStart = now;
        _ssthresh = Math.Max(_cwnd * Backoff, MinWindow);
        _cwnd = _ssthresh;
    }

    public void CollectDue(long now, RttEstimator rtt, List<Segment> output)
    {
        DetectLosses(now, rtt);

        int window = Math.Min((int)_cwnd, MaxWindow);

        // Lost segments go out before new ones and share the same window.
        for (int i = _head; i < _head + _sent && _inFlight < window; i++)
        {
            var s = _queue[i];
            if (s.Lost)
                Send(s, now, output, retransmission: true);
        }

        // This keeps the newest sent seq minus the oldest unacked seq under 128, the span the
        // receiver's two 64-bit bitmaps can report.
        while (_head + _sent < _queue.Count && _inFlight < window &&
               _queue[_head + _sent].Seq - _queue[_head].Seq < MaxSpan)
        {
            var s = _queue[_head + _sent];
            _sent++;
            Send(s, now, output, retransmission: false);
        }

        // Every send resets _lastSend, so this fires only after a quiet spell. For example, with
        // Rto 200 the waits are 200, 400, and so on up to 6400 while probes go unanswered.
        if (_sent > 0 && now - _lastSend >= rtt.Rto << Math.Min(_probeCount, 5))
        {
            /* A tail loss probe: nothing has gone out for a backed-off RTO, so
             * retransmit the two oldest unacknowledged segments whether or not
             * they were deemed lost, in case everything since the last ack vanished. */
            int probes = 0;
            for (int i = _head; i < _head + _sent && probes < Probes; i++)
            {
                var s = _queue[i];
                // A segment already in this batch is not added twice.
                if (!s.Acked && !output.Contains(s))
                {
                    Send(s, now, output, retransmission: true);
                    probes++;
                }
            }
            // Three probes in a row with no ack in between collapse the window to MinWindow. An
            // ack resets the count.
            if (++_probeCount >= PersistentCongestion)
            {
                _ssthresh = Math.Max(_cwnd * Backoff, MinWindow);
                _cwnd = MinWindow;
                _recoveryStart = now;
            }
            _lastSend = now;
        }
    }

    private void Send(Segment s, long now, List<Segment> output, bool retransmission)
    {
        s.Lost = false;
        s.Sends++;
        s.LastSent = now;
        // Until this is set, DetectLosses skips the segment.
        s.LastPacket = 0;   // filled in once the enclosing packet is built
        _lastSend = now;
        if (!s.InFlight)
        {
            s.InFlight = true;
            _inFlight++;
        }
        if (retransmission)
            Retransmissions++;
        output.Add(s);
    }

    /// <summary>
    /// This is wrap-around order: a comes before b when it is less than 2^31 behind. For example,
    /// 0xFFFFFFFF comes before 0.
    /// </summary>
    public static bool SeqLess(uint a, uint b) => (int)(a - b) < 0;
}
