/*
 * Reads and merges a single-file archive made of a 32-byte header, entry segments passed through
 * ChaCha20.Xor, and an encrypted index of records that locate them. ReadIndex validates the header
 * and parses the index. MergeUpdateInto reads both the update and the base archive with it,
 * re-encrypts each update segment under its ordinal in the base, appends it, then writes a new
 * index and header. Because a segment's nonce comes from its index position, an entry's ordinal
 * must stay fixed once its bytes are written.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LannoNo.Launcher;

/// <summary>
/// wzp store reader/writer. Segments are ChaCha20-encrypted per entry ordinal; the
/// index is encrypted with nonce 0xFFFFFFFF and stored at the header-declared location.
/// </summary>
internal sealed class WzpStore
{
    /// <summary>
    /// StoredSize equals the decrypted length because the XOR keystream keeps sizes unchanged; Key
    /// is matched ordinally during merges.
    /// </summary>
    public sealed class Rec { public long Offset; public uint StoredSize; public uint RawSize; public byte Flags; public string Key = ""; }
    public static readonly byte[] KEY = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");
    private static readonly byte[] MAGIC = { (byte)'W', (byte)'Z', (byte)'P', (byte)'1' };
    private const uint IDX_NONCE = 0xFFFFFFFF;
    /// <summary>
    /// Builds a 12-byte nonce from the ordinal's four BitConverter bytes followed by eight zero
    /// bytes.
    /// </summary>
    private static byte[] Nonce(uint ordinal) => BitConverter.GetBytes(ordinal).Concat(new byte[8]).ToArray();

    private static List<Rec> ReadIndex(FileStream fs)
    {
        // Header fields: magic at 0, an unchecked version word at 4, index offset at 8, index
        // length at 16, entry count at 24.
        var h = new byte[32];
        fs.Position = 0;
        if (fs.Read(h, 0, 32) != 32) throw new InvalidDataException("WZP: short header");
        for (int i = 0; i < 4; i++) if (h[i] != MAGIC[i]) throw new InvalidDataException("WZP: bad magic");
        long iOff = BitConverter.ToInt64(h, 8);
        long iLen = BitConverter.ToInt64(h, 16);
        uint count = BitConverter.ToUInt32(h, 24);
        // Comparing iLen against fileLen - iOff avoids overflow in offset plus length; iLen is
        // capped to int range because it sizes an array.
        long fileLen = fs.Length;
        if (iOff < 0 || iLen < 0 || iLen > int.MaxValue || iOff > fileLen || iLen > fileLen - iOff)
            throw new InvalidDataException("WZP: bad index location");
        // each index record takes at least 19 bytes (key length, offset, sizes, flags)
        if (count > iLen / 19) throw new InvalidDataException("WZP: bad entry count");
        var enc = new byte[iLen];
        fs.Position = iOff;
        ReadFull(fs, enc, (int)iLen);
        var raw = ChaCha20.Xor(KEY, Nonce(IDX_NONCE), enc);
        var recs = new List<Rec>((int)count);
        int p = 0;
        for (uint i = 0; i < count; i++)
        {
            if (raw.Length - p < 2) throw new InvalidDataException("WZP: truncated index");
            ushort kl = BitConverter.ToUInt16(raw, p); p += 2;
            // Seventeen bytes follow the key: an 8-byte offset, two 4-byte sizes and a flag byte,
            // so a corrupt key length cannot read past the buffer.
            if (raw.Length - p < kl + 17) throw new InvalidDataException("WZP: truncated index");
            string key = Encoding.UTF8.GetString(raw, p, kl); p += kl;
            long off = BitConverter.ToInt64(raw, p); p += 8;
            uint ssz = BitConverter.ToUInt32(raw, p); p += 4;
            uint rsz = BitConverter.ToUInt32(raw, p); p += 4;
            byte fl = raw[p]; p += 1;
            // Bounds are checked by subtraction: in a 100-byte file, offset 90 with StoredSize 20
            // is rejected.
            if (off < 0 || off > fileLen || ssz > fileLen - off)
                throw new InvalidDataException("WZP: bad entry location");
            recs.Add(new Rec { Key = key, Offset = off, StoredSize = ssz, RawSize = rsz, Flags = fl });
        }
        return recs;
    }

    private static byte[] EncodeIndex(List<Rec> entries)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        foreach (var r in entries)
        {
            var kb = Encoding.UTF8.GetBytes(r.Key);
            w.Write((ushort)kb.Length);
            w.Write(kb);
            w.Write((ulong)r.Offset);
            w.Write(r.StoredSize);
            w.Write(r.RawSize);
            w.Write(r.Flags);
        }
        w.Flush();
        return ms.ToArray();
    }

    private static void ReadFull(FileStream fs, byte[] buf, int count)
    {
        int done = 0;
        // A single Read may return fewer bytes than asked for; a zero return means the file is
        // shorter than its header or index claims.
        while (done < count)
        {
            int n = fs.Read(buf, done, count - done);
            if (n <= 0) throw new EndOfStreamException("WZP: unexpected EOF");
            done += n;
        }
    }

    /// <summary>Merge the update wzp into the base wzp in place.</summary>
    public static (int replaced, int added) MergeUpdateInto(string basePath, string updatePath)
    {
        List<Rec> uRecs;
        var uComp = new List<byte[]>();
        using (var uf = new FileStream(updatePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            uRecs = ReadIndex(uf);
            // Each segment is decrypted with its ordinal in the update file, giving plaintext to
            // re-encrypt later for the base ordinal.
            for (int i = 0; i < uRecs.Count; i++)
            {
                var r = uRecs[i];
                var c = new byte[r.StoredSize];
                uf.Position = r.Offset;
                ReadFull(uf, c, (int)r.StoredSize);
                uComp.Add(ChaCha20.Xor(KEY, Nonce((uint)i), c));
            }
        }

        int replaced = 0, added = 0;
        using (var bf = new FileStream(basePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var bRecs = ReadIndex(bf);
            var idx = new Dictionary<string, int>(bRecs.Count, StringComparer.Ordinal);
            for (int i = 0; i < bRecs.Count; i++) idx[bRecs[i].Key] = i;
            var h = new byte[32];
            bf.Position = 0;
            ReadFull(bf, h, 32);
            long iOff = BitConverter.ToInt64(h, 8);
            long iLen = BitConverter.ToInt64(h, 16);
            // Writing starts just past the old index, so the old index and replaced segments stay
            // intact; only the final header rewrite switches readers to the new data.
            long wptr = iOff + iLen;
            bf.Position = wptr;
            for (int i = 0; i < uRecs.Count; i++)
            {
                var rec = uRecs[i];
                var comp = uComp[i];
                bool found = idx.TryGetValue(rec.Key, out var ord);
                // A new key takes ordinal bRecs.Count, which is exactly where it is appended
                // below, so its nonce matches its index position; an existing key keeps its old
                // ordinal.
                if (!found) ord = bRecs.Count;
                var stored = ChaCha20.Xor(KEY, Nonce((uint)ord), comp);
                long off = wptr;
                bf.Write(stored, 0, stored.Length);
                wptr += stored.Length;
                var nr = new Rec { Key = rec.Key, Offset = off, StoredSize = (uint)comp.Length, RawSize = rec.RawSize, Flags = rec.Flags };
                // A key repeated within the update is added the first time and replaced the next,
                // counting once in each total.
                if (!found) { bRecs.Add(nr); idx[rec.Key] = ord; added++; }
                else { bRecs[ord] = nr; replaced++; }
            }
            long newOff = wptr;
            var idxBlob = EncodeIndex(bRecs);
            var stIdx = ChaCha20.Xor(KEY, Nonce(IDX_NONCE), idxBlob);
            bf.Position = newOff;
            bf.Write(stIdx, 0, stIdx.Length);
            // Data and index reach disk before the header points at them.
            bf.Flush(true);
            // rewrite 32-byte header
            using (var hs = new MemoryStream(32))
            using (var hw = new BinaryWriter(hs))
            {
                hw.Write(MAGIC);
                hw.Write((uint)1);
                hw.Write((ulong)newOff);
                hw.Write((ulong)stIdx.Length);
                hw.Write((uint)bRecs.Count);
                hw.Write((uint)0);
                hw.Flush();
                bf.Position = 0;
                bf.Write(hs.GetBuffer(), 0, 32);
            }
            bf.Flush(true);
            // Truncates at the end of the new index, dropping any bytes after it.
            bf.SetLength(newOff + stIdx.Length);
        }
        return (replaced, added);
    }

    /// <summary>Quick index scan of a base/update wzp: count + first/last key.</summary>
    public static (int count, string first, string last) Info(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var recs = ReadIndex(fs);
        return (recs.Count, recs.Count > 0 ? recs[0].Key : "", recs.Count > 0 ? recs[^1].Key : "");
    }

    /// <summary>
    /// Reads zlib data until rawSize bytes are filled or the stream ends; any unfilled tail stays
    /// zero.
    /// </summary>
    private static byte[] Inflate(byte[] z, int rawSize)
    {
        using var src = new MemoryStream(z);
        using var zs = new ZLibStream(src, CompressionMode.Decompress);
        var outb = new byte[rawSize];
        int done = 0, n;
        while (done < rawSize && (n = zs.Read(outb, done, rawSize - done)) > 0) done += n;
        return outb;
    }
}
