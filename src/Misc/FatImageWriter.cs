using System.Buffers.Binary;
using System.Text;

namespace ASE;

/// <summary>
/// Fills a FAT16 file system that <see cref="AtariHdImage.Format"/> has laid out: folders and files, each written to
/// the next free clusters.
/// </summary>
public sealed class FatImageWriter
{
    private readonly byte[] _image;
    private readonly AtariHdImage.Layout _layout;
    private int _nextCluster = 2;

    /// <summary>A folder on the disk: the root directory (no clusters, a fixed number of entries) or a sub-folder.</summary>
    public sealed class Folder
    {
        internal readonly List<int> Clusters = new();
        internal readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase);
        internal int Entries;

        /// <summary>True when the folder already holds a file or folder of that 8.3 name.</summary>
        public bool Contains(string name) => Names.Contains(name);
    }

    public Folder Root { get; } = new();

    public FatImageWriter(byte[] image, AtariHdImage.Layout layout)
    {
        _image = image;
        _layout = layout;
    }

    /// <summary>A new empty folder, with its "." and ".." entries.</summary>
    public Folder AddFolder(Folder parent, string name, DateTime modified)
    {
        var folder = new Folder();
        folder.Clusters.Add(Allocate(1));
        AddEntry(parent, name, 0x10, folder.Clusters[0], 0, modified);
        AddEntry(folder, ".", 0x10, folder.Clusters[0], 0, modified);
        AddEntry(folder, "..", 0x10, parent == Root ? 0 : parent.Clusters[0], 0, modified);
        return folder;
    }

    /// <summary>A file of <paramref name="data"/> in <paramref name="folder"/>.</summary>
    public void AddFile(Folder folder, string name, byte[] data, DateTime modified)
    {
        var clusterBytes = _layout.ClusterBytes;
        var count = (data.Length + clusterBytes - 1) / clusterBytes;
        var first = count == 0 ? 0 : Allocate(count);
        if (count > 0) data.CopyTo(_image, ClusterOffset(first));
        AddEntry(folder, name, 0, first, data.Length, modified);
    }

    /// <summary>A chain of <paramref name="count"/> free clusters, linked in both FATs; its first cluster.</summary>
    private int Allocate(int count)
    {
        if (_nextCluster + count > _layout.Clusters + 2)
            throw new HardDiskFullException("The hard disk is full.");
        var first = _nextCluster;
        for (var i = 0; i < count; i++)
        {
            var cluster = _nextCluster++;
            SetFat(cluster, i == count - 1 ? 0xFFFF : cluster + 1);
        }

        return first;
    }

    private void SetFat(int cluster, int value)
    {
        for (var fat = 0; fat < 2; fat++)
        {
            var at = _layout.FatOffset + (long)fat * _layout.FatSectors * _layout.BytesPerSector + cluster * 2L;
            BinaryPrimitives.WriteUInt16LittleEndian(_image.AsSpan((int)at), (ushort)value);
        }
    }

    private long ClusterOffset(int cluster) => _layout.DataOffset + (long)(cluster - 2) * _layout.ClusterBytes;

    /// <summary>Write a directory entry; a full sub-folder grows by a cluster, a full root directory is the end.</summary>
    private void AddEntry(Folder folder, string name, byte attributes, int cluster, int size, DateTime modified)
    {
        long at;
        if (folder == Root)
        {
            if (folder.Entries == _layout.RootEntries) throw new HardDiskFullException("The root folder is full.");
            at = _layout.RootOffset + folder.Entries * 32L;
        }
        else
        {
            var perCluster = _layout.ClusterBytes / 32;
            if (folder.Entries == folder.Clusters.Count * perCluster)
            {
                var added = Allocate(1);
                SetFat(folder.Clusters[^1], added);
                folder.Clusters.Add(added);
            }
            at = ClusterOffset(folder.Clusters[folder.Entries / perCluster]) + folder.Entries % perCluster * 32L;
        }

        var entry = _image.AsSpan((int)at, 32);
        var dot = name.StartsWith('.') ? -1 : name.LastIndexOf('.');
        Encoding.Latin1.GetBytes((dot < 0 ? name : name[..dot]).PadRight(8), entry[..8]);
        Encoding.Latin1.GetBytes((dot < 0 ? "" : name[(dot + 1)..]).PadRight(3), entry[8..11]);
        entry[11] = attributes;
        var t = modified.Year < 1980 ? new DateTime(1980, 1, 1) : modified.Year > 2107 ? new DateTime(2107, 12, 31) : modified;
        BinaryPrimitives.WriteUInt16LittleEndian(entry[22..], (ushort)(t.Hour << 11 | t.Minute << 5 | t.Second / 2));
        BinaryPrimitives.WriteUInt16LittleEndian(entry[24..], (ushort)((t.Year - 1980) << 9 | t.Month << 5 | t.Day));
        BinaryPrimitives.WriteUInt16LittleEndian(entry[26..], (ushort)cluster);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[28..], (uint)size);
        folder.Entries++;
        folder.Names.Add(name);
    }
}
