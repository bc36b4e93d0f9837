using System;
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI;

public partial class EffectSymbol : Control
{
    /// <summary>Target-all tokens reuse the same illustration as their single-target sibling.</summary>
    public static EffectKind BaseKind(EffectKind kind) => kind switch
    {
        EffectKind.AllDamage => EffectKind.Damage,
        EffectKind.AllPoison => EffectKind.Poison,
        EffectKind.AllBurn => EffectKind.Burn,
        _ => kind
    };

    /// <summary>
    /// Area kinds are exactly the three that BaseKind remaps; a new all-target kind must be added
    /// to both.
    /// </summary>
    public static bool IsArea(EffectKind kind) => kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn;

    public EffectKind Kind { get; set; }
    private Texture2D? texture;

    /// <summary>
    /// Area kinds share their base name, so AllPoison reads "Poison"; any kind without a case here
    /// throws.
    /// </summary>
    public static string NameOf(EffectKind kind) => BaseKind(kind) switch
    {
        EffectKind.Damage => "Damage",
        EffectKind.Block => "Block",
        EffectKind.Draw => "Draw",
        EffectKind.Heal => "Healing",
        EffectKind.Energy => "Energy",
        EffectKind.Poison => "Poison",
        EffectKind.Burn => "Burn",
        EffectKind.Strength => "Strength",
        EffectKind.Thorns => "Thorns",
        EffectKind.Weak => "Weak",
        EffectKind.Vulnerable => "Vulnerable",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Colours are keyed on the base kind too; unlisted kinds fall back to the neutral "eee8d9"
    /// instead of throwing.
    /// </summary>
    public static Color ColorOf(EffectKind kind) => new(BaseKind(kind) switch
    {
        EffectKind.Damage => "e6ad72",
        EffectKind.Block => "82bfbb",
        EffectKind.Draw => "b2a1e2",
        EffectKind.Heal => "e79a9a",
        EffectKind.Energy => "dfbc7c",
        EffectKind.Poison => "b1c67d",
        EffectKind.Burn => "ed956e",
        EffectKind.Strength => "dfbc7c",
        EffectKind.Thorns => "94c8ac",
        EffectKind.Weak => "b2a1e2",
        EffectKind.Vulnerable => "e6ad72",
        _ => "eee8d9"
    });

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Inside a tooltip or label the icon would otherwise take its parent's filter;
        // keep the icons' mipmaps instead.
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        texture = SoftClayArt.Get(SoftClayArt.EffectPath(Kind));
    }

    public override void _Draw()
    {
        if (texture is null)
        {
            return;
        }
        var size = texture.GetSize();
        // Fits the whole texture inside the control without distortion, e.g. a 64x32 texture in a
        // 40x40 control scales by 0.625 to 40x20.
        var scale = Math.Min(Size.X / size.X, Size.Y / size.Y);
        var drawn = size * scale;
        // Centres the scaled texture, leaving equal margins on the longer axis.
        DrawTextureRect(texture, new Rect2((Size - drawn) / 2f, drawn), false);
    }
}
