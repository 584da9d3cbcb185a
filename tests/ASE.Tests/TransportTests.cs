/*
 * Tests NetTransport, PacketProtection and the reliable channel on their own, without the shared
 * machine. Next polls a transport's queue every 5 ms, drops events of other types or ones that
 * fail the filter, and throws after 15 seconds. Until waits on a condition the same way, and Link
 * runs the join from both ends and returns each side's id for the other. The tests cover
 * discovery, joining, messages, datagrams and leaving over loopback; refusing another protocol
 * version, an unknown code and a full game; sealing and opening packets; and in-order reliable
 * delivery under simulated loss and delay.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ASE.Netplay;
using Xunit;

namespace ASE.Tests;

/// <summary>Two ASEs meeting on loopback, and the rules the link rests on.</summary>
public class TransportTests
{
    internal const string AseVersion = "1.0.0";
    /// <summary>
    /// Port 0 lets the system choose a free port.
    /// </summary>
    private static readonly IPEndPoint AnyPort = new(IPAddress.Loopback, 0);

    /// <summary>The next event of type T (others are passed over), within a generous bound.</summary>
    internal static T Next<T>(NetTransport t, Func<T, bool>? match = null) where T : NetEvent
    {
        var until = Environment.TickCount64 + 15_000;
        while (Environment.TickCount64 < until)
        {
            // When the queue is empty it sleeps 5 ms. An event that doesn't match is taken off the
            // queue and lost, so a later call cannot see it.
            if (!t.TryGetEvent(out var e)) Thread.Sleep(5);
            else if (e is T x && (match == null || match(x))) return x;
        }
        throw new TimeoutException("No " + typeof(T).Name + " arrived.");
    }

    internal static void Until(Func<bool> condition)
    {
        var until = Environment.TickCount64 + 15_000;
        while (!condition())
        {
            Assert.True(Environment.TickCount64 < until, "Timed out.");
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// host.Port is the port actually bound, so this works even when the host was started on port
    /// 0.
    /// </summary>
    internal static IPEndPoint At(NetTransport host) => new(IPAddress.Loopback, host.Port);

    /// <summary>A host and a guest let in, as NetSession brings them together: (host's id of the guest, guest's id of the host).</summary>
    internal static (uint Guest, uint Host) Link(NetTransport host, NetTransport guest)
    {
        // The order matters: the guest's JoinPending, the host's JoinRequest and Accept, then
        // PeerConnected on the host first and on the guest last.
        guest.Connect([At(host)]);
        Next<JoinPending>(guest);
        var request = Next<JoinRequest>(host);
        host.Accept(request.Peer);
        Next<PeerConnected>(host);
        return (request.Peer, Next<PeerConnected>(guest).Peer);
    }

    [Fact]
    public void HostIsFoundJoinedAndLeft()
    {
        // With 2 passed in, discovery reports 1 player (the host) and at most 3. The next test
        // passes 1, and a single guest fills it.
        using var host = NetTransport.StartHost(0, "Anna", AseVersion, 2, out var error)!;
        Assert.Null(error);
        host.SetGame("Oids");
        using var guest = NetTransport.StartGuest("Ben", AseVersion, out error)!;

        // "On your network": the query to loopback is answered (broadcasts go nowhere in a loopback-only namespace)
        guest.StartDiscovery(host.Port);
        // Only an answer from this host's port counts; any other answers are passed over.
        var found = Next<HostFound>(guest, f => f.Address.Port == host.Port);
        Assert.Equal(("Anna", AseVersion, "Oids", 1, 3, true, true),
            (found.Name, found.AseVersion, found.Game, found.Players, found.MaxPlayers, found.Accepting, found.Compatible));
        guest.StopDiscovery();

        // Hello, Retry with the host's cookie, Hello again, Welcome, Join: the host sees who asks
        guest.Connect([found.Address]);
        Next<JoinPending>(guest);
        var request = Next<JoinRequest>(host);
        // WithCode is false because Connect was given no invitation code.
        Assert.Equal(("Ben", AseVersion, false), (request.Name, request.AseVersion, request.WithCode));
        host.Accept(request.Peer);
        Assert.Equal("Ben", Next<PeerConnected>(host).Name);
        var joined = Next<PeerConnected>(guest);
        Assert.Equal(("Anna", "Oids"), (joined.Name, joined.Game));
        // both sides list the other as connected, with its round trip
        Until(() => host.Peers is [{ State: PeerStates.Connected, RttMs: >= 0 }] && guest.Peers is [{ State: PeerStates.Connected, RttMs: >= 0 }]);

        // a message long enough to take several segments, and a datagram, each way
        var big = RandomNumberGenerator.GetBytes(5000); big[0] = NetTransport.FirstSessionMessage;
        host.SendMessage(request.Peer, big);
        Assert.Equal(big, Next<MessageReceived>(guest).Data);
        guest.SendMessage(joined.Peer, [0x41, 1, 2]);
        Assert.Equal(new byte[] { 0x41, 1, 2 }, Next<MessageReceived>(host).Data);
        // Datagrams carry a channel number, here 1 one way and 2 the other, and must arrive with
        // it unchanged.
        host.SendDatagram(request.Peer, 1, [7, 8]);
        var d = Next<DatagramReceived>(guest);
        Assert.Equal(1, d.Channel);
        Assert.Equal(new byte[] { 7, 8 }, d.Data);
        guest.SendDatagram(joined.Peer, 2, [9]);
        d = Next<DatagramReceived>(host);
        Assert.Equal(2, d.Channel);
        Assert.Equal(new byte[] { 9 }, d.Data);

        // the guest leaves: the host hears it at once
        guest.Disconnect(joined.Peer);
        var left = Next<PeerLeft>(host);
        // WasConnected is true because the guest had been accepted before it left.
        Assert.Equal((request.Peer, "left the game", true), (left.Peer, left.Reason, left.WasConnected));
    }

    [Fact]
    public void HostRefusesAnotherVersionACodeItDoesNotHoldAndAFullGame()
    {
        // Room for a single guest, so the full-game case below needs only one join.
        using var host = NetTransport.StartHost(0, "Anna", AseVersion, 1, out _)!;

        // another protocol version: a Hello of version 2 is refused by reason 1, naming its nonce
        using (var raw = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            raw.Bind(AnyPort);
            // The receive timeout makes a missing reply fail the test instead of blocking it.
            raw.ReceiveTimeout = 15_000;
            var hello = new byte[1200];
            "ASEN"u8.CopyTo(hello); hello[4] = 2; hello[5] = 3;
            var nonce = RandomNumberGenerator.GetBytes(16);
            nonce.CopyTo(hello, 6);
            raw.SendTo(hello, At(host));
            var reply = new byte[64];
            int n = raw.Receive(reply);
            // The reply is 23 bytes: byte 5 must be 6, bytes 6 to 21 echo the nonce, and byte 22
            // holds the reason.
            Assert.Equal(23, n);
            Assert.Equal(6, reply[5]);
            Assert.Equal(nonce, reply[6..22]);
            Assert.Equal(1, reply[22]);
        }

        // a code the host does not hold
        using var withCode = NetTransport.StartGuest("Cy", AseVersion, out _)!;
        // The code is made locally and was never issued by this host, so the host holds no such
        // code.
        withCode.Connect([At(host)], InviteCode.Create(NatKind.Open, [At(host)]));
        Assert.StartsWith("That invitation code is no longer valid", Next<ConnectFailed>(withCode).Reason);

        // full: one guest joining takes the only place
        using var first = NetTransport.StartGuest("Ben", AseVersion, out _)!;
        first.Connect([At(host)]);
        // The first guest is never accepted, yet its pending join already fills the only place.
        Next<JoinRequest>(host);
        using var second = NetTransport.StartGuest("Di", AseVersion, out _)!;
        second.Connect([At(host)]);
        Assert.Equal("The game is full.", Next<ConnectFailed>(second).Reason);
    }

    [Fact]
    public void ProtectionOpensBothWaysAndRefusesReplaysAndAlterations()
    {
        byte[] secret = RandomNumberGenerator.GetBytes(32), guestNonce = RandomNumberGenerator.GetBytes(16), hostNonce = RandomNumberGenerator.GetBytes(16),
            guestPublic = RandomNumberGenerator.GetBytes(65), hostPublic = RandomNumberGenerator.GetBytes(65);
        using var host = PacketProtection.Create(secret, guestNonce, hostNonce, guestPublic, hostPublic, isHost: true);
        // Both sides are built from the same inputs and differ only in isHost, which is what lets
        // each open the other's packets.
        using var guest = PacketProtection.Create(secret, guestNonce, hostNonce, guestPublic, hostPublic, isHost: false);
        var plain = new byte[1200];

        byte[] Seal(PacketProtection p, uint id, byte[] text)
        {
            var datagram = new byte[1200];
            // Seal writes into a 1200-byte buffer and returns the length used, so the slice is the
            // datagram itself.
            return datagram[..p.Seal(id, text, datagram)];
        }

        var first = Seal(guest, 0xA1B2C3D4, [1, 2, 3]);
        // The first byte is 0x10 and the next four bytes are the id, big-endian.
        Assert.Equal((byte)0x10, first[0]);
        Assert.Equal(0xA1B2C3D4u, System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(first.AsSpan(1)));
        // After one seal the next number is 2, so the first packet was number 1 and the second is
        // number 2, as the open below reports.
        Assert.Equal(2ul, guest.NextPacketNumber);
        var second = Seal(guest, 0xA1B2C3D4, [4]);
        // out of order is fine, the same one twice is not
        Assert.True(host.TryOpen(second, plain, out int length, out ulong number));
        Assert.Equal((1, 2ul, (byte)4), (length, number, plain[0]));
        Assert.True(host.TryOpen(first, plain, out length, out number));
        Assert.Equal(new byte[] { 1, 2, 3 }, plain[..length]);
        // Opening the same packet a second time is refused.
        Assert.False(host.TryOpen(first, plain, out _, out _));

        var back = Seal(host, 7, [5, 6]);
        Assert.False(host.TryOpen(back, plain, out _, out _));   // a side cannot open its own
        // Offset 2 lies inside the id, 13 in the sealed text and the last byte in the tag; each is
        // flipped on a fresh seal.
        foreach (int at in new[] { 2, 13, back.Length - 1 })      // the header, the text, the tag
        {
            var altered = Seal(host, 7, [5, 6]);
            altered[at] ^= 1;
            Assert.False(guest.TryOpen(altered, plain, out _, out _));
        }
        // The untouched packet still opens, so each refusal above came from the single flipped
        // bit.
        Assert.True(guest.TryOpen(back, plain, out length, out _));
        Assert.Equal(new byte[] { 5, 6 }, plain[..length]);
    }

    [Fact]
    public void ReliableChannelDeliversWholeMessagesInOrderUnderLossAndReordering()
    {
        // A fixed seed makes the pattern of loss and delay the same on every run.
        var random = new Random(3);
        var sender = new ReliableSender();
        var receiver = new ReliableReceiver();
        var rtt = new RttEstimator();
        // The sizes are 1 + (i × 211 mod 3500), from 1 to 3500 bytes; for example, i = 20 gives
        // 4220 mod 3500 = 720, so 721 bytes.
        var messages = Enumerable.Range(0, 80).Select(i => RandomNumberGenerator.GetBytes(1 + i * 211 % 3500)).ToList();
        messages.ForEach(sender.Enqueue);

        var delivered = new List<byte[]>();
        var segments = new List<(long At, uint Seq, byte Flags, byte[] Data, ulong Packet)>();
        var acks = new List<(long At, byte[] Ack)>();
        var due = new List<ReliableSender.Segment>();
        ulong packet = 0;
        // A simulated clock in 5 ms steps, capped at 600,000 ms, that stops once every message is
        // delivered and nothing is pending.
        for (long now = 0; now < 600_000 && (delivered.Count < messages.Count || sender.Pending > 0); now += 5)
        {
            due.Clear();
            sender.CollectDue(now, rtt, due);
            foreach (var s in due)
            {
                // The packet number is given before the loss roll, so a lost segment still uses up
                // a number, as a real send would.
                s.LastPacket = ++packet;
                if (random.Next(10) >= 3)   // three in ten lost, the rest late by up to 80 ms
                    segments.Add((now + random.Next(1, 80), s.Seq, s.Flags, s.Data.AsSpan(s.Offset, s.Length).ToArray(), packet));
            }
            // A copy is taken so that due items can be removed while looping.
            foreach (var s in segments.Where(s => s.At <= now).ToList())
            {
                segments.Remove(s);
                // Every segment, including late, duplicate and out-of-order ones, must be
                // accepted.
                Assert.True(receiver.OnSegment(s.Seq, s.Flags, s.Data, s.Packet, delivered));
            }
            if (receiver.AckPending)
            {
                // 29 bytes fit the ack as it is read below: 1 + 4 + 3 × 8.
                var ack = new byte[29];
                var w = new WireWriter(ack);
                receiver.WriteAck(ref w);
                // Acks are lost and delayed by the same three-in-ten and up-to-80 ms rules as
                // segments.
                if (random.Next(10) >= 3) acks.Add((now + random.Next(1, 80), ack));
            }
            foreach (var a in acks.Where(a => a.At <= now).ToList())
            {
                acks.Remove(a);
                var r = new WireReader(a.Ack);
                Assert.Equal((byte)NetMessage.Ack, r.U8());
                sender.OnAck(r.U32(), r.U64(), r.U64(), r.U64(), now, rtt);
            }
        }
        Assert.Equal(messages, delivered);
        Assert.Equal(0, sender.Pending);
        // At least one retransmission shows the loss really exercised the resend path.
        Assert.True(sender.Retransmissions > 0);
    }
}
