using System;
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI;

/// <summary>The ceremonial journey deeper into the forest, with the player's chosen character walking between depths.</summary>
public partial class ForestJourney : Control
{
    public string AvatarId { get; set; } = "hero";
    public int FromFloor { get; set; }
    public int ToFloor { get; set; }
    public float Progress { get; set; }

    /// <summary>Flavour naming each stretch of the climb; every five floors the forest deepens.</summary>
    public static string DepthName(int floor)
    {
        // Five floors per depth: floors 1-5 give 0, 6-10 give 1, and floor 31 reaches Heartwood.
        var depth = (floor - 1) / 5;
        return depth switch
        {
            0 => "Forest edge",
            1 => "Fernwood trail",
            2 => "Mosslit grove",
            3 => "Briar hollow",
            4 => "Ancient boughs",
            5 => "Heartwood",
            _ => $"Heartwood · depth {depth + 1}"
        };
    }

    /// <summary>Cool, silvery moonlight washes increasingly over the warm scene as the player climbs.</summary>
    public static Color DepthTint(int floor)
    {
        // Tint reaches full strength at depth 9 (floor 46) and stays there; floor 0 or below gives
        // no tint.
        var amount = Math.Min(1f, Math.Max(0, (floor - 1) / 5) / 9f);
        return Colors.White.Lerp(new Color(0.58f, 0.76f, 0.82f), amount);
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    public override void _Draw()
    {
        if (Size.X <= 0f || Size.Y <= 0f)
        {
            return;
        }
        var illustration = SoftClayArt.Get("scenes/journey.png");
        var imageSize = illustration.GetSize();
        // Cover-fit zoom so the image fills both axes, plus 2% to 7% extra as Progress runs 0 to 1
        // so it slowly pushes in.
        var zoom = Math.Max(Size.X / imageSize.X, Size.Y / imageSize.Y) * (1.02f + Progress * 0.05f);
        // Crop is the image-space region shown; it is never larger than the image, so maxOffset
        // stays non-negative.
        var crop = Size / zoom;
        // Drift across the scene as the journey progresses.
        var maxOffset = imageSize - crop;
        // Horizontal pan moves from 35% to 60% of the slack; vertical is pinned to the bottom so
        // the forest floor stays in view.
        var offset = new Vector2(maxOffset.X * (0.35f + Progress * 0.25f), maxOffset.Y);
        var tint = DepthTint(FromFloor).Lerp(DepthTint(ToFloor), Progress);
        DrawTextureRectRegion(illustration, new Rect2(Vector2.Zero, Size), new Rect2(offset, crop), tint);

        // A soft, readable bridge above the dialogue while keeping the lower woods visible.
        for (var i = 0; i < 12; i++)
        {
            // Twelve 9-pixel bands fade from 0.62 alpha to near zero over the top 108 pixels.
            DrawRect(new Rect2(0f, i * 9f, Size.X, 9f), new Color(0.035f, 0.09f, 0.075f, 0.62f * (1f - i / 12f)));
        }

        var eased = Mathf.SmoothStep(0f, 1f, Progress);
        // Position is in image fractions, walking from (0.18, 0.91) to (0.68, 0.66) so the figure
        // climbs into the scene.
        var scenePosition = new Vector2(0.18f + eased * 0.50f, 0.91f - eased * 0.25f);
        // Maps the image fraction through the same crop and zoom as the background so the
        // character stays anchored to the scenery.
        var screenPosition = (scenePosition * imageSize - offset) * zoom;
        // Capped at 135 px or half the height, then shrunk up to 38% as the character walks away.
        var characterHeight = Math.Min(135f, Size.Y * 0.51f) * (1f - eased * 0.38f);
        var avatar = "characters/" + PlayerAvatars.Normalize(AvatarId) + ".png";
        var bounds = SoftClayArt.VisibleBounds(avatar);
        // Scales the visible, trimmed region of the sprite to the target height, keeping its
        // aspect ratio.
        var spriteSize = bounds.Size * (characterHeight / bounds.Size.Y);
        // Nine full sine cycles over the journey give eighteen footfalls.
        var step = Mathf.Sin(Progress * Mathf.Pi * 18f);

        // Unit circle stretched to a flat ellipse under the feet as a ground shadow.
        DrawSetTransform(screenPosition, 0f, new Vector2(spriteSize.X * 0.30f, 3f));
        DrawCircle(Vector2.Zero, 1f, new Color(0.09f, 0.12f, 0.07f, 0.30f));
        // Bobs up to 2 px on each step and sways slightly; the shadow is drawn before this so it
        // stays planted.
        DrawSetTransform(screenPosition + new Vector2(0f, -Math.Abs(step) * 2f), step * 0.025f);
        var destination = new Rect2(-spriteSize.X / 2f, -spriteSize.Y, spriteSize.X, spriteSize.Y);
        DrawTextureRectRegion(SoftClayArt.Get(avatar), destination, bounds);
        // Resets the transform so the motes below draw in control space.
        DrawSetTransform(Vector2.Zero, 0f);

        for (var i = 0; i < 12; i++)
        {
            // Double modulo keeps x in [0, 1) even once the leftward drift makes the sum negative.
            var x = ((i * 0.173f + 0.07f - Progress * 0.04f) % 1f + 1f) % 1f;
            var y = 0.35f + (i * 0.127f % 0.5f) + Mathf.Sin(Progress * 3f + i) * 0.015f;
            DrawCircle(new Vector2(x * Size.X, y * Size.Y), 1.5f, new Color(1f, 0.87f, 0.52f, 0.25f));
        }
    }
}
