/*
 * Defines the card data: effect kinds, schools, effects whose amount grows with an upgrade level,
 * and cards that turn their effects into rules text, a targeting flag and glossary entries.
 * Catalog holds the fixed card list, a lookup by id built from it, and the starter deck as a list
 * of ids. Card text is produced on demand from the effects and a level, so a description never
 * drifts from the numbers the card carries.
 */
namespace SealedGauntlet.Core;

/// <summary>
/// Each All* kind is the all-enemies form of Damage, Poison or Burn, and is folded into that base
/// kind when glossary entries are built.
/// </summary>
public enum EffectKind { Damage, AllDamage, Block, Poison, AllPoison, Burn, AllBurn, Strength, Thorns, Heal, Draw, Energy, Weak, Vulnerable }

/// <summary>
/// In the order of Illustration.SchoolColors, which is indexed by the school's value.
/// </summary>
public enum School { Steel, Bastion, Ember, Venom, Arcane, Wild }

/// <summary>
/// Growth defaults to 1; the catalog passes 0 for effects that must not scale, such as the single
/// energy or draw steps.
/// </summary>
public sealed record Effect(EffectKind Kind, int Amount, int Growth = 1)
{
    /// <summary>
    /// Amount plus Growth per level, so Damage 7 with growth 2 gives 7 at level 0 and 11 at level
    /// 2; checked arithmetic throws OverflowException instead of wrapping for huge levels.
    /// </summary>
    public int At(int level) => checked(Amount + Growth * level);
}

/// <summary>
/// Effects keep their given order, which fixes the sentence order in Describe and the entry order
/// in ExplainEffects.
/// </summary>
public sealed record Card(string Id, string Name, School School, int Energy,
    int Price, string Flavor, bool Exhaust, params Effect[] Effects)
{
    /// <summary>
    /// Zero or less means unset, and no card in Catalog.Cards sets it.
    /// </summary>
    public int EmpowerBaseCost { get; init; }
    /// <summary>
    /// Without an explicit base, the price plus 24 is used, so Quicksteel at price 18 costs 42.
    /// </summary>
    public int EmpowerCost => EmpowerBaseCost > 0 ? EmpowerBaseCost : Price + 24;

    /// <summary>
    /// Joins one sentence per effect with ". " and ends with a period, so Foxfire at level 0 reads
    /// "Deal 4 damage. Apply 4 burn."; a kind with no arm adds an empty sentence, and the exhaust
    /// note is appended last.
    /// </summary>
    public string Describe(int level) =>
        string.Join(". ", Effects.Select(e => e.Kind switch
        {
            EffectKind.Damage => $"Deal {e.At(level)} damage",
            EffectKind.AllDamage => $"Deal {e.At(level)} damage to ALL enemies",
            EffectKind.Block => $"Gain {e.At(level)} block",
            EffectKind.Poison => $"Apply {e.At(level)} poison",
            EffectKind.AllPoison => $"Apply {e.At(level)} poison to ALL enemies",
            EffectKind.Burn => $"Apply {e.At(level)} burn",
            EffectKind.AllBurn => $"Apply {e.At(level)} burn to ALL enemies",
            EffectKind.Strength => $"Gain {e.At(level)} strength this fight",
            EffectKind.Thorns =>
                $"Gain {e.At(level)} thorns this fight",
            EffectKind.Heal => $"Restore {e.At(level)} health",
            EffectKind.Draw => $"Draw {e.At(level)} card{(e.At(level) == 1 ? "" : "s")}",
            EffectKind.Energy => $"Gain {e.At(level)} energy",
            EffectKind.Weak => $"Apply weak for {e.At(level)} turns",
            EffectKind.Vulnerable => $"Apply vulnerable for {e.At(level)} turns",
            _ => ""
        })) + "." + (Exhaust ? " Exhaust for this fight." : "");

    /// <summary>
    /// True only for kinds that hit one chosen enemy; All* kinds, block, draw and other self
    /// effects need no target, so Crescent Cleave is false and Pommel Tap is true.
    /// </summary>
    public bool NeedsTarget =>
        Effects.Any(e => e.Kind is EffectKind.Damage or EffectKind.Poison or EffectKind.Burn
            or EffectKind.Weak or EffectKind.Vulnerable);

    /// <summary>
    /// Evaluated lazily, so an unexpected kind throws only when enumeration reaches it.
    /// </summary>
    public IEnumerable<(string Term, string Meaning)> ExplainEffects()
    {
        // Folding All* kinds before Distinct means a card with both Damage and AllDamage yields
        // one Damage entry, in order of first appearance.
        foreach (var basic in Effects.Select(e => e.Kind switch
        {
            EffectKind.AllDamage => EffectKind.Damage,
            EffectKind.AllPoison => EffectKind.Poison,
            EffectKind.AllBurn => EffectKind.Burn,
            _ => e.Kind
        }).Distinct())
        {
            // Every defined kind is covered after the fold, so the throwing arm is reached only by
            // a value outside the enum.
            yield return basic switch
            {
                EffectKind.Damage => ("Damage",
                    "Hits immediately, with enemy block absorbing damage first."),
                EffectKind.Block => ("Block",
                    "Absorbs incoming attack damage. Adds to your current block; " +
                    "unused block clears at the start of your next turn."),
                EffectKind.Poison => ("Poison",
                    "At the end of your turn, before enemies act, deals damage " +
                    "equal to its stacks, bypassing block. Then loses 1 stack. " +
                    "Reapplying adds stacks."),
                EffectKind.Burn => ("Burn",
                    "At the end of your turn, before enemies act, deals damage " +
                    "equal to its stacks, bypassing block. Then loses 2 stacks. " +
                    "Reapplying adds stacks."),
                EffectKind.Strength => ("Strength",
                    "Each stack adds 1 damage to each direct card hit, including " +
                    "hits on all enemies. Stacks for this fight."),
                EffectKind.Thorns => ("Thorns",
                    "Each stack deals 1 damage back after each enemy attack hit, " +
                    "even if you block it. Bypasses enemy block. Stacks for this fight."),
                EffectKind.Heal => ("Healing",
                    "Restores your health up to your maximum. Health carries over " +
                    "to the next encounter."),
                EffectKind.Draw => ("Draw",
                    "Draws from your draw pile, reshuffling the discard pile when " +
                    "needed. Your hand holds at most 12 cards."),
                EffectKind.Energy => ("Energy",
                    "Adds energy to spend this turn. Unspent energy does not carry " +
                    "over; energy resets at the start of your next turn."),
                EffectKind.Weak => ("Weak",
                    "Reduces the enemy's attack damage by 25% (rounded down). " +
                    "Loses 1 turn after that enemy acts. Reapplying adds turns."),
                EffectKind.Vulnerable => ("Vulnerable",
                    "The enemy takes 50% more direct card damage (rounded down), " +
                    "before block. Loses 1 turn after it acts; reapplying adds turns."),
                _ => throw new ArgumentOutOfRangeException("kind")
            };
        }
        // Exhaust is a card flag rather than an effect, so its entry always comes after the effect
        // entries.
        if (Exhaust)
        {
            yield return ("Exhaust",
                "After playing, this copy is removed for the rest of this fight. " +
                "It returns for the next encounter.");
        }
    }
}

public static class Catalog
{
    /// <summary>
    /// Short builder that keeps the card table below readable.
    /// </summary>
    private static Effect E(EffectKind kind, int amount, int growth = 1) => new(kind, amount, growth);

    /// <summary>
    /// The default arm answers for Wild and for any value outside the enum.
    /// </summary>
    public static string SchoolHint(School s) => s switch
    {
        School.Steel => "Direct damage & strength",
        School.Bastion => "Block & retaliation",
        School.Ember => "Burn & sweeping attacks",
        School.Venom => "Poison & attrition",
        School.Arcane => "Draw & energy",
        _ => "Healing & resilience"
    };

    /// <summary>
    /// Ids must be unique, because ById is built from this array by ToDictionary, which throws on a
    /// duplicate key while the class initialises.
    /// </summary>
    public static readonly Card[] Cards =
    [
        new("jab", "Quicksteel", School.Steel, 1, 18, "A small blade. A certain answer.", false,
            E(EffectKind.Damage, 7, 2)),
        new("cleave", "Crescent Cleave", School.Steel, 1, 28, "Leave a little moonlight behind.", false,
            E(EffectKind.AllDamage, 6, 2)),
        new("heavy", "Giant's Swing", School.Steel, 2, 24, "Put your whole story into it.", false,
            E(EffectKind.Damage, 17, 3)),
        new("pommel", "Pommel Tap", School.Steel, 1, 20, "An unexpectedly persuasive argument.", false,
            E(EffectKind.Damage, 6, 2), E(EffectKind.Weak, 1, 0)),

        new("guard", "Oakguard", School.Bastion, 1, 18, "Stand as the old forest stands.", false,
            E(EffectKind.Block, 7, 2)),
        new("fortress", "Pocket Fortress", School.Bastion, 2, 28, "Home is wherever the shield is.", false,
            E(EffectKind.Block, 17, 3)),
        new("thorns", "Briar Mantle", School.Bastion, 1, 32, "Hugs are no longer encouraged.", true,
            E(EffectKind.Thorns, 3)),
        new("shelter", "Turtle Tactics", School.Bastion, 1, 30, "The shell is part of the plan.", false,
            E(EffectKind.Block, 10, 2), E(EffectKind.Weak, 1, 0)),

        new("spark", "Foxfire", School.Ember, 1, 20, "The forest has a mischievous spark.", false,
            E(EffectKind.Damage, 4), E(EffectKind.Burn, 4)),
        new("fireball", "Pocket Sun", School.Ember, 2, 28, "Handle with unreasonable confidence.", false,
            E(EffectKind.Damage, 10, 2), E(EffectKind.Burn, 6)),
        new("cinder", "Cindercloak", School.Ember, 1, 25, "Warm company. Terrible manners.", false,
            E(EffectKind.Block, 5), E(EffectKind.Burn, 3)),
        new("flare", "Lantern Flare", School.Ember, 0, 28, "A bright idea, briefly.", true,
            E(EffectKind.Burn, 6, 2)),

        new("sting", "Nettle Needle", School.Venom, 1, 20, "A tiny problem that grows on you.", false,
            E(EffectKind.Damage, 3), E(EffectKind.Poison, 4)),
        new("toxin", "Witch's Teacup", School.Venom, 1, 25, "Best served to someone else.", false,
            E(EffectKind.Poison, 7, 2)),
        new("spores", "Spore Parade", School.Venom, 2, 38, "Everyone gets a little souvenir.", false,
            E(EffectKind.AllPoison, 5)),
        new("wither", "Wiltwhisper", School.Venom, 1, 28, "A discouraging word to the roots.", false,
            E(EffectKind.Poison, 3), E(EffectKind.Weak, 2, 0)),

        new("bolt", "Starshard", School.Arcane, 1, 20, "A piece of a much bigger wish.", false,
            E(EffectKind.Damage, 8, 2)),
        new("surge", "Bottled Thunder", School.Arcane, 0, 42, "Please open outdoors.", true,
            E(EffectKind.Energy, 2, 0), E(EffectKind.Block, 2)),
        new("ward", "Moonveil", School.Arcane, 1, 26, "Even moonlight can hold a door.", false,
            E(EffectKind.Block, 6), E(EffectKind.Draw, 1, 0)),
        new("hex", "Frog Hex", School.Arcane, 1, 30, "A brief adjustment of perspective.", false,
            E(EffectKind.Damage, 3), E(EffectKind.Weak, 2, 0), E(EffectKind.Vulnerable, 1, 0)),

        new("mend", "Honeybrew", School.Wild, 1, 24, "A little sweetness for the road.", true,
            E(EffectKind.Heal, 8, 2)),
        new("bark", "Barkskin", School.Wild, 1, 22, "Borrow something sturdy.", false,
            E(EffectKind.Block, 6), E(EffectKind.Thorns, 1, 0)),
        new("pounce", "Lynx Leap", School.Wild, 1, 24, "The landing is someone else's problem.", false,
            E(EffectKind.Damage, 6), E(EffectKind.Draw, 1, 0)),
        new("roots", "Rootsnare", School.Wild, 1, 25, "The path would like a word.", false,
            E(EffectKind.Damage, 4), E(EffectKind.Weak, 2, 0))
    ];

    /// <summary>
    /// Built once from Cards at type initialisation; looking up an unknown id throws
    /// KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Card> ById =
        Cards.ToDictionary(c => c.Id);

    /// <summary>
    /// Twelve card ids, repeated for multiple copies: five jab, five guard, one ward and one
    /// pounce; each must be a key in ById.
    /// </summary>
    public static readonly string[] Starter =
    [
        "jab", "jab", "jab", "jab", "jab",
        "guard", "guard", "guard", "guard", "guard",
        "ward", "pounce"
    ];
}
