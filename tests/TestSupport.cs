/*
 * Shared helpers for the tests. TempDir gives each test its own folder and data root, and Reports
 * records progress in order. Wzp writes and reads .wzp files to set up and check packs.
 * ServerFixture starts one HTTPS server process, which every ServerTests test shares through the
 * "server" collection.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using LannoNo.Launcher;
using Xunit;

// The tests share process-wide state (XDG_DATA_HOME, the stand-in server's folder): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LannoNo.Tests;

/// <summary>A fresh temp folder; also points LocalApplicationData (XDG_DATA_HOME) into it, never at the real one.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// A new, uniquely named folder under the system temp path, made when the object is built.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lannono-").FullName;

    /// <summary>
    /// On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so InstanceManager.DataRoot
    /// now lies under Path/xdg/Heroes. The variable is process-wide, so the most recently built
    /// TempDir wins.
    /// </summary>
    public TempDir() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Path, "xdg"));

    /// <summary>
    /// Read on each call, so it follows the current value of XDG_DATA_HOME.
    /// </summary>
    public string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string Write(string rel, byte[] bytes)
    {
        string full = System.IO.Path.Combine(Path, rel);
        // Parent folders are created first, because rel may contain subfolders.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        return full;
    }

    /// <summary>
    /// Cleanup errors are swallowed, so a folder that is still in use does not fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>Keeps every report, in order, as soon as it is made.</summary>
public sealed class Reports<T> : IProgress<T>
{
    public List<T> Items { get; } = new();
    /// <summary>
    /// The lock keeps concurrent Add calls apart. As a plain IProgress rather than
    /// Progress&lt;T&gt;, Report runs on the caller's thread, so Items is filled in call order.
    /// </summary>
    public void Report(T value) { lock (Items) Items.Add(value); }
}

/// <summary>Writes and reads .wzp files in the layout that WzpStore reads.</summary>
public static class Wzp
{
    /// <summary>
    /// A 12-byte nonce: the ordinal's 4 bytes from BitConverter followed by 8 zero bytes.
    /// </summary>
    private static byte[] Nonce(uint ordinal) => BitConverter.GetBytes(ordinal).Concat(new byte[8]).ToArray();

    /// <summary>
    /// Each entry's text is encrypted with its ordinal as the nonce and appended to the data block;
    /// the index is encrypted with the ordinal 0xFFFFFFFF.
    /// </summary>
    public static byte[] Build(params (string Key, string Text)[] entries)
    {
        using var data = new MemoryStream();
        using var index = new BinaryWriter(new MemoryStream());
        for (int i = 0; i < entries.Length; i++)
        {
            var raw = Encoding.UTF8.GetBytes(entries[i].Text);
            var key = Encoding.UTF8.GetBytes(entries[i].Key);
            index.Write((ushort)key.Length); index.Write(key);
            // Offsets count from the file start, hence 32 plus the data written so far: the header
            // is 4 + 4 + 8 + 8 + 4 + 4 = 32 bytes. Each record is 2 + key length + 8 + 4 + 4 + 1
            // bytes; the length is written twice and the last byte is 0.
            index.Write((ulong)(32 + data.Length)); index.Write((uint)raw.Length); index.Write((uint)raw.Length); index.Write((byte)0);
            data.Write(ChaCha20.Xor(WzpStore.KEY, Nonce((uint)i), raw));
        }
        var idx = ChaCha20.Xor(WzpStore.KEY, Nonce(0xFFFFFFFF), ((MemoryStream)index.BaseStream).ToArray());
        using var file = new BinaryWriter(new MemoryStream());
        file.Write("WZP1"u8.ToArray()); file.Write(1u);
        // After the magic and 1, the header holds the index offset, the index length, the entry
        // count and a zero.
        file.Write((ulong)(32 + data.Length)); file.Write((ulong)idx.Length); file.Write((uint)entries.Length); file.Write(0u);
        file.Write(data.ToArray()); file.Write(idx);
        return ((MemoryStream)file.BaseStream).ToArray();
    }

    /// <summary>Every entry of the file, decrypted with its ordinal.</summary>
    public static Dictionary<string, string> Read(string path)
    {
        var b = File.ReadAllBytes(path);
        // Header bytes 8 and 16 give the index offset and the index length.
        var idx = ChaCha20.Xor(WzpStore.KEY, Nonce(0xFFFFFFFF), b.AsSpan((int)BitConverter.ToInt64(b, 8), (int)BitConverter.ToInt64(b, 16)).ToArray());
        var result = new Dictionary<string, string>();
        // Byte 24 holds the entry count. Records are read in order, so i matches the ordinal that
        // Build used for encryption.
        for (int i = 0, p = 0; i < BitConverter.ToUInt32(b, 24); i++)
        {
            int kl = BitConverter.ToUInt16(idx, p);
            string key = Encoding.UTF8.GetString(idx, p + 2, kl);
            // The offset sits at 2 + kl into the record and the size at 10 + kl, the first of the
            // two length fields.
            int off = (int)BitConverter.ToInt64(idx, p + 2 + kl), size = (int)BitConverter.ToUInt32(idx, p + 10 + kl);
            result[key] = Encoding.UTF8.GetString(ChaCha20.Xor(WzpStore.KEY, Nonce((uint)i), b.AsSpan(off, size).ToArray()));
            // 19 + kl moves to the next record, e.g. 20 bytes for a one-letter key.
            p += 19 + kl;
        }
        return result;
    }
}

/// <summary>
/// The stand-in HTTPS server (stubs/UpdateServer) on one temp folder for the whole run, reached by the
/// programs' own host names (stubs/trust-stub-cert.sh maps them and makes the machine trust its certificate).
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process _server;
    public TempDir Root { get; } = new();

    public ServerFixture()
    {
        // Walks up from the test binaries until it finds a folder that contains stubs.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(System.IO.Path.Combine(repo.FullName, "stubs"))) repo = repo.Parent!;
        string cert = System.IO.Path.Combine(repo.FullName, "stubs", "cert");
        if (!File.Exists(System.IO.Path.Combine(cert, "stub.crt")))
            throw new InvalidOperationException("run stubs/trust-stub-cert.sh first");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        // The arguments follow UpdateServer's order: folder, certificate, key. The folder is Root,
        // which ServerTests writes into.
        foreach (var a in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"), Root.Path,
                                  System.IO.Path.Combine(cert, "stub.crt"), System.IO.Path.Combine(cert, "stub.key") })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        using var http = new HttpClient();
        // Polls until any HTTP response comes back: up to 100 failed tries 200 ms apart, about 20
        // seconds. After that, or once the server process has exited, the exception filter no
        // longer matches and the error escapes the constructor.
        for (int i = 0; ; i++)
        {
            try { http.GetAsync("https://updates.example/").Result.Dispose(); return; }
            catch when (i < 100 && !_server.HasExited) { Thread.Sleep(200); }
        }
    }

    public void Dispose()
    {
        // Killing and waiting are best effort; the root folder is removed afterwards either way.
        try { _server.Kill(); _server.WaitForExit(5000); } catch { }
        Root.Dispose();
    }
}

/// <summary>
/// Binds ServerFixture to the "server" collection, so one server process serves every test class
/// marked with it.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
