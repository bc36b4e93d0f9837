/*
 * Maps each card effect kind to a display name and a color, and draws the matching artwork. The
 * texture is scaled to fit inside the control, keeps its aspect ratio and is centered.
 */
using System;
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI;

/// <summary>Soft-clay glyph for a card effect kind.</summary>
public partial class EffectSymbol : Control
{
	public EffectKind Kind { get; set; }
	private Texture2D? texture;

	/// <summary>
	/// Area variants collapse to their single-target kind, so NameOf and ColorOf share entries; for
	/// example, AllBurn reads as Burn.
	/// </summary>
	public static EffectKind BaseKind(EffectKind kind) => kind switch
	{
		EffectKind.AllDamage => EffectKind.Damage,
		EffectKind.AllPoison => EffectKind.Poison,
		EffectKind.AllBurn => EffectKind.Burn,
		_ => kind
	};
	public static bool IsArea(EffectKind kind) => kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn;

	/// <summary>
	/// Any kind not listed here throws, while ColorOf falls back to a default color instead.
	/// </summary>
	public static string NameOf(EffectKind kind) => BaseKind(kind) switch
	{
		EffectKind.Damage => "Damage", EffectKind.Block => "Block", EffectKind.Draw => "Draw", EffectKind.Heal => "Healing", EffectKind.Energy => "Energy",
		EffectKind.Poison => "Poison", EffectKind.Burn => "Burn", EffectKind.Strength => "Strength", EffectKind.Thorns => "Thorns",
		EffectKind.Weak => "Weak", EffectKind.Vulnerable => "Vulnerable", _ => throw new ArgumentOutOfRangeException(nameof(kind))
	};

	public static Color ColorOf(EffectKind kind) => new(BaseKind(kind) switch
	{
		EffectKind.Damage => "e6ad72", EffectKind.Block => "82bfbb", EffectKind.Draw => "b2a1e2", EffectKind.Heal => "e79a9a", EffectKind.Energy => "dfbc7c",
		EffectKind.Poison => "b1c67d", EffectKind.Burn => "ed956e", EffectKind.Strength => "dfbc7c", EffectKind.Thorns => "94c8ac",
		EffectKind.Weak => "b2a1e2", EffectKind.Vulnerable => "e6ad72", _ => "eee8d9"
	});

	/// <summary>
	/// The texture is loaded only once, here from Kind, so changing Kind after the node is ready
	/// does not change the glyph.
	/// </summary>
	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps; texture = SoftClayArt.Get(SoftClayArt.EffectPath(Kind)); }

	public override void _Draw()
	{
		if (texture == null) return;
		var size = texture.GetSize();
		// The smaller scale factor is used so that the whole texture fits. For example, a 64x32
		// texture in a 40x40 control scales by 0.625 to 40x20 and is centered with 10px above and
		// below.
		var drawSize = size * Math.Min(Size.X / size.X, Size.Y / size.Y);
		DrawTextureRect(texture, new Rect2((Size - drawSize) / 2, drawSize), false);
	}
}
