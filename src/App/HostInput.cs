using Avalonia.Input;
using ASE.Netplay;
using SDL2;
using static ASE.Config.ConfigOptions;

namespace ASE;

/// <summary>
/// The host's keyboard and game controllers, turned into what the ST sees: IKBD scancodes for the keys
/// (a make code, and the code | 0x80 on release) and joystick bytes for the two ports.
/// </summary>
public static class HostInput
{
    // ----- keyboard -----------------------------------------------------------

    private static readonly Dictionary<Key, byte> Scancodes = BuildScancodes();
    /// <summary>
    /// The make codes now down. Keys that share a code (both Ctrls, both Alts) share one entry:
    /// holding both sends one make, and the first release sends the break while the other key is
    /// still down.
    /// </summary>
    private static readonly HashSet<byte> _held = new();

    private static Dictionary<Key, byte> BuildScancodes()
    {
        var map = new Dictionary<Key, byte>
        {
            [Key.Escape] = 0x01, [Key.OemMinus] = 0x0C, [Key.OemPlus] = 0x0D, [Key.Back] = 0x0E, [Key.Tab] = 0x0F,
            [Key.OemOpenBrackets] = 0x1A, [Key.OemCloseBrackets] = 0x1B, [Key.Return] = 0x1C,
            [Key.LeftCtrl] = 0x1D, [Key.RightCtrl] = 0x1D, [Key.OemSemicolon] = 0x27, [Key.OemQuotes] = 0x28,
            [Key.OemTilde] = 0x29, [Key.LeftShift] = 0x2A, [Key.OemPipe] = 0x2B, [Key.OemBackslash] = 0x60, [Key.OemComma] = 0x33,
            [Key.OemPeriod] = 0x34, [Key.OemQuestion] = 0x35, [Key.RightShift] = 0x36,
            [Key.LeftAlt] = 0x38, [Key.RightAlt] = 0x38, [Key.Space] = 0x39, [Key.CapsLock] = 0x3A,
            [Key.Home] = 0x47, [Key.Up] = 0x48, [Key.Left] = 0x4B, [Key.Right] = 0x4D, [Key.Down] = 0x50,
            [Key.Insert] = 0x52, [Key.Delete] = 0x53, [Key.PageUp] = 0x62 /* Help */, [Key.PageDown] = 0x61 /* Undo */,
        };
        // The letter rows and the digit row, as laid out on the ST's keyboard.
        foreach (var (row, first) in new[] { ("QWERTYUIOP", 0x10), ("ASDFGHJKL", 0x1E), ("ZXCVBNM", 0x2C) })
            for (int i = 0; i < row.Length; i++) map[Enum.Parse<Key>(row[i].ToString())] = (byte)(first + i);
        // Key.D0 + d % 10 runs D1..D9 and then D0, so 1..9 get 0x02..0x0A and 0 gets 0x0B, after 9
        // as on the ST's row. This relies on D0..D9 being consecutive in Avalonia's Key enum.
        for (int d = 1; d <= 10; d++) map[Key.D0 + d % 10] = (byte)(0x01 + d);
        // F1..F10 get 0x3B..0x44, which relies on F1..F10 being consecutive in Key.
        for (int f = 0; f < 10; f++) map[Key.F1 + f] = (byte)(0x3B + f);
        return map;
    }

    /// <summary>A key went down: its make code goes to the machine (once, not on auto-repeat). False for keys the ST lacks.</summary>
    public static bool KeyDown(Key key)
    {
        // The caller gets false for an unmapped key and can handle it some other way.
        if (!Scancodes.TryGetValue(key, out var code)) return false;
        // Add is false when the code is already down, so an auto-repeated KeyDown sends nothing.
        if (_held.Add(code)) MachineInput.Key(code);
        return true;
    }

    /// <summary>A key went up: its release code goes to the machine.</summary>
    public static bool KeyUp(Key key)
    {
        if (!Scancodes.TryGetValue(key, out var code)) return false;
        // Remove is false for a code this class never sent or already released, for example after
        // ReleaseKeys, so no stray break code goes out.
        if (_held.Remove(code)) MachineInput.Key((byte)(code | 0x80));
        return true;
    }

    /// <summary>Releases every key still held (the window lost the focus and will not see them go up).</summary>
    public static void ReleaseKeys()
    {
        // The set is cleared after the loop because changing it while enumerating would throw.
        foreach (var code in _held) MachineInput.Key((byte)(code | 0x80));
        _held.Clear();
    }

    // ----- game controllers ---------------------------------------------------

    private static bool _sdlTried, _sdlReady;
    private static readonly List<IntPtr> _controllers = new();
    // The controller on port 0 and on port 1, worked out again after InvalidatePortConfiguration.
    private static IntPtr[]? _ports;
    /// <summary>
    /// InvalidatePortConfiguration sets this outside the poll, so it is volatile to make the poll
    /// see the write.
    /// </summary>
    private static volatile bool _portsInvalid;
    /// <summary>
    /// -1 means nothing has been sent. A real state is never negative, so the next poll always
    /// sends.
    /// </summary>
    private static int _sent = -1;

    /// <summary>Forget which controller sits on which port and what was last sent, so the next poll sends the ports afresh.</summary>
    public static void InvalidatePortConfiguration() => _portsInvalid = true;

    /// <summary>Polls the game controllers (from the main window's timer): joystick bytes to the machine,
    /// and button presses to the time warp while its window is open.</summary>
    public static void PollControllers()
    {
        if (!_sdlTried)
        {
            _sdlTried = true;
            // _sdlTried is set first, so a failed or throwing init is never retried. Controllers
            // then stay off for the rest of the run.
            try { _sdlReady = SDL.SDL_Init(SDL.SDL_INIT_GAMECONTROLLER) == 0; }
            catch (Exception e)
            {
                ColoredConsole.WriteLine("Game controllers are not available: " + e.Message, DebugModes.Normal);
            }
        }
        if (!_sdlReady) return;

        // Drains every queued event on each poll, not just one.
        while (SDL.SDL_PollEvent(out var ev) == 1)
        {
            switch (ev.type)
            {
                case SDL.SDL_EventType.SDL_CONTROLLERDEVICEADDED:
                    var opened = SDL.SDL_GameControllerOpen(ev.cdevice.which);
                    // The Contains check keeps a handle from being listed twice if SDL hands back
                    // one already open.
                    if (opened != IntPtr.Zero && !_controllers.Contains(opened)) _controllers.Add(opened);
                    _portsInvalid = true;
                    break;
                case SDL.SDL_EventType.SDL_CONTROLLERDEVICEREMOVED:
                    var gone = SDL.SDL_GameControllerFromInstanceID(ev.cdevice.which);
                    // Only handles in the list are closed, so a removal event for an unknown
                    // controller closes nothing.
                    if (_controllers.Remove(gone)) SDL.SDL_GameControllerClose(gone);
                    // The last one gone: nothing polls the ports any more, so what it held is let go here.
                    if (_controllers.Count == 0 && _sent > 0) MachineInput.Joysticks(0, 0);
                    _portsInvalid = true;
                    break;
                case SDL.SDL_EventType.SDL_CONTROLLERBUTTONDOWN:
                    OnButton((SDL.SDL_GameControllerButton)ev.cbutton.button);
                    break;
            }
        }

        // The machine is paused while the time warp is open: its ports are left as they were.
        if (TimeWarpWindow.Current != null) return;

        // Rebuilds the port assignment. Resetting _sent makes the next state go out even if it
        // equals the old one.
        if (_portsInvalid || _ports == null)
        {
            _portsInvalid = false;
            _sent = -1;
            // The first controller takes port 1, the joystick port games read; a second takes port 0.
            _ports = new[] { _controllers.ElementAtOrDefault(1), _controllers.ElementAtOrDefault(0) };
        }
        // With no controllers nothing is sent. The release when the last one goes is done at its
        // removal event.
        if (_controllers.Count == 0) return;

        // Port 0 is the low byte and port 1 the high byte. Example: up plus fire on port 1 is
        // 0x81, giving a state of 0x8100.
        int state = Joystick(_ports[0]) | Joystick(_ports[1]) << 8;
        // Only a change goes to the machine.
        if (state == _sent) return;
        _sent = state;
        MachineInput.Joysticks((byte)state, (byte)(state >> 8));
    }

    private static void OnButton(SDL.SDL_GameControllerButton button)
    {
        var timeWarp = TimeWarpWindow.Current;
        if (timeWarp != null)
        {
            if (!OperatingSystem.IsMacOS() || MacRunLoop.InDefaultMode()) timeWarp.OnPadButton(button);
        }
        else if (ASEMain.GamepadMapping(button) == GamepadButtonsMapping.OpenTimeWarp)
        {
            ASEMain.MainWindow?.OpenTimeWarp();
        }
    }

    // The ST joystick byte: bit 0 up, 1 down, 2 left, 3 right, 7 fire.
    private static int Joystick(IntPtr pad)
    {
        // An empty port (IntPtr.Zero) reads as no direction and no fire.
        if (pad == IntPtr.Zero) return 0;
        bool held(SDL.SDL_GameControllerButton b) => SDL.SDL_GameControllerGetButton(pad, b) != 0;
        int joy = (held(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP) ? 1 : 0)
                | (held(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN) ? 2 : 0)
                | (held(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT) ? 4 : 0)
                | (held(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT) ? 8 : 0);
        // Every button from A up to MAX is checked, and any one mapped to Fire sets bit 7.
        for (var b = SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A; b < SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_MAX; b++)
            if (held(b) && ASEMain.GamepadMapping(b) == GamepadButtonsMapping.Fire) joy |= 0x80;
        return joy;
    }
}
