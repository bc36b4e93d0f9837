namespace SealedGauntlet.Core;

public sealed record PlayerAvatar(string Id);

/// <summary>
/// The characters a player can walk the forest as; "hero" is the one every profile starts with.
/// </summary>
public static class PlayerAvatars
{
    public static readonly PlayerAvatar[] All = [new("hero")];

    /// <summary>An unknown or missing id falls back to "hero".</summary>
    public static string Normalize(string? id) => All.Any(a => a.Id == id) ? id! : "hero";
}
