/*
 * Draws a passing overlay of combat feedback over the hero and enemy illustrations: travelling
 * streaks, impact bursts, effect icons and floating result text, all timed by an externally set
 * Progress value between 0 and 1. _Draw chooses one path. When CardCues is set, it groups every
 * card result by target and draws them together. Otherwise it dispatches on Cue.Kind to Attack,
 * Status or a row of damage icons. Every path fades by EffectOpacity, and positions come from
 * illustration image centres converted to this control's local space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SealedGauntlet.UI;

public partial class CombatCueLayer : Control
{
    public const double BeatSeconds = 1.35;
    /// <summary>
    /// Progress fraction at which a streak reaches its target and impact visuals first appear;
    /// streaks travel between 0.06 and this value.
    /// </summary>
    public const float ImpactProgress = 0.22f;
    /// <summary>
    /// Impact visuals stay fully opaque from ImpactProgress up to this fraction, then fade out.
    /// </summary>
    public const float HoldUntil = 0.48f;

    public Core.CombatCue Cue { get; set; } = null!;
    public IReadOnlyList<Core.CombatCue>? CardCues { get; set; }
    public Vector2 CardOrigin { get; set; }
    public Illustration Hero { get; set; } = null!;
    public Illustration[] Actors { get; set; } = Array.Empty<Illustration>();
    public Core.EffectKind Effect { get; set; }
    public int EffectAmount { get; set; }
    public Core.School School { get; set; }
    public float Progress { get; set; }
    /// <summary>
    /// Zero before impact, one while held, then a smoothstep fade; for example Progress 0.74 gives
    /// (0.74-0.48)/0.52 = 0.5, which smoothsteps to opacity 0.5.
    /// </summary>
    public float EffectOpacity => Progress < ImpactProgress ? 0 : Progress <= HoldUntil ? 1 : 1 - Mathf.SmoothStep(0, 1, (Progress - HoldUntil) / (1 - HoldUntil));

    /// <summary>
    /// Ignoring the mouse keeps this overlay from taking input.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Converts to local space only by subtracting this control's global position, so it assumes no
    /// scaling or rotation between the two.
    /// </summary>
    Vector2 Center(Illustration art) => art.GlobalPosition + art.ImageRect.GetCenter() - GlobalPosition;
    /// <summary>
    /// Enemies are matched by node name plus index; returns null when no portrait has that name.
    /// </summary>
    Illustration? Actor(int index) => Actors.FirstOrDefault(a => a.Name == "EnemyPortrait_" + index);
    /// <summary>
    /// Compact number text in invariant culture, so 999 stays "999", 1500 becomes "1.5k" and 12345
    /// becomes "12.3k".
    /// </summary>
    static string Amount(int amount) => amount < 1000 ? amount.ToString() : amount < 1000000 ? (amount / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k" : (amount / 1000000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "m";
    /// <summary>
    /// Player hits use the current school colour; every other cue uses a fixed warm colour.
    /// </summary>
    Color Accent => Cue.Kind is Core.CombatCueKind.PlayerHit ? Illustration.SchoolColors[(int)School] : new Color("f2c281");

    void Feedback(Vector2 center, string text, Color color, float alpha, int fontSize = 32, float below = 64)
    {
        // Centres a 220-pixel text box on the point, clamped inside the control; as alpha falls
        // the text rises by up to 8 pixels.
        var pos = new Vector2(Mathf.Clamp(center.X, 110, Size.X - 110) - 110, Mathf.Clamp(center.Y + below - (1 - alpha) * 8, fontSize + 8, Size.Y - 12));
        var font = ThemeDB.FallbackFont;
        // The outline is drawn first so the coloured fill lands on top; both share the same alpha.
        DrawStringOutline(font, pos, text, HorizontalAlignment.Center, 220, fontSize, 6, new Color(.08f, .13f, .12f, alpha)); color.A = alpha; DrawString(font, pos, text, HorizontalAlignment.Center, 220, fontSize, color);
    }

    void Icon(Vector2 center, Core.EffectKind effect, float alpha, float size = 88)
    {
        // The icon grows over 0.13 of progress after impact; with size 88 the radius goes from
        // 37.4 to 44.
        float pop = Mathf.SmoothStep(0, 1, Math.Clamp((Progress - ImpactProgress) / .13f, 0, 1));
        float radius = size * (.85f + pop * .15f) / 2;
        Color rim = effect == Core.EffectKind.Block ? new Color(.6f, .88f, .98f, alpha * .8f) : new Color(.88f, .94f, .62f, alpha * .8f);
        DrawCircle(center, radius + 7, new Color(.09f, .2f, .18f, alpha * .25f));
        DrawArc(center, radius + 8, 0, MathF.PI * 2, 48, rim, 3, true);
        DrawTextureRect(SoftClayArt.Get(SoftClayArt.EffectPath(effect)), new Rect2(center - Vector2.One * radius, Vector2.One * radius * 2), false, new Color(1, 1, 1, alpha));
    }

    void Attack(Vector2 from, Vector2 to, int damage, int blocked, int armored = 0)
    {
        // Streak phase: at Progress 0.14 travel is 0.5, so the head sits halfway and the tail at
        // 0.28 of the path.
        if (Progress is > .06f and < ImpactProgress)
        {
            float travel = (Progress - .06f) / (ImpactProgress - .06f);
            var head = from.Lerp(to, travel);
            // The tail trails the head by 22% of the path and is clamped to the start point.
            var tail = from.Lerp(to, Math.Max(0, travel - .22f));
            var edge = Accent; edge.A = .45f;
            DrawLine(tail, head, edge, 16, true);
            edge.A = 1; DrawLine(tail, head, edge, 6, true);
            DrawCircle(head, 10, new Color(1, .95f, .75f));
        }
        // Before impact only the streak is drawn.
        float alpha = EffectOpacity; if (alpha <= 0) return;
        var c = Accent; c.A = alpha;
        // The burst radius widens from 38 to 52 over 0.18 of progress after impact.
        float wave = 38 + Mathf.SmoothStep(0, 1, Math.Clamp((Progress - ImpactProgress) / .18f, 0, 1)) * 14;
        for (int i = 0; i < 8; i++) { var dir = Vector2.FromAngle(i * MathF.PI * 2 / 8 + .2f); DrawLine(to + dir * wave, to + dir * (wave + 13), c, 3, true); }
        DrawArc(to, wave - 5, -1.2f, 1.25f, 28, c, 8, true);
        if (damage > 0) {
            DrawTextureRect(SoftClayArt.Get(SoftClayArt.EffectPath(Core.EffectKind.Damage)), new Rect2(to - new Vector2(32, 32), new Vector2(64, 64)), false, new Color(1, 1, 1, alpha * .9f));
            // The absorbed line uses a smaller font and a smaller offset, so it sits between the
            // target and the HP text.
            Feedback(to, "−" + Amount(damage) + " HP", new Color("ffe1af"), alpha); if (blocked + armored > 0) { DrawTextureRect(SoftClayArt.Get(SoftClayArt.EffectPath(Core.EffectKind.Block)), new Rect2(to + new Vector2(20, -18), new Vector2(48, 48)), false, new Color(1, 1, 1, alpha)); Feedback(to, Amount(blocked + armored) + " ABSORBED", new Color("b9e8f2"), alpha, 17, 30); }
        }
        else { Icon(to, Core.EffectKind.Block, alpha, 80); Feedback(to, blocked + armored > 0 ? "BLOCKED" : "NO DAMAGE", new Color("c0e9f3"), alpha, 28); }
    }

    void Status(Vector2 point)
    {
        float alpha = EffectOpacity; if (alpha <= 0) return;
        Icon(point, Effect, alpha);
        string name = EffectSymbol.NameOf(Effect).ToUpperInvariant();
        // A zero Heal reads "HEALTH FULL" and a zero Draw reads "NO DRAW"; every other case shows
        // "+amount NAME".
        string result = EffectAmount == 0 && Effect is Core.EffectKind.Heal ? "HEALTH FULL" : EffectAmount == 0 && Effect is Core.EffectKind.Draw ? "NO DRAW" : "+" + Amount(EffectAmount) + " " + name;
        Feedback(point, result, Effect is Core.EffectKind.Block ? new Color("c0e9f3") : new Color("dcf2b0"), alpha, 27);
    }

    void CardResults()
    {
        // Groups results by target index; a negative index means the hero (see the lookup below).
        var targets = new Dictionary<int, List<(Core.EffectKind effect, int damage, int blocked, int amount)>>();
        // A cue without Targets contributes one impact built from its own index, damage, blocked
        // and amount fields.
        foreach (var cue in CardCues!)
            foreach (var t in cue.Targets ?? [new Core.CombatImpact(cue.EnemyIndex, cue.Damage, cue.Blocked, cue.Amount)])
            {
                if (!targets.TryGetValue(t.EnemyIndex, out var rows)) targets[t.EnemyIndex] = rows = [];
                // The kind is stored through EffectSymbol.BaseKind, so the Damage, Block, Heal and
                // Draw checks below compare against its result.
                rows.Add((EffectSymbol.BaseKind(cue.Effect), t.Damage, t.Blocked, t.Amount));
            }
        foreach (var (index, rows) in targets)
        {
            // Targets whose portrait cannot be found are skipped.
            var art = index < 0 ? Hero : Actor(index); if (art is null) continue;
            var center = Center(art);
            bool hit = rows.Any(r => r.effect == Core.EffectKind.Damage);
            // Accent colour priority: any damage uses the school colour, then any block, then the
            // green default.
            var accent = hit ? Illustration.SchoolColors[(int)School] : rows.Any(r => r.effect == Core.EffectKind.Block) ? new Color("9fdce9") : new Color("badb92");
            if (Progress is > .06f and < ImpactProgress)
            {
                float travel = (Progress - .06f) / (ImpactProgress - .06f);
                var head = CardOrigin.Lerp(center, travel);
                // Card streaks trail a longer tail, 0.28 of the path, than attack streaks.
                var tail = CardOrigin.Lerp(center, Math.Max(0, travel - .28f));
                var edge = accent; edge.A = .38f;
                DrawLine(tail, head, edge, 12, true);
                DrawLine(tail, head, accent, 4, true);
                DrawCircle(head, 6, new Color(1, .96f, .78f));
            }
            float alpha = EffectOpacity; if (alpha <= 0) continue;
            // A faint track stays drawn from the card to each target while the effect is visible.
            var track = accent; track.A = alpha * .16f; DrawLine(CardOrigin, center, track, 2, true);
            if (hit)
            {
                var ring = accent; ring.A = alpha;
                DrawArc(center, 39, -1.15f, 1.1f, 28, ring, 7, true);
                for (int i = 0; i < 6; i++) { var d = Vector2.FromAngle(i * MathF.PI * 2 / 6); DrawLine(center + d * 44, center + d * 56, ring, 2, true); }
            }
            else
            {
                // When no Block row exists, FirstOrDefault returns a default tuple that fails the
                // Block check, so the first row's effect is shown instead.
                var result = rows.FirstOrDefault(r => r.effect == Core.EffectKind.Block);
                Icon(center, result.effect == Core.EffectKind.Block ? Core.EffectKind.Block : rows[0].effect, alpha * .82f, 64);
            }
            // Each further label lowers the offset by 25 (64, 39, 14...), stacking the labels
            // upward.
            int stack = 0;
            foreach (var row in rows)
            {
                string label = row.effect == Core.EffectKind.Damage ? (row.damage > 0 ? "−" + Amount(row.damage) + " HP" : "BLOCKED") : row.amount == 0 && row.effect == Core.EffectKind.Heal ? "HEALTH FULL" : row.amount == 0 && row.effect == Core.EffectKind.Draw ? "NO DRAW" : "+" + Amount(row.amount) + " " + EffectSymbol.NameOf(row.effect).ToUpperInvariant();
                Feedback(center, label, row.effect == Core.EffectKind.Damage ? new Color("ffe1af") : new Color("c2e9dc"), alpha, rows.Count == 1 ? 30 : 23, 64 - stack++ * 25);
                // The absorbed note appears only for a single row, so it never collides with
                // stacked labels.
                if (row.effect == Core.EffectKind.Damage && row.blocked > 0 && rows.Count == 1) Feedback(center, Amount(row.blocked) + " ABSORBED", new Color("b9e8f2"), alpha, 17, 34);
            }
        }
    }

    public override void _Draw()
    {
        // Nothing is drawn until the hero exists and has a laid-out image rect.
        if (!GodotObject.IsInstanceValid(Hero) || Hero.ImageRect.Size == Vector2.Zero) return;
        // Card cues take precedence, and Cue is not read on this path.
        if (CardCues is not null) { CardResults(); return; }
        var heroCenter = Center(Hero);
        if (Cue.Kind is Core.CombatCueKind.PlayerHit)
        {
            // Without Targets, a player hit strikes the single enemy named by the cue.
            foreach (var hit in Cue.Targets ?? [new Core.CombatImpact(Cue.EnemyIndex, Cue.Damage, Cue.Blocked)])
                if (Actor(hit.EnemyIndex) is { } target) Attack(heroCenter, Center(target), hit.Damage, hit.Blocked);
            return;
        }
        if (Cue.Kind is Core.CombatCueKind.EnemyAttack && Actor(Cue.EnemyIndex) is { } enemy)
        {
            Attack(Center(enemy), heroCenter, Cue.Damage, Cue.Blocked, Cue.Armored);
            // Thorns damage is reported on the attacking enemy.
            if (Cue.Thorns > 0 && EffectOpacity > 0) Feedback(Center(enemy), "−" + Amount(Cue.Thorns) + " THORNS", new Color("dcf2b0"), EffectOpacity, 22);
            return;
        }
        if (Cue.Kind is Core.CombatCueKind.PlayerEffect)
        {
            // With targets, a status is drawn on each found enemy; otherwise a non-negative index
            // selects that enemy and anything else falls back to the hero.
            if (Cue.Targets is not null)
            {
                foreach (var target in Cue.Targets)
                    if (Actor(target.EnemyIndex) is { } art) Status(Center(art));
            }
            else Status(Cue.EnemyIndex >= 0 && Actor(Cue.EnemyIndex) is { } actor ? Center(actor) : heroCenter);
        }
        else if (Cue.Kind is Core.CombatCueKind.EnemyEffect && Actor(Cue.EnemyIndex) is { } status)
            Status(Cue.Label.StartsWith("Poison") ? heroCenter : Center(status));
        else if (EffectOpacity > 0)
        {
            // Reached by any other kind, including EnemyEffect whose actor is missing; icons
            // centre on the source only for EnemyDamageOverTime, otherwise on the hero.
            var attackCenter = Cue.Kind is Core.CombatCueKind.EnemyDamageOverTime && Actor(Cue.EnemyIndex) is { } source ? Center(source) : heroCenter;
            var effects = Cue.DamageEffects ?? new[] { Effect };
            // Icons are spaced 72 pixels apart around the centre, so three effects sit at offsets
            // -72, 0 and 72.
            for (int i = 0; i < effects.Count; i++) Icon(attackCenter + new Vector2((i - (effects.Count - 1) / 2f) * 72, 0), effects[i], EffectOpacity, 64);
            Feedback(attackCenter, "−" + Amount(Cue.Damage) + " HP", new Color("dcf2b0"), EffectOpacity);
        }
    }
}
