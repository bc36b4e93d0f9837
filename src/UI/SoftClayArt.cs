/*
 * Loads soft-clay textures from one resource root and caches them, measures the opaque bounds of
 * those images, and maps effect kinds and schools to icon paths. Get caches textures by relative
 * path and throws when an asset is absent or fails to load. VisibleBounds reads pixels through Get
 * and keeps its own cache. Neither static dictionary is cleared here. AllPaths lists the expected
 * card, character, effect, scene, emblem and currency assets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SealedGauntlet.Core;
namespace SealedGauntlet.UI;

public static class SoftClayArt
{
    public const string Root = "res://Art/SoftClay/";
    public const string CurrencyPath = "currency/acorn.png";
    /// <summary>
    /// Player avatar ids come first, followed by fixed enemy names. AllPaths turns each entry into
    /// a characters/ path.
    /// </summary>
    public static readonly string[] Characters =
        PlayerAvatars.All.Select(avatar => avatar.Id).Concat(new[] { "slime", "mushroom", "boar", "wisp", "bandit", "cultist", "stag" }).ToArray();
    private static readonly Dictionary<string, Texture2D> cache = new();
    private static readonly Dictionary<string, Rect2> visibleBounds = new();

    public static Texture2D Get(string relativePath)
    {
        // Only successful loads are cached, so a missing asset throws again on every call.
        if (cache.TryGetValue(relativePath, out Texture2D? texture)) return texture;
        string path = Root + relativePath;
        if (!ResourceLoader.Exists(path)) throw new InvalidOperationException("Missing soft-clay asset: " + path);
        texture = ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) ??
            throw new InvalidOperationException("Could not load soft-clay asset: " + path);
        cache.Add(relativePath, texture);
        return texture;
    }

    /// <summary>The committed PNGs contain transparent margins. Game layout must use the visible
    /// illustration bounds, not the source canvas, or a character will appear far above its tile.</summary>
    public static Rect2 VisibleBounds(string relativePath)
    {
        if (visibleBounds.TryGetValue(relativePath, out Rect2 bounds)) return bounds;
        Texture2D source = Get(relativePath);
        using Image image = source.GetImage();
        // Decompressing and converting to Rgba8 makes each pixel four bytes, with alpha at offset
        // 3, which the index below relies on.
        if (image.IsCompressed()) image.Decompress();
        image.Convert(Image.Format.Rgba8);
        byte[] data = image.GetData();
        int width = image.GetWidth(), height = image.GetHeight();
        int left = width, top = height, right = -1, bottom = -1;
        // A pixel counts as visible when its alpha is above 16. In a 10x10 image whose opaque
        // pixels span x 2 to 5 and y 3 to 7, the rectangle becomes (2,3,4,5).
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                if (data[(y * width + x) * 4 + 3] > 16) { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y); }
        // Continuing that example, Grow(3) gives (-1,0,10,11), and clipping to the 10x10 texture
        // gives (0,0,9,10). A fully transparent image leaves right below left, so the whole canvas
        // is returned.
        Rect2 result = right >= left ? new Rect2(left, top, right - left + 1, bottom - top + 1).Grow(3).Intersection(new Rect2(Vector2.Zero, source.GetSize())) : new Rect2(Vector2.Zero, source.GetSize());
        visibleBounds.Add(relativePath, result);
        return result;
    }

    /// <summary>
    /// The lowercased name of the base kind forms the file name. Kinds with the same base kind
    /// share one PNG, which is why AllPaths applies Distinct.
    /// </summary>
    public static string EffectPath(EffectKind kind) => "effects/" + EffectSymbol.BaseKind(kind).ToString().ToLowerInvariant() + ".png";

    /// <summary>
    /// A school outside the six listed throws ArgumentOutOfRangeException.
    /// </summary>
    public static string SchoolIcon(School school) => EffectPath(school switch
    {
        School.Steel => EffectKind.Damage,
        School.Bastion => EffectKind.Block,
        School.Ember => EffectKind.Burn,
        School.Venom => EffectKind.Poison,
        School.Arcane => EffectKind.Draw,
        School.Wild => EffectKind.Heal,
        _ => throw new ArgumentOutOfRangeException(nameof(school)),
    });

    /// <summary>
    /// Builds paths in the same relative form that Get takes, so every entry can be loaded or
    /// checked with it.
    /// </summary>
    public static IEnumerable<string> AllPaths => Catalog.Cards.Select(c => "cards/" + c.Id + ".png")
        .Concat(Characters.Select(c => "characters/" + c + ".png"))
        .Concat(Enum.GetValues<EffectKind>().Select(EffectPath).Distinct())
        .Concat(new[] { "scenes/camp.png", "scenes/arena.png", "scenes/journey.png", "emblems/seal.png", CurrencyPath });
}
