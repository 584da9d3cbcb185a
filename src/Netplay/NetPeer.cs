/*
 * Manages one connection's traffic in both directions. Receive authenticates a datagram through
 * PacketProtection, follows the sender to a new address, and splits the plaintext into frames:
 * pings, pongs, acks, reliable segments, unreliable datagrams and close. Their effects land in a
 * caller-supplied Received. Flush runs the other way, packing owed pongs, a due ping, a pending
 * ack, due reliable segments and queued datagrams into packets of at most MaxPlaintext bytes. Each
 * packet is sealed in Emit and handed to the caller's send delegate using the current Address and
 * Socket. After Close, Flush sends only the repeated close frames, and Finished turns true once
 * they are out.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace ASE.Netplay;

/// <summary>
/// One encrypted, reliable connection to one other instance.
/// </summary>
internal sealed class NetPeer : IDisposable
{
	public enum States
	{
		Joining,
		AwaitingDecision,
		Connected,
		Closed,
	}

	/// <summary>
	/// With a burst of 4, pings go out at 0, 100, 200, 300 and 400 ms after creation, then every
	/// 1000 ms, provided Flush is called often enough.
	/// </summary>
	private const long PingInterval = 1000;
	private const long BurstPingInterval = 100;
	private const int BurstPings = 4;

	private const byte KindPing = NetWire.FramePing;
	private const byte KindPong = NetWire.FramePong;
	private const byte KindAck = NetWire.FrameAck;
	private const byte KindStreamData = NetWire.FrameSegment;
	private const byte KindDatagram = NetWire.FrameDatagram;
	private const byte KindClose = NetWire.FrameClose;
	private const int MaxDatagramLength = NetWire.MaxDatagramData;
	private const int CloseRepeats = 2;
	private const int MaxPlaintext = NetWire.MaxPlaintext;
	private const int AckFrameSize = NetWire.AckFrameSize;
	private const int StreamFrameHeader = NetWire.SegmentFrameHeader;
	private const int DatagramFrameHeader = NetWire.DatagramFrameHeader;

	public readonly uint LocalId, RemoteId;
	public readonly bool IsHostSide;

	/// <summary>Where datagrams currently go; any authenticated datagram
	/// from another address moves it there.</summary>
	public IPEndPoint Address;
	public Socket Socket;
	public States State;

	public string Name = "";
	public string AseVersion = "";
	public string Game = "";
	public readonly RttEstimator Rtt = new();
	public readonly long CreatedAt;
	public long LastHeard;
	public long Retransmissions => _sender.Retransmissions;
	/// <summary>
	/// A close received from the peer zeroes the pending count, so Finished is true at once; a
	/// local Close waits for Flush to emit both repeats.
	/// </summary>
	public bool Finished => State == States.Closed && _closesToSend == 0;

	public byte[] GuestNonce;

	public byte[] WelcomePacket;

	private readonly PacketProtection _protection;
	public bool WithCode;

	// ---- reliable stream ----
	private readonly ReliableSender _sender = new();
	private readonly ReliableReceiver _receiver = new();

	// ---- things to send, whenever the socket allows ----
	private readonly Queue<(byte channel, byte[] data)> _datagrams = new();
	/// <summary>
	/// When the queue is full, SendDatagram drops the oldest entry so the newest data wins.
	/// </summary>
	private const int MaxQueuedDatagrams = 256;

	private readonly Queue<ulong> _pongsOwed = new();
	private readonly List<ReliableSender.Segment> _due = [];
	private long _nextPing;
	private int _burstLeft = BurstPings;

	// Round-trip = this datagram number's ack. Valid while the ack window
	// still remembers it.
	private const int SentRing = 1024;
	/// <summary>
	/// Indexed by number % 1024, so a slot holds only the latest number that mapped to it; readers
	/// compare the stored number before trusting the timestamp.
	/// </summary>
	private readonly ulong[] _sentNumbers = new ulong[SentRing];
	private readonly long[] _sentAt = new long[SentRing];
	private ulong _largestAcked;

	private byte _closeReason;
	private string _closeText;
	private int _closesToSend;

	public NetPeer(uint localId, uint remoteId, bool isHostSide, IPEndPoint address, Socket socket, PacketProtection protection, long now)
	{
		LocalId = localId;
		RemoteId = remoteId;
		IsHostSide = isHostSide;
		Address = address;
		Socket = socket;
		_protection = protection;
		CreatedAt = now;
		LastHeard = now;
		_nextPing = now;
	}

	/// <summary>Decrypt, then apply. Returns false on replay/corruption/wrong peer.</summary>
	public bool Receive(ReadOnlySpan<byte> datagram, IPEndPoint from, Socket socket, long now, Span<byte> scratch, Received result)
	{
		// TryOpen rejects replays, so a duplicated datagram neither refreshes LastHeard nor moves
		// the address.
		if (!_protection.TryOpen(datagram, scratch, out var length, out var number)) return false;
		LastHeard = now;
		BytesIn += datagram.Length;

		// The address changes only after decryption succeeds, so an unauthenticated packet cannot
		// redirect traffic.
		if (!from.Equals(Address))
		{
			Address = from;
			Socket = socket;
			result.Moved = true;
		}

		var r = new WireReader(scratch[..length]);
		// A truncated frame turns r.Ok false, which ends the loop and is reported as a protocol
		// error below.
		while (r.Ok && r.Remaining > 0)
		{
			var kind = r.U8();
			switch (kind)
			{
				case KindPing:
					var pingSentAt = r.U64();
					// At most 16 pongs are owed; further pings are ignored until Flush drains the
					// queue.
					if (r.Ok && _pongsOwed.Count < 16) _pongsOwed.Enqueue(pingSentAt);
					break;
				case KindPong:
					var echoed = r.U64();
					var nowMicros = MicroClock();
					// The echo is our own MicroClock value, so an echo of 5,000,000 µs seen at
					// 5,042,000 µs samples 42 ms; a future timestamp is skipped rather than going
					// negative.
					if (r.Ok && echoed <= (ulong)nowMicros) Rtt.Sample((nowMicros - (long)echoed) / 1000.0);
					break;
				case KindAck:
					var ackStream = r.U32();
					var ackFirst = r.U64();
					var ackCount = r.U64();
					var ackLargest = r.U64();
					if (r.Ok)
					{
						// Repeated or stale acks carry no new largest number, so only the first
						// ack of a number yields an RTT sample.
						if (ackLargest > _largestAcked)
						{
							_largestAcked = ackLargest;
							// Sample from the datagram that introduced a new
							// largest number - that's the RTT of THIS path right
							// now, not of whichever datagram of that number last
							// overwrote the same ring slot (which, under an ack
							// range, could be older by seconds).
							var slot = (int)(ackLargest % SentRing);
							if (_sentNumbers[slot] == ackLargest) Rtt.Sample((MicroClock() - _sentAt[slot]) / 1000.0);
						}
						_sender.OnAck(ackStream, ackFirst, ackCount, ackLargest, now, Rtt);
					}
					break;
				case KindStreamData:
					var stream = r.U32();
					var flags = r.U8();
					var segment = r.Bytes(r.U16());
					// The datagram's packet number goes along with the segment; a rejected segment
					// still returns true because the datagram itself authenticated.
					if (r.Ok && !_receiver.OnSegment(stream, flags, segment, number, result.Messages))
					{
						result.ProtocolError = true;
						return true;
					}
					break;
				case KindDatagram:
					var channel = r.U8();
					var payload = r.Bytes(r.U16());
					if (r.Ok) result.Datagrams.Add((channel, payload.ToArray()));
					break;
				case KindClose:
					var why = r.U8();
					var text = r.Str();
					if (r.Ok)
					{
						result.Closed = true;
						result.CloseReason = why;
						result.CloseText = text;
						// The peer already closed, so no close frames are owed back.
						State = States.Closed;
						_closesToSend = 0;
					}
					// Nothing after a close means anything.
					return true;
				default:
					result.ProtocolError = true;
					return true;
			}
		}
		if (!r.Ok) result.ProtocolError = true;
		return true;
	}

	public void SendMessage(byte[] message)
	{
		if (State != States.Closed) _sender.Enqueue(message);
	}

	public void SendDatagram(byte channel, byte[] data)
	{
		// Oversized datagrams are dropped silently instead of being split.
		if (State == States.Closed || data.Length > MaxDatagramLength) return;
		if (_datagrams.Count >= MaxQueuedDatagrams) _datagrams.Dequeue();
		_datagrams.Enqueue((channel, data));
	}

	public void Close(byte reason, string text)
	{
		if (State == States.Closed) return;
		State = States.Closed;
		_closeReason = reason;
		_closeText = text ?? "";
		_closesToSend = CloseRepeats;
	}

	/// <summary>Say everything that's owed and (re)send whatever's due.
	/// <paramref name="send"/> transmits one encrypted datagram.</summary>
	public void Flush(long now, Span<byte> plain, Span<byte> datagram,
		Action<Socket, ReadOnlySpan<byte>, IPEndPoint> send)
	{
		if (State == States.Closed)
		{
			// Each close frame goes in its own packet, and both repeats are sent within a single
			// Flush call.
			while (_closesToSend > 0)
			{
				var w = new WireWriter(plain);
				w.U8(KindClose); w.U8(_closeReason); w.Str(_closeText ?? "");
				Emit(w.Written, datagram, send);
				_closesToSend--;
			}
			return;
		}

		// Fill each packet up to the MTU floor less header and tag, so
		// control frames and data share packets.
		var packet = new WireWriter(plain[..MaxPlaintext]);

		while (_pongsOwed.Count > 0)
		{
			EnsureRoom(ref packet, NetWire.PingFrameSize, datagram, send);
			packet.U8(KindPong); packet.U64(_pongsOwed.Dequeue());
		}
		if (now >= _nextPing)
		{
			EnsureRoom(ref packet, NetWire.PingFrameSize, datagram, send);
			packet.U8(KindPing); packet.U64((ulong)MicroClock());
			_nextPing = now + (_burstLeft > 0 ? BurstPingInterval : PingInterval);
			if (_burstLeft > 0) _burstLeft--;
		}
		if (_receiver.AckPending)
		{
			EnsureRoom(ref packet, AckFrameSize, datagram, send);
			_receiver.WriteAck(ref packet);
		}
		_due.Clear();
		_sender.CollectDue(now, Rtt, _due);
		foreach (var seg in _due)
		{
			EnsureRoom(ref packet, StreamFrameHeader + seg.Length, datagram, send);
			// EnsureRoom has already emitted any full packet, so the packet this frame joins is
			// the one that will take NextPacketNumber.
			seg.LastPacket = _protection.NextPacketNumber; // the Emit below uses this
			packet.U8(KindStreamData);
			packet.U32(seg.Seq); packet.U8(seg.Flags); packet.U16((ushort)seg.Length);
			packet.Bytes(seg.Data.AsSpan(seg.Offset, seg.Length));
		}
		while (_datagrams.Count > 0)
		{
			var (channel, data) = _datagrams.Dequeue();
			EnsureRoom(ref packet, DatagramFrameHeader + data.Length, datagram, send);
			packet.U8(KindDatagram);
			packet.U8(channel); packet.U16((ushort)data.Length); packet.Bytes(data);
		}
		if (packet.Position > 0) Emit(packet.Written, datagram, send);
	}

	/// <summary>
	/// Starts a new packet when the frame will not fit; a frame larger than an empty packet is not
	/// split.
	/// </summary>
	private void EnsureRoom(ref WireWriter w, int size, Span<byte> datagram, Action<Socket, ReadOnlySpan<byte>, IPEndPoint> send)
	{
		if (w.Remaining >= size) return;
		Emit(w.Written, datagram, send);
		w.Position = 0;
	}

	private void Emit(ReadOnlySpan<byte> plaintext, Span<byte> datagram, Action<Socket, ReadOnlySpan<byte>, IPEndPoint> send)
	{
		// The number is read before Seal, because Seal consumes it by incrementing the counter.
		var number = _protection.NextPacketNumber;
		var slot = (int)(number % SentRing);
		_sentNumbers[slot] = number;
		_sentAt[slot] = MicroClock();
		var length = _protection.Seal(RemoteId, plaintext, datagram);
		BytesOut += length;
		send(Socket, datagram[..length], Address);
	}

	public long BytesIn, BytesOut;

	public void Dispose()
	{
		_protection.Dispose();
	}

	/// <summary>
	/// Receive only appends to and sets these fields, so callers reuse one instance by calling
	/// Clear between datagrams.
	/// </summary>
	public sealed class Received
	{
		public readonly List<byte[]> Messages = [];
		public readonly List<(byte channel, byte[] data)> Datagrams = [];
		public bool Closed;
		public byte CloseReason;
		public string CloseText;
		public bool ProtocolError;
		public bool Moved;
		public void Clear()
		{
			Messages.Clear(); Datagrams.Clear();
			Closed = ProtocolError = Moved = false;
			CloseText = null;
		}
	}

	public static long MicroClock()
	{
		// Converts Stopwatch ticks to microseconds; at a frequency of 10,000,000 ticks/s each tick
		// counts as 0.1 µs.
		return (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1_000_000.0 / System.Diagnostics.Stopwatch.Frequency));
	}
}
