/*
 * Draws one picture chosen by Kind. Scene backdrops and card art are cover-cropped to fill the
 * control, while actors, the seal and school icons are scaled to fit inside padding. _Ready loads
 * the texture and its source region once, and the AvatarId setter reloads them for a ready hero.
 * _Process advances a clock for living actors so _Draw can add a slight breathing squash. _Draw
 * also publishes ImageRect and SceneSourceRect for other code to read.
 */
using Godot;
using System;
using SealedGauntlet.Core;
namespace SealedGauntlet.UI;
public partial class Illustration : Control
{
    public static readonly Color[] SchoolColors = [new("e6ad72"), new("82bfbb"), new("ed956e"), new("b1c67d"), new("b2a1e2"), new("dfc874")];
    /// <summary>
    /// Fraction of the arena image height where the walkable path sits; _Draw lines this row up
    /// with the ground anchor.
    /// </summary>
    public const float ArenaPathHeight = .75f;
    const float ActorPadding = 8f;
    public string Kind { get; set; } = "camp";
    public string Species { get; set; } = "slime";
    string avatarId = "hero";
    public static bool ReducedMotion { get; set; }
    public string AvatarId
    {
        get => avatarId;
        set
        {
            value = PlayerAvatars.Normalize(value);
            // Compares the normalized id, so aliases of the current avatar cause no reload.
            if (avatarId == value) return;
            avatarId = value;
            // Before the node is ready, _Ready loads the texture itself, so only a ready hero
            // reloads here.
            if (Kind != "hero" || !IsNodeReady()) return;
            texture = SoftClayArt.Get(AssetPath);
            sourceRect = FitVisibleBounds ? SoftClayArt.VisibleBounds(AssetPath) : new Rect2(Vector2.Zero, texture.GetSize());
            QueueRedraw();
        }
    }
    public string CardId { get; set; } = "";
    public School School { get; set; }
    public bool Selected { get; set; }
    public bool Hovered { get; set; }
    public bool FitVisibleBounds { get; set; }
    public bool Fallen { get; set; }
    public int ForestFloor { get; set; } = 1;
    public float ActionOffset { get; set; }
    public float HitFlash { get; set; }
    public Vector2 MaximumImageSize { get; set; }
    public Rect2 ImageRect { get; private set; }
    public Control GroundAnchor { get; set; }
    public Rect2 SceneSourceRect { get; private set; }
    double time; Texture2D texture; Rect2 sourceRect; StyleBoxFlat targetFrame;
    /// <summary>
    /// A card with a CardId uses its own art; otherwise cards and schools share the school icon,
    /// and any other Kind throws.
    /// </summary>
    public string AssetPath => Kind switch
    {
        "camp" or "arena" => $"scenes/{Kind}.png",
        "hero" => $"characters/{PlayerAvatars.Normalize(AvatarId)}.png",
        "enemy" => $"characters/{Species}.png",
        "seal" => "emblems/seal.png",
        "card" when CardId.Length > 0 => $"cards/{CardId}.png",
        "card" or "school" => SoftClayArt.SchoolIcon(School),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, "Unknown illustration")
    };
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; TextureFilter = TextureFilterEnum.Nearest;
        texture = SoftClayArt.Get(AssetPath);
        sourceRect = FitVisibleBounds ? SoftClayArt.VisibleBounds(AssetPath) : new Rect2(Vector2.Zero, texture.GetSize());
        if (Kind == "enemy" && FitVisibleBounds)
            targetFrame = new() { BgColor = Colors.Transparent, BorderColor = new Color("dfbc7c"), BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10 };
    }
    public override void _Process(double delta)
    {
        // Only living, animated actors advance the clock and redraw every frame.
        if ((Kind is "enemy" or "hero") && !Fallen && !ReducedMotion) { time += delta; QueueRedraw(); }
    }
    public override void _Draw()
    {
        // Skips drawing until _Ready has loaded a texture and the control has a nonzero size.
        if (texture is null || Size.X <= 0 || Size.Y <= 0) return;
        if (Kind is "camp" or "arena" || (Kind == "card" && CardId.Length > 0))
        {
            var image = texture.GetSize();
            // Cover scale: a 400x200 control over an 800x800 image gives max(0.5, 0.25) = 0.5,
            // cropping a centered 800x400 region at (0, 200).
            var scale = Math.Max(Size.X / image.X, Size.Y / image.Y);
            float sceneGroundY = 0;
            if (Kind == "arena" && GroundAnchor is not null)
            {
                sceneGroundY = GroundAnchor.GlobalPosition.Y + GroundAnchor.Size.Y - 8f - GlobalPosition.Y;
                // Raises the scale until the 75% above the path covers the space above the ground
                // and the 25% below covers the rest.
                scale = Math.Max(scale, Math.Max(sceneGroundY / (image.Y * ArenaPathHeight), (Size.Y - sceneGroundY) / (image.Y * (1 - ArenaPathHeight))));
            }
            var fittedCrop = Size / scale;
            var crop = (image - fittedCrop) / 2;
            if (Kind == "arena" && GroundAnchor is not null)
                crop.Y = image.Y * ArenaPathHeight - sceneGroundY / scale;
            SceneSourceRect = new(crop, fittedCrop);
            DrawTextureRectRegion(texture, new(Vector2.Zero, Size), SceneSourceRect, Kind == "arena" ? ForestJourney.DepthTint(ForestFloor) : Colors.White);
            return;
        }
        var actor = Kind is "hero" or "enemy";
        var padding = FitVisibleBounds ? ActorPadding : actor ? 4 : 0;
        // Clamps to at least one pixel so heavy padding cannot give a zero or negative size.
        var available = (Size - Vector2.One * padding * 2).Max(Vector2.One);
        // A zero MaximumImageSize means no cap.
        if (MaximumImageSize != Vector2.Zero) available = available.Min(MaximumImageSize);
        var source = sourceRect.Size;
        // Fit scale: source 100x200 in 84x84 gives min(0.84, 0.42), drawing 42x84.
        var drawSize = source * Math.Min(available.X / source.X, available.Y / source.Y);
        // Sine keeps the factor between 0.994 and 1, a squash of at most 0.6%.
        if (actor && !Fallen && !ReducedMotion) drawSize.Y *= 1 - ((float)Math.Sin(time * 2.2) + 1) * .003f;
        var position = new Vector2((Size.X - drawSize.X) / 2, actor ? Size.Y - drawSize.Y - padding : (Size.Y - drawSize.Y) / 2);
        if (actor) position.X += ActionOffset;
        if (actor)
        {
            var contact = position + new Vector2(drawSize.X / 2, drawSize.Y - 1);
            // Squashes circles into a flat ellipse under the feet; three stacked translucent
            // layers darken toward the center.
            DrawSetTransform(contact, 0, new(drawSize.X * .32f, Math.Max(2, drawSize.Y * .028f)));
            for (int i = 3; i >= 1; i--) DrawCircle(Vector2.Zero, i / 2f, new(.12f, .09f, .04f, Fallen ? .04f : .09f));
            // Resets the transform so the texture below is drawn unscaled.
            DrawSetTransform(Vector2.Zero);
        }
        var rect = new Rect2(position, drawSize);
        ImageRect = rect;
        // targetFrame exists only for enemies fitted to visible bounds.
        if (targetFrame is not null && !Fallen && (Selected || Hovered)) DrawStyleBox(targetFrame, rect.Grow(5));
        // HitFlash 0 leaves the colours unchanged and 1 gives a full orange tint; fallen actors
        // draw faded.
        DrawTextureRectRegion(texture, rect, sourceRect, Fallen ? new(.55f, .6f, .57f, .35f) : Colors.White.Lerp(new(1f, .54f, .35f), HitFlash));
    }
}
