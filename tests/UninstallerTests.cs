/*
 * Runs Uninstaller against a small game folder and a data folder under xdg/Heroes, which TempDir
 * makes part of the LocalApplicationData root. The tests check what gets removed and the step
 * messages passed to the callback.
 */
using System.IO;
using LannoNo.Uninstall;
using Xunit;

namespace LannoNo.Tests;

public class UninstallerTests
{
    private static string MakeGame(TempDir t)
    {
        t.Write("game/Heroes.exe", new byte[] { 1 });
        t.Write("game/gameresources/assets.wzp", new byte[] { 2, 3 });
        t.Write("game/Launcher.exe", new byte[] { 4 });
        t.Write("xdg/Heroes/instances.json", new byte[] { 5 });
        return Path.Combine(t.Path, "game");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Run_removes_the_game_folder_and_with_purge_the_local_data(bool purge)
    {
        using var t = new TempDir();
        string game = MakeGame(t);
        var steps = new List<string>();

        Assert.True(Uninstaller.Run(game, purge, steps.Add));

        Assert.False(Directory.Exists(game));
        // The Heroes data folder survives exactly when purge is false.
        Assert.Equal(!purge, Directory.Exists(Path.Combine(t.LocalData, "Heroes")));
        Assert.Equal("Removendo arquivos do jogo...", steps[^1]);
    }

    [Fact]
    public void RunVisiblePhase_reports_each_step_and_removes_the_files()
    {
        using var t = new TempDir();
        string game = MakeGame(t);
        var steps = new List<string>();

        Assert.True(Uninstaller.RunVisiblePhase(game, false, steps.Add));

        // The game folder's contents are gone, but the folder itself remains, since listing it
        // does not throw.
        Assert.Empty(Directory.GetFileSystemEntries(game));
        Assert.Equal(new[] { "Fechando o jogo...", "Removendo o serviço anti-cheat (pode pedir permissão)...", "Removendo atalhos..." }, steps.Take(3));
        // 3/3 counts the three files that MakeGame put in the game folder.
        Assert.Equal("Removendo arquivos do jogo... (3/3)", steps[^1]);
        Assert.True(Directory.Exists(Path.Combine(t.LocalData, "Heroes")));
    }
}
