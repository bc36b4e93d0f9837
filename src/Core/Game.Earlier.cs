/*
 * Runs a sealed-deck card gauntlet on top of a Profile. Between runs, camp actions spend acorns on
 * card copies, card ranks and training, and edit the deck; each returns an error string, or null
 * on success. StartRun copies the deck and card levels into a RunState, and BeginFight sets up
 * each encounter. In combat, Play pays energy and resolves effects through ResolveEffect. EndTurn
 * then ticks enemy poison and burn, carries out each enemy's intent, applies player poison and
 * fatigue, and settles defeat, victory or the next turn. All shuffles and enemy picks draw on one
 * xorshift state kept in RunState, so a seed replays them given the same actions.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace SealedGauntlet.Core;

public sealed class Game
{
    /// <summary>
    /// Predicts what playing a hand card would do, without touching Run. It returns per-effect
    /// detail lines, a condensed event list and a target note, or null when Play would reject the
    /// hand index or target. Insufficient energy is not rejected here; the note reports it instead.
    /// </summary>
    public CardPreview? PreviewCard(int handIndex, int targetIndex = 0)
    {
        var before = Run;
        if (before is null || before.Phase != RunPhase.Combat ||
            handIndex < 0 || handIndex >= before.Hand.Count) return null;
        var card = Catalog.ById[before.Hand[handIndex]];
        // Same target rule as Play: a targeted card needs an index of a living enemy.
        if (card.NeedsTarget && (targetIndex < 0 || targetIndex >= before.Enemies.Count ||
            !before.Enemies[targetIndex].Alive)) return null;
        // The effects run through a second Game whose Run is working. ResolveEffect, Draw and
        // GetIntent therefore act on working, and each line compares it with a snapshot taken just
        // before that effect.
        var working = before.CopyForPreview();
        var preview = new Game(new Profile { Run = working });
        var target = card.NeedsTarget ? working.Enemies[targetIndex] : null;
        // Mirrors Play's order: the card leaves the hand and its cost is paid before any effect
        // resolves. A Draw effect therefore sees the hand without this card, and the energy line
        // reports the post-cost value.
        working.Hand.RemoveAt(handIndex); working.Energy -= card.Energy;
        var lines = new System.Collections.Generic.List<CardPreviewLine>();
        var events = new System.Collections.Generic.List<CardPreviewLine>();
        foreach (var effect in card.Effects)
        {
            // Marks where this effect's lines start, so its single-target and self lines can be
            // copied into events afterwards.
            var eventStart = lines.Count;
            // A per-effect snapshot lets a later effect of the same card be compared against the
            // result of earlier ones. For example, a second hit is measured against the block left
            // by the first.
            var stateBeforeEffect = working.CopyForPreview();
            var amount = effect.At(working.Level(card.Id));
            preview.ResolveEffect(effect.Kind, amount, target);
            var isAllEnemyEffect = effect.Kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn;
            var hasEnemyDetail = isAllEnemyEffect ||
                effect.Kind is EffectKind.Damage or EffectKind.Poison or EffectKind.Burn or
                EffectKind.Weak or EffectKind.Vulnerable;
            if (hasEnemyDetail)
            {
                // All-enemy effects list only enemies alive before this effect. Single-target
                // effects list the chosen index even if an earlier effect of this card killed it.
                var targetIds = isAllEnemyEffect
                    ? Enumerable.Range(0, working.Enemies.Count).Where(i => stateBeforeEffect.Enemies[i].Alive)
                    : new[] { targetIndex };
                foreach (var id in targetIds)
                {
                    var old = stateBeforeEffect.Enemies[id];
                    var enemy = working.Enemies[id];
                    var prefix = isAllEnemyEffect ? $"{id + 1}: " : "";
                    var label = $"Enemy {id + 1} · {old.Name}. ";
                    // Only reachable for single-target effects, when a preceding effect of the
                    // same card reduced the target to 0 health.
                    if (!old.Alive)
                    {
                        lines.Add(new CardPreviewLine(effect.Kind, "—", "No further effect", "Target defeated", label + "The preceding hit defeated this target."));
                    }
                    else if (effect.Kind is EffectKind.Damage or EffectKind.AllDamage)
                    {
                        // Recomputes the pre-block hit from the snapshot's Strength and
                        // Vulnerable. For example, base 6 plus 2 Strength on a Vulnerable enemy
                        // gives 8*3/2 = 12, and the trailing bonus value is 12 - 6 = 6.
                        var hp = DirectDamage(amount + stateBeforeEffect.Strength, old);
                        // Block the enemy lost to this hit. The third text only shows HP lost when
                        // some of the hit was blocked or it was lethal.
                        var blocked = old.Block - enemy.Block;
                        var damageBreakdown = $"Base {amount}" + (stateBeforeEffect.Strength == 0 ? "" : $" + {stateBeforeEffect.Strength} Strength") + (old.Vulnerable > 0 ? ", then ×1.5 Vulnerable (rounded down)" : "");
                        lines.Add(new CardPreviewLine(effect.Kind, $"{hp}", $"{prefix}{hp} damage", (blocked > 0 || !enemy.Alive ? $"{old.Health - enemy.Health} HP lost" + (blocked > 0 ? $" · {blocked} blocked" : "") + (!enemy.Alive ? " · lethal" : "") : ""), label + damageBreakdown + $" = {hp}. Health {old.Health} → {enemy.Health}; block {old.Block} → {enemy.Block}.", hp - amount));
                    }
                    else if (effect.Kind is EffectKind.Poison or EffectKind.AllPoison)
                        lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"{prefix}+{amount} poison → {enemy.Poison}", $"{enemy.Poison} damage at turn end", label + "Bypasses block, then loses 1 stack." + (enemy.Burn > 0 ? $" With burn: {enemy.Poison + enemy.Burn} total damage before this enemy acts." : "")));
                    else if (effect.Kind is EffectKind.Burn or EffectKind.AllBurn)
                        lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"{prefix}+{amount} burn → {enemy.Burn}", $"{enemy.Burn} damage at turn end", label + "Bypasses block, then loses 2 stacks." + (enemy.Poison > 0 ? $" With poison: {enemy.Poison + enemy.Burn} total damage before this enemy acts." : "")));
                    else if (effect.Kind == EffectKind.Weak)
                    {
                        // Both intents come from the same GetIntent that EndTurn uses, so the
                        // before/after attack reflects Weak's 3/4 scaling. The final value is 1
                        // only when the attack actually drops.
                        var oldIntent = preview.GetIntent(old); var newIntent = preview.GetIntent(enemy);
                        var intentText = oldIntent.Damage > 0
                            ? $"Attack {oldIntent.Damage} → {newIntent.Damage}{(newIntent.Hits > 1 ? $" ×{newIntent.Hits}" : "")}"
                            : oldIntent.Block > 0 ? $"Intent block {oldIntent.Block} → {newIntent.Block}" : "";
                        lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"+{amount} Weak → {enemy.Weak} turn{(enemy.Weak == 1 ? "" : "s")}", intentText, label + $"Current intent: {newIntent.Label}. Weak reduces attacks while active; extra turns extend its duration. Loses 1 turn after this enemy acts.", newIntent.Damage < oldIntent.Damage ? 1 : 0));
                    }
                    else if (effect.Kind == EffectKind.Vulnerable)
                        lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"+{amount} Vulnerable → {enemy.Vulnerable} turn{(enemy.Vulnerable == 1 ? "" : "s")}", "Direct hits ×1.5", label + "Subsequent direct hits deal ×1.5 damage (rounded down). Extra turns extend its duration; earlier hits on this card are unchanged. Loses 1 turn after this enemy acts."));
                }
                // All-enemy effects add one summary event instead of their per-enemy lines. Damage
                // shows the spread of pre-block hits; poison and burn show each enemy's resulting
                // stack total.
                if (isAllEnemyEffect)
                {
                    var affected = Enumerable.Range(0, working.Enemies.Count).Where(i => stateBeforeEffect.Enemies[i].Alive).ToArray();
                    if (affected.Length > 0)
                    {
                        var all = effect.Kind == EffectKind.AllDamage;
                        // Example: 5 base damage hitting one normal and one Vulnerable enemy gives
                        // values 5 and 7, so the range reads "5–7" and the event's bonus is 7 - 5
                        // = 2.
                        var values = affected.Select(i => all ? DirectDamage(amount + stateBeforeEffect.Strength, stateBeforeEffect.Enemies[i]) : effect.Kind == EffectKind.AllPoison ? working.Enemies[i].Poison : working.Enemies[i].Burn).ToArray();
                        var min = values.Min(); var max = values.Max();
                        var range = min != max ? $"{min}–{max}" : $"{min}";
                        var result = all ? range + " damage to ALL" : $"+{amount} {(effect.Kind == EffectKind.AllPoison ? "poison" : "burn")} to ALL";
                        var details = string.Join(" · ", affected.Select((i, j) => all
                            ? $"{i + 1}: {(stateBeforeEffect.Enemies[i].Health > working.Enemies[i].Health ? "−" : "")}{stateBeforeEffect.Enemies[i].Health - working.Enemies[i].Health} HP{(stateBeforeEffect.Enemies[i].Block > working.Enemies[i].Block ? $" ({stateBeforeEffect.Enemies[i].Block - working.Enemies[i].Block} blocked)" : "")}"
                            : $"{i + 1}: {values[j]} damage"));
                        if (!all) details = "Turn end · " + details;
                        events.Add(new CardPreviewLine(effect.Kind, all ? range : $"+{amount}", result, details, "", all ? max - amount : 0));
                    }
                }
                else events.AddRange(lines.Skip(eventStart));
                // Skips the switch below, which handles only self effects.
                continue;
            }
            switch (effect.Kind)
            {
                case EffectKind.Block:
                    lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"+{amount} block → {working.Block}", "", $"Block {stateBeforeEffect.Block} → {working.Block}." + (working.Stats.Armor > 0 ? $" Your {working.Stats.Armor} armor reduces each incoming hit before block." : "")));
                    break;
                case EffectKind.Strength:
                    lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"+{amount} Strength → {working.Strength}", $"Direct hits +{working.Strength} damage", "Lasts this fight. Adds damage to each subsequent direct card hit."));
                    break;
                case EffectKind.Thorns:
                    lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"+{amount} thorns → {working.Thorns}", $"Returns {working.Thorns} damage per hit", "Lasts this fight. Bypasses enemy block, even when you block the attack."));
                    break;
                case EffectKind.Heal:
                    // Healing actually gained after the max-health cap. For example, at 40/44 with
                    // base 6 only 4 is restored, and the bonus value is 4 - 6 = -2.
                    var healed = working.Health - stateBeforeEffect.Health;
                    lines.Add(new CardPreviewLine(effect.Kind, $"+{healed}", $"Restore {healed} health", $"{stateBeforeEffect.Health} → {working.Health} HP", $"Base healing {amount}; capped by your {working.Stats.MaxHealth} maximum health.", healed - amount));
                    break;
                case EffectKind.Draw:
                    // Cards actually drawn can be fewer than the base amount when the hand hits 12
                    // or both draw and discard piles run out.
                    var cards = working.Hand.Count - stateBeforeEffect.Hand.Count;
                    lines.Add(new CardPreviewLine(effect.Kind, $"+{cards}", $"Draw {cards} card{(cards == 1 ? "" : "s")}", "", $"Base draw {amount}. After playing this card: {working.Hand.Count}/12 hand slots used; {stateBeforeEffect.DrawPile.Count + stateBeforeEffect.Discard.Count} cards available to draw. The played card cannot draw itself.", cards - amount));
                    break;
                case EffectKind.Energy:
                    lines.Add(new CardPreviewLine(effect.Kind, $"+{amount}", $"+{amount} energy → {working.Energy}", "", $"Energy after paying this card's {card.Energy} cost and resolving preceding effects: {stateBeforeEffect.Energy} → {working.Energy}."));
                    break;
            }
            // Self effects contribute their detail lines unchanged as events.
            events.AddRange(lines.Skip(eventStart));
        }
        // The note names the chosen target for targeted cards. Otherwise it says whether any
        // effect hits all enemies.
        var target_ = !card.NeedsTarget ? (card.Effects.Any(e => e.Kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn) ? "All enemies · numbered in arena order" : "On play") : $"Target {targetIndex + 1} · {before.Enemies[targetIndex].Name}";
        var note = card.Energy > before.Energy ? $"Needs {card.Energy} energy · {target_}" : target_;
        return new CardPreview(note, lines, events, card.Exhaust);
    }

    public Profile Profile { get; }
    public RunState Run => Profile.Run!;

    /// <summary>
    /// Edition.Validate runs before anything else reads the profile. A run left in Defeat with
    /// health above 0 is moved to ReturnedToCamp instead.
    /// </summary>
    public Game(Profile profile)
    {
        Edition.Validate(profile);
        Profile = profile;
        var active = Run;
        if (active is not null && active.Phase == RunPhase.Defeat && active.Health > 0)
            Run!.Phase = RunPhase.ReturnedToCamp;
    }

    /// <summary>
    /// Base deck capacity of 12 cards plus one per "capacity" training rank.
    /// </summary>
    public int Capacity => 12 + Profile.Rank("capacity");
    public const decimal MaximumCost = 1_000_000_000_000_000_000_000_000_000m;
    /// <summary>
    /// Cost is basis * factor^level with the level clamped to 10000, rounded up. For example, basis
    /// 30, factor 1.75, level 2 gives 91.875, so the cost is 92. Results at or beyond MaximumCost,
    /// or infinite, return MaximumCost, which also keeps the decimal conversion in range.
    /// </summary>
    public static decimal GrowingCost(int basis, double factor, int level)
    {
        var raw = basis * Math.Pow(factor, Math.Min(level, 10000));
        return raw < (double)MaximumCost && !double.IsInfinity(raw) ? (decimal)Math.Ceiling(raw) : MaximumCost;
    }

    /// <summary>
    /// Each owned copy quadruples the price of the next one.
    /// </summary>
    public decimal CopyCost(string id) => GrowingCost(Catalog.ById[id].Price, 4, Profile.Owned.GetValueOrDefault(id));
    public static decimal CardRankCost(Card card, int rank) => GrowingCost(card.EmpowerCost, 1.8, rank);
    public decimal UpgradeCost(string id) => CardRankCost(Catalog.ById[id], Profile.CardLevel(id));
    public decimal TrainingCost(TrainingOption option) => GrowingCost(option.BaseCost, option.CostGrowth, Profile.Rank(option.Id));

    /// <summary>
    /// The Ids here are what Train matches against and what Profile.Rank and Capacity look up.
    /// </summary>
    public static readonly TrainingOption[] Upgrades =
    [
        new("health", "Health", "+6 starting and maximum health", 30, 1.75, 1000000),
        new("recovery", "Victory recovery", "+1 health restored after each victory", 40, 1.85, 1000000),
        new("armor", "Armor", "+1 damage reduction per enemy hit (maximum 8)", 95, 2.6, 8),
        new("energy", "Energy per turn", "+1 energy every turn (maximum 6)", 160, 4.5, 3),
        new("hand", "Cards drawn per turn", "+1 card drawn each turn (maximum 9)", 100, 3.2, 4),
        new("capacity", "Deck capacity", "+1 maximum deck size (up to 24 cards; minimum 12)", 55, 1.85, 12),
        new("opening", "Opening block", "+3 block at the beginning of each fight", 35, 1.75, 1000000)
    ];

    /// <summary>
    /// Order matters: BeginFight only picks from the first 2 + floor entries, so later types appear
    /// on later floors.
    /// </summary>
    private static readonly (string Species, string Name, int Health, int Attack)[] EnemyTypes =
    [
        ("slime", "Dewdrop Slime", 23, 6),
        ("mushroom", "Nettlecap", 25, 6),
        ("boar", "Bramble Boar", 32, 8),
        ("wisp", "Wayward Wisp", 22, 7),
        ("bandit", "Acorn Bandit", 29, 8),
        ("cultist", "Moon Acolyte", 27, 7)
    ];

    /// <summary>
    /// Checks run in a fixed order: in-run lock, unknown id, cost, then the copy limit. Acorns and
    /// the owned count change only when every check passes.
    /// </summary>
    public string? BuyCard(string id)
    {
        if (Profile.InRun) return "Return to camp before making purchases.";
        if (!Catalog.ById.ContainsKey(id)) return "Unknown card.";
        var cost = CopyCost(id);
        if (Profile.Acorns < cost) return "You need more acorns for this copy.";
        if (Profile.Owned.GetValueOrDefault(id) >= 1000000) return "Collection limit reached.";
        Profile.Acorns -= cost; Profile.Owned[id] = Profile.Owned.GetValueOrDefault(id) + 1;
        return null;
    }

    /// <summary>
    /// Only owned cards can be ranked up. Ranks are stored in CardLevels and copied into the run at
    /// StartRun.
    /// </summary>
    public string? UpgradeCard(string id)
    {
        if (Profile.InRun) return "Card levels are sealed until you return to camp.";
        if (!Catalog.ById.ContainsKey(id) || Profile.Owned.GetValueOrDefault(id) < 1) return "Purchase this card first.";
        var cost = UpgradeCost(id);
        if (Profile.Acorns < cost) return "You need more acorns to empower this card.";
        if (Profile.CardLevel(id) >= Edition.MaxCardRank) return "Maximum card rank reached.";
        Profile.Acorns -= cost; Profile.CardLevels[id] = Profile.CardLevel(id) + 1;
        return null;
    }

    /// <summary>
    /// Rank limit comes from Edition.TrainingLimit, and the cost grows with the current rank.
    /// </summary>
    public string? Train(string id)
    {
        if (Profile.InRun) return "Training is available between runs.";
        var option = Upgrades.FirstOrDefault(u => u.Id == id);
        if (option is null) return "Unknown training.";
        if (Profile.Rank(id) >= Edition.TrainingLimit(option)) return "Maximum training rank reached.";
        var cost = TrainingCost(option);
        if (Profile.Acorns < cost) return "You need more acorns for this training.";
        Profile.Acorns -= cost; Profile.Training[id] = Profile.Rank(id) + 1;
        return null;
    }

    public string? AddToDeck(string id)
    {
        if (Profile.InRun) return "Your deck is sealed for this run.";
        if (!Catalog.ById.ContainsKey(id)) return "Unknown card.";
        if (Profile.Deck.Count >= Capacity) return "Your deck is full. Remove a card first.";
        // A deck may hold at most as many copies of an id as the profile owns.
        if (Profile.Deck.Count(x => x == id) >= Profile.Owned.GetValueOrDefault(id)) return "All owned copies are already in your deck.";
        Profile.Deck.Add(id);
        return null;
    }

    public string? RemoveFromDeck(string id)
    {
        if (Profile.InRun) return "Your deck is sealed for this run.";
        return Profile.Deck.Remove(id) ? null : "This card isn't in your deck.";
    }

    public string? SetBossSkip(bool enabled)
    {
        if (Profile.InRun) return "Choose your route at camp before starting a run.";
        // Enabling needs FullHealthCheckpoint above 1, which BeginFight raises when a fight starts
        // at full health; disabling is always allowed.
        if (enabled && Profile.FullHealthCheckpoint <= 1) return "Begin a higher encounter at full health to unlock Boss Skip.";
        Profile.BossSkipEnabled = enabled;
        return null;
    }

    public string? StartRun(uint seed = 0)
    {
        if (Profile.InRun) return "A gauntlet is already in progress.";
        // StartRun revalidates size, ids and owned copies, because the deck could be out of bounds
        // if capacity or ownership changed.
        if (Profile.Deck.Count < 12 || Profile.Deck.Count > Capacity)
            return $"Choose 12–{Capacity} cards before sealing your deck.";
        if (Profile.Deck.GroupBy(x => x).Any(g => !Catalog.ById.ContainsKey(g.Key) || g.Count() > Profile.Owned.GetValueOrDefault(g.Key)))
            return "Your deck contains copies you don't own.";
        var stats = PlayerStats.From(Profile);
        // Boss Skip starts the run at the checkpoint floor, capped at 5, instead of floor 1.
        var checkpoint = Profile.BossSkipEnabled && Profile.FullHealthCheckpoint > 1 ? Profile.FullHealthCheckpoint : 0;
        // A seed of 0 asks for a random nonzero seed, and a nonzero state is what keeps the
        // xorshift generator from sticking at zero.
        Profile.Run = new RunState
        {
            RandomState = seed == 0 ? (uint)Random.Shared.Next(1, int.MaxValue) : seed,
            SealedDeck = [.. Profile.Deck],
            SealedLevels = new(Profile.CardLevels),
            Stats = stats,
            Health = stats.MaxHealth,
            BossSkipCheckpoint = checkpoint,
            Floor = checkpoint > 0 ? Math.Min(5, checkpoint) : 1
        };
        // Runs is counted before BeginFight, which sets up the first encounter.
        Profile.Runs++; BeginFight();
        return null;
    }

    /// <summary>
    /// 32-bit xorshift with shifts 13, 17 and 5. The state is saved on the run after each call, and
    /// a zero result is replaced with 1 so the sequence never stalls.
    /// </summary>
    private uint Next() { var r = Run; var x = r.RandomState; x ^= x << 13; x ^= x >> 17; x ^= x << 5; r.RandomState = x == 0 ? 1u : x; return r.RandomState; }
    /// <summary>
    /// Fisher–Yates from the end: each position i swaps with a generated index in 0..i.
    /// </summary>
    private void Shuffle(List<string> cards)
    {
        for (var i = cards.Count - 1; i > 0; i--)
        {
            var j = (int)(Next() % (uint)(i + 1));
            (cards[i], cards[j]) = (cards[j], cards[i]);
        }
    }
    /// <summary>
    /// Keeps only the newest 18 log lines.
    /// </summary>
    private void Log(string line) { Run.Log.Add(line); if (Run.Log.Count > 18) Run.Log.RemoveAt(0); }
    /// <summary>
    /// Rounds a scaled stat up and caps it at one billion. For example, Scale(23, 1.1015) =
    /// ceil(25.3345) = 26.
    /// </summary>
    private static int Scale(int value, double factor) => (int)Math.Min(1_000_000_000, Math.Ceiling(value * factor));

    private void BeginFight()
    {
        var r = Run;
        // Floors outside 1 to 5 throw, so Continue must not advance past the boss floor.
        if (r.Floor is < 1 or > 5) throw new InvalidOperationException("Demo complete! Continue your expedition in the full game.");
        // Checked before this fight's reset, so the checkpoint records floors entered at full
        // health.
        if (r.Health == r.Stats.MaxHealth) Profile.FullHealthCheckpoint = Math.Max(Profile.FullHealthCheckpoint, r.Floor);
        // Each fight resets turn, block, energy and fight-long buffs. Opening block comes from
        // training.
        r.Phase = RunPhase.Combat; r.Turn = 1; r.Block = r.Stats.OpeningBlock; r.Energy = r.Stats.Energy;
        r.PlayerPoison = r.Thorns = r.Strength = 0; r.Hand.Clear(); r.Discard.Clear(); r.Exhausted.Clear(); r.Log.Clear();
        // The draw pile is rebuilt from the sealed deck each fight, so exhausted cards come back
        // next encounter.
        r.DrawPile = [.. r.SealedDeck]; Shuffle(r.DrawPile); r.Enemies.Clear();
        // Per-floor health and attack multipliers for enemies.
        var (healthScale, attackScale) = r.Floor switch { 1 => (1.0, 1.0), 2 => (1.1015, 1.065), 3 => (1.206, 1.13), 4 => (1.3135, 1.195), 5 => (1.424, 1.26), _ => throw new InvalidOperationException("Demo complete! Continue your expedition in the full game.") };
        if (r.Floor == 5) r.Enemies.Add(new() { Species = "stag", Name = "The Hollow Crown", Boss = true, Health = Scale(64, healthScale), MaxHealth = Scale(64, healthScale), Attack = Scale(10, attackScale) });
        else
        {
            // Floor 4 spawns two enemies, floors 1 to 3 spawn one, and floor 5 spawns only the
            // boss.
            for (var i = 0; i < (r.Floor == 4 ? 2 : 1); i++)
            {
                var maximum = EnemyTypes.Length;
                // Species pool widens with the floor: floor 1 uses the first 3 types, floor 4 all
                // 6. The next random value then sets the starting pattern 0 to 2.
                var t = EnemyTypes[Next() % Math.Min(maximum, 2 + r.Floor)];
                r.Enemies.Add(new() { Species = t.Species, Name = t.Name, Health = Scale(t.Health, healthScale), MaxHealth = Scale(t.Health, healthScale), Attack = Scale(t.Attack, attackScale), Pattern = (int)(Next() % 3) });
            }
        }
        Draw(r.Stats.HandSize);
        Log($"Encounter {r.Floor}. Your deck and upgrades are sealed.");
    }

    /// <summary>
    /// Draws from the end of the draw pile, up to count cards, never beyond 12 in hand. When the
    /// pile is empty the discard is shuffled in. If both are empty, drawing stops early.
    /// </summary>
    private void Draw(int count)
    {
        var r = Run;
        for (var i = 0; i < count && r.Hand.Count < 12; i++)
        {
            if (r.DrawPile.Count == 0)
            {
                if (r.Discard.Count == 0) break;
                r.DrawPile = [.. r.Discard]; r.Discard.Clear(); Shuffle(r.DrawPile);
            }
            var last = r.DrawPile.Count - 1; r.Hand.Add(r.DrawPile[last]); r.DrawPile.RemoveAt(last);
        }
    }

    /// <summary>
    /// Intent depends on attack plus accumulated Power and on the pattern mod 3. Pattern advances
    /// once per enemy turn in EndTurn, so this is the action the enemy takes next.
    /// </summary>
    public Intent GetIntent(Enemy e)
    {
        var attack = e.Attack + e.Power;
        var pattern = e.Pattern % 3;
        Intent intent;
        // Boss patterns: 0 deals 1.5x attack, for example 10 gives 15; 2 deals 3/4 attack twice; 1
        // carries no damage.
        if (e.Boss)
        {
            switch (pattern)
            {
                case 0: intent = new("Crushing blow", attack + attack / 2); break;
                case 1: intent = new("Gather power", 0, 1, attack, 2 + Run.Floor / 10); break;
                default: intent = new("Twin strike", attack * 3 / 4, 2); break;
            }
        }
        else intent = e.Species switch
        {
            "slime" => pattern == 1 ? new Intent("Bubble up", 0, 1, attack + 3) : new Intent("Slap", attack),
            "mushroom" => pattern == 2 ? new Intent("Spore cloud", attack / 2, 1, 0, 0, 2) : new Intent("Headbutt", attack),
            "boar" => pattern == 1 ? new Intent("Snorting fury", 0, 1, 0, 3) : new Intent("Tusk charge", attack + 2),
            "wisp" => pattern == 1 ? new Intent("Flicker", attack / 2, 1, 5) : new Intent("Spark", attack),
            "bandit" => pattern == 2 ? new Intent("Double dagger", Math.Max(1, attack * 2 / 3), 2) : new Intent("Sneak slash", attack),
            "cultist" => pattern == 0 ? new Intent("Moon chant", 0, 1, 0, 3) : new Intent("Moonbeam", attack),
            _ => new Intent("Strike", attack)
        };
        // Weak cuts only damaging intents, to 3/4 rounded down, for example 9 becomes 6. It does
        // not change the hit count.
        if (e.Weak <= 0 || intent.Damage <= 0) return intent;
        return intent with { Damage = intent.Damage * 3 / 4 };
    }

    /// <summary>
    /// Validates phase, hand index, energy and target before changing anything. After that, energy
    /// is paid and the card leaves the hand before its effects resolve.
    /// </summary>
    public string? Play(int handIndex, int targetIndex = 0)
    {
        var r = Run;
        if (r is null || r.Phase != RunPhase.Combat) return "There is no active fight.";
        if (handIndex < 0 || handIndex >= r.Hand.Count) return "Choose a card in your hand.";
        var cardId = r.Hand[handIndex]; var card = Catalog.ById[cardId];
        if (card.Energy > r.Energy) return "Not enough energy. End your turn to refill.";
        if (card.NeedsTarget && (targetIndex < 0 || targetIndex >= r.Enemies.Count || !r.Enemies[targetIndex].Alive)) return "Choose a living enemy.";
        var target = card.NeedsTarget ? r.Enemies[targetIndex] : null;
        // Removing the card first means its own Draw effect cannot draw it. It goes to discard or
        // exhaust only after all effects resolve.
        r.Energy -= card.Energy; r.Hand.RemoveAt(handIndex);
        foreach (var effect in card.Effects)
            ResolveEffect(effect.Kind, effect.At(r.Level(cardId)), target);
        (card.Exhaust ? r.Exhausted : r.Discard).Add(cardId);
        Log("Played " + card.Name + (r.Level(cardId) > 0 ? $" +{r.Level(cardId)}" : "") + ".");
        // Lets a killing card end the fight immediately, without waiting for EndTurn.
        CheckVictory();
        return null;
    }

    /// <summary>
    /// Applies one effect amount to run state. Targeted kinds require a non-null target, which Play
    /// and PreviewCard supply only for cards that need one.
    /// </summary>
    private void ResolveEffect(EffectKind kind, int amount, Enemy? target)
    {
        var r = Run;
        switch (kind)
        {
            // Strength is added to each direct hit before Vulnerable scaling.
            case EffectKind.Damage: Hit(target!, amount + r.Strength); break;
            case EffectKind.AllDamage: foreach (var e in r.Enemies.Where(e => e.Alive)) Hit(e, amount + r.Strength); break;
            case EffectKind.Block: r.Block += amount; break;
            case EffectKind.Poison: target!.Poison += amount; break;
            case EffectKind.AllPoison: foreach (var e in r.Enemies.Where(e => e.Alive)) e.Poison += amount; break;
            case EffectKind.Burn: target!.Burn += amount; break;
            case EffectKind.AllBurn: foreach (var e in r.Enemies.Where(e => e.Alive)) e.Burn += amount; break;
            case EffectKind.Strength: r.Strength += amount; break;
            case EffectKind.Thorns: r.Thorns += amount; break;
            case EffectKind.Heal: r.Health = Math.Min(r.Stats.MaxHealth, r.Health + amount); break;
            case EffectKind.Draw: Draw(amount); break;
            case EffectKind.Energy: r.Energy += amount; break;
            case EffectKind.Weak: target!.Weak += amount; break;
            case EffectKind.Vulnerable: target!.Vulnerable += amount; break;
        }
    }

    /// <summary>
    /// Vulnerable raises direct hits to 3/2 rounded down; for example, 7 becomes 10.
    /// </summary>
    private static int DirectDamage(int amount, Enemy e) => e.Vulnerable > 0 ? amount * 3 / 2 : amount;

    private void Hit(Enemy e, int amount)
    {
        if (!e.Alive) return;
        amount = DirectDamage(amount, e);
        // Block absorbs first. For example, a 10 hit on 4 block removes the block and 6 health,
        // and health stops at 0.
        var blocked = Math.Min(e.Block, amount); e.Block -= blocked; e.Health = Math.Max(0, e.Health - (amount - blocked));
    }

    /// <summary>
    /// Armor cuts each hit before block, then block absorbs the rest. For example, 8 damage with 2
    /// armor and 4 block costs 2 health. With bypass, both armor and block are skipped.
    /// </summary>
    private void Hurt(int amount, string defeatReason, bool bypass = false)
    {
        var r = Run; if (!bypass) amount = Math.Max(0, amount - r.Stats.Armor);
        var blocked = bypass ? 0 : Math.Min(r.Block, amount); r.Block -= blocked; r.Health = Math.Max(0, r.Health - (amount - blocked));
        // The stored reason is what Defeat later writes into the log.
        if (r.Health == 0) r.DefeatReason = defeatReason;
    }

    private bool CheckVictory()
    {
        var r = Run;
        // The Combat phase guard makes the reward pay out once, even though EndTurn checks twice.
        if (r.Phase != RunPhase.Combat || r.Enemies.Any(e => e.Alive)) return false;
        r.Phase = RunPhase.Victory;
        var earned = Reward(r.Floor); r.LastReward = earned; r.Earned += earned; r.FightsWon++;
        // Recovery never lifts health above maximum; LastRecovery records the amount actually
        // gained.
        r.LastRecovery = Math.Min(r.Stats.Recovery, r.Stats.MaxHealth - r.Health); r.Health += r.LastRecovery;
        Profile.Acorns += earned; Profile.LifetimeAcorns += earned; Profile.Victories++;
        Profile.BestFloor = Math.Max(Profile.BestFloor, r.Floor);
        Log($"Victory! Banked {earned} acorns. Recovered {r.LastRecovery} health.");
        return true;
    }

    /// <summary>
    /// 14 + 4f + 0.12f², doubled and a half on every fifth floor, rounded down. For example, floor
    /// 1 gives 18.12, so 18; floor 5 gives 37 * 2.5 = 92.5, so 92.
    /// </summary>
    public static decimal Reward(int floor) => Math.Floor((14m + 4m * floor + (decimal)floor * floor * 0.12m) * (floor % 5 == 0 ? 2.5m : 1m));

    /// <summary>
    /// Resolves the rest of the round in a fixed order: discard hand, enemy poison and burn, enemy
    /// actions, player poison, fatigue, then defeat, victory or the next turn. observe, if given,
    /// receives a cue for each visible event.
    /// </summary>
    public string? EndTurn(Action<CombatCue>? observe = null)
    {
        var r = Run;
        if (r is null || r.Phase != RunPhase.Combat) return "There is no active fight.";
        r.Discard.AddRange(r.Hand); r.Hand.Clear();
        foreach (var e in r.Enemies.Where(e => e.Alive))
        {
            // Poison and burn hit together, ignoring block. Enemies killed by this tick never act.
            var tick = e.Poison + e.Burn;
            if (tick > 0) { var before = e.Health; e.Health = Math.Max(0, e.Health - tick); Log($"{e.Name} takes {tick} poison/burn damage."); observe?.Invoke(new CombatCue(CombatCueKind.EnemyDamageOverTime, r.Enemies.IndexOf(e), "Poison / burn", before - e.Health, 0, 0, 0)); }
            // Poison decays by 1 and burn by 2 after each tick.
            e.Poison = Math.Max(0, e.Poison - 1); e.Burn = Math.Max(0, e.Burn - 2);
        }
        if (CheckVictory()) return null;
        foreach (var e in r.Enemies.Where(e => e.Alive))
        {
            // Enemy block is replaced, not added to, by this turn's intent, and Power accumulates
            // into future attacks.
            var i = GetIntent(e); e.Block = i.Block; e.Power += i.Power;
            if (i.Block > 0 || i.Power > 0 || i.Damage == 0) observe?.Invoke(new CombatCue(CombatCueKind.EnemyEffect, r.Enemies.IndexOf(e), i.Label + (i.Block > 0 ? $" · +{i.Block} block" : "") + (i.Power > 0 ? $" · +{i.Power} power" : ""), 0, 0, 0, 0));
            var before = r.Health;
            // Hits stop early if the player dies or thorns kill the attacker.
            for (var hit = 0; hit < i.Hits && i.Damage > 0 && r.Health > 0 && e.Alive; hit++)
            {
                var taken = r.Health; var blocked = r.Block; var targetBefore = e.Health;
                Hurt(i.Damage, e.Name + " defeated you with " + i.Label + ".");
                // Thorns ignore enemy block and apply on every hit, even one fully blocked.
                if (r.Thorns > 0) e.Health = Math.Max(0, e.Health - r.Thorns);
                // The armor figure reported is min(damage, armor), which is the amount Hurt
                // subtracted before block.
                observe?.Invoke(new CombatCue(CombatCueKind.Hit, r.Enemies.IndexOf(e), i.Label, taken - r.Health, blocked - r.Block, Math.Min(i.Damage, r.Stats.Armor), targetBefore - e.Health));
            }
            // Only a surviving attacker adds its poison to the player.
            if (e.Alive) { r.PlayerPoison += i.Poison; if (i.Poison > 0) observe?.Invoke(new CombatCue(CombatCueKind.EnemyEffect, r.Enemies.IndexOf(e), $"Poison +{i.Poison}", 0, 0, 0, 0)); }
            Log(i.Damage > 0 ? $"{e.Name}: {i.Label}, {before - r.Health} health lost." : e.Name + ": " + i.Label + ".");
            // Pattern advances so GetIntent shows the next action, and Weak and Vulnerable each
            // lose one turn.
            e.Pattern++; e.Weak = Math.Max(0, e.Weak - 1); e.Vulnerable = Math.Max(0, e.Vulnerable - 1);
            if (r.Health <= 0) break;
        }
        if (r.Health > 0 && r.PlayerPoison > 0)
        {
            var before = r.Health;
            Hurt(r.PlayerPoison, "Poison reduced your health to 0.", true);
            // Player poison bypasses armor and block, then drops by 1 stack.
            Log($"Poison deals {r.PlayerPoison} damage to you."); r.PlayerPoison--;
            observe?.Invoke(new CombatCue(CombatCueKind.PlayerPoison, -1, "Poison", before - r.Health, 0, 0, 0));
        }
        if (r.Health > 0 && r.Turn >= 12)
        {
            // Fatigue starts on turn 12 and grows by 2 each turn: 2 on turn 12, 6 on turn 14.
            var penalty = (r.Turn - 11) * 2; var before = r.Health;
            Hurt(penalty, "Gauntlet fatigue reduced your health to 0, bypassing block and armor.", true);
            Log($"Gauntlet fatigue deals {penalty} damage (bypasses block and armor)."); observe?.Invoke(new CombatCue(CombatCueKind.Fatigue, -1, "Fatigue", before - r.Health, 0, 0, 0));
        }
        if (r.Health <= 0) { Defeat(); return null; }
        // Thorns can kill the last enemy during its own attack, so victory is checked again here.
        if (CheckVictory()) return null;
        // Block does not carry between turns; energy refills and a new hand is drawn.
        r.Turn++; r.Block = 0; r.Energy = r.Stats.Energy; Draw(r.Stats.HandSize);
        Log($"Turn {r.Turn}. Energy restored.");
        return null;
    }

    public string? Continue()
    {
        var r = Run; if (r is null || r.Phase != RunPhase.Victory) return "Finish this fight first.";
        if (Edition.DemoFinished(Profile)) return "Demo complete! Continue your expedition in the full game.";
        // NextFloor is followed by BeginFight, which throws for floors outside 1 to 5.
        Run.Floor = Run.NextFloor;
        BeginFight(); return null;
    }

    private void Defeat()
    {
        Run.Phase = RunPhase.Defeat;
        Log($"Defeated on encounter {Run.Floor}, turn {Run.Turn}. {Run.DefeatReason ?? "Your health reached 0."} Every earned acorn is safe.");
    }

    /// <summary>
    /// Does nothing outside a run. Acorns already banked by CheckVictory stay on the profile.
    /// </summary>
    public void Abandon()
    {
        if (Profile.InRun) { Log("You chose to end the expedition and return to camp. Every earned acorn is safe."); Run.Phase = RunPhase.ReturnedToCamp; }
    }
}
