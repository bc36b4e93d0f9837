namespace SealedGauntlet.Core;

/// <summary>
/// The player's preferences, kept beside the save.
/// </summary>
public sealed class GameSettings
{
    public bool ReducedMotion { get; set; }
}
