// Stand-in for the real ST's shifter: the stand-in machine's screen, drawn from its state each frame.
using ASE.MIDIIO;

namespace ASE;

public static partial class ASEMain
{
    public const int ScreenWidth = 320, ScreenHeight = 200;

    private static readonly uint[] _screen = new uint[ScreenWidth * ScreenHeight];
    private static readonly uint[] _back = new uint[ScreenWidth * ScreenHeight];

    /// <summary>The last complete frame, RGBA8888 with R in the low byte; read it with <see cref="CopyScreen"/>.</summary>
    public static uint[] Screen => _screen;

    public static void CopyScreen(uint[] into)
    {
        lock (_screen) Array.Copy(_screen, into, Math.Min(into.Length, _screen.Length));
    }

    private static uint Rgb(uint r, uint g, uint b) => 0xFF000000u | b << 16 | g << 8 | r;

    private static readonly uint Background = Rgb(0x10, 0x20, 0x40), Off = Rgb(0x30, 0x40, 0x60), White = Rgb(255, 255, 255);

    /// <summary>
    /// Keys held (16 x 8, by scancode), the joysticks' bits, mouse connected and its buttons, the MFP's GPIP, the
    /// last 8 bytes received on MIDI (magenta) and on serial (orange) as bits, newest on top, a block that moves
    /// with the frames, and the mouse pointer.
    /// </summary>
    private static void Draw()
    {
        Array.Fill(_back, Background);
        if (_mem?.ROM != null)
        {
            var v = ACIA.View();
            uint yellow = Rgb(255, 220, 0), green = Rgb(0, 220, 0), cyan = Rgb(0, 200, 220);
            for (int k = 0; k < 128; k++)
                Cell(8 + k % 16 * 10, 8 + k / 16 * 10, v.Keys[k] ? yellow : Off);
            Bits(8, 96, v.Joy0, green);
            Bits(8, 106, v.Joy1, green);
            Cell(8, 122, v.Mouse ? cyan : Off);
            Cell(28, 122, (v.Buttons & 2) != 0 ? White : Off);
            Cell(38, 122, (v.Buttons & 1) != 0 ? White : Off);
            Bits(8, 138, _mfp.GPIP, cyan);
            for (int n = 0; n < 8; n++)
            {
                Bits(176, 8 + n * 10, MidiAcia.Port.Last(_mem.RAM, n), Rgb(230, 0, 230));
                Bits(176, 100 + n * 10, MfpUsart.Port.Last(_mem.RAM, n), Rgb(255, 140, 0));
            }
            Box((int)(_frameCount % (ScreenWidth - 4)), ScreenHeight - 4, 4, 4, White);
            if (v.Mouse)
                for (int i = 0; i < 10; i++) Box(v.X, v.Y + i, i < 7 ? i + 1 : 2, 1, White);
        }
        lock (_screen) Array.Copy(_back, _screen, _back.Length);
    }

    private static void Bits(int x, int y, byte value, uint on)
    {
        for (int b = 7; b >= 0; b--)
            Cell(x + (7 - b) * 10, y, (value >> b & 1) != 0 ? on : Off);
    }

    private static void Cell(int x, int y, uint color) => Box(x, y, 8, 8, color);

    private static void Box(int x, int y, int w, int h, uint color)
    {
        int x0 = Math.Max(x, 0), x1 = Math.Min(x + w, ScreenWidth);
        for (int row = Math.Max(y, 0); row < Math.Min(y + h, ScreenHeight) && x1 > x0; row++)
            _back.AsSpan(row * ScreenWidth + x0, x1 - x0).Fill(color);
    }
}
