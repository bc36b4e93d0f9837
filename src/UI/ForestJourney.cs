/*
 * Renders the scene shown between floors: a panned and zoomed journey backdrop tinted by floor
 * depth, a bobbing player figure walking up the path, and drifting light motes. All of it is
 * driven by Progress as it goes from 0 to 1. Tint blends from FromFloor's depth to ToFloor's.
 */
using System;
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI;

/// <summary>The illustrated forest path between battles.</summary>
public partial class ForestJourney : Control
{
	public int FromFloor { get; set; }
	public int ToFloor { get; set; }
	public float Progress { get; set; }
	public string AvatarId { get; set; } = "hero";

	/// <summary>
	/// Every five floors form one band: floors 1-5 are band 0 and floors 6-10 are band 1. Past band
	/// 5, Heartwood repeats with the band number plus one; for example, floor 31 gives Heartwood ·
	/// depth 7.
	/// </summary>
	public static string DepthName(int floor) => ((floor - 1) / 5) switch
	{
		0 => "Forest edge", 1 => "Fernwood trail", 2 => "Mosslit grove", 3 => "Briar hollow", 4 => "Ancient boughs", 5 => "Heartwood",
		int depth => $"Heartwood · depth {depth + 1}"
	};
	/// <summary>
	/// The band is clamped to 0..9 and divided by 9. Floor 1 is therefore pure white, and the full
	/// blue-grey tint is reached at floor 46 and stays there.
	/// </summary>
	public static Color DepthTint(int floor) => Colors.White.Lerp(new Color(.58f, .76f, .82f), Math.Min(1, Math.Max(0, (floor - 1) / 5) / 9f));

	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; TextureFilter = TextureFilterEnum.LinearWithMipmaps; }

	public override void _Draw()
	{
		if (Size.X <= 0 || Size.Y <= 0) return;
		var art = SoftClayArt.Get("scenes/journey.png");
		var artSize = art.GetSize();
		// The cover scale makes the art fill both axes. It then zooms in a further 2% at the
		// start, rising to 7% at Progress 1.
		float cover = Math.Max(Size.X / artSize.X, Size.Y / artSize.Y) * (1.02f + Progress * .05f);
		var view = Size / cover;
		// The visible window stays at the bottom of the art and pans from 35% to 60% of the spare
		// width.
		var viewPos = new Vector2((artSize.X - view.X) * (.35f + Progress * .25f), artSize.Y - view.Y);
		var tint = DepthTint(FromFloor).Lerp(DepthTint(ToFloor), Progress);
		DrawTextureRectRegion(art, new Rect2(Vector2.Zero, Size), new Rect2(viewPos, view), tint);
		// Twelve 9px bands across the top darken the scene, with alpha fading from .62 to near
		// zero.
		for (int i = 0; i < 12; i++) DrawRect(new Rect2(0, i * 9, Size.X, 9), new Color(0.035f, 0.09f, 0.075f, .62f * (1 - i / 12f)));

		float p = Mathf.SmoothStep(0, 1, Progress);
		var playerArt = $"characters/{PlayerAvatars.Normalize(AvatarId)}.png";
		var figureBounds = SoftClayArt.VisibleBounds(playerArt);
		// The path is given in art-space fractions and mapped through the backdrop's view offset
		// and scale, so the figure stays on the painted path. It shrinks by up to 38% as it
		// climbs.
		var playerPos = (new Vector2(.18f + p * .5f, .91f - p * .25f) * artSize - viewPos) * cover;
		var drawHeight = Math.Min(135f, Size.Y * 0.51f) * (1 - p * .38f);
		var drawSize = figureBounds.Size * (drawHeight / figureBounds.Size.Y);
		var bob = Mathf.Sin(Progress * Mathf.Pi * 18);
		// A scaled unit circle makes an elliptical shadow with a horizontal radius of 30% of the
		// figure's width and a vertical radius of 3px.
		DrawSetTransform(playerPos, 0, new Vector2(drawSize.X * .30f, 3));
		DrawCircle(Vector2.Zero, 1, new Color(.09f, .12f, .07f, .30f));
		// The bob lifts the figure up to 2px and tilts it slightly, giving 18 hops over the
		// journey.
		DrawSetTransform(playerPos + new Vector2(0, -Math.Abs(bob) * 2), bob * .025f, default);
		DrawTextureRectRegion(SoftClayArt.Get(playerArt), new Rect2(-drawSize.X / 2, -drawSize.Y, drawSize.X, drawSize.Y), figureBounds);
		DrawSetTransform(Vector2.Zero, 0, default);
		for (int i = 0; i < 12; i++)
		{
			// The double modulo keeps x within 0..1 even when the drift term makes the value
			// negative.
			float x = (((i * .173f + .07f - Progress * .04f) % 1) + 1) % 1;
			float y = .35f + (i * .127f) % .5f + Mathf.Sin(Progress * 3 + i) * .015f;
			DrawCircle(new Vector2(x * Size.X, y * Size.Y), 1.5f, new Color(1f, .87f, .52f, .25f));
		}
	}
}
