using ASE.MIDIIO;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ASE.Netplay;

/// <summary>
/// The MIDI port over the wire: 31 250 bit/s, so a byte costs 320 cycles of emulated
/// time. Messages batch up until the end of the machine's frame and leave in one send.
///
/// Point to point, never fanned out: on a MIDI chain every box repeats what it hears,
/// so one keyboard plugged in anywhere reaches every synthesiser, and two guests would
/// hear each other's keys too. Messages are therefore routed along the chain order
/// (guests, then host): a message that arrives from a neighbour goes to the next one along
/// and is heard here, and one that arrives from elsewhere is passed on towards the
/// host. Each machine hears, at most, what the chain would have brought it.
/// </summary>
public static class MidiCable
{
    public const byte MsgMidiBytes = 0x40;
    private static volatile Link? _link;
    private static byte[] _out = new byte[256];
    private static int _outCount;
    public static bool Plugged => _link != null;
    private sealed class Link
    {
        public NetTransport Transport = null!;
        public bool IsHost;
        public uint HostPeer;
        public uint[] Ring = Array.Empty<uint>();
    }
    public static void PlugHost(NetTransport transport, IReadOnlyList<uint> guests)
        => _link = guests.Count == 0 ? null
                 : new Link { Transport = transport, IsHost = true, Ring = guests.ToArray() };
    public static void PlugGuest(NetTransport transport, uint hostPeer)
        => _link = new Link { Transport = transport, IsHost = false, HostPeer = hostPeer };
    public static void Unplug() => _link = null;
    public static void Transmit(byte b)
    {
        if (_outCount == _out.Length)
        {
            Array.Resize(ref _out, _out.Length * 2);
        }
        _out[_outCount++] = b;
    }
    public static void EndFrame() => Flush();
    public static void Flush()
    {
        if (_outCount == 0)
        {
            return;
        }
        var link = _link;
        int n = _outCount;
        // The count is reset before the link is checked, so bytes transmitted while unplugged are
        // dropped, never sent later.
        _outCount = 0;
        if (link == null)
        {
            return;
        }
        var message = new byte[1 + n];
        message[0] = MsgMidiBytes;
        Array.Copy(_out, 0, message, 1, n);
        try
        {
            // A host sends to its first guest, a guest to its host; a failed send loses the bytes.
            link.Transport.SendMessage(link.IsHost ? link.Ring[0] : link.HostPeer, message);
        }
        catch (Exception) { }
    }
    /// <summary>Handles a message whether or not it is ours. Returns true when it was ours.</summary>
    public static bool OnMessage(uint peer, byte[] message)
    {
        if (message.Length == 0 || message[0] != MsgMidiBytes)
        {
            return false;
        }
        var link = _link;
        if (link == null || message.Length == 1)
        {
            return true;
        }
        if (!link.IsHost)
        {
            // A guest hears only its host.
            if (peer == link.HostPeer)
            {
                MidiAcia.Receive(message[1..]);
            }
            return true;
        }
        int i = Array.IndexOf(link.Ring, peer);
        if (i < 0)
        {
            // A sender outside the ring is consumed and dropped.
            return true;
        }
        // The chain runs host, first guest, and on to the last guest, then back to the host. With
        // guests A, B and C, the host sends to A, A's message is passed to B, and C's is heard
        // here.
        if (i + 1 < link.Ring.Length)
        {
            link.Transport.SendMessage(link.Ring[i + 1], message);
        }
        else
        {
            MidiAcia.Receive(message[1..]);
        }
        return true;
    }
}
