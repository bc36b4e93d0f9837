namespace SealedGauntlet.Core;

/// <summary>
/// Plain-text helpers for the view's labels.
/// </summary>
public static class GameText
{
}
