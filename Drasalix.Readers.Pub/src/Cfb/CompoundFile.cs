/*
 * Parses an OLE2 compound file held fully in memory and exposes its streams by slash-separated
 * path. The constructor does all the setup in a fixed order: it checks the header, collects the
 * FAT sector list from the header and the DIFAT chain, and loads the FAT. It then reads the
 * directory through the FAT, and finally loads the root's mini stream and the mini FAT. After
 * that, lookups walk the directory's sibling trees, and ReadStream picks the FAT or the mini FAT
 * by the stream's size.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Drasalix.Readers.Pub.Cfb;

/// <summary>Minimal read-only OLE2 compound-file reader (512- or 4096-byte sectors, 64-byte mini-sectors).</summary>
public sealed class CompoundFile
{
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FreeSect = 0xFFFFFFFF;

    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStream;
    private readonly List<DirEntry> _dir;

    public CompoundFile(byte[] data)
    {
        _data = data;
        // The data must hold at least one 512-byte header and start with the fixed 8-byte
        // signature.
        if (data.Length < 512 || BinaryPrimitives.ReadUInt64LittleEndian(data) != 0xE11AB1A1E011CFD0UL)
            throw new InvalidDataException("Not an OLE compound file");

        int sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(30));
        int miniShift = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(32));
        // Only 512- or 4096-byte sectors (shift 9 or 12) with 64-byte mini sectors (shift 6) are
        // accepted.
        if (sectorShift is not (9 or 12) || miniShift != 6) throw new InvalidDataException("Unsupported sector size");
        _sectorSize = 1 << sectorShift;
        _miniSectorSize = 1 << miniShift;

        uint fatCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(44));
        uint dirStart = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(48));
        _miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(56));
        uint miniFatStart = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(60));
        uint difatStart = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(68));
        uint difatCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(72));

        var fatSectors = new List<uint>();
        // The header holds up to 109 FAT sector numbers, and values from 0xFFFFFFFA upward are
        // markers rather than sectors, so they are skipped.
        for (int i = 0; i < 109; i++)
        {
            uint s = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(76 + i * 4));
            if (s < 0xFFFFFFFA) fatSectors.Add(s);
        }

        uint next = difatStart;
        // Each DIFAT sector holds FAT sector numbers in every slot but the last, which links to
        // the next DIFAT sector: 512-byte sectors give 127 entries.
        int perSector = _sectorSize / 4 - 1;
        // The guard caps the walk at difatCount + 2 sectors, so a looping chain still ends.
        for (int guard = 0; next < 0xFFFFFFFA && guard <= difatCount + 1; guard++)
        {
            var sp = Sector(next);
            for (int i = 0; i < perSector; i++)
            {
                uint s = BinaryPrimitives.ReadUInt32LittleEndian(sp.Slice(i * 4));
                if (s < 0xFFFFFFFA) fatSectors.Add(s);
            }
            next = BinaryPrimitives.ReadUInt32LittleEndian(sp.Slice(perSector * 4));
        }
        if (fatSectors.Count < fatCount) fatCount = (uint)fatSectors.Count;

        // Each FAT sector contributes sectorSize / 4 entries, for example 128 for 512-byte
        // sectors, and entry n gives the sector that follows sector n.
        _fat = new uint[fatSectors.Count * (_sectorSize / 4)];
        for (int i = 0; i < fatSectors.Count; i++)
        {
            var sp = Sector(fatSectors[i]);
            for (int j = 0; j < _sectorSize / 4; j++)
                _fat[i * (_sectorSize / 4) + j] = BinaryPrimitives.ReadUInt32LittleEndian(sp.Slice(j * 4));
        }

        // The directory has no size of its own, so its whole FAT chain is read and split into
        // 128-byte entries.
        var dirBytes = ReadChain(dirStart, long.MaxValue, false);
        _dir = new List<DirEntry>();
        for (int off = 0; off + 128 <= dirBytes.Length; off += 128)
        {
            var s = dirBytes.AsSpan(off, 128);
            int nameLen = BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(64));
            // The stored name length is in bytes and counts the two-byte terminator, which is
            // dropped; lengths outside 2..64 give an empty name.
            string name = nameLen >= 2 && nameLen <= 64
                ? Encoding.Unicode.GetString(s.Slice(0, nameLen - 2))
                : "";
            _dir.Add(new DirEntry(
                off / 128, name,
                s[66],
                BinaryPrimitives.ReadInt32LittleEndian(s.Slice(68)),
                BinaryPrimitives.ReadInt32LittleEndian(s.Slice(72)),
                BinaryPrimitives.ReadInt32LittleEndian(s.Slice(76)),
                BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(116)),
                BinaryPrimitives.ReadUInt64LittleEndian(s.Slice(120)) & (_sectorSize == 512 ? 0xFFFFFFFF : ulong.MaxValue)));
        }
        if (_dir.Count == 0 || _dir[0].Type != 5) throw new InvalidDataException("Missing root directory entry");

        // The root entry's chain is the mini stream. It must be loaded before any mini-sector
        // read, because ReadChain copies mini sectors out of it.
        _miniStream = ReadChain(_dir[0].StartSector, (long)_dir[0].Size, false);
        var miniFatBytes = miniFatStart < 0xFFFFFFFA ? ReadChain(miniFatStart, long.MaxValue, false) : Array.Empty<byte>();
        _miniFat = new uint[miniFatBytes.Length / 4];
        for (int i = 0; i < _miniFat.Length; i++) _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan(i * 4));
    }

    public static CompoundFile Open(string path) => new(File.ReadAllBytes(path));

    private ReadOnlySpan<byte> Sector(uint s)
    {
        // Sector 0 starts after the header slot, so with 512-byte sectors sector 3 is at (3 + 1) *
        // 512 = 2048.
        long offset = (s + 1L) * _sectorSize;
        if (offset < 0 || offset + _sectorSize > _data.Length)
        {
            // Truncated tail: zero-pad rather than fail.
            if (offset < _data.Length)
            {
                var padded = new byte[_sectorSize];
                Array.Copy(_data, offset, padded, 0, _data.Length - offset);
                return padded;
            }
            throw new InvalidDataException($"Sector {s} out of range");
        }
        return _data.AsSpan((int)offset, _sectorSize);
    }

    private byte[] ReadChain(uint start, long size, bool mini)
    {
        var ms = new MemoryStream();
        uint sect = start;
        int sectorSize = mini ? _miniSectorSize : _sectorSize;
        var table = mini ? _miniFat : _fat;
        // A chain longer than its table has entries must loop, so the step count past this limit
        // throws.
        long guard = mini ? _miniFat.Length + 1 : _fat.Length + 1;
        // Reading stops at an end or free marker or once size bytes are collected.
        for (long steps = 0; sect is not EndOfChain and not FreeSect && ms.Length < size; steps++)
        {
            if (steps > guard || sect >= table.Length) throw new InvalidDataException("Broken sector chain");
            if (mini)
            {
                long off = (long)sect * sectorSize;
                if (off + sectorSize > _miniStream.Length) throw new InvalidDataException("Mini sector out of range");
                ms.Write(_miniStream, (int)off, sectorSize);
            }
            else ms.Write(Sector(sect));
            sect = table[(int)sect];
        }
        var result = ms.ToArray();
        // Whole sectors overshoot the size: a 1000-byte stream in 512-byte sectors reads 1024
        // bytes and is trimmed to 1000.
        if (size != long.MaxValue && result.Length > size) Array.Resize(ref result, (int)size);
        return result;
    }

    public IEnumerable<string> StreamPaths()
    {
        var list = new List<string>();
        Walk(_dir[0].Child, "", list, 0);
        return list;
    }

    /// <summary>
    /// Siblings form a tree through Left and Right. An explicit stack plus a seen set visits each
    /// index once even if links loop. Storages (type 1) recurse with their name and a slash added,
    /// up to depth 64, and streams (type 2) are collected.
    /// </summary>
    private void Walk(int idx, string prefix, List<string> acc, int depth)
    {
        if (idx < 0 || idx >= _dir.Count || depth > 64) return;
        var stack = new Stack<int>();
        var seen = new HashSet<int>();
        stack.Push(idx);
        while (stack.Count > 0)
        {
            int i = stack.Pop();
            if (i < 0 || i >= _dir.Count || !seen.Add(i)) continue;
            var e = _dir[i];
            if (e.Type == 2) acc.Add(prefix + e.Name);
            else if (e.Type == 1) Walk(e.Child, prefix + e.Name + "/", acc, depth + 1);
            stack.Push(e.Left);
            stack.Push(e.Right);
        }
    }

    /// <summary>
    /// Each path segment is looked up among the siblings of the current level, then descends into
    /// that entry's Child tree.
    /// </summary>
    private DirEntry? Find(string path)
    {
        var parts = path.Split('/');
        int node = _dir[0].Child;
        DirEntry? cur = null;
        foreach (var p in parts)
        {
            cur = FindSibling(node, p);
            if (cur == null) return null;
            node = cur.Child;
        }
        return cur;
    }

    private DirEntry? FindSibling(int idx, string name)
    {
        var stack = new Stack<int>();
        var seen = new HashSet<int>();
        stack.Push(idx);
        while (stack.Count > 0)
        {
            int i = stack.Pop();
            if (i < 0 || i >= _dir.Count || !seen.Add(i)) continue;
            var e = _dir[i];
            // Names match case-insensitively, and the first match in stack order is returned.
            if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return e;
            stack.Push(e.Left);
            stack.Push(e.Right);
        }
        return null;
    }

    public bool HasStream(string path) => Find(path) is { Type: 2 };

    /// <summary>Reads a stream body. Returns null if not present.</summary>
    public byte[]? ReadStream(string path)
    {
        var e = Find(path);
        if (e == null || e.Type != 2) return null;
        if (e.Size == 0) return Array.Empty<byte>();
        if (e.Size > int.MaxValue) throw new InvalidDataException("Stream too large");
        // Streams smaller than the header's cutoff live in the mini stream: with a cutoff of 4096,
        // a 100-byte stream is read in 64-byte mini sectors through the mini FAT.
        bool mini = e.Size < _miniCutoff;
        return ReadChain(e.StartSector, (long)e.Size, mini);
    }

    /// <summary>
    /// Type is 1 for a storage, 2 for a stream and 5 for the root. Left, Right and Child are
    /// directory indexes, with negative values meaning none.
    /// </summary>
    public sealed record DirEntry(int Index, string Name, byte Type, int Left, int Right, int Child, uint StartSector, ulong Size);
}
