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
    int Damage = 0, int Blocked = 0, int Armored = 0, int Thorns = 0);
