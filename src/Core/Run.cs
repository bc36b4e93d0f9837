/*
 * Holds the state of one run: the phase, each enemy's stats and statuses, and the player's floor,
 * combat values, sealed deck and card piles. NextFloor works out where the run goes after the
 * current floor, using the boss skip checkpoint. CopyForPreview gives the plan view a copy to
 * simulate on, with its own piles and enemy copies, so playing moves out there leaves the live run
 * untouched.
 */
namespace SealedGauntlet.Core;

public enum RunPhase { Combat, Choice, Victory, Defeat, ReturnedToCamp }

public sealed class Enemy
{
    public string Name { get; set; } = "";
    public string Species { get; set; } = "";
    public int Health { get; set; }
    public int MaxHealth { get; set; }
    public int Attack { get; set; }
    public int Block { get; set; }
    public int Poison { get; set; }
    public int Burn { get; set; }
    public int Weak { get; set; }
    public int Vulnerable { get; set; }
    public int Power { get; set; }
    public int Pattern { get; set; }
    public bool Boss { get; set; }
    /// <summary>
    /// Health at zero or below counts as dead.
    /// </summary>
    public bool Alive => Health > 0;

    /// <summary>Single-sim snapshot for the plan view; scalars only.</summary>
    internal Enemy CopyForPreview() => (Enemy)MemberwiseClone();
}

/// <summary>
/// One battle in progress.
/// </summary>
public sealed class RunState
{
    public uint RandomState { get; set; }
    public int Floor { get; set; } = 1;
    public RunPhase Phase { get; set; }
    public string? DefeatReason { get; set; }

    /// <summary>
    /// The floor the skipped band's boss waits at.
    /// </summary>
    public int BossSkipCheckpoint { get; set; }
    /// <summary>
    /// Worked out from Floor and BossSkipCheckpoint, so it is not saved.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public int NextFloor
    {
        get
        {
            // With no checkpoint (0) or once it is reached, the run steps one floor. Before that
            // it jumps to the next multiple of five, capped at the checkpoint. For example, Floor
            // 7 with checkpoint 20 gives 10, Floor 18 gives 20, and Floor 20 gives 21.
            if (Floor >= BossSkipCheckpoint) return Floor + 1;
            var band = (Floor / 5 + 1) * 5;
            return Math.Min(band, BossSkipCheckpoint);
        }
    }
    public int Turn { get; set; }
    public int Health { get; set; }
    public int Block { get; set; }
    public int Energy { get; set; }
    public int Strength { get; set; }
    public int Thorns { get; set; }
    public int PlayerPoison { get; set; }
    public int FightsWon { get; set; }
    public decimal Earned { get; set; }
    public decimal LastReward { get; set; }
    public int LastRecovery { get; set; }

    // Card ranks and deck fixed when the run was built.
    public Dictionary<string, int> SealedLevels { get; set; } = new();
    public List<string> SealedDeck { get; set; } = new();
    public PlayerStats Stats { get; set; } = new();
    public int Level(string id) => SealedLevels.GetValueOrDefault(id);

    public List<string> DrawPile { get; set; } = new();
    public List<string> Discard { get; set; } = new();
    public List<string> Hand { get; set; } = new();
    public List<string> Exhausted { get; set; } = new();
    public List<Enemy> Enemies { get; set; } = new();
    public List<string> Log { get; set; } = new();

    /// <summary>Single-sim snapshot for the plan view; hand / piles / enemies scalars copied.</summary>
    internal RunState CopyForPreview()
    {
        // MemberwiseClone shares the list references, so each pile, the enemies and the log are
        // then replaced with fresh copies. Stats, SealedLevels and SealedDeck stay shared with the
        // live run, so a preview must not change them.
        var c = (RunState)MemberwiseClone();
        c.Hand = new List<string>(Hand);
        c.DrawPile = new List<string>(DrawPile);
        c.Discard = new List<string>(Discard);
        c.Exhausted = new List<string>(Exhausted);
        c.Enemies = Enemies.Select(e => e.CopyForPreview()).ToList();
        c.Log = new List<string>(Log);
        return c;
    }
}
