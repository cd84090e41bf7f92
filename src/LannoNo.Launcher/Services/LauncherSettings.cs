/*
 * Reads and writes one instance's game settings as JSON in the folder that
 * InstanceManager.EnvValue picks: the data root for "1", otherwise instances/<id>. Load falls back
 * to the defaults below on any failure.
 */
using System.IO;
using System.Text.Json;

namespace LannoNo.Launcher;

/// <summary>Configurações do jogo de uma instância (settings.json na pasta dela).</summary>
public sealed class LauncherSettings
{
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public bool Fullscreen { get; set; }
    public bool Sound { get; set; } = true;
    public bool Music { get; set; } = true;

    private static string PathFor(string id) => Path.Combine(InstanceManager.EnvValue(id), "settings.json");

    public static LauncherSettings Load(string id)
    {
        // A missing file or bad JSON throws into the catch; a file holding only null is caught by
        // the ??.
        try { return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(PathFor(id))) ?? new LauncherSettings(); }
        catch { return new LauncherSettings(); }
    }

    public void Save(string id)
    {
        // Creates the folder first, since a new instance has none yet.
        Directory.CreateDirectory(InstanceManager.EnvValue(id));
        File.WriteAllText(PathFor(id), JsonSerializer.Serialize(this, InstanceManager.Json));
    }
}
