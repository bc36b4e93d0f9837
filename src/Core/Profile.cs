using System.Text.Json.Serialization;

namespace SealedGauntlet.Core;

/// <summary>
/// Lifetime progress.
/// </summary>
public sealed class Profile
{
    public int Version { get; set; } = 1;
    public string SaveName { get; set; } = "";

    /// <summary>
    /// Key of the full game's save this one was imported from; null when nothing was imported.
    /// </summary>
    public string? DemoImportKey { get; set; }

    /// <summary>
    /// Stored under the full game's JSON field names so saves move between copies unchanged.
    /// </summary>
    [JsonPropertyName("Shards")] public decimal Acorns { get; set; }
    /// <summary>
    /// These map to the full game's field names, so renaming a property leaves the stored JSON
    /// unchanged.
    /// </summary>
    [JsonPropertyName("LifetimeShards")] public decimal LifetimeAcorns { get; set; }
    /// <summary>
    /// A new profile owns the copies of its starter deck.
    /// </summary>
    public Dictionary<string, int> Owned { get; set; } = Catalog.Starter.GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
    public Dictionary<string, int> CardLevels { get; set; } = new();
    public Dictionary<string, int> Training { get; set; } = new();
    /// <summary>
    /// A fresh copy of the starter deck, so editing one profile's deck never alters the shared
    /// starter list.
    /// </summary>
    public List<string> Deck { get; set; } = Catalog.Starter.ToList();

    public int BestFloor { get; set; } = 1;

    /// <summary>
    /// Boss skip checkpoint already earned; 0 means none.
    /// </summary>
    public int FullHealthCheckpoint { get; set; }
    public bool BossSkipEnabled { get; set; } = true;

    public int Victories { get; set; }
    public int Runs { get; set; }
    public RunState? Run { get; set; }

    public int CardLevel(string id) => CardLevels.GetValueOrDefault(id);
    public int Rank(string id) => Training.GetValueOrDefault(id);
    public bool InRun => Run is { Phase: RunPhase.Combat or RunPhase.Choice };
}

/// <summary>
/// The large default Max means TrainingLimit gives 2 unless an option sets Max below that.
/// </summary>
public sealed record TrainingOption(string Id, string Name, string Description, int BaseCost, double CostGrowth, int Max = 1_000_000);

/// <summary>
/// What you start a battle with. A missing training key (stale save) is treated as 0.
/// </summary>
public sealed class PlayerStats
{
    public int MaxHealth { get; set; }
    public int Recovery { get; set; }
    public int Armor { get; set; }
    public int Energy { get; set; }
    public int HandSize { get; set; }
    public int OpeningBlock { get; set; }

    /// <summary>
    /// Missing ranks count as 0, so base stats are 60 health, 3 recovery, 3 energy and a hand of 5.
    /// For example, health rank 2 gives 72 max health, and opening rank 2 gives 6 block.
    /// </summary>
    public static PlayerStats From(Profile p) => new()
    {
        MaxHealth = 60 + p.Rank("health") * 6,
        Recovery = 3 + p.Rank("recovery"),
        Armor = p.Rank("armor"),
        Energy = 3 + p.Rank("energy"),
        HandSize = 5 + p.Rank("hand"),
        OpeningBlock = p.Rank("opening") * 3,
    };
}
