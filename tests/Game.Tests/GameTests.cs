/*
 * Exercises the game rules through the Game object, which holds a Profile and the current Run.
 * Every action returns null on success or a player-facing message on refusal, and a refused action
 * leaves acorns, deck and run as they were. Most combat tests start from Fight, which begins a
 * real run and then swaps in a known enemy and hand so that damage, energy and status numbers can
 * be traced exactly.
 */
using SealedGauntlet.Core;
using Xunit;

namespace SealedGauntlet.Tests;

public class GameTests
{
    /// <summary>A started run facing one slime that slaps for 6, with the given hand.</summary>
    static Game Fight(params string[] hand)
    {
        var game = new Game(new Profile());
        // Starting the run first gives a proper RunState with energy, health and piles; only the
        // enemy list and hand are overwritten afterwards.
        Assert.Null(game.StartRun(7));
        var run = game.Run!;
        // A fixed 40-health, attack-6 slime is used so the expected health values in later tests
        // can be worked out by hand.
        run.Enemies = [new Enemy { Species = "slime", Name = "Slime", Health = 40, MaxHealth = 40, Attack = 6 }];
        run.Hand = [.. hand];
        return game;
    }

    [Fact]
    public void BuyingACopyQuadruplesTheNextPrice()
    {
        var game = new Game(new Profile { Acorns = 100 });
        // The first copy costs 28 and the next 112, four times as much. After one purchase, 100 −
        // 28 leaves 72, which is too little for the second copy.
        Assert.Equal(28m, game.CopyCost("cleave"));
        Assert.Null(game.BuyCard("cleave"));
        Assert.Equal(72m, game.Profile.Acorns);
        Assert.Equal(1, game.Profile.Owned["cleave"]);
        Assert.Equal(112m, game.CopyCost("cleave"));
        Assert.Equal("You need more acorns for this copy.", game.BuyCard("cleave"));
        Assert.Equal(72m, game.Profile.Acorns);
        Assert.Equal("Unknown card.", game.BuyCard("nothing"));
    }

    [Fact]
    public void EmpoweringStopsAtTheDemoRank()
    {
        var game = new Game(new Profile { Acorns = 1000 });
        // A default profile owns jab but not cleave, so ranking cleave is refused before any cost
        // is checked.
        Assert.Equal("Purchase this card first.", game.UpgradeCard("cleave"));
        for (var rank = 0; rank < Edition.MaxCardRank; rank++) Assert.Null(game.UpgradeCard("jab"));
        Assert.Equal(3, game.Profile.CardLevel("jab"));
        // The three rank steps cost 42, 76 and 137, which leaves 745 of the 1000 acorns; the
        // refused fourth attempt charges nothing.
        Assert.Equal(1000m - 42 - 76 - 137, game.Profile.Acorns);
        Assert.Equal("Maximum card rank reached.", game.UpgradeCard("jab"));
        Assert.Equal(745m, game.Profile.Acorns);
    }

    [Fact]
    public void TrainingCostsGrowAndStopAtTheDemoLimit()
    {
        var game = new Game(new Profile { Acorns = 30 });
        var health = Game.Upgrades.Single(u => u.Id == "health");
        // With exactly 30 acorns the first rank empties the purse, so the second rank has to wait
        // until acorns are topped up.
        Assert.Equal(30m, game.TrainingCost(health));
        Assert.Null(game.Train("health"));
        Assert.Equal("You need more acorns for this training.", game.Train("health"));
        game.Profile.Acorns = 1000;
        Assert.Null(game.Train("health"));
        // Only two training ranks are allowed here, and after both of them maximum health reads
        // 72.
        Assert.Equal("Maximum training rank reached.", game.Train("health"));
        Assert.Equal(72, PlayerStats.From(game.Profile).MaxHealth);
        Assert.Equal("Unknown training.", game.Train("nothing"));
    }

    [Fact]
    public void TheDeckHoldsOwnedCopiesUpToCapacity()
    {
        var game = new Game(new Profile { Acorns = 100 });
        Assert.Null(game.BuyCard("cleave"));
        // Buying a copy does not place it in the deck, and the default deck is already at its
        // 12-card capacity.
        Assert.Equal("Your deck is full. Remove a card first.", game.AddToDeck("cleave"));
        Assert.Null(game.RemoveFromDeck("jab"));
        Assert.Null(game.AddToDeck("cleave"));
        Assert.Null(game.RemoveFromDeck("guard"));
        // Only one cleave is owned, and it is already in the deck after the swap, so the count
        // drops to 11 with guard removed.
        Assert.Equal("All owned copies are already in your deck.", game.AddToDeck("cleave"));
        Assert.Equal(11, game.Profile.Deck.Count);
        Assert.Equal("This card isn't in your deck.", game.RemoveFromDeck("bolt"));
    }

    [Fact]
    public void BossSkipUnlocksAtAFullHealthCheckpointAndStartsThere()
    {
        var game = new Game(new Profile { BossSkipEnabled = false });
        // Boss Skip stays locked until FullHealthCheckpoint is set. Once it is on, a run starts at
        // that checkpoint (floor 3) instead of floor 1.
        Assert.Equal("Begin a higher encounter at full health to unlock Boss Skip.", game.SetBossSkip(true));
        game.Profile.FullHealthCheckpoint = 3;
        Assert.Null(game.SetBossSkip(true));
        Assert.Null(game.StartRun(5));
        Assert.Equal(3, game.Run!.Floor);
        game.Abandon();
        Assert.Null(game.SetBossSkip(false));
        Assert.Null(game.StartRun(5));
        Assert.Equal(1, game.Run!.Floor);
    }

    [Fact]
    public void StartingARunSealsTheDeckAndBeginsTheFirstEncounter()
    {
        var game = new Game(new Profile());
        game.Profile.Deck.RemoveAt(0);
        // The message shows the allowed size range, here exactly 12 cards, so dropping one card
        // blocks the start.
        Assert.Equal("Choose 12–12 cards before sealing your deck.", game.StartRun());
        game.Profile.Deck.Add("bolt");
        Assert.Equal("Your deck contains copies you don't own.", game.StartRun());
        game.Profile.Deck[^1] = "jab";
        Assert.Null(game.StartRun(11));
        var run = game.Run!;
        // The 12 sealed cards split into 5 in hand and 7 in the draw pile; the run opens with 3
        // energy and 60 health.
        Assert.Equal((1, RunPhase.Combat, 5, 7, 3, 60), (run.Floor, run.Phase, run.Hand.Count, run.DrawPile.Count, run.Energy, run.Health));
        Assert.Single(run.Enemies);
        Assert.Equal(1, game.Profile.Runs);
        // While a run is active, a second start and all camp actions (buying, deck edits) are
        // refused.
        Assert.Equal("A gauntlet is already in progress.", game.StartRun());
        Assert.Equal("Return to camp before making purchases.", game.BuyCard("jab"));
        Assert.Equal("Your deck is sealed for this run.", game.RemoveFromDeck("jab"));
    }

    [Fact]
    public void PlayingCardsPaysEnergyHitsBlocksExhaustsAndWins()
    {
        var game = Fight("jab", "guard", "thorns", "jab");
        var run = game.Run!;
        var cues = new List<CombatCue>();
        // Jab on enemy 0 costs 1 energy (3 → 2) and deals 7 damage (40 → 33), reporting a single
        // PlayerHit cue through the callback.
        Assert.Null(game.Play(0, 0, cues.Add));
        Assert.Equal((33, 2), (run.Enemies[0].Health, run.Energy));
        Assert.Equal(CombatCueKind.PlayerHit, cues.Single().Kind);
        // Each play removes the card from the hand, so index 0 now reaches guard and then thorns.
        Assert.Null(game.Play(0));
        Assert.Equal(7, run.Block);
        Assert.Null(game.Play(0));
        // Thorns leaves the hand for the exhausted list rather than the discard. With the energy
        // spent, the last jab is refused.
        Assert.Equal(["thorns"], run.Exhausted);
        Assert.Equal("Not enough energy. End your turn to refill.", game.Play(0));
        run.Energy = 1;
        run.Enemies[0].Health = 5;
        // Target index 1 does not exist because there is only one enemy, so it counts as no living
        // enemy.
        Assert.Equal("Choose a living enemy.", game.Play(0, 1));
        Assert.Null(game.Play(0, 0));
        Assert.Equal(RunPhase.Victory, run.Phase);
        // Killing the last enemy switches the run to Victory and credits the floor-1 reward
        // straight into the profile.
        Assert.Equal(Game.Reward(1), run.LastReward);
        Assert.Equal(18m, game.Profile.Acorns);
        Assert.Equal("There is no active fight.", game.Play(0));
    }

    [Fact]
    public void APreviewShowsWhatPlayThenDoesAndLeavesTheRunAlone()
    {
        var game = Fight("pommel", "jab");
        var run = game.Run!;
        run.Strength = 2;
        run.Enemies[0].Vulnerable = 1;
        run.Enemies[0].Block = 3;
        var state = run.RandomState;
        var preview = game.PreviewCard(1, 0)!;
        // The 13 total splits into 3 taken by the enemy's block and 10 taken from its health,
        // which the real play then confirms (40 → 30).
        Assert.Equal("13", preview.Lines[0].Value);
        Assert.Equal("10 HP lost · 3 blocked", preview.Lines[0].Context);
        // Health, block, hand and RandomState are all unchanged, so a preview draws no randomness
        // and applies nothing.
        Assert.Equal((40, 3, 2, state), (run.Enemies[0].Health, run.Enemies[0].Block, run.Hand.Count, run.RandomState));
        Assert.Null(game.Play(1, 0));
        Assert.Equal(30, run.Enemies[0].Health);
        // There is no enemy at index 3, so no preview is produced.
        Assert.Null(game.PreviewCard(0, 3));
    }

    [Fact]
    public void EndingTheTurnTicksStatusesLetsEnemiesActAndDrawsAgain()
    {
        var game = Fight("jab");
        var run = game.Run!;
        var enemy = run.Enemies[0];
        enemy.Poison = 4; enemy.Burn = 3; run.Thorns = 2; run.Block = 2;
        var cues = new List<CombatCue>();
        Assert.Null(game.EndTurn(cues.Add));
        // The 7 equals poison 4 plus burn 3, and the further 2 equals the player's thorns. Poison
        // drops by 1 and burn by 2.
        Assert.Equal((3, 1, 40 - 7 - 2), (enemy.Poison, enemy.Burn, enemy.Health));
        // The slime's 6 attack minus the player's 2 block leaves 4 lost.
        Assert.Equal(60 - 4, run.Health);
        Assert.Equal([CombatCueKind.EnemyDamageOverTime, CombatCueKind.EnemyAttack], cues.Select(c => c.Kind));
        // The next turn draws a fresh 5-card hand, refills 3 energy and clears block.
        Assert.Equal((2, 5, 3, 0), (run.Turn, run.Hand.Count, run.Energy, run.Block));
        Assert.Equal(1, enemy.Pattern);
        Assert.Equal("Bubble up", game.GetIntent(enemy).Label);
    }

    [Fact]
    public void FatigueAndEnemyHitsCanDefeatThePlayer()
    {
        var game = Fight();
        var run = game.Run!;
        run.Turn = 12;
        run.Enemies[0].Pattern = 1;
        run.Health = 2;
        var cues = new List<CombatCue>();
        Assert.Null(game.EndTurn(cues.Add));
        // At pattern 1 the slime gains 9 block instead of attacking, so the defeat comes from the
        // fatigue cue at turn 12 and not from a hit.
        Assert.Equal((CombatCueKind.EnemyEffect, EffectKind.Block, 9), (cues[0].Kind, cues[0].Effect, cues[0].Amount));
        Assert.Equal(CombatCueKind.Fatigue, cues[^1].Kind);
        Assert.Equal(RunPhase.Defeat, run.Phase);
        Assert.StartsWith("Gauntlet fatigue", run.DefeatReason);
        // A defeat ends the run in the profile, so InRun is false again.
        Assert.False(game.Profile.InRun);
    }

    [Fact]
    public void PoisonAndBurnAloneCanWinBeforeTheEnemyActs()
    {
        var game = Fight();
        var run = game.Run!;
        run.Enemies[0].Poison = 40;
        Assert.Null(game.EndTurn());
        // 40 poison equals the slime's 40 health, so it dies before acting and the player's 60
        // health is untouched.
        Assert.Equal((RunPhase.Victory, 60), (run.Phase, run.Health));
    }

    [Fact]
    public void ContinueGoesToTheNextEncounterUntilTheDemoEnds()
    {
        var game = Fight("jab");
        Assert.Equal("Finish this fight first.", game.Continue());
        game.Run!.Enemies[0].Health = 1;
        Assert.Null(game.Play(0, 0));
        Assert.Null(game.Continue());
        Assert.Equal((2, RunPhase.Combat), (game.Run.Floor, game.Run.Phase));
        game.Run.Floor = Edition.LastEncounter;
        game.Run.Phase = RunPhase.Victory;
        Assert.True(Edition.DemoFinished(game.Profile));
        // On the last encounter, Continue returns the edition's end message and leaves the floor
        // where it is.
        Assert.Equal(Edition.EndMessage, game.Continue());
        Assert.Equal(Edition.LastEncounter, game.Run.Floor);
    }

    [Fact]
    public void AbandoningReturnsToCampAndKeepsTheAcorns()
    {
        var game = Fight();
        game.Profile.Acorns = 50;
        game.Abandon();
        Assert.Equal(RunPhase.ReturnedToCamp, game.Run!.Phase);
        Assert.False(game.Profile.InRun);
        Assert.Equal(50m, game.Profile.Acorns);
        // Back at camp, purchases are allowed again, and 50 acorns covers cleave's 28.
        Assert.Null(game.BuyCard("cleave"));
    }

    [Fact]
    public void LoadingRejectsOverCapProgressAndEndsASavedDefeat()
    {
        var over = new Profile { CardLevels = new() { ["jab"] = 4 } };
        // A card rank of 4 is past the cap of 3, so construction throws instead of loading.
        var error = Assert.Throws<InvalidDataException>(() => new Game(over));
        Assert.Equal("This progress needs the full game. The original save has been kept.", error.Message);
        Assert.Throws<InvalidDataException>(() => new Game(new Profile { Run = new RunState { Floor = 6 } }));
        var saved = new Profile { Run = new RunState { Phase = RunPhase.Defeat, Health = 10 } };
        // A run saved in Defeat is closed on load and shows up as returned to camp.
        Assert.Equal(RunPhase.ReturnedToCamp, new Game(saved).Run!.Phase);
    }

    [Fact]
    public void CardTextDescribesTheRankAndExplainsEachTerm()
    {
        // At rank 2 jab deals 11 damage; at rank 0 it dealt 7 in the fight tests.
        Assert.Equal("Deal 11 damage.", Catalog.ById["jab"].Describe(2));
        Assert.Equal("Gain 3 thorns this fight. Exhaust for this fight.", Catalog.ById["thorns"].Describe(0));
        Assert.Equal("Gain 6 block. Draw 1 card.", Catalog.ById["ward"].Describe(0));
        Assert.Equal(["Damage"], Catalog.ById["cleave"].ExplainEffects().Select(e => e.Term));
        Assert.Equal(["Energy", "Block", "Exhaust"], Catalog.ById["surge"].ExplainEffects().Select(e => e.Term));
    }

    [Fact]
    public void RankCostsAddUpWithinTheCap()
    {
        var jab = Catalog.ById["jab"];
        // This total matches the three step prices charged in EmpoweringStopsAtTheDemoRank.
        Assert.Equal(42 + 76 + 137, (int)CardGrowth.CostToReach(jab, 0, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => CardGrowth.CostToReach(jab, 0, 4));
        // Growth at these inputs is capped at MaximumCost instead of being returned as-is.
        Assert.Equal(Game.MaximumCost, Game.GrowingCost(10, 4, 100));
    }
}
