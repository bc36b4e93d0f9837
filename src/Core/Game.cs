/*
 * Runs a deck-building combat gauntlet on top of a Profile. Buying, empowering, training and deck
 * edits work only at camp, when no run is active. StartRun copies the deck, card levels and stats
 * into a RunState and BeginFight sets up each encounter. Play and EndTurn then drive combat
 * through ResolveEffect, Hit, Hurt and CheckVictory, and Continue moves on to the next fight. All
 * shuffles and enemy picks come from one xorshift state kept in RunState, so a given seed gives
 * the same draws for the same sequence of calls. PreviewCard repeats Play's steps on a copied run
 * to describe a card's effects before it is played.
 */
namespace SealedGauntlet.Core;

public sealed class Game
{
    /// <summary>
    /// Ids in this table are the keys that Train, TrainingCost and Profile.Rank look up. The rank
    /// stored under "capacity" also feeds Capacity.
    /// </summary>
    public static readonly TrainingOption[] Upgrades =
    [
        new("health", "Health", "+6 starting and maximum health", 30, 1.75, 1_000_000),
        new("recovery", "Victory recovery", "+1 health restored after each victory", 40, 1.85, 1_000_000),
        new("armor", "Armor", "+1 damage reduction per enemy hit (maximum 8)", 95, 2.6, 8),
        new("energy", "Energy per turn", "+1 energy every turn (maximum 6)", 160, 4.5, 3),
        new("hand", "Cards drawn per turn", "+1 card drawn each turn (maximum 9)", 100, 3.2, 4),
        new("capacity", "Deck capacity", "+1 maximum deck size (up to 24 cards; minimum 12)", 55, 1.85, 12),
        new("opening", "Opening block", "+3 block at the beginning of each fight", 35, 1.75, 1_000_000),
    ];

    /// <summary>
    /// BeginFight picks from only the first Math.Min(6, 2 + floor) entries, so the order matters:
    /// floor 1 draws from the first three and floor 4 from all six. The species keys must match the
    /// cases in GetIntent, or the enemy falls back to a plain "Strike".
    /// </summary>
    private static readonly (string Species, string Name, int Health, int Attack)[] EnemyTypes =
    [
        ("slime", "Dewdrop Slime", 23, 6), ("mushroom", "Nettlecap", 25, 6),
        ("boar", "Bramble Boar", 32, 8), ("wisp", "Wayward Wisp", 22, 7),
        ("bandit", "Acorn Bandit", 29, 8), ("cultist", "Moon Acolyte", 27, 7),
    ];
    /// <summary>
    /// Equal to 1e27. GrowingCost returns it in place of any cost at or above that size, so the
    /// double-to-decimal cast is never handed an oversized value.
    /// </summary>
    public static readonly decimal MaximumCost = 1_000_000_000_000_000_000_000_000_000m;

    /// <summary>
    /// Any run already in the profile becomes this Game's Run. A run marked Defeat that still has
    /// positive health is changed to ReturnedToCamp.
    /// </summary>
    public Game(Profile profile)
    {
        Edition.Validate(profile);
        Profile = profile;
        var current = Run;
        if (current is not null && current.Phase == RunPhase.Defeat && current.Health > 0) current.Phase = RunPhase.ReturnedToCamp;
    }

    public Profile Profile { get; }
    public RunState? Run => Profile.Run;
    /// <summary>
    /// StartRun accepts a deck of 12 to Capacity cards, and AddToDeck stops at Capacity.
    /// </summary>
    public int Capacity => 12 + Profile.Rank("capacity");

    /// <summary>
    /// Cost is basis × factor^level, rounded up. Example: basis 30, factor 1.75, level 2 gives 30 ×
    /// 3.0625 = 91.875, which becomes 92. The level is clamped to 10,000 before Math.Pow. Results
    /// at or above 1e27, or infinite, become MaximumCost, because casting a larger double to
    /// decimal would throw.
    /// </summary>
    public static decimal GrowingCost(int basis, double factor, int level)
    {
        var cost = basis * Math.Pow(factor, Math.Min(level, 10_000));
        return cost >= 1e27 || double.IsInfinity(cost) ? MaximumCost : (decimal)Math.Ceiling(cost);
    }
    /// <summary>
    /// Each copy already owned multiplies the price by 4. With price 20 and two copies owned, the
    /// next copy costs 320.
    /// </summary>
    public decimal CopyCost(string id) => GrowingCost(Catalog.ById[id].Price, 4, Profile.Owned.GetValueOrDefault(id));
    public static decimal CardRankCost(Card card, int rank) => GrowingCost(card.EmpowerCost, 1.8, rank);
    /// <summary>
    /// Uses the profile's current card level, not the levels sealed into a run.
    /// </summary>
    public decimal UpgradeCost(string id) => CardRankCost(Catalog.ById[id], Profile.CardLevel(id));
    public decimal TrainingCost(TrainingOption option) => GrowingCost(option.BaseCost, option.CostGrowth, Profile.Rank(option.Id));

    public CardPreview? PreviewCard(int handIndex, int targetIndex = 0)
    {
        var current = Run;
        if (current is null || current.Phase != RunPhase.Combat || handIndex < 0 || handIndex >= current.Hand.Count) return null;
        var card = Catalog.ById[current.Hand[handIndex]];
        if (card.NeedsTarget && (targetIndex < 0 || targetIndex >= current.Enemies.Count || !current.Enemies[targetIndex].Alive)) return null;
        // The preview runs on a copy of the run, wrapped in a throwaway Game whose Profile holds
        // only that copy, so ResolveEffect, Draw and GetIntent change the working copy, not the
        // live run. Draw shuffles advance only the copy's RandomState.
        var working = current.CopyForPreview();
        var preview = new Game(new Profile { Run = working });
        var target = card.NeedsTarget ? working.Enemies[targetIndex] : null;
        // Same order as Play: the card leaves the hand and its energy is paid before any effect
        // runs. Because of this, a Draw effect cannot draw the card itself, and the Energy line
        // shows energy after the cost is paid.
        working.Hand.RemoveAt(handIndex);
        working.Energy -= card.Energy;
        var lines = new List<CardPreviewLine>();
        var immediate = new List<CardPreviewLine>();
        foreach (var effect in card.Effects)
        {
            // Marks where this effect's lines begin, so only those lines are copied into immediate
            // later.
            var start = lines.Count;
            // A fresh snapshot for every effect, so each line compares against the state left by
            // the earlier effects of the same card.
            var before = working.CopyForPreview();
            var amount = effect.At(working.Level(card.Id));
            preview.ResolveEffect(effect.Kind, amount, target);
            var all = effect.Kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn;
            if (all || effect.Kind is EffectKind.Damage or EffectKind.Poison or EffectKind.Burn or EffectKind.Weak or EffectKind.Vulnerable)
            {
                // All-target kinds list every enemy that was alive before this effect;
                // single-target kinds list only targetIndex.
                var indexes = all ? Enumerable.Range(0, working.Enemies.Count).Where(i => before.Enemies[i].Alive) : new[] { targetIndex };
                foreach (var index in indexes)
                {
                    var old = before.Enemies[index];
                    var now = working.Enemies[index];
                    var prefix = all ? $"{index + 1}: " : "";
                    var subject = $"Enemy {index + 1} · {old.Name}. ";
                    // Only a single target can reach this branch, when an earlier effect of the
                    // same card has already killed it. All-target lists already leave out dead
                    // enemies.
                    if (!old.Alive)
                    {
                        lines.Add(new(effect.Kind, "—", "No further effect", "Target defeated", subject + "The preceding hit defeated this target.", 0));
                        continue;
                    }
                    switch (effect.Kind)
                    {
                        case EffectKind.Damage or EffectKind.AllDamage:
                            // Repeats Hit's arithmetic against the pre-effect enemy. Example: base
                            // 6 plus 2 Strength on a Vulnerable enemy gives 8 × 3 / 2 = 12. If
                            // that enemy has 5 block, 5 is blocked and 7 HP is lost. The last
                            // field, finalAmount − amount, is the bonus over base, 6 here.
                            var finalAmount = DirectDamage(amount + before.Strength, old); var blocked = old.Block - now.Block;
                            var calculation = $"Base {amount}" + (before.Strength == 0 ? "" : $" + {before.Strength} Strength") +
                                (old.Vulnerable > 0 ? ", then ×1.5 Vulnerable (rounded down)" : "");
                            // The third text is empty when the hit meets no block and the enemy
                            // survives.
                            lines.Add(new(effect.Kind, $"{finalAmount}", $"{prefix}{finalAmount} damage",
                                blocked <= 0 && now.Alive ? "" : $"{old.Health - now.Health} HP lost" + (blocked > 0 ? $" · {blocked} blocked" : "") + (!now.Alive ? " · lethal" : ""),
                                subject + calculation + $" = {finalAmount}. Health {old.Health} → {now.Health}; block {old.Block} → {now.Block}.", finalAmount - amount));
                            break;
                        case EffectKind.Poison or EffectKind.AllPoison:
                            // now.Poison already includes the added stacks, so the shown turn-end
                            // damage is the full stack count.
                            lines.Add(new(effect.Kind, "+" + amount, $"{prefix}+{amount} poison → {now.Poison}",
                                $"{now.Poison} damage at turn end", subject + "Bypasses block, then loses 1 stack." +
                                (now.Burn > 0 ? $" With burn: {now.Poison + now.Burn} total damage before this enemy acts." : "")));
                            break;
                        case EffectKind.Burn or EffectKind.AllBurn:
                            lines.Add(new(effect.Kind, "+" + amount, $"{prefix}+{amount} burn → {now.Burn}",
                                $"{now.Burn} damage at turn end", subject + "Bypasses block, then loses 2 stacks." +
                                (now.Poison > 0 ? $" With poison: {now.Poison + now.Burn} total damage before this enemy acts." : "")));
                            break;
                        case EffectKind.Weak:
                            // Intents are compared before and after the effect. GetIntent scales
                            // damage by 3/4 while Weak is positive, so an attack of 8 drops to 6.
                            // The last field is 1 only when damage actually drops, which does not
                            // happen if the enemy was already Weak.
                            var intent = preview.GetIntent(old); var changed = preview.GetIntent(now);
                            var intentCalculation = intent.Damage > 0 ? $"Attack {intent.Damage} → {changed.Damage}" + (changed.Hits > 1 ? $" ×{changed.Hits}" : "") :
                                intent.Block > 0 ? $"Intent block {intent.Block} → {changed.Block}" : "";
                            lines.Add(new(effect.Kind, $"+{amount}", $"+{amount} Weak → {now.Weak} turn{(now.Weak == 1 ? "" : "s")}", intentCalculation,
                                subject + $"Current intent: {changed.Label}. Weak reduces attacks while active; reapplying extends its duration. After the enemy acts, Weak decreases by 1 stack.", changed.Damage < intent.Damage ? 1 : 0));
                            break;
                        case EffectKind.Vulnerable:
                            lines.Add(new(effect.Kind, $"+{amount}", $"+{amount} Vulnerable → {now.Vulnerable} turn{(now.Vulnerable == 1 ? "" : "s")}", "Direct hits ×1.5",
                                subject + "Subsequent direct hits deal ×1.5 damage (rounded down). Reapplying extends its duration; earlier hits on this card are unchanged. After the enemy acts, Vulnerable decreases by 1 stack."));
                            break;
                    }
                }
                // For all-target kinds, the per-enemy lines stay in lines, and immediate gets a
                // single summary line in their place.
                if (all)
                {
                    var living = Enumerable.Range(0, working.Enemies.Count).Where(i => before.Enemies[i].Alive).ToArray();
                    if (living.Length > 0)
                    {
                        var damage = effect.Kind == EffectKind.AllDamage;
                        // Direct damage can differ between enemies only through Vulnerable. For
                        // base 4 with no Strength, one plain enemy and one Vulnerable enemy give
                        // values 4 and 6. That shows as "4–6 damage to ALL" with a bonus of 6 − 4
                        // = 2. Poison and burn values are each enemy's resulting stack count.
                        var values = living.Select(i => damage ? DirectDamage(amount + before.Strength, before.Enemies[i]) :
                            (effect.Kind == EffectKind.AllPoison ? working.Enemies[i].Poison : working.Enemies[i].Burn)).ToArray();
                        var low = values.Min(); var high = values.Max(); var planned = low == high ? $"{low}" : $"{low}–{high}";
                        var change = damage ? $"{planned} damage to ALL" : $"+{amount} {(effect.Kind == EffectKind.AllPoison ? "poison" : "burn")} to ALL";
                        // The "−" sign appears only when health actually fell. A block change adds
                        // the blocked amount in parentheses.
                        var consequence = string.Join(" · ", living.Select((index, valueIndex) => damage
                            ? $"{index + 1}: {(before.Enemies[index].Health > working.Enemies[index].Health ? "−" : "")}{before.Enemies[index].Health - working.Enemies[index].Health} HP" +
                              $"{(before.Enemies[index].Block == working.Enemies[index].Block ? "" : $" ({before.Enemies[index].Block - working.Enemies[index].Block} blocked)")}"
                            : $"{index + 1}: {values[valueIndex]} damage"));
                        if (!damage) consequence = "Turn end · " + consequence;
                        immediate.Add(new(effect.Kind, damage ? $"{planned}" : $"+{amount}", change, consequence, "", damage ? high - amount : 0));
                    }
                }
                else immediate.AddRange(lines.Skip(start));
            }
            else
            {
                switch (effect.Kind)
                {
                    // Armor is subtracted from each enemy hit before block absorbs the rest (see
                    // Hurt), which is what this line states.
                    case EffectKind.Block: lines.Add(new(effect.Kind, "+" + amount, "+" + amount + " block → " + working.Block, "", $"Block {before.Block} → {working.Block}." + (working.Stats.Armor > 0 ? $" Your {working.Stats.Armor} armor reduces each incoming hit before block." : "")));
                        break;
                    case EffectKind.Strength: lines.Add(new(effect.Kind, "+" + amount, $"+{amount} Strength → {working.Strength}", $"Direct hits +{working.Strength} damage", "Lasts this fight. Adds damage to each subsequent direct card hit.")); break;
                    case EffectKind.Thorns: lines.Add(new(effect.Kind, "+" + amount, $"+{amount} thorns → {working.Thorns}", $"Returns {working.Thorns} damage per hit", "Lasts this fight. Bypasses enemy block, even when you block the attack.")); break;
                    // Healing is capped at maximum health, so the last field can be negative.
                    // Healing 8 at 45/50 HP restores 5, and the field is −3.
                    case EffectKind.Heal: { var healed = working.Health - before.Health; lines.Add(new(effect.Kind, "+" + healed, $"Restore {healed} health", $"{before.Health} → {working.Health} HP", $"Base healing {amount}; capped by your {working.Stats.MaxHealth} maximum health.", healed - amount)); break; }
                    // Actual draws can fall short of the base amount because the hand holds at
                    // most 12 cards and both piles can run out (see Draw).
                    case EffectKind.Draw: { var drawn = working.Hand.Count - before.Hand.Count; lines.Add(new(effect.Kind, "+" + drawn, $"Draw {drawn} card{(drawn == 1 ? "" : "s")}", "", $"Base draw {amount}. After playing this card: {working.Hand.Count}/12 hand slots used; {before.DrawPile.Count + before.Discard.Count} cards available to draw. The played card cannot draw itself.", drawn - amount)); break; }
                    case EffectKind.Energy: lines.Add(new(effect.Kind, "+" + amount, $"+{amount} energy → {working.Energy}", "", $"Energy after paying this card's {card.Energy} cost and resolving preceding effects: {before.Energy} → {working.Energy}.")); break;
                }
                // Effects on the player always go to immediate in full. Only all-target enemy
                // effects are summarised differently.
                immediate.AddRange(lines.Skip(start));
            }
        }
        var action = !card.NeedsTarget
            ? (card.Effects.Any(e => e.Kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn) ? "All enemies · numbered in arena order" : "On play")
            : $"Target {targetIndex + 1} · {current.Enemies[targetIndex].Name}";
        // An unaffordable card is still previewed. The missing energy is only named in the label.
        if (card.Energy > current.Energy) action = $"Needs {card.Energy} energy · {action}";
        return new(action, lines, immediate, card.Exhaust);
    }

    /// <summary>
    /// Returns an error message, or null on success. Acorns are deducted only after every check has
    /// passed.
    /// </summary>
    public string? BuyCard(string id)
    {
        if (Profile.InRun) return "Return to camp before making purchases.";
        if (!Catalog.ById.ContainsKey(id)) return "Unknown card.";
        var cost = CopyCost(id);
        if (Profile.Acorns < cost) return "You need more acorns for this copy.";
        if (Profile.Owned.GetValueOrDefault(id) >= 1_000_000) return "Collection limit reached.";
        Profile.Acorns -= cost; Profile.Owned[id] = Profile.Owned.GetValueOrDefault(id) + 1; return null;
    }

    public string? UpgradeCard(string id)
    {
        if (Profile.InRun) return "Card levels are sealed until you return to camp.";
        // Reads ownership from the profile, so a card must be bought before it can be empowered.
        if (!Catalog.ById.ContainsKey(id) || Profile.Owned.GetValueOrDefault(id) < 1) return "Purchase this card first.";
        var cost = UpgradeCost(id);

        if (Profile.Acorns < cost) return "You need more acorns to empower this card.";
        // The acorn check comes before the rank check, so a player at maximum rank who lacks
        // acorns sees the acorn message.
        if (Profile.CardLevel(id) >= Edition.MaxCardRank) return "Maximum card rank reached.";
        Profile.Acorns -= cost;
        Profile.CardLevels[id] = Profile.CardLevel(id) + 1;

        return null;
    }

    public string? Train(string id)
    {
        if (Profile.InRun) return "Training is available between runs.";
        var option = Upgrades.FirstOrDefault(u => u.Id == id); if (option is null) return "Unknown training.";
        // The rank limit comes from Edition.TrainingLimit, not from this class's table.
        if (Profile.Rank(id) >= Edition.TrainingLimit(option)) return "Maximum training rank reached.";
        var cost = TrainingCost(option);
        if (Profile.Acorns < cost) return "You need more acorns for this training.";
        Profile.Acorns -= cost; Profile.Training[id] = Profile.Rank(id) + 1; return null;
    }

    public string? AddToDeck(string id)
    {
        if (Profile.InRun) return "Your deck is sealed for this run.";
        if (!Catalog.ById.ContainsKey(id)) return "Unknown card.";
        if (Profile.Deck.Count >= Capacity) return "Your deck is full. Remove a card first.";
        // Limits how many copies of a card the deck can hold to the number owned.
        if (Profile.Deck.Count(x => x == id) >= Profile.Owned.GetValueOrDefault(id)) return "All owned copies are already in your deck.";
        Profile.Deck.Add(id); return null;
    }
    /// <summary>
    /// Returns null only when Remove reports that it removed the card.
    /// </summary>
    public string? RemoveFromDeck(string id) => Profile.InRun ? "Your deck is sealed for this run." :
        Profile.Deck.Remove(id) ? null : "This card isn't in your deck.";
    public string? SetBossSkip(bool enabled)
    {
        if (Profile.InRun) return "Choose your route at camp before starting a run.";
        // Turning the option off is always allowed at camp. Turning it on needs a full-health
        // start recorded above encounter 1 (see BeginFight).
        if (enabled && Profile.FullHealthCheckpoint <= 1) return "Begin a higher encounter at full health to unlock Boss Skip.";
        Profile.BossSkipEnabled = enabled; return null;
    }

    public string? StartRun(uint seed = 0)
    {
        if (Profile.InRun) return "A gauntlet is already in progress.";
        // The same checks as AddToDeck are repeated here, since the deck could have changed
        // through other paths. Size must be 12..Capacity, and no card may have more copies than
        // are owned.
        if (Profile.Deck.Count < 12 || Profile.Deck.Count > Capacity) return $"Choose 12–{Capacity} cards before sealing your deck.";
        if (Profile.Deck.GroupBy(x => x).Any(g => !Catalog.ById.ContainsKey(g.Key) || g.Count() > Profile.Owned.GetValueOrDefault(g.Key)))
            return "Your deck contains copies you don't own.";
        var stats = PlayerStats.From(Profile);
        // With Boss Skip on, the run starts at the recorded checkpoint, capped at encounter 5;
        // otherwise it starts at encounter 1.
        var checkpoint = Profile.BossSkipEnabled && Profile.FullHealthCheckpoint > 1 ? Profile.FullHealthCheckpoint : 0;
        // A seed of 0 means "pick one": Random.Shared.Next(1, int.MaxValue) never returns 0, which
        // matters because xorshift stays at zero once zero. The deck and levels are copied so that
        // camp changes cannot reach this run.
        Profile.Run = new RunState
        {
            RandomState = seed == 0 ? (uint)Random.Shared.Next(1, int.MaxValue) : seed,
            SealedDeck = [.. Profile.Deck], SealedLevels = new(Profile.CardLevels),
            Stats = stats, Health = stats.MaxHealth, BossSkipCheckpoint = checkpoint, Floor = checkpoint > 0 ? Math.Min(5, checkpoint) : 1,
        };
        Profile.Runs++;
        BeginFight();
        return null;
    }
    private uint Next()
    {
        // Xorshift32 with shifts 13, 17, 5. A zero state is replaced by 1 so the generator cannot
        // get stuck. It returns the new state, which is also stored in the run.
        var run = Run!; var value = run.RandomState; value ^= value << 13; value ^= value >> 17; value ^= value << 5;
        run.RandomState = value == 0 ? 1U : value; return run.RandomState;
    }
    private void Shuffle(List<string> cards)
    {
        // Fisher–Yates shuffle driven by Next. Each call advances the run's random state, so the
        // number and order of shuffles affect every later random choice.
        for (var i = cards.Count - 1; i > 0; i--) { var j = (int)(Next() % (uint)(i + 1)); (cards[i], cards[j]) = (cards[j], cards[i]); }
    }
    private void Log(string line)
    {
        // Keeps only the 18 most recent lines.
        Run!.Log.Add(line); if (Run.Log.Count > 18) Run.Log.RemoveAt(0);
    }
    /// <summary>
    /// Rounds up and caps at 1,000,000,000. Example: 23 × 1.1015 = 25.33, which becomes 26.
    /// </summary>
    private static int Scale(int value, double factor) => (int)Math.Min(1_000_000_000, Math.Ceiling(value * factor));
    private void BeginFight()
    {
        var run = Run!;
        (double health, double attack) difficulty = run.Floor switch
        {
            1 => (1.00, 1.00),
            2 => (1.1015, 1.065),
            3 => (1.206, 1.13),
            4 => (1.3135, 1.195),
            5 => (1.424, 1.26),
            _ => throw new InvalidOperationException(Edition.EndMessage)
        };
        if (run.Floor is < 1 or > Edition.LastEncounter) throw new InvalidOperationException(Edition.EndMessage);
        // Records the highest encounter started at full health. SetBossSkip and StartRun use this
        // value.
        if (run.Health == run.Stats.MaxHealth) Profile.FullHealthCheckpoint = Math.Max(Profile.FullHealthCheckpoint, run.Floor);
        run.Phase = RunPhase.Combat; run.Turn = 1; run.Block = run.Stats.OpeningBlock; run.Energy = run.Stats.Energy;
        run.PlayerPoison = run.Thorns = run.Strength = 0;
        run.Hand.Clear(); run.Discard.Clear(); run.Exhausted.Clear(); run.Log.Clear();
        // The deck is shuffled before enemies are chosen, so the same seed gives the same draw
        // order and the same enemies.
        run.DrawPile = [.. run.SealedDeck]; Shuffle(run.DrawPile);
        run.Enemies.Clear();
        // Encounter 5 has one boss, encounter 4 has two regular enemies, and the other encounters
        // have one.
        if (run.Floor == 5) run.Enemies.Add(new Enemy { Species = "stag", Name = "The Hollow Crown", Boss = true, Health = Scale(64, difficulty.health), MaxHealth = Scale(64, difficulty.health), Attack = Scale(10, difficulty.attack) });
        else for (var count = run.Floor == 4 ? 2 : 1; count-- > 0;)
        {
            // Example: on floor 2, Next() % 4 picks among slime, mushroom, boar and wisp. A second
            // Next call sets the enemy's starting pattern.
            var e = EnemyTypes[Next() % Math.Min(EnemyTypes.Length, 2 + run.Floor)];
            run.Enemies.Add(new Enemy { Species = e.Species, Name = e.Name, Health = Scale(e.Health, difficulty.health), MaxHealth = Scale(e.Health, difficulty.health), Attack = Scale(e.Attack, difficulty.attack), Pattern = (int)(Next() % 3) });
        }
        Draw(run.Stats.HandSize); Log($"Encounter {run.Floor}. Your deck and upgrades are sealed.");
    }

    private void Draw(int count)
    {
        var run = Run!;
        // Draws from the end of the draw pile. Drawing stops early when the hand reaches 12 cards
        // or both piles are empty. An empty draw pile is refilled from the shuffled discard pile.
        for (var i = 0; i < count && run.Hand.Count < 12; i++)
        {
            if (run.DrawPile.Count == 0) { if (run.Discard.Count == 0) break; run.DrawPile = [.. run.Discard]; run.Discard.Clear(); Shuffle(run.DrawPile); }
            var last = run.DrawPile.Count - 1; run.Hand.Add(run.DrawPile[last]); run.DrawPile.RemoveAt(last);
        }
    }

    public Intent GetIntent(Enemy e)
    {
        // Power gained from earlier power intents adds to the base attack. The pattern number,
        // taken modulo 3, picks the move, and EndTurn increases it by one after each action.
        var strength = e.Attack + e.Power; var pattern = e.Pattern % 3;
        var basic = e.Boss ? pattern switch
        {
            0 => new Intent("Crushing blow", strength + strength / 2, 1, 0, 0, 0),
            1 => new Intent("Gather power", 0, 1, strength, 2 + Run!.Floor / 10, 0),
            _ => new Intent("Twin strike", strength * 3 / 4, 2, 0, 0, 0)
        } : e.Species switch
        {
            "slime" => pattern == 1 ? new Intent("Bubble up", 0, 1, strength + 3, 0, 0) : new Intent("Slap", strength, 1, 0, 0, 0),
            "mushroom" => pattern == 2 ? new Intent("Spore cloud", strength / 2, 1, 0, 0, 2) : new Intent("Headbutt", strength, 1, 0, 0, 0),
            "boar" => pattern == 1 ? new Intent("Snorting fury", 0, 1, 0, 3, 0) : new Intent("Tusk charge", strength + 2, 1, 0, 0, 0),
            "wisp" => pattern == 1 ? new Intent("Flicker", strength / 2, 1, 5, 0, 0) : new Intent("Spark", strength, 1, 0, 0, 0),
            "bandit" => pattern == 2 ? new Intent("Double dagger", Math.Max(1, strength * 2 / 3), 2, 0, 0, 0) : new Intent("Sneak slash", strength, 1, 0, 0, 0),
            "cultist" => pattern == 0 ? new Intent("Moon chant", 0, 1, 0, 3, 0) : new Intent("Moonbeam", strength, 1, 0, 0, 0),
            _ => new Intent("Strike", strength, 1, 0, 0, 0)
        };
        // Weak is applied last and rounds down. Damage 8 becomes 6, and damage 5 becomes 3.
        return e.Weak > 0 ? basic with { Damage = basic.Damage * 3 / 4 } : basic;
    }

    public string? Play(int handIndex, int targetIndex = 0, Action<CombatCue>? observe = null)
    {
        // Checks run before anything changes, so a refused play leaves energy and hand untouched.
        var run = Run; if (run is null || run.Phase != RunPhase.Combat) return "There is no active fight.";
        if (handIndex < 0 || handIndex >= run.Hand.Count) return "Choose a card in your hand.";
        var id = run.Hand[handIndex]; var card = Catalog.ById[id];
        if (card.Energy > run.Energy) return "Not enough energy. End your turn to refill.";
        if (card.NeedsTarget && (targetIndex < 0 || targetIndex >= run.Enemies.Count || !run.Enemies[targetIndex].Alive)) return "Choose a living enemy.";
        var target = card.NeedsTarget ? run.Enemies[targetIndex] : null; run.Energy -= card.Energy; run.Hand.RemoveAt(handIndex);
        // Effects resolve in listed order, each using the current Strength. A Strength effect
        // earlier on a card therefore boosts damage effects later on the same card.
        foreach (var effect in card.Effects)
        {
            // The run is copied only when an observer is listening, since the copy is used just
            // for cue deltas.
            var before = observe is null ? null : run.CopyForPreview();
            ResolveEffect(effect.Kind, effect.At(run.Level(id)), target);
            if (before is not null) ObserveCardEffect(card.Name, effect.Kind, targetIndex, before, run, observe!);
        }
        (card.Exhaust ? run.Exhausted : run.Discard).Add(id);
        Log("Played " + card.Name + (run.Level(id) > 0 ? $" +{run.Level(id)}" : "") + ".");
        CheckVictory();
        return null;
    }

    /// <summary>
    /// Turns the state change from one effect into one cue. All-target effects use target −2 and
    /// carry a per-enemy impact list. Single-target effects use the target index. Effects on the
    /// player use −1 and report the change in that player value.
    /// </summary>
    private static void ObserveCardEffect(string name, EffectKind kind, int targetIndex, RunState before,
                                          RunState after, Action<CombatCue> observe)
    {
        if (kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn or EffectKind.Damage or
                EffectKind.Poison or EffectKind.Burn or EffectKind.Weak or EffectKind.Vulnerable)
        {
            var all = kind is EffectKind.AllDamage or EffectKind.AllPoison or EffectKind.AllBurn;
            var direct = kind is EffectKind.Damage or EffectKind.AllDamage;
            var impacts = new List<CombatImpact>();
            foreach (var index in all ? Enumerable.Range(0, before.Enemies.Count) : [targetIndex])
            {
                var old = before.Enemies[index]; var now = after.Enemies[index];
                // Enemies that were already dead add no impact. If none were alive, no cue is
                // sent.
                if (!old.Alive) continue;
                var change = kind switch
                {
                    EffectKind.Poison or EffectKind.AllPoison => now.Poison - old.Poison,
                    EffectKind.Burn or EffectKind.AllBurn => now.Burn - old.Burn,
                    EffectKind.Weak => now.Weak - old.Weak,
                    EffectKind.Vulnerable => now.Vulnerable - old.Vulnerable,
                    _ => 0
                };
                impacts.Add(new(index, old.Health - now.Health, old.Block - now.Block, change));
            }
            if (impacts.Count == 0) return;
            var first = impacts[0];
            observe(new(direct ? CombatCueKind.PlayerHit : CombatCueKind.PlayerEffect, all ? -2 : targetIndex,
                name, all ? 0 : first.Damage, all ? 0 : first.Blocked, 0, 0, kind, first.Amount,
                all ? impacts : null));
        }
        else
        {
            var amount = kind switch
            {
                EffectKind.Block => after.Block - before.Block,
                EffectKind.Strength => after.Strength - before.Strength,
                EffectKind.Thorns => after.Thorns - before.Thorns,
                EffectKind.Heal => after.Health - before.Health,
                EffectKind.Draw => after.Hand.Count - before.Hand.Count,
                EffectKind.Energy => after.Energy - before.Energy,
                _ => 0
            };
            observe(new(CombatCueKind.PlayerEffect, -1, name, 0, 0, 0, 0, kind, amount));
        }
    }

    private void ResolveEffect(EffectKind kind, int amount, Enemy? target)
    {
        var run = Run!;
        switch (kind)
        {
            case EffectKind.Damage: Hit(target!, amount + run.Strength); break;
            // The living enemies are copied into an array first; Hit itself ignores dead enemies.
            case EffectKind.AllDamage: foreach (var e in run.Enemies.Where(e => e.Alive).ToArray()) Hit(e, amount + run.Strength); break;
            case EffectKind.Block: run.Block += amount; break;
            // Poison, burn, Weak and Vulnerable on a single target are added without checking
            // whether the target is alive.
            case EffectKind.Poison: target!.Poison += amount; break;
            case EffectKind.AllPoison: foreach (var e in run.Enemies.Where(e => e.Alive)) e.Poison += amount; break;
            case EffectKind.Burn: target!.Burn += amount; break;
            case EffectKind.AllBurn: foreach (var e in run.Enemies.Where(e => e.Alive)) e.Burn += amount; break;
            case EffectKind.Strength: run.Strength += amount; break;
            case EffectKind.Thorns: run.Thorns += amount; break;
            case EffectKind.Heal: run.Health = Math.Min(run.Stats.MaxHealth, run.Health + amount); break;
            case EffectKind.Draw: Draw(amount); break;
            case EffectKind.Energy: run.Energy += amount; break;
            case EffectKind.Weak: target!.Weak += amount; break;
            case EffectKind.Vulnerable: target!.Vulnerable += amount; break;
        }
    }

    /// <summary>
    /// Vulnerable multiplies by 1.5 and rounds down: 7 becomes 10.
    /// </summary>
    private static int DirectDamage(int amount, Enemy e) => e.Vulnerable > 0 ? amount * 3 / 2 : amount;
    private void Hit(Enemy e, int amount)
    {
        if (!e.Alive) return;
        amount = DirectDamage(amount, e);
        // Block absorbs damage first and health stops at 0. With 12 damage against 5 block, the
        // block drops to 0 and health drops by 7.
        var blocked = Math.Min(e.Block, amount); e.Block -= blocked; e.Health = Math.Max(0, e.Health - (amount - blocked));
    }

    private void Hurt(int amount, string defeatReason, bool bypass = false)
    {
        var run = Run!;
        // Armor is subtracted before block. With 10 damage, 2 armor and 5 block: 8 gets through, 5
        // of it is blocked, and 3 HP is lost. A bypass hit skips both armor and block.
        if (!bypass) amount = Math.Max(0, amount - run.Stats.Armor);
        var blocked = bypass ? 0 : Math.Min(run.Block, amount);
        run.Block -= blocked; run.Health = Math.Max(0, run.Health - (amount - blocked));
        if (run.Health == 0) run.DefeatReason = defeatReason;
    }

    private bool CheckVictory()
    {
        // Acts only during combat once every enemy is dead. The true result tells callers that a
        // victory has just been recorded.
        var run = Run!; if (run.Phase != RunPhase.Combat || run.Enemies.Any(x => x.Alive)) return false;
        run.Phase = RunPhase.Victory; var reward = Reward(run.Floor);
        run.LastReward = reward; run.Earned += reward; run.FightsWon++;
        // Recovery is limited to missing health. With recovery 3 at 48/50 HP, only 2 is restored.
        run.LastRecovery = Math.Min(run.Stats.Recovery, run.Stats.MaxHealth - run.Health); run.Health += run.LastRecovery;
        // Acorns are added to the profile at once, which is why defeat and abandon messages can
        // say earned acorns are kept.
        Profile.Acorns += reward; Profile.LifetimeAcorns += reward; Profile.Victories++; Profile.BestFloor = Math.Max(Profile.BestFloor, run.Floor);
        Log($"Victory! Banked {reward} acorns. Recovered {run.LastRecovery} health."); return true;
    }

    /// <summary>
    /// Example: encounter 1 gives floor(14 + 4 + 0.12) = 18. Encounter 5 gives floor((14 + 20 + 3)
    /// × 2.5) = floor(92.5) = 92.
    /// </summary>
    public static decimal Reward(int floor) => decimal.Floor((14m + 4m * floor + floor * floor * 0.12m) * (floor % 5 == 0 ? 2.5m : 1m));

    /// <summary>
    /// Order each turn: discard the hand, apply enemy poison/burn, check for victory, then each
    /// living enemy acts. After that come player poison, fatigue, a defeat or victory check, and
    /// finally a new turn with energy refilled and a fresh draw.
    /// </summary>
    public string? EndTurn(Action<CombatCue>? observe = null)
    {
        var run = Run; if (run is null || run.Phase != RunPhase.Combat) return "There is no active fight.";
        run.Discard.AddRange(run.Hand); run.Hand.Clear();
        foreach (var enemy in run.Enemies.Where(x => x.Alive).ToArray())
        {
            // Poison and burn damage ignores enemy block. Afterwards poison loses 1 stack and burn
            // loses 2.
            var ticks = enemy.Poison + enemy.Burn;
            if (ticks > 0)
            {
                var before = enemy.Health; enemy.Health = Math.Max(0, enemy.Health - ticks);
                Log($"{enemy.Name} takes {ticks} poison/burn damage.");
                var source = enemy.Poison > 0 && enemy.Burn > 0 ? "Poison / burn" : enemy.Poison > 0 ? "Poison" : "Burn";
                if (observe is not null) observe(new(CombatCueKind.EnemyDamageOverTime, run.Enemies.IndexOf(enemy), source,
                    before - enemy.Health, 0, 0, 0, enemy.Poison > 0 ? EffectKind.Poison : EffectKind.Burn, 0,
                    null, enemy.Poison > 0 && enemy.Burn > 0 ? [EffectKind.Poison, EffectKind.Burn] : enemy.Poison > 0 ? [EffectKind.Poison] : [EffectKind.Burn]));
            }
            enemy.Poison = Math.Max(0, enemy.Poison - 1); enemy.Burn = Math.Max(0, enemy.Burn - 2);
        }
        if (CheckVictory()) return null;
        foreach (var enemy in run.Enemies.Where(x => x.Alive).ToArray())
        {
            // The intent's block replaces the enemy's current block rather than adding to it.
            // Power is added permanently and raises every later attack.
            var intent = GetIntent(enemy); enemy.Block = intent.Block; enemy.Power += intent.Power;
            if (observe is not null && (intent.Block > 0 || intent.Power > 0 || intent.Damage == 0))
                observe(new(CombatCueKind.EnemyEffect, run.Enemies.IndexOf(enemy),
                    intent.Label + (intent.Block > 0 ? $" · +{intent.Block} block" : "") + (intent.Power > 0 ? $" · +{intent.Power} power" : ""),
                    0, 0, 0, 0, intent.Block > 0 ? EffectKind.Block : EffectKind.Strength, intent.Block > 0 ? intent.Block : intent.Power));
            var before = run.Health;
            // Multi-hit attacks stop as soon as the player or this enemy dies. Thorns can kill the
            // enemy partway through its own attack.
            for (var hit = 0; hit < intent.Hits && intent.Damage > 0 && run.Health > 0 && enemy.Alive; hit++)
            {
                var previousHealth = run.Health; var previousBlock = run.Block; var enemyHealth = enemy.Health;
                Hurt(intent.Damage, enemy.Name + " defeated you with " + intent.Label + ".");
                // Thorns damage skips enemy block and is dealt once per hit.
                if (run.Thorns > 0) enemy.Health = Math.Max(0, enemy.Health - run.Thorns);
                if (observe is not null)
                    observe(new(CombatCueKind.EnemyAttack, run.Enemies.IndexOf(enemy), intent.Label,
                        previousHealth - run.Health, previousBlock - run.Block, Math.Min(intent.Damage, run.Stats.Armor),
                        enemyHealth - enemy.Health, EffectKind.Damage, 0));
            }
            // Poison from an intent lands only if the enemy survived its own attack.
            if (enemy.Alive)
            {
                run.PlayerPoison += intent.Poison;
                if (intent.Poison > 0 && observe is not null)
                    observe(new(CombatCueKind.EnemyEffect, run.Enemies.IndexOf(enemy), $"Poison +{intent.Poison}",
                        0, 0, 0, 0, EffectKind.Poison, intent.Poison));
            }
            Log(intent.Damage > 0 ? $"{enemy.Name}: {intent.Label}, {before - run.Health} health lost." : enemy.Name + ": " + intent.Label + ".");
            // The pattern moves on and Weak and Vulnerable wear off only after this enemy has
            // acted.
            enemy.Pattern++; enemy.Weak = Math.Max(0, enemy.Weak - 1); enemy.Vulnerable = Math.Max(0, enemy.Vulnerable - 1);
            if (run.Health <= 0) break;
        }
        if (run.Health > 0 && run.PlayerPoison > 0)
        {
            var before = run.Health;
            // Player poison skips armor and block, then loses one stack.
            Hurt(run.PlayerPoison, "Poison reduced your health to 0.", true);
            Log($"Poison deals {run.PlayerPoison} damage to you.");
            run.PlayerPoison--;
            if (observe is not null)
                observe(new(CombatCueKind.PlayerPoison, -1, "Poison", before - run.Health, 0, 0, 0,
                    EffectKind.Damage, 0));
        }
        if (run.Health > 0 && run.Turn >= 12)
        {
            // Fatigue starts at turn 12 and grows by 2 each turn: 2 damage on turn 12 and 6 on
            // turn 14.
            var damage = (run.Turn - 11) * 2;
            var before = run.Health;
            Hurt(damage, "Gauntlet fatigue reduced your health to 0, bypassing block and armor.", true);
            Log($"Gauntlet fatigue deals {damage} damage (bypasses block and armor).");
            if (observe is not null)
                observe(new(CombatCueKind.Fatigue, -1, "Fatigue", before - run.Health, 0, 0, 0,
                    EffectKind.Damage, 0));
        }
        // Defeat is checked before victory. Thorns can kill enemies during their attacks, so
        // victory is checked again here.
        if (run.Health <= 0) { Defeat(); return null; } if (CheckVictory()) return null;
        // Player block is reset only here, so block gained lasts through the enemies' attacks.
        run.Turn++; run.Block = 0; run.Energy = run.Stats.Energy; Draw(run.Stats.HandSize); Log($"Turn {run.Turn}. Energy restored."); return null;
    }

    public string? Continue()
    {
        var run = Run; if (run is null || run.Phase != RunPhase.Victory) return "Finish this fight first.";
        // Edition.DemoFinished can end progress here before the next fight begins.
        if (Edition.DemoFinished(Profile)) return Edition.EndMessage;
        run.Floor = run.NextFloor; BeginFight(); return null;
    }
    private void Defeat() { Run!.Phase = RunPhase.Defeat; Log($"Defeated on encounter {Run.Floor}, turn {Run.Turn}. {Run.DefeatReason ?? "Your health reached 0."} Every earned acorn is safe."); }
    /// <summary>
    /// Does nothing when no run is active.
    /// </summary>
    public void Abandon() { if (Profile.InRun) { Log("You chose to end the expedition and return to camp. Every earned acorn is safe."); Run!.Phase = RunPhase.ReturnedToCamp; } }
}
