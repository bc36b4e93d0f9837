namespace SealedGauntlet.Core;

/// <summary>
/// What an enemy shows before it acts.
/// </summary>
public sealed record Intent(string Label, int Damage, int Hits = 1, int Block = 0, int Power = 0, int Poison = 0);

/// <summary>
/// One styling hint for the view - what <paramref name="EnemyIndex"/>'s row should do this
/// frame, plus the numbers that came out.
/// </summary>
public sealed record CombatCue(CombatCueKind Kind, int EnemyIndex, string Label,
    int Damage = 0, int Blocked = 0, int Armored = 0, int Thorns = 0,
    EffectKind Effect = EffectKind.Damage, int Amount = 0, IReadOnlyList<CombatImpact>? Targets = null,
    IReadOnlyList<EffectKind>? DamageEffects = null);

/// <summary>
/// What one cue did to one enemy; Amount is the status stacks it added.
/// </summary>
public sealed record CombatImpact(int EnemyIndex, int Damage, int Blocked, int Amount = 0);

/// <summary>
/// The kind of cue, which tells the view what to draw.
/// </summary>
public enum CombatCueKind
{
    PlayerHit,
    EnemyAttack,
    EnemyDamageOverTime,
    /// <summary>A card's effect on the player, or a status on the enemies in EnemyIndex or Targets.</summary>
    PlayerEffect,
    EnemyEffect, PlayerPoison, Fatigue
}
