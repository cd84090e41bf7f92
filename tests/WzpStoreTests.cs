/*
 * Checks WzpStore's merge, header reading and magic check on files built with the Wzp helper, plus
 * ChaCha20's self test.
 */
using System.IO;
using LannoNo.Launcher;
using Xunit;

namespace LannoNo.Tests;

public class WzpStoreTests
{
    [Fact]
    public void Merge_replaces_and_adds_entries_that_decrypt_back()
    {
        using var t = new TempDir();
        string base_ = t.Write("assets.wzp", Wzp.Build(("a", "A"), ("b", "B"), ("c", "C")));
        string update = t.Write("update.wzp", Wzp.Build(("b", "B2 nova"), ("d", "D")));

        // Entry b is replaced and d is added, which gives one of each.
        Assert.Equal((1, 1), WzpStore.MergeUpdateInto(base_, update));

        Assert.Equal((4, "a", "d"), WzpStore.Info(base_));
        // Entries a and c, which the update lacks, keep their original text.
        Assert.Equal(new Dictionary<string, string> { ["a"] = "A", ["b"] = "B2 nova", ["c"] = "C", ["d"] = "D" }, Wzp.Read(base_));
    }

    [Fact]
    public void Bad_magic_is_refused()
    {
        using var t = new TempDir();
        var bytes = Wzp.Build(("a", "A"));
        // Changes the first byte of the magic.
        bytes[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => WzpStore.Info(t.Write("bad.wzp", bytes)));
    }

    [Fact]
    public void ChaCha20_matches_the_rfc_block() => Assert.True(ChaCha20.SelfTest());
}
