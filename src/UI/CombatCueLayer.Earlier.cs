/*
 * Draws one short combat cue as a transparent overlay, driven by a Progress value from 0 to 1 that
 * the caller sets. _Draw places everything relative to the image centers of the hero and actor
 * illustrations, converted into this layer's local space. A player-card cue shows a projectile for
 * some species in an early window, then a fading arc, plus a block icon when anything was blocked.
 * An enemy-effect cue pulses a ring and an effect icon and then stops. Every other cue shows a
 * damage or "Blocked" label that rises as it fades.
 */
using Godot;
using SealedGauntlet.Core;
using System.Linq;
namespace SealedGauntlet.UI;

/// <summary>
/// One coherent card-reaction moment. Godot draws only reusable geometry and text; avatars and effects
/// are committed PNGs, keeping procedural vector sprites out of the game surface.
/// </summary>
public partial class CombatCueLayer : Control
{
    public CombatCue Cue { get; set; }
    public Illustration? Hero { get; set; }
    public Illustration? Actor { get; set; }
    public EffectKind Effect { get; set; }
    public float Progress { get; set; }
    /// <summary>
    /// Ignoring the mouse lets clicks pass through the overlay to the controls beneath it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;
    /// <summary>
    /// Subtracting this layer's GlobalPosition turns the illustration's global image center into
    /// the local coordinates that the Draw calls expect.
    /// </summary>
    private Vector2 Center(Illustration art) => art.GlobalPosition + art.ImageRect.GetCenter() - GlobalPosition;
    // Godot's CanvasItem drawing pass is intentionally the whole presentation for these transient cues.
    public override void _Draw()
    {
        // Nothing is drawn until the hero exists and its image has a size. If the actor is
        // missing, the actor center falls back to the hero center.
        if (!IsInstanceValid(Hero) || Hero!.ImageRect.Size == Vector2.Zero) return;
        Vector2 heroCenter = Center(Hero), actorCenter = IsInstanceValid(Actor) ? Center(Actor!) : heroCenter;
        // Fade stays 0 until Progress reaches 0.38, then falls linearly from 1 to 0 at Progress 1.
        // For example, Progress 0.69 gives 1 - 0.31/0.62 = 0.5.
        float fade = Progress >= .38f ? Mathf.Max(0, 1 - (Progress - .38f) / .62f) : 0;
        Color gold = new(1f, .9f, .67f, fade);
        if (Cue.Kind == CombatCueKind.PlayerCard)
        {
            // A null Actor gives a null species, which matches no pattern, so physical is false.
            bool physical = Actor?.Species is "wisp" or "cultist" or "witch";
            if (Progress > .12f && Progress < .38f && physical)
            {
                // Maps the window 0.12 to 0.38 onto 0 to 1. For example, Progress 0.25 gives 0.5,
                // which puts the body halfway from actor to hero.
                float moveProgress = (Progress - .12f) / .26f;
                Vector2 bodyPosition = actorCenter.Lerp(heroCenter, moveProgress);
                DrawLine(bodyPosition + new Vector2(20, -3), bodyPosition, new Color(.8f, .88f, .55f, .75f), 4, true);
                DrawCircle(bodyPosition, 6, new Color(1f, .92f, .63f, 1));
            }
            if (fade > 0)
            {
                // The arc radius grows from 23 to 39 as fade drops from 1 to 0.
                DrawArc(heroCenter, 23 + (1 - fade) * 16, -.9f, 1.2f, 24, gold, 4, true);
                if (Cue.Blocked + Cue.Armored > 0)
                    DrawTextureRect(SoftClayArt.Get(SoftClayArt.EffectPath(EffectKind.Block)),
                        new Rect2(heroCenter + new Vector2(-20, -23), new Vector2(40, 44)), false,
                        new Color(.85f, 1f, 1f, fade));
            }
        }

        if (Cue.Kind == CombatCueKind.EnemyEffect)
        {
            // The sine envelope is 0 at Progress 0 and 1 and peaks at 0.5, so the ring and icon
            // swell and then vanish.
            float progress = Mathf.Sin(Progress * Mathf.Pi);
            DrawArc(actorCenter, 32 + progress * 10, 0, Mathf.Tau, 40, new Color(.85f, .96f, .65f, progress), 2, true);
            DrawTextureRect(SoftClayArt.Get(SoftClayArt.EffectPath(Effect)),
                new Rect2(actorCenter + new Vector2(-18, -35), new Vector2(36, 36)), false, new Color(1, 1, 1, progress));
            // Returning here keeps enemy-effect cues from drawing any damage text.
            return;
        }
        if (fade <= 0) return;
        // Damage-over-time numbers appear over the actor; all other cues appear over the hero.
        Vector2 textCenter = Cue.Kind == CombatCueKind.EnemyDamageOverTime ? actorCenter : heroCenter;
        string text = Cue.Damage > 0 ? $"−{Cue.Damage}" : "Blocked";
        // An offset of -90 with a width of 180 centers the label on textCenter. It rises 22 pixels
        // as fade reaches 0.
        Vector2 at = textCenter + new Vector2(-90, -30 - (1 - fade) * 22);
        Font font = ThemeDB.FallbackFont;
        DrawStringOutline(font, at, text, HorizontalAlignment.Center, 180, 23, 5, new Color(.12f, .18f, .14f, fade));
        DrawString(font, at, text, HorizontalAlignment.Center, 180, 23, gold);
        if (Cue.Thorns > 0)
            DrawString(font, actorCenter + new Vector2(-80, -30), $"−{Cue.Thorns} thorns", HorizontalAlignment.Center, 160, 16, gold);
    }
}
