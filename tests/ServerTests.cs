/*
 * Runs Updater and Installer end to end over HTTPS against the server that ServerFixture starts.
 * Each test writes manifests, files and .wzp packs into the server's folder, runs the job, and
 * then checks the game folder. Publish puts each file under update/windows/files/ and returns its
 * path, size and SHA-256 attributes; Pack and Manifest build on it. Each test builds the site it
 * needs, because the constructor clears the folders that the previous test left.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LannoNo.Launcher;
using LannoNo.Setup;
using Xunit;

namespace LannoNo.Tests;

/// <summary>The update and install jobs, run through the real classes against the stand-in server.</summary>
[Collection("server")]
public class ServerTests
{
    /// <summary>
    /// Served from update/windows/update_windows.xml in the server's folder, which Manifest writes.
    /// </summary>
    private const string ManifestUrl = "https://updates.example/update/windows/update_windows.xml";
    private readonly TempDir _site;

    public ServerTests(ServerFixture server)
    {
        _site = server.Root;
        // xUnit builds a new instance for each test, so this runs before every test; it deletes
        // only subfolders and leaves files at the top of the server folder.
        foreach (var d in Directory.GetDirectories(_site.Path)) Directory.Delete(d, true);
    }

    /// <summary>Puts a file under files/ on the server and gives its manifest attributes.</summary>
    private string Publish(string rel, string text, string? sha = null)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return Publish(rel, bytes, sha);
    }

    private string Publish(string rel, byte[] bytes, string? sha = null)
    {
        _site.Write("update/windows/files/" + rel, bytes);
        // Convert.ToHexString gives uppercase hex. The sha argument replaces the real hash, so a
        // test can publish a file whose digest does not match.
        return $"path=\"{rel}\" size=\"{bytes.Length}\" sha256=\"{sha ?? Convert.ToHexString(SHA256.HashData(bytes))}\"";
    }

    /// <summary>
    /// Publishes a .wzp built from the entries at packs/&lt;version&gt;.wzp and wraps its
    /// attributes in a Pack element.
    /// </summary>
    private string Pack(string version, params (string, string)[] entries) =>
        $"<Pack version=\"{version}\" {Publish($"packs/{version}.wzp", Wzp.Build(entries))}/>";

    /// <summary>
    /// The Update element carries version 2.0.2, and the Content element carries base 0.0.1 around
    /// the given pack elements.
    /// </summary>
    private void Manifest(string files, string packs = "") =>
        _site.Write("update/windows/update_windows.xml", Encoding.UTF8.GetBytes(
            $"<Update version=\"2.0.2\">{files}<Content base=\"0.0.1\">{packs}</Content></Update>"));

    private static string Text(TempDir t, string rel) => File.ReadAllText(Path.Combine(t.Path, rel));

    [Fact]
    public async Task Update_replaces_differing_files_and_merges_newer_packs_in_version_order()
    {
        using var game = new TempDir();
        string same = game.Write("data/same.txt", "same"u8.ToArray());
        // An old timestamp on a file whose content already matches: had the Updater rewritten it,
        // the time would have changed.
        File.SetLastWriteTimeUtc(same, new DateTime(2001, 1, 1));
        game.Write("data/changed.txt", "old"u8.ToArray());
        game.Write("gameresources/assets.wzp", Wzp.Build(("a", "base"), ("b", "base")));
        game.Write("gameresources/content.ver", "0.0.8"u8.ToArray());
        // The packs are listed out of order. With content.ver at 0.0.8, 0.0.7 must be skipped,
        // then 0.0.9 and 0.0.15 applied in that order.
        Manifest($"<File {Publish("data/same.txt", "same")}/><File {Publish("data/changed.txt", "new")}/><File {Publish("data/missing.txt", "added")}/>",
                 Pack("0.0.15", ("a", "v15")) + Pack("0.0.7", ("old", "v7")) + Pack("0.0.9", ("a", "v9"), ("c", "v9")));
        var reports = new Reports<UpdateProgress>();

        var result = await new Updater(ManifestUrl, game.Path).RunAsync(reports);

        Assert.True(result.Success);
        Assert.False(result.NeedsLauncherRestart);
        Assert.Equal(("new", "added"), (Text(game, "data/changed.txt"), Text(game, "data/missing.txt")));
        Assert.Equal(new DateTime(2001, 1, 1), File.GetLastWriteTimeUtc(same));
        var assets = Wzp.Read(Path.Combine(game.Path, "gameresources/assets.wzp"));
        // Entry a comes from 0.0.15 because that pack is merged after 0.0.9; c survives from 0.0.9
        // and b from the base, and the 0.0.7 entry "old" never appears.
        Assert.Equal(new Dictionary<string, string> { ["a"] = "v15", ["b"] = "base", ["c"] = "v9" }, assets);
        // content.ver ends at the highest pack that was applied.
        Assert.Equal("0.0.15", Text(game, "gameresources/content.ver"));
        Assert.Equal(UpdatePhase.Done, reports.Items[^1].Phase);
    }

    [Fact]
    public async Task Destination_that_cannot_be_deleted_is_overwritten_in_place()
    {
        using var game = new TempDir();
        game.Write("data/changed.txt", "old"u8.ToArray());
        Manifest($"<File {Publish("data/changed.txt", "new")}/>");
        // an append-only folder: its files can be rewritten but not deleted or replaced
        string data = Path.Combine(game.Path, "data");
        // The attribute is set with chattr and removed in the finally, so TempDir's cleanup can
        // delete the folder afterwards.
        Process.Start("chattr", ["+a", data]).WaitForExit();
        try
        {
            Assert.True((await new Updater(ManifestUrl, game.Path).RunAsync(new Reports<UpdateProgress>())).Success);
        }
        finally { Process.Start("chattr", ["-a", data]).WaitForExit(); }
        Assert.Equal("new", Text(game, "data/changed.txt"));
    }

    [Fact]
    public async Task Launcher_file_is_staged_as_new_before_any_pack()
    {
        using var game = new TempDir();
        game.Write("Launcher.exe", "v1"u8.ToArray());
        game.Write("gameresources/assets.wzp", Wzp.Build(("a", "base")));
        game.Write("gameresources/content.ver", "0.0.8"u8.ToArray());
        // launcher="true" marks this entry as the launcher's own file.
        Manifest($"<File {Publish("Launcher.exe", "v2")} launcher=\"true\"/>", Pack("0.0.9", ("a", "v9")));
        var reports = new Reports<UpdateProgress>();

        var result = await new Updater(ManifestUrl, game.Path).RunAsync(reports);

        Assert.True(result.Success && result.NeedsLauncherRestart);
        // The existing launcher stays at v1, and the download sits beside it as Launcher.exe.new.
        Assert.Equal(("v1", "v2"), (Text(game, "Launcher.exe"), Text(game, "Launcher.exe.new")));
        // The 0.0.9 pack is not applied in this run: content.ver and entry a are unchanged.
        Assert.Equal("0.0.8", Text(game, "gameresources/content.ver"));
        Assert.Equal("base", Wzp.Read(Path.Combine(game.Path, "gameresources/assets.wzp"))["a"]);
        Assert.Equal(UpdatePhase.LauncherRestart, reports.Items[^1].Phase);
    }

    [Fact]
    public async Task Bad_hash_or_path_in_the_manifest_fails_without_replacing_anything()
    {
        using var game = new TempDir();
        game.Write("data/changed.txt", "old"u8.ToArray());
        // 64 zeros as the hash, which the served bytes of "new" do not match.
        Manifest($"<File {Publish("data/changed.txt", "new", sha: new string('0', 64))}/>");
        var reports = new Reports<UpdateProgress>();

        var result = await new Updater(ManifestUrl, game.Path).RunAsync(reports);

        Assert.False(result.Success);
        Assert.Equal(UpdatePhase.Error, reports.Items[^1].Phase);
        // The existing file keeps its old content.
        Assert.Equal("old", Text(game, "data/changed.txt"));

        // A path that climbs out of the game folder with "..". The same reports list is reused, so
        // only the result is checked.
        Manifest($"<File path=\"../escape.txt\" size=\"1\" sha256=\"{new string('0', 64)}\"/>");
        Assert.False((await new Updater(ManifestUrl, game.Path).RunAsync(reports)).Success);
        // Nothing is written one level above the game folder.
        Assert.False(File.Exists(Path.Combine(game.Path, "..", "escape.txt")));
    }

    [Fact]
    public async Task No_autoupdate_flag_is_done_without_asking_the_server()
    {
        using var game = new TempDir();
        game.Write("no_autoupdate.flag", Array.Empty<byte>());
        var reports = new Reports<UpdateProgress>();

        // nothing is served at this address: any request would end in Error
        var result = await new Updater("https://updates.example/absent/update_windows.xml", game.Path).RunAsync(reports);

        Assert.True(result.Success);
        // The flag ends the run with a single Done report.
        Assert.Equal(UpdatePhase.Done, Assert.Single(reports.Items).Phase);
    }

    private static string WritePayload()
    {
        // The payload is written beside the test binaries, where the Installer below, which is
        // given only the game path, picks it up. Each test deletes it in a finally, so it does not
        // linger for the other tests.
        string payload = Path.Combine(AppContext.BaseDirectory, "payload.zip");
        using var zip = ZipFile.Open(payload, ZipArchiveMode.Create);
        // Two entries, one of them in a subfolder, so extraction must create data/.
        using (var w = new StreamWriter(zip.CreateEntry("Heroes.exe").Open())) w.Write("game");
        using (var w = new StreamWriter(zip.CreateEntry("data/readme.txt").Open())) w.Write("leia-me");
        return payload;
    }

    [Fact]
    public async Task Install_extracts_the_payload_downloads_assets_and_the_updater_continues_from_it()
    {
        using var game = new TempDir();
        string payload = WritePayload();
        var assets = Wzp.Build(("a", "base"), ("b", "base"));
        // Publishes assets.wzp under update/windows/files/gameresources/; it is the only file on
        // the server for this install.
        Publish("gameresources/assets.wzp", assets);
        var reports = new Reports<InstallProgress>();
        try
        {
            await new Installer(game.Path).RunAsync(reports, false, false);
        }
        finally { File.Delete(payload); }

        Assert.Equal(("game", "leia-me"), (Text(game, "Heroes.exe"), Text(game, "data/readme.txt")));
        Assert.Equal(assets, File.ReadAllBytes(Path.Combine(game.Path, "gameresources/assets.wzp")));
        // The install leaves content.ver at 2.0.0, which the Updater run below reads as its
        // starting version.
        Assert.Equal("2.0.0", Text(game, "gameresources/content.ver"));
        // The first report with detail text must exist (index 0 or more) and must come before the
        // last report at 100 percent.
        int detail = reports.Items.FindIndex(r => r.Detail.Length > 0);
        Assert.InRange(detail, 0, reports.Items.FindLastIndex(r => r.Percent == 100) - 1);

        // An empty file list and one pack newer than 2.0.0.
        Manifest("", Pack("2.0.1", ("a", "v201")));
        Assert.True((await new Updater(ManifestUrl, game.Path).RunAsync(new Reports<UpdateProgress>())).Success);
        Assert.Equal("2.0.1", Text(game, "gameresources/content.ver"));
        Assert.Equal("v201", Wzp.Read(Path.Combine(game.Path, "gameresources/assets.wzp"))["a"]);
    }

    [Fact]
    public async Task Install_fails_when_the_server_has_no_assets()
    {
        using var game = new TempDir();
        string payload = WritePayload();
        try
        {
            // The constructor cleared every served folder, so the assets request fails and
            // RunAsync throws HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => new Installer(game.Path).RunAsync(new Reports<InstallProgress>(), false, false));
        }
        finally { File.Delete(payload); }
        // No content.ver is written when the assets download fails.
        Assert.False(File.Exists(Path.Combine(game.Path, "gameresources/content.ver")));
    }
}
