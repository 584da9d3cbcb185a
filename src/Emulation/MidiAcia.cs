// Stand-in for the real ST's MIDI ACIA (6850): only what arrives on the MIDI cable.
namespace ASE.MIDIIO;

/// <summary>The MIDI port's receiver: bytes from the cable, taken into the machine at its next frame.</summary>
public static class MidiAcia
{
    internal static readonly ReceivePort Port = new(0, 0x100);

    public static void Receive(byte[] bytes) => Port.Receive(bytes);
}
