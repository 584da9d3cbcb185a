using ASE.MIDIIO;
using ASE.Netplay;
using Xunit;
using static ASE.Tests.TransportTests;

namespace ASE.Tests;

/// <summary>The MIDI ring and the null-modem cable over connected transports (the cables and the
/// machine's ports are one per program, hence the machine's collection).</summary>
[Collection("Machine")]
public class CableTests
{
    /// <summary>Every byte the port has taken in since last asked, once there are at least <paramref name="count"/>
    /// (the stand-in keeps the MIDI ring's write index at RAM 0, the serial one's at 1).</summary>
    private static byte[] Heard(ReceivePort port, int index, int count)
    {
        // A fresh RAM on each call. The port's write index for this test is at RAM[index].
        var ram = new byte[Memory.RamSize];
        Until(() => { port.Step(ram); return ram[index] >= count; });
        return Enumerable.Range(0, ram[index]).Select(n => port.Last(ram, ram[index] - 1 - n)).ToArray();
    }

    private static byte[] NextMessage(NetTransport t) => Next<MessageReceived>(t).Data;

    [Fact]
    public void MidiGoesRoundTheRingAndIsHeardOnlyByTheNext()
    {
        using var host = NetTransport.StartHost(0, "Anna", AseVersion, 2, out _)!;
        using var ben = NetTransport.StartGuest("Ben", AseVersion, out _)!;
        using var cy = NetTransport.StartGuest("Cy", AseVersion, out _)!;
        var (benPeer, benHost) = Link(host, ben);
        var (cyPeer, cyHost) = Link(host, cy);
        // With a count of 0, this takes whatever earlier tests left in the port, so later checks
        // see only this test's bytes.
        Heard(MidiAcia.Port, 0, 0);
        host.MessageHook = MidiCable.OnMessage;
        // Guests in ring order: Ben's bytes go to Cy, and Cy's come back to the host.
        MidiCable.PlugHost(host, [benPeer, cyPeer]);   // you → Ben → Cy → back to you

        // the host's MIDI OUT reaches the first guest
        MidiCable.Transmit(0x90); MidiCable.Transmit(0x3C);
        MidiCable.EndFrame();
        Assert.Equal(new byte[] { MidiCable.MsgMidiBytes, 0x90, 0x3C }, NextMessage(ben));
        // from a guest: on to the next one, not heard here
        ben.SendMessage(benHost, [MidiCable.MsgMidiBytes, 1, 2]);
        Assert.Equal(new byte[] { MidiCable.MsgMidiBytes, 1, 2 }, NextMessage(cy));
        // from the last: heard here, and that alone
        cy.SendMessage(cyHost, [MidiCable.MsgMidiBytes, 3]);
        Assert.Equal(new byte[] { 3 }, Heard(MidiAcia.Port, 0, 1));

        // a guest hears its host, and its MIDI OUT goes to the host
        host.MessageHook = null;
        ben.MessageHook = MidiCable.OnMessage;
        MidiCable.PlugGuest(ben, benHost);
        host.SendMessage(benPeer, [MidiCable.MsgMidiBytes, 0x45]);
        Assert.Equal(new byte[] { 0x45 }, Heard(MidiAcia.Port, 0, 1));
        MidiCable.Transmit(0x80);
        MidiCable.EndFrame();
        Assert.Equal(new byte[] { MidiCable.MsgMidiBytes, 0x80 }, NextMessage(host));
        MidiCable.Unplug();
    }

    [Fact]
    public void NullModemCarriesBytesAndLinesBothWays()
    {
        using var host = NetTransport.StartHost(0, "Anna", AseVersion, 1, out _)!;
        using var ben = NetTransport.StartGuest("Ben", AseVersion, out _)!;
        var (benPeer, benHost) = Link(host, ben);
        var mfp = ASEMain._mfp = new Mfp();
        var ym = ASEMain._ym = new Ym();   // RTS and DTR asserted
        Heard(MfpUsart.Port, 1, 0);
        host.MessageHook = SerialCable.OnMessage;
        SerialCable.Plug(host, benPeer);

        // with nothing to send, the lines go out at once, then only every 25 frames or when they change
        for (int frame = 0; frame < 50; frame++) SerialCable.EndFrame();
        ym.Registers[14] |= 1 << 3;   // RTS off
        SerialCable.EndFrame();
        SerialCable.Transmit((byte)'x');
        SerialCable.EndFrame();
        const byte S = SerialCable.MsgSerialBytes;
        Assert.Equal([[S, 3], [S, 3], [S, 2], [S, 2, (byte)'x']], Enumerable.Range(0, 4).Select(_ => NextMessage(ben)));

        // what the other sends is received, and its lines drive this machine's GPIP (active low: CTS bit 2, DCD bit 1)
        ben.SendMessage(benHost, [S, 3, (byte)'a', (byte)'b']);
        Assert.Equal("ab"u8.ToArray(), Heard(MfpUsart.Port, 1, 2));
        SerialCable.EndFrame();
        Assert.Equal(0, mfp.GPIP & 6);
        ben.SendMessage(benHost, [S, 1]);
        // Polled because the message arrives from the transport at some later frame.
        Until(() => { SerialCable.EndFrame(); return (mfp.GPIP & 6) == 2; });
        SerialCable.Unplug();
    }
}
