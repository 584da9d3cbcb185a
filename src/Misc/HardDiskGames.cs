using System.IO.Compression;
using System.Text;
using System.Text.Json;
using static ASE.Config;
using ASE.Models;

namespace ASE;

/// <summary>
/// Runs a library entry, a folder or a ZIP holding a TOS program, as a small bootable hard disk in a temporary file:
/// a "hard disk game".
/// </summary>
public static class HardDiskGames
{
    private static readonly string[] Launchers = { "START.TOS", "RUNME.TOS" };
    private const int ImageMB = 4;
    private const int MaxImageMB = 64;
    private const string CatalogueFile = "PPAdaptedGames.json";

    private static List<PPAdaptedGame> _catalogue;

    /// <summary>The known games, read from the catalogue file beside the program.</summary>
    public static IReadOnlyList<PPAdaptedGame> Catalogue
    {
        get
        {
            if (_catalogue != null) return _catalogue;
            try
            {
                // Read once. After a failure the empty list is kept and the file is not read
                // again.
                _catalogue = JsonSerializer.Deserialize<List<PPAdaptedGame>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, CatalogueFile))) ?? new List<PPAdaptedGame>();
                // Entries with no Path or Name are dropped, so later comparisons never meet a
                // null.
                _catalogue.RemoveAll(g => string.IsNullOrWhiteSpace(g.Path) || string.IsNullOrWhiteSpace(g.Name));
            }
            catch (Exception ex)
            {
                ColoredConsole.WriteLine("Library: could not read " + CatalogueFile + ", hard-disk games are not recognised: " + ex.Message, ConfigOptions.DebugModes.None);
                _catalogue = new List<PPAdaptedGame>();
            }

            return _catalogue;
        }
    }

    /// <summary>
    /// The games titled exactly as the library entry, and only while it still holds that game's launcher, because two
    /// unrelated releases may share a folder name.
    /// </summary>
    public static List<PPAdaptedGame> Identify(string libraryEntry)
    {
        // A folder by its name, even with a trailing separator, or a ZIP by its stem. Anything
        // else matches nothing.
        var name = Directory.Exists(libraryEntry)
            ? Path.GetFileName(Path.TrimEndingDirectorySeparator(libraryEntry))
            : Path.GetExtension(libraryEntry).Equals(".zip", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(libraryEntry)
                : null;
        if (string.IsNullOrEmpty(name)) return new List<PPAdaptedGame>();

        // The entry is opened to look for a launcher only when some title matches.
        var matching = Catalogue.Where(g => g.Path.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // A matching title without a launcher counts as no match at all.
        if (matching.Count > 0 && !HasLauncher(libraryEntry)) return new List<PPAdaptedGame>();
        return matching;
    }

    private static bool HasLauncher(string libraryEntry)
    {
        // Names only, no file data. Any failure to read counts as no launcher.
        try { return FindLauncher(ReadSource(libraryEntry, withData: false)) != null; }
        catch { return false; }
    }

    // The running machine's image, kept until the machine is rebooted.

    /// <summary>True while the machine is running a hard-disk game built from a library entry.</summary>
    public static bool Active => _attached != null;
    /// <summary>The temporary image the running machine is using; null when not running one.</summary>
    public static string ImagePath => _attached?.ImagePath;
    /// <summary>The running game's title; null when not running a hard-disk game.</summary>
    public static string Title => _attached?.Title;

    /// <summary>
    /// Build the hard disk for a library entry and stage it as the game the next start will run. It becomes the
    /// running game at <see cref="PowerOn"/>.
    /// </summary>
    public static bool Start(string source, string title, out string error, out string warning)
    {
        error = warning = null;

        var rom = ASEMain._mem?.ROM;
        // The header checks below read up to byte 47.
        if (rom == null || rom.Length < 48)
        {
            error = "There is no TOS loaded. Choose one in the Configuration window first.";
            return false;
        }

        // The TOS version from the ROM header, and EmuTOS by its signature.
        var tosVersion = rom[2] << 8 | rom[3];
        var emutos = rom[44] == 'E' && rom[45] == 'T' && rom[46] == 'O' && rom[47] == 'S';
        if (!emutos && tosVersion < 0x0104)
        {
            error = $"Hard-disk games need TOS 1.04 or later, and TOS {tosVersion >> 8}.{tosVersion & 0xFF:X2} " +
                    "is loaded. Choose a newer one in the Configuration window.";
            return false;
        }

        if (!AtariHdDriver.Available)
        {
            error = "This build cannot make a bootable hard disk: " + AtariHdDriver.Unavailable + ".";
            return false;
        }

        List<SourceEntry> contents;
        try { contents = ReadSource(source, withData: true); }
        catch (Exception ex) { error = "Could not read '" + Path.GetFileName(source) + "': " + ex.Message; return false; }

        var launcher = FindLauncher(contents);
        if (launcher == null)
        {
            error = $"'{Path.GetFileName(source)}' holds neither {string.Join(" nor ", Launchers)}.";
            return false;
        }

        // Only the tree holding the launcher is the game.
        var root = ParentOf(launcher.Path);
        // "root/" is matched, not just root, so a sibling such as "GAME2" is not taken for "GAME".
        // The root folder's own entry drops out too. "PACK/GAME/START.TOS" lands as "START.TOS" in
        // C:\.
        var game = contents
            .Where(e => root.Length == 0 || e.Path.StartsWith(root + "/", StringComparison.Ordinal))
            .Select(e => e with { Path = root.Length == 0 ? e.Path : e.Path[(root.Length + 1)..] })
            .ToList();

        // The start file tells the desktop to run the launcher. EmuTOS gets none, and the warning names the file to start.
        var launch = GemdosHD.HostNameToAtari(FileName(launcher.Path));
        string infName = null;
        var inf = emutos ? null : BuildDesktopInf(rom, "C:\\" + launch);
        if (inf != null)
            infName = tosVersion >= 0x0200 ? "NEWDESK.INF" : "DESKTOP.INF";
        else
            warning = $"{(emutos ? "EmuTOS" : "This TOS")} cannot be told to start the game on its own: " +
                      $"it boots to the desktop, where {launch} on drive C: starts it.";

        // The image doubles in size until the game fits, and fails only past MaxImageMB.
        byte[] disk = null;
        // Tries 4, 8, 16, 32 and 64 MB. Only a full disk moves on to the next size; any other
        // failure ends the build.
        for (var megabytes = ImageMB; megabytes <= MaxImageMB && disk == null; megabytes *= 2)
        {
            try { disk = BuildImage(megabytes, game, infName, inf); }
            catch (HardDiskFullException) { /* try a larger one */ }
            catch (Exception ex) { error = "Could not build the hard disk for '" + title + "': " + ex.Message; return false; }
        }

        if (disk == null)
        {
            error = $"'{title}' does not fit a {MaxImageMB} MB hard disk.";
            return false;
        }

        if (!Attach(title, source, disk, out error)) return false;
        // Counts files only, not folders.
        ColoredConsole.WriteLine($"Library: hard-disk game [[green]]{title}[[/green]] — {game.Count(e => !e.IsFolder)} files " +
                                 $"from '{Path.GetFileName(source)}', {disk.Length / (1024 * 1024)} MB image, " +
                                 $"{(inf != null ? infName + " starts C:\\" + launch : "no autostart")}.", ConfigOptions.DebugModes.Quiet);
        return true;
    }

    /// <summary>
    /// Format the image, add the start file, then the game's files in path order, and install the driver. A file of the
    /// game's own in the root with the start file's name is left out.
    /// </summary>
    private static byte[] BuildImage(int megabytes, List<SourceEntry> game, string infName, byte[] inf)
    {
        var image = new byte[megabytes * 1024 * 1024];
        using var stream = new MemoryStream(image, writable: true);
        // 512-byte sectors, so 4 MB is 8192 sectors.
        var layout = AtariHdImage.Format(stream, image.Length / 512, bootable: true);
        var writer = new FatImageWriter(image, layout);

        var folders = new Dictionary<string, FatImageWriter.Folder>(StringComparer.Ordinal) { [""] = writer.Root };
        FatImageWriter.Folder FolderOf(string path, DateTime modified)
        {
            if (folders.TryGetValue(path, out var folder)) return folder;
            var parent = FolderOf(ParentOf(path), modified);
            folder = writer.AddFolder(parent, UniqueName(parent, GemdosHD.HostNameToAtari(FileName(path))), modified);
            folders[path] = folder;
            return folder;
        }

        // The start file goes in first, so it keeps its exact name.
        if (inf != null) writer.AddFile(writer.Root, infName, inf, DateTime.Now);
        // Ordinal path order keeps the ~n names the same from build to build. A folder made only
        // for a file's parent takes that file's time.
        foreach (var entry in game.OrderBy(e => e.Path, StringComparer.Ordinal))
        {
            if (entry.IsFolder) { FolderOf(entry.Path, entry.Modified); continue; }
            var folder = FolderOf(ParentOf(entry.Path), entry.Modified);
            var name = GemdosHD.HostNameToAtari(FileName(entry.Path));
            // Applies only when a start file was written; with infName null no name matches.
            if (ReferenceEquals(folder, writer.Root) && name == infName) continue;
            writer.AddFile(folder, UniqueName(folder, name), entry.Data, entry.Modified);
        }

        // This throws a different exception from a full disk, so a failed install stops the size
        // loop instead of retrying larger.
        if (!AtariHdDriver.Install(stream, layout.RootSector))
            throw new InvalidOperationException(AtariHdDriver.Unavailable ?? "the hard disk driver could not be installed");
        return image;
    }

    /// <summary>The name itself where the folder lacks it, else its stem cut short for a ~n suffix that is free.</summary>
    private static string UniqueName(FatImageWriter.Folder folder, string name)
    {
        if (!folder.Contains(name)) return name;
        var dot = name.LastIndexOf('.');
        var stem = dot > 0 ? name[..dot] : name;
        var extension = dot > 0 ? name[dot..] : "";
        for (var n = 1; ; n++)
        {
            var suffix = $"~{n}";
            // The stem is cut so that stem plus suffix stays within 8 characters. "GAMEDATA.DAT"
            // becomes "GAMEDA~1.DAT", and at n = 10 "GAMED~10.DAT". A leading dot counts as stem,
            // not extension.
            var candidate = stem[..Math.Min(stem.Length, 8 - suffix.Length)] + suffix + extension;
            if (!folder.Contains(candidate)) return candidate;
        }
    }

    // ---- desktop.inf ------------------------------------------------------

    /// <summary>
    /// A desktop.inf copied from the default the ROM holds, with a #Z line inserted before the file types so the
    /// desktop runs <paramref name="program"/> at boot. Null where the ROM holds no such default.
    /// </summary>
    private static byte[] BuildDesktopInf(byte[] rom, string program)
    {
        List<string> lines;
        // The bound keeps every index the match reads, up to at + 11, inside the ROM. The default
        // is found by its "#a" line of six hex digits, a CRLF, then "#b".
        for (var at = 0; at + 16 < rom.Length; at++)
            if (rom[at] == '#' && rom[at + 1] == 'a' && IsHex(rom, at + 2, 6) &&
                rom[at + 8] == 13 && rom[at + 9] == 10 &&
                rom[at + 10] == '#' && rom[at + 11] == 'b')
            {
                // The default ends at the first NUL byte after it. Without one the ROM is taken to
                // hold no usable default.
                var end = Array.IndexOf(rom, (byte)0, at);
                if (end < 0) return null;
                lines = Encoding.Latin1.GetString(rom, at, end - at).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
                var file = lines.FindIndex(l => l.StartsWith("#E"));
                if (file < 0) return null;
                // Goes before the first #E line. Without an #E line there is nowhere to place it,
                // so no start file is made.
                lines.Insert(file, "#Z 00 " + program + "@ ");
                // Written back with CRLF endings and a closing CRLF.
                return Encoding.Latin1.GetBytes(string.Join("\r\n", lines) + "\r\n");
            }

        return null;
    }

    private static bool IsHex(byte[] b, int offset, int count)
    {
        for (var i = 0; i < count; i++)
            if (!Uri.IsHexDigit((char)b[offset + i])) return false;
        return true;
    }

    // ---- Attaching a session ---------------------------------------------

    /// <summary>
    /// Write the image out and stage it as the game a warm or cold start will run. The running game keeps drive C: and
    /// its host folder until <see cref="PowerOn"/>.
    /// </summary>
    private static bool Attach(string title, string source, byte[] image, out string error)
    {
        error = null;
        string path;
        try
        {
            var dir = ImagesFolder;
            Directory.CreateDirectory(dir);
            DeleteOrphans(dir);
            // Process and GUID make the name unique; the label is only for whoever finds the file afterwards.
            var id = $"ASE{Environment.ProcessId}-{SafeFileName(title)}-{Guid.NewGuid():N}";
            // The name keeps only the first 8 of the GUID's 32 hex digits, so pid 1234 and title
            // "Foo" give "ASE1234-Foo-1a2b3c4d.img". The first dash must follow the pid, because
            // DeleteOrphans parses it from there.
            path = Path.Combine(dir, id[..^24] + ".img");
            File.WriteAllBytes(path, image);
        }
        catch (Exception ex) { error = "Could not write the hard disk image: " + ex.Message; return false; }

        // Runs only after the image is written, so a failed write leaves the staged game as it
        // was.
        End();
        _pending = new Session { ImagePath = path, Title = title, Source = source };
        return true;
    }

    /// <summary>
    /// Make the staged game the running one. Call once the TOS has been asked to start, so the disk is ours when it
    /// reads the autoboot sectors.
    /// </summary>
    public static void PowerOn() => _attached = _pending;

    // ---- Snapshots --------------------------------------------------------

    /// <summary>The EMU section: the running game's title and source, plus its whole disk, compressed.</summary>
    public static void SaveState(Snapshot.Writer w, byte[] disk, bool sourceNameOnly = false)
    {
        // Needs a running game; call only while Active.
        w.Str(_attached.Title);
        // Optionally only the source's file name is saved, not its full path.
        w.Str(sourceNameOnly ? Path.GetFileName(_attached.Source ?? "") : _attached.Source);
        // The uncompressed length goes first so LoadState can size the buffer and read exactly
        // that many bytes.
        w.U32((uint)disk.Length);
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(disk, 0, disk.Length);
        w.Bytes(ms.ToArray());
    }

    /// <summary>
    /// Restore the game a snapshot was taken of from the disk saved with it, staged as the game the next start runs.
    /// Without a section, the staged game is dropped.
    /// </summary>
    public static void LoadState(byte[] section)
    {
        // Only the staged game is dropped; the running one stays until the next PowerOn.
        if (section == null) { End(); return; }
        var r = new Snapshot.Reader(section);
        var title = r.Str();
        var source = r.Str();
        var disk = new byte[r.U32()];
        // The rest of the section is the zlib stream.
        using (var z = new ZLibStream(new MemoryStream(r.Bytes(r.Remaining)), CompressionMode.Decompress))
            z.ReadExactly(disk);
        if (!Attach(title, source, disk, out var error)) throw new IOException(error);
        ColoredConsole.WriteLine($"Snapshot: hard-disk game [[green]]{title}[[/green]] ({disk.Length / (1024 * 1024)} MB disk)", ConfigOptions.DebugModes.Quiet);
    }

    // Images awaiting removal once the running machine no longer uses them.
    private static readonly List<string> _retired = new();

    /// <summary>Drop the staged game; its image is deleted once no longer in use.</summary>
    public static void End()
    {
        if (_pending == null) return;
        // Keep it until the emulation thread has replaced the drive that is using it - see DeleteRetiredImages.
        _retired.Add(_pending.ImagePath);
        _pending = null;
    }

    /// <summary>Delete the retired images other than the one the running machine uses.</summary>
    public static void DeleteRetiredImages()
    {
        // Paths that fail to delete stay listed and are tried again on the next call.
        _retired.RemoveAll(path => path != _attached?.ImagePath && TryDelete(path));
    }

    /// <summary>Drop both the running and the staged game, and delete every retired image.</summary>
    public static void Shutdown()
    {
        if (_attached != null) _retired.Add(_attached.ImagePath);
        // The staged session is often the running one, and that check stops its path being listed
        // twice.
        if (_pending != null && !ReferenceEquals(_pending, _attached)) _retired.Add(_pending.ImagePath);
        _pending = null;
        _attached = null;
        _retired.RemoveAll(TryDelete);
    }

    // The game the running machine is using, and one staged to take over at the next warm or cold start.
    private static Session _pending;
    private static Session _attached;

    /// <summary>One game built from a library entry: its disk image, and what to name it to the user and in a save.</summary>
    private sealed class Session
    {
        public string ImagePath;
        public string Title;
        public string Source;
    }

    // ---- Source -----------------------------------------------------------

    /// <summary>An entry from the tree: its path relative to the archive root, using '/', and its contents.</summary>
    private sealed record SourceEntry(string Path, bool IsFolder, byte[] Data, DateTime Modified);

    private static List<SourceEntry> ReadSource(string source, bool withData)
    {
        var result = new List<SourceEntry>();

        if (Directory.Exists(source))
        {
            foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            {
                var rel = Relative(source, dir);
                if (!IsClutter(rel)) result.Add(new SourceEntry(rel, true, null, Directory.GetLastWriteTime(dir)));
            }

            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var rel = Relative(source, file);
                if (!IsClutter(rel)) result.Add(new SourceEntry(rel, false, withData ? File.ReadAllBytes(file) : null, File.GetLastWriteTime(file)));
            }

            return result;
        }

        using var zip = ZipFile.OpenRead(source);
        foreach (var e in zip.Entries)
        {
            var rel = e.FullName.Replace('\\', '/').Trim('/');
            // Folders are judged by the raw name, before the trailing separator is trimmed.
            var isFolder = e.FullName.EndsWith('/') || e.FullName.EndsWith('\\');
            // Entries that are only separators trim to nothing and are skipped.
            if (rel.Length == 0 || IsClutter(rel)) continue;
            byte[] data = null;
            if (withData && !isFolder)
            {
                using var stream = e.Open();
                // The entry's uncompressed length sets only the initial capacity.
                using var ms = new MemoryStream((int)e.Length);
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            result.Add(new SourceEntry(rel, isFolder, data, e.LastWriteTime.LocalDateTime));
        }

        return result;
    }

    /// <summary>The game's launcher: the shallowest START.TOS, then RUNME.TOS.</summary>
    private static SourceEntry FindLauncher(List<SourceEntry> entries) =>
        entries.Where(e => !e.IsFolder && Launchers.Contains(FileName(e.Path), StringComparer.OrdinalIgnoreCase))
               .OrderBy(e => e.Path.Count(c => c == '/')).ThenBy(e => Array.FindIndex(Launchers, l => l.Equals(FileName(e.Path), StringComparison.OrdinalIgnoreCase)))
               .ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
               .FirstOrDefault();

    /// <summary>Files no machine needs: macOS resource forks and the leading-dot metadata tools drop on the disk.</summary>
    private static bool IsClutter(string rel) =>
        rel.Split('/').Any(part => part.StartsWith('.') || part.Equals("__MACOSX", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both separators become '/', so Windows and Unix give the same paths.
    /// </summary>
    private static string Relative(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/').Replace('\\', '/');

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? "" : path[..slash];
    }

    /// <summary>
    /// A path without '/' is returned whole.
    /// </summary>
    private static string FileName(string path) => path[(path.LastIndexOf('/') + 1)..];

    // ---- Temporary files --------------------------------------------------

    private static string ImagesFolder => Path.Combine(Path.GetTempPath(), "ASE", "HardDiskGames");

    private static string SafeFileName(string title)
    {
        var sb = new StringBuilder();
        // At most 32 characters. Every dash becomes '_', so no dash in a title can come before the
        // one after the pid. An empty title gives "game".
        foreach (var ch in title.Take(32)) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.Length > 0 ? sb.ToString() : "game";
    }

    /// <summary>Delete the images a crashed or killed ASE left behind. Another running ASE is left alone; it collects its own the same way.</summary>
    private static void DeleteOrphans(string dir)
    {
        foreach (var path in Directory.EnumerateFiles(dir, "ASE*.img"))
        {
            var name = Path.GetFileName(path);
            var dash = name.IndexOf('-');
            // Needs at least one digit between "ASE" and the first dash. Names that don't parse
            // are left alone.
            if (dash < 4 || !int.TryParse(name.AsSpan(3, dash - 3), out var pid)) continue;
            if (pid != Environment.ProcessId && !ProcessRunning(pid)) TryDelete(path);
        }
    }

    private static bool ProcessRunning(int pid)
    {
        // GetProcessById throws for a pid with no process, which counts as not running.
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    private static bool TryDelete(string path)
    {
        // A file already gone counts as deleted.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch (Exception ex)
        {
            ColoredConsole.WriteLine("Library: could not delete the temporary hard disk " + path + ": " + ex.Message, ConfigOptions.DebugModes.Information);
            return false;
        }
    }
}
