namespace SealedGauntlet.Core;

/// <summary>
/// The public demo build: the fifth encounter is the last one, and card ranks top out at three.
/// </summary>
public static class Edition
{
    /// <summary>The last encounter the demo contains.</summary>
    public const int LastEncounter = 5;

    /// <summary>Highest training rank a card may earn in the demo.</summary>
    public static int MaxCardRank => 3;

    public const string EndMessage = "Demo complete! Continue your expedition in the full game.";

    /// <summary>
    /// Always true in this build, so branches that depend on it never take the full-game path.
    /// </summary>
    public static bool IsDemo => true;

    /// <summary>
    /// The demo trains each skill to at most two ranks.
    /// </summary>
    public static int TrainingLimit(TrainingOption option) =>
        Math.Min(2, option.Max);

    /// <summary>You have beaten the final demo encounter.</summary>
    public static bool DemoFinished(Profile profile) =>
        profile.Run is { Floor: >= LastEncounter, Phase: RunPhase.Victory };

    /// <summary>
    /// Rejects progress the demo cannot hold: floors past the last encounter, card ranks past the
    /// cap, or training past two ranks per skill.
    /// </summary>
    public static void Validate(Profile profile)
    {
        // Everything the demo *reads* must stay inside its caps - including what an active run
        // is doing right now.
        var run = profile.Run;
        // Saves are checked against every cap at once, so one over-cap value anywhere, including
        // inside an active run, rejects the whole profile. Null rank or training maps also reject,
        // since the caps cannot be checked on them.
        bool fits = profile.BestFloor <= LastEncounter
            && profile.FullHealthCheckpoint <= LastEncounter
            && profile.CardLevels is not null
            && profile.CardLevels.All(kv => kv.Value <= MaxCardRank)
            && profile.Training is not null
            && profile.Training.All(kv => kv.Value <= 2)
            && (run is null
                || (run.Floor <= LastEncounter
                    && run.BossSkipCheckpoint <= LastEncounter
                    && run.SealedLevels is not null
                    && run.SealedLevels.All(kv => kv.Value <= MaxCardRank)));
        // The profile is never altered here; the caller receives the exception and decides what to
        // keep.
        if (!fits)
            throw new InvalidDataException(
                "This progress needs the full game. The original save has been kept.");
    }
}
