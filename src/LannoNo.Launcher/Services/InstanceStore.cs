namespace LannoNo.Launcher;

/// <summary>Instâncias do jogo salvas pelo launcher (instances.json na pasta de dados do jogo).</summary>
public sealed class InstanceStore
{
    /// <summary>
    /// Ids are decimal strings; "1" is the main instance.
    /// </summary>
    public string SelectedId { get; set; } = "1";
    /// <summary>
    /// Off by default. While off, Play always launches the main instance.
    /// </summary>
    public bool FeatureEnabled { get; set; }
    /// <summary>A instância "1" (principal) está sempre na lista.</summary>
    public List<GameInstance> Instances { get; set; } = new() { new GameInstance { Id = "1", Name = InstanceManager.DefaultName("1") } };
}

public sealed class GameInstance
{
    /// <summary>
    /// The id also names the instance's folder under instances/, so it must stay fixed.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>true quando o usuário deu um nome à instância.</summary>
    public bool Custom { get; set; }
    public bool Beta { get; set; }
}

/// <summary>Linha da lista de instâncias (o XAML liga Display e CanRemove).</summary>
public sealed class InstanceRow
{
    public required GameInstance Inst { get; init; }
    public string Display { get; init; } = "";
    public bool CanRemove { get; init; }
}
