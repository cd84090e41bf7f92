/*
 * Exercises InstanceManager and LauncherSettings against a fresh data folder per test. Each
 * TempDir points LocalApplicationData at its own temp path, so Load finds no instances.json and
 * starts from the default store that holds only "1". The tests cover id allocation, renaming,
 * removal with its folder, the instances.json round trip, per-instance settings, the game.lock
 * check and the beta flag file.
 */
using System.IO;
using LannoNo.Launcher;
using Xunit;

namespace LannoNo.Tests;

public class InstanceTests
{
    [Fact]
    public void Create_takes_the_lowest_free_id_and_refuses_a_fifth()
    {
        using var t = new TempDir();
        var store = InstanceManager.Load();

        // Ids 2, 3 and 4 follow because Create counts up from 1 and "1" is taken; the fourth
        // instance reaches MaxInstances.
        Assert.Equal(new[] { "2", "3", "4" }, Enumerable.Range(0, 3).Select(_ => InstanceManager.Create(store)!.Id));
        Assert.False(InstanceManager.CanCreate(store));
        Assert.Null(InstanceManager.Create(store));

        InstanceManager.Remove(store, "3");
        // With 2 and 4 still taken, the count from 1 stops at the freed 3.
        Assert.Equal("3", InstanceManager.Create(store)!.Id);
    }

    [Fact]
    public void Rename_sets_a_custom_name_and_empty_text_restores_the_default()
    {
        using var t = new TempDir();
        var store = InstanceManager.Load();
        var inst = InstanceManager.Create(store)!;
        string defaultName = inst.Name;

        // The spaces around the text are trimmed before the name is kept and Custom is set.
        InstanceManager.Rename(store, inst.Id, "  Conta do irmão ");
        Assert.Equal(("Conta do irmão", true), (inst.Name, inst.Custom));
        Assert.StartsWith("Conta do irmão\n", InstanceManager.DisplayLabel(inst));

        // Text of only spaces trims to empty, which restores DefaultName ("Instância 2") and
        // clears Custom.
        InstanceManager.Rename(store, inst.Id, "   ");
        Assert.Equal((defaultName, false), (inst.Name, inst.Custom));
    }

    [Fact]
    public void Remove_drops_the_instance_and_its_folder_and_never_the_main_one()
    {
        using var t = new TempDir();
        var store = InstanceManager.Load();
        var inst = InstanceManager.Create(store)!;
        store.SelectedId = inst.Id;
        // Saving settings creates the instance's folder under instances/<id>, so Remove has a
        // folder to delete.
        new LauncherSettings().Save(inst.Id);
        Assert.True(Directory.Exists(InstanceManager.EnvValue(inst.Id)));

        InstanceManager.Remove(store, inst.Id);
        // Removing "1" returns at once and leaves the store as it is.
        InstanceManager.Remove(store, "1");

        Assert.Equal(new[] { "1" }, store.Instances.Select(x => x.Id));
        // SelectedId pointed at the removed instance, so it falls back to "1".
        Assert.Equal("1", store.SelectedId);
        Assert.False(Directory.Exists(InstanceManager.EnvValue(inst.Id)));
    }

    [Fact]
    public void Saved_store_loads_back_and_a_damaged_file_loads_fresh()
    {
        using var t = new TempDir();
        var store = InstanceManager.Load();
        store.FeatureEnabled = true;
        InstanceManager.Rename(store, InstanceManager.Create(store)!.Id, "Alt");
        store.SelectedId = "2";
        InstanceManager.Save(store);

        var back = InstanceManager.Load();
        Assert.Equal((true, "2"), (back.FeatureEnabled, back.SelectedId));
        Assert.Equal(store.Instances.Select(x => (x.Id, x.Name, x.Custom)), back.Instances.Select(x => (x.Id, x.Name, x.Custom)));

        // The damaged JSON goes where Load reads it (DataRoot), so deserializing throws and Load
        // returns a new store.
        File.WriteAllText(Path.Combine(t.LocalData, "Heroes", "instances.json"), "{ damaged");
        var fresh = InstanceManager.Load();
        Assert.Equal((false, "1"), (fresh.FeatureEnabled, fresh.SelectedId));
        Assert.Equal(new[] { "1" }, fresh.Instances.Select(x => x.Id));
    }

    [Fact]
    public void Each_instance_keeps_its_own_settings()
    {
        using var t = new TempDir();
        var store = InstanceManager.Load();
        string second = InstanceManager.Create(store)!.Id;

        // Properties left unset keep their defaults, which the expected tuples rely on: Music
        // stays true here, while Sound stays true and Fullscreen false for the second instance.
        new LauncherSettings { Width = 960, Height = 540, Fullscreen = true, Sound = false }.Save("1");
        new LauncherSettings { Width = 1920, Height = 1080, Music = false }.Save(second);

        var main = LauncherSettings.Load("1");
        var other = LauncherSettings.Load(second);
        Assert.Equal((960, 540, true, false, true), (main.Width, main.Height, main.Fullscreen, main.Sound, main.Music));
        Assert.Equal((1920, 1080, false, true, false), (other.Width, other.Height, other.Fullscreen, other.Sound, other.Music));
    }

    [Fact]
    public void IsRunning_while_the_game_holds_its_lock_file()
    {
        using var t = new TempDir();
        string lockFile = Path.Combine(InstanceManager.EnvValue("2"), "game.lock");
        // No game.lock exists yet, so IsRunning returns false before trying to open anything.
        Assert.False(InstanceManager.IsRunning("2"));

        Directory.CreateDirectory(InstanceManager.EnvValue("2"));
        // This exclusive handle makes IsRunning's own exclusive open fail with IOException, which
        // it reads as running.
        using (new FileStream(lockFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.True(InstanceManager.IsRunning("2"));
            // Instance 1's folder has no game.lock, so it is not running.
            Assert.False(InstanceManager.IsRunning("1"));
        }
        // Once the handle is disposed, the exclusive open succeeds again.
        Assert.False(InstanceManager.IsRunning("2"));
    }

    [Fact]
    public void Beta_flag_file_follows_the_flag()
    {
        using var t = new TempDir();
        string flag = Path.Combine(InstanceManager.EnvValue("2"), "beta.flag");

        // Setting the flag creates the instance folder as needed and an empty beta.flag; clearing
        // it deletes the file.
        InstanceManager.SetBetaFlag("2", true);
        Assert.True(File.Exists(flag));
        InstanceManager.SetBetaFlag("2", false);
        Assert.False(File.Exists(flag));
    }
}
