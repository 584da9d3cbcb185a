/*
 * The window runs on a 20 ms UI timer. Each tick polls the controllers, matches the cursor to the
 * capture state, copies a frame into one of two bitmaps whenever ASEMain.FrameCount has moved, and
 * refreshes the session line every 25th tick. Key events are caught on the way in and offered to
 * HostInput. A first click on the screen hands the pointer to the machine; later clicks and moves
 * go to MachineInput as buttons and relative motion. Menu actions start disks, hard-disk games,
 * snapshots, recordings and online play, and report on the status line. Closing stops the timer
 * before it shuts down the recording, the session, the machine and the hard-disk games.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ASE.Netplay;

namespace ASE;

/// <summary>
/// The main window: the machine's screen, a status line, and the menus that reach each job. Keys go to the
/// machine; the pointer does once a click on the screen has captured it (Esc or leaving the window frees it).
/// </summary>
public partial class MainWindow : Window
{
    private readonly Image _screen = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 3), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _session = new() { Margin = new Thickness(8, 3), HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// 20 ms gives 50 ticks a second, so the 25-tick refresh in OnTick comes every half second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(20) };

    // Two bitmaps in turn, so a new frame is a new Source and is always drawn.
    private readonly WriteableBitmap[] _bitmaps = new WriteableBitmap[2];
    /// <summary>
    /// Staging buffer: ASEMain.CopyScreen holds the screen lock only for this array copy, and the
    /// row copy into the bitmap happens afterwards without it.
    /// </summary>
    private readonly uint[] _pixels = new uint[ASEMain.ScreenWidth * ASEMain.ScreenHeight];
    /// <summary>
    /// Index, 0 or 1, of the bitmap shown last; OnTick flips it before each new frame.
    /// </summary>
    private int _shown;
    /// <summary>
    /// FrameCount counts from 0, so -1 never matches and the first tick always draws.
    /// </summary>
    private long _lastFrame = -1;
    private int _ticks;

    /// <summary>
    /// Window position of the last pointer event while captured; null means the next move only sets
    /// a base, with no motion sent.
    /// </summary>
    private Point? _lastPointer;
    /// <summary>
    /// Whether the cursor is hidden now, so SyncCursor acts only when the capture state changes.
    /// </summary>
    private bool _cursorHidden;

    public MainWindow()
    {
        Title = "ASE";
        // Twice the 320 x 200 screen gives 640 x 400, and the 60 extra pixels of height hold the
        // menu and status bar.
        Width = Math.Max(640, ASEMain.ScreenWidth * 2);
        Height = Math.Max(400, ASEMain.ScreenHeight * 2) + 60;
        for (int i = 0; i < 2; i++)
            _bitmaps[i] = new WriteableBitmap(new PixelSize(ASEMain.ScreenWidth, ASEMain.ScreenHeight), new Vector(96, 96),
                PixelFormats.Rgba8888, AlphaFormat.Opaque);
        // No interpolation keeps the ST's pixels sharp when Uniform stretch scales the screen up.
        RenderOptions.SetBitmapInterpolationMode(_screen, BitmapInterpolationMode.None);

        var statusBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = Brushes.Black };
        _status.Foreground = _session.Foreground = Brushes.Gainsboro;
        statusBar.Children.Add(_status);
        Grid.SetColumn(_session, 1);
        statusBar.Children.Add(_session);

        var screenArea = new Border { Background = Brushes.Black, Child = _screen };
        screenArea.PointerPressed += OnScreenPointerPressed;
        screenArea.PointerReleased += OnScreenPointerReleased;
        screenArea.PointerMoved += OnScreenPointerMoved;

        var dock = new DockPanel();
        var menu = BuildMenu();
        DockPanel.SetDock(menu, Dock.Top);
        dock.Children.Add(menu);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        dock.Children.Add(statusBar);
        dock.Children.Add(screenArea);
        Content = dock;

        // On the way in, before the menus and the focus keys can take them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
        // Key-ups go to another window once this one loses focus, so held keys are handed to
        // HostInput.ReleaseKeys and the pointer is freed.
        Deactivated += (_, _) => { ReleaseMouse(); HostInput.ReleaseKeys(); };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private Menu BuildMenu()
    {
        static MenuItem Item(string header, Action click)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => click();
            return item;
        }
        // The items are object[] because a submenu mixes MenuItems and Separators.
        static MenuItem Sub(string header, params object[] items) => new() { Header = header, ItemsSource = items };

        var menu = new Menu
        {
            ItemsSource = new[]
            {
                Sub("_Machine",
                    Item("_Reset", Reset),
                    Item("Insert disk _A…", () => InsertDisk(0)),
                    Item("Insert disk _B…", () => InsertDisk(1)),
                    Item("_Hard-disk game (folder)…", () => HardDiskGame(folder: true)),
                    Item("Hard-disk game (_ZIP)…", () => HardDiskGame(folder: false)),
                    new Separator(),
                    Item("_Save snapshot", () => SetStatusBarText(ASEMain.SaveSnapshot() ?? "")),
                    Item("_Time warp…", OpenTimeWarp),
                    new Separator(),
                    Item("E_xit", Close)),
                Sub("_Online play",
                    Item("_Host a game…", () => new NetplayWindow(NetplayWindow.Modes.Host).Show(this)),
                    Item("_Join a game…", () => new NetplayWindow(NetplayWindow.Modes.Join).Show(this))),
                Sub("_Emulation",
                    Item("_Record input", RecordInput),
                    Item("_Play back a recording…", PlayBack),
                    Item("_Stop recording or playback", StopRecording)),
            },
        };
        return menu;
    }

    // ----- what the other parts call -------------------------------------------

    public void SetStatusBarText(string text) => _status.Text = text;

    /// <summary>The machine became shared, or the user's own again: the session line follows.</summary>
    public void OnSharedMachineChanged() => RefreshSession();

    /// <summary>A recording or a playback ended: its report goes on the status line.</summary>
    public void OnSessionEnded(string text)
    {
        SetStatusBarText(text);
        RefreshSession();
    }

    public void OpenTimeWarp()
    {
        if (TimeWarpWindow.Current != null) TimeWarpWindow.Current.Activate();
        else new TimeWarpWindow().Show(this);
    }

    // ----- the menus ----------------------------------------------------------

    private void Reset()
    {
        SetStatusBarText("The machine was switched off and on again.");
        ASEMain.PowerOn();
    }

    private async void InsertDisk(int drive)
    {
        // Drive 0 is shown as A and drive 1 as B.
        var path = await PickFile($"Insert a disk in drive {(char)('A' + drive)}", null);
        if (path == null) return;
        // InsertDisk returns null on success, including when a shared game schedules the insert,
        // so only then is the drive and file name shown.
        SetStatusBarText(ASEMain.InsertDisk(drive, path) ?? $"Drive {(char)('A' + drive)}: {Path.GetFileName(path)}");
    }

    private async void HardDiskGame(bool folder)
    {
        string? source;
        if (folder)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose the game's folder" });
            // A cancelled picker and a folder with no local path both give null, and the method
            // stops below.
            source = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }
        else source = await PickFile("Choose the game's ZIP", new FilePickerFileType("ZIP") { Patterns = new[] { "*.zip", "*.ZIP" } });
        if (source == null) return;

        var known = HardDiskGames.Identify(source);
        // The title is the first identified game's name, or else the folder or ZIP name; the
        // trailing separator is trimmed so "Games/Foo/" gives "Foo" rather than "".
        var title = known.Count > 0 ? known[0].Name : Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(source));
        if (!HardDiskGames.Start(source, title, out var error, out var warning))
        {
            SetStatusBarText(error);
            return;
        }
        SetStatusBarText(warning ?? $"Hard-disk game: {title}");
        // The cold start comes only after a successful Start, and ColdStart calls
        // HardDiskGames.PowerOn.
        ASEMain.PowerOn();
    }

    private void RecordInput()
    {
        SetStatusBarText(InputRecording.StartRecording(out var path, out var error)
            ? $"Recording input into {path}. Emulation ▸ Stop ends it."
            : "Could not start the recording: " + error);
        RefreshSession();
    }

    private async void PlayBack()
    {
        var path = await PickFile("Play back a recording",
            new FilePickerFileType("ASE recording") { Patterns = new[] { "*." + InputRecording.Extension } });
        if (path == null) return;
        SetStatusBarText(InputRecording.StartReplay(path, out var error)
            ? $"Playing back {Path.GetFileName(path)}"
            : "Could not start the playback: " + error);
        RefreshSession();
    }

    private void StopRecording()
    {
        // The message appears only when nothing is running, but Stop and the session refresh run
        // in either case.
        if (!InputRecording.IsRecording && !InputRecording.IsReplaying)
            SetStatusBarText("Nothing is being recorded or played back.");
        InputRecording.Stop();
        RefreshSession();
    }

    private async Task<string?> PickFile(string title, FilePickerFileType? type)
    {
        // A given type is listed alongside All, so other files can still be picked; with no type
        // there is no filter.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            FileTypeFilter = type == null ? null : new[] { type, FilePickerFileTypes.All },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    // ----- the screen and the session line -------------------------------------

    private void OnTick(object? sender, EventArgs e)
    {
        HostInput.PollControllers();
        SyncCursor();

        long frame = ASEMain.FrameCount;
        // Frames are copied only when the machine has advanced, so ticks while it is paused or
        // stopped leave the picture alone.
        if (frame != _lastFrame)
        {
            _lastFrame = frame;
            ASEMain.CopyScreen(_pixels);
            _shown ^= 1;
            var bitmap = _bitmaps[_shown];
            CopyInto(bitmap, _pixels);
            _screen.Source = bitmap;
        }

        // 25 ticks x 20 ms = 0.5 s.
        if (++_ticks % 25 == 0) RefreshSession();
    }

    private static unsafe void CopyInto(WriteableBitmap bitmap, uint[] pixels)
    {
        using var buffer = bitmap.Lock();
        int width = ASEMain.ScreenWidth;
        for (int y = 0; y < ASEMain.ScreenHeight; y++)
            pixels.AsSpan(y * width, width).CopyTo(new Span<uint>((byte*)buffer.Address + y * buffer.RowBytes, width));
    }

    private void RefreshSession()
    {
        // Online play's status takes precedence over the recording state, and the line is empty
        // when neither applies.
        _session.Text = NetSession.StatusText
            ?? (InputRecording.IsRecording ? "● Recording"
                : InputRecording.IsReplaying ? "▶ Playing back"
                : "");
    }

    // ----- keys and the pointer -----------------------------------------------

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Esc is taken only while the machine has the pointer; otherwise it goes to HostInput like
        // any key.
        if (e.Key == Key.Escape && ASEMain.IsMouseCaptured)
        {
            ReleaseMouse();
            e.Handled = true;
            return;
        }
        // Handled is set only for keys HostInput took, so others still reach the menus.
        if (HostInput.KeyDown(e.Key)) e.Handled = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (HostInput.KeyUp(e.Key)) e.Handled = true;
    }

    private void OnScreenPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!ASEMain.IsMouseCaptured)
        {
            // The click that captures the pointer is not passed to the machine as a button press.
            ASEMain.CaptureMouse(true);
            _lastPointer = point.Position;
            SyncCursor();
            return;
        }
        var kind = point.Properties.PointerUpdateKind;
        if (kind is PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.RightButtonPressed)
            MachineInput.MouseButton(kind == PointerUpdateKind.LeftButtonPressed, true);
        e.Handled = true;
    }

    private void OnScreenPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!ASEMain.IsMouseCaptured) return;
        var kind = e.GetCurrentPoint(this).Properties.PointerUpdateKind;
        if (kind is PointerUpdateKind.LeftButtonReleased or PointerUpdateKind.RightButtonReleased)
            MachineInput.MouseButton(kind == PointerUpdateKind.LeftButtonReleased, false);
    }

    private void OnScreenPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!ASEMain.IsMouseCaptured) return;
        var position = e.GetPosition(this);
        // Example: moving from (100.4, 50) to (103.2, 49.6) gives dx = 3, dy = 0.
        if (_lastPointer is { } last)
        {
            int dx = (int)Math.Round(position.X - last.X), dy = (int)Math.Round(position.Y - last.Y);
            // Returning before _lastPointer is updated lets sub-pixel moves add up until they
            // round to a whole step.
            if (dx == 0 && dy == 0) return;
            MachineInput.MouseMotion(dx, dy);
        }
        _lastPointer = position;
    }

    private void ReleaseMouse()
    {
        if (ASEMain.IsMouseCaptured) ASEMain.CaptureMouse(false);
        SyncCursor();
    }

    // The pointer is hidden while the machine has it (a shared game may capture it too).
    private void SyncCursor()
    {
        bool captured = ASEMain.IsMouseCaptured;
        // Only a change acts, so the status line is not overwritten on every tick.
        if (captured == _cursorHidden) return;
        _cursorHidden = captured;
        // Clearing the base stops the jump between the free pointer's position and the next move
        // from being sent as motion.
        _lastPointer = null;
        Cursor = captured ? new Cursor(StandardCursorType.None) : Cursor.Default;
        SetStatusBarText(captured ? "The machine has the mouse: Esc gives it back." : "Click the screen to give the machine the mouse.");
    }

    // ----- closing ------------------------------------------------------------

    protected override void OnClosed(EventArgs e)
    {
        // The timer stops first so no tick reads the machine while it is being shut down.
        _timer.Stop();
        InputRecording.Stop();
        NetSession.Shutdown();
        ASEMain.Shutdown();
        HardDiskGames.Shutdown();
        base.OnClosed(e);
    }
}
