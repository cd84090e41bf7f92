using System.IO;
using System.Text.Json;

namespace LannoNo.Launcher;

/// <summary>
/// Instâncias do jogo (até 4). Tudo fica na pasta de dados local do jogo (LocalApplicationData/Heroes):
/// a lista (instances.json), as configurações da principal e uma pasta por instância extra (instances/&lt;id&gt;).
/// </summary>
public static class InstanceManager
{
    public const int MaxInstances = 4;
    /// <summary>
    /// Shared by instances.json and settings.json so both are written indented.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    internal static string DataRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Heroes");

    private static string StorePath => Path.Combine(DataRoot, "instances.json");

    /// <summary>
    /// Default names come from the id; for example, "3" gives "Instância 3".
    /// </summary>
    public static string DefaultName(string id) => id == "1" ? "Principal" : "Instância " + id;

    public static InstanceStore Load()
    {
        try
        {
            var store = JsonSerializer.Deserialize<InstanceStore>(File.ReadAllText(StorePath), Json);
            // A store without instance "1" is discarded and replaced with a fresh one, so a loaded
            // store always contains the main instance.
            if (store != null && store.Instances.Any(x => x.Id == "1")) return store;
        }
        catch { /* ausente ou ilegível: começa do zero */ }
        return new InstanceStore();
    }

    public static void Save(InstanceStore store)
    {
        Directory.CreateDirectory(DataRoot);
        // Rewrites the whole file. The folder is created first for a fresh profile.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(store, Json));
    }

    public static bool CanCreate(InstanceStore store) => store.Instances.Count < MaxInstances;

    /// <summary>Nova instância com o menor id livre; null quando já há 4.</summary>
    public static GameInstance? Create(InstanceStore store)
    {
        if (!CanCreate(store)) return null;
        // Picks the lowest free id starting at 1: with ids 1, 2 and 4 present, the new id is "3".
        int n = 1;
        while (store.Instances.Any(x => x.Id == n.ToString())) n++;
        string id = n.ToString();
        var inst = new GameInstance { Id = id, Name = DefaultName(id) };
        store.Instances.Add(inst);
        return inst;
    }

    /// <summary>Remove a instância e a pasta dela; a principal ("1") nunca é removida.</summary>
    public static void Remove(InstanceStore store, string id)
    {
        if (id == "1") return;
        store.Instances.RemoveAll(x => x.Id == id);
        string dir = EnvValue(id);
        // Folder deletion errors are ignored; the entry is already removed from the list.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { }
        if (store.SelectedId == id) store.SelectedId = "1";
    }

    /// <summary>Texto vazio volta ao nome padrão.</summary>
    public static void Rename(InstanceStore store, string id, string text)
    {
        var inst = store.Instances.FirstOrDefault(x => x.Id == id);
        if (inst == null) return;
        string name = (text ?? "").Trim();
        inst.Custom = name.Length > 0;
        inst.Name = inst.Custom ? name : DefaultName(id);
    }

    /// <summary>Nome e, na segunda linha, o número da instância.</summary>
    public static string DisplayLabel(GameInstance inst) =>
        inst.Name + "\n#" + inst.Id + (inst.Beta ? " · beta" : "");

    /// <summary>Pasta de dados da instância, passada ao jogo em WZ_INSTANCE_DIR.</summary>
    public static string EnvValue(string id) => id == "1" ? DataRoot : Path.Combine(DataRoot, "instances", id);

    public static void SetBetaFlag(string id, bool beta)
    {
        // Only the file's presence matters; its content is empty.
        string dir = EnvValue(id), flag = Path.Combine(dir, "beta.flag");
        if (beta)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(flag, "");
        }
        else if (File.Exists(flag)) File.Delete(flag);
    }

    /// <summary>
    /// O jogo aberto mantém game.lock, na pasta da instância (WZ_INSTANCE_DIR), aberto e travado:
    /// se não dá para abri-lo de forma exclusiva, aquela instância está rodando.
    /// </summary>
    public static bool IsRunning(string id)
    {
        string lockFile = Path.Combine(EnvValue(id), "game.lock");
        // Without a lock file the instance counts as not running.
        if (!File.Exists(lockFile)) return false;
        try
        {
            // FileShare.None fails with IOException while the game holds the file open. Any other
            // error, such as access denied, counts as not running.
            using var fs = new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
        catch { return false; }
    }
}
