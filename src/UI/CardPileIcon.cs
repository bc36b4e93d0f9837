/*
 * Draws a small stack of three cards as either a draw-deck or a discard-pile icon, depending on
 * Discard. It ignores the mouse so clicks pass through to whatever is underneath.
 */
using Godot;

namespace SealedGauntlet.UI;

/// <summary>Hand-drawn draw deck/discard pile icon.</summary>
public partial class CardPileIcon : Control
{
	public bool Discard { get; set; }

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _Draw()
	{
		var gold = new Color("dfbc7c");
		for (int i = 0; i < 3; i++)
		{
			// Each card sits 2px right of and 2px above the one before it. In discard mode the
			// cards fan out with rotations of -0.16, 0 and 0.16 radians.
			DrawSetTransform(new Vector2(16 + i * 2, 20 - i * 2), Discard ? (i - 1) * .16f : 0f);
			var r = new Rect2(-10, -14, 20, 28);
			DrawRect(r, new Color(Discard ? "e3d5b4" : "3e6660"));
			DrawRect(r, gold.Darkened(.2f), false, 1.5f);
			// Only the top card (i == 2) gets face detail: a picture and two text lines for
			// discard, or a diamond outline for the deck.
			if (i != 2) continue;
			if (Discard)
			{
				DrawRect(new Rect2(-7, -10, 14, 11), new Color("779c75"));
				DrawLine(new Vector2(-6, 5), new Vector2(6, 5), new Color("635640"), 2);
				DrawLine(new Vector2(-6, 9), new Vector2(2, 9), new Color("635640"), 2);
			}
			else DrawPolyline(new[] { new Vector2(0, -8), new Vector2(5, 0), new Vector2(0, 8), new Vector2(-5, 0), new Vector2(0, -8) }, gold, 1.5f, true);
		}
		// Resets the transform so that later drawing on this canvas item is not offset or rotated.
		DrawSetTransform(Vector2.Zero);
	}
}
