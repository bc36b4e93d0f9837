/*
 * Checks that progress written by ProfileStore comes back exactly as it was saved, and that every
 * art file the UI asks for exists on disk. The profile test saves into a new folder under the temp
 * directory. A missing file there yields the default 12-card profile, and a saved mid-run profile
 * can resume play.
 */
using SealedGauntlet.Core;
using SealedGauntlet.Data;
using SealedGauntlet.UI;
using Xunit;

namespace SealedGauntlet.Tests;

public class SavedProgressTests
{
    [Fact]
    public void AProfileComesBackAsItWasSavedUnderItsJsonNames()
    {
        // A fresh GUID folder means no earlier save exists, so the first Load has to build a
        // default profile.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "profile.json");
        var store = new ProfileStore(path);
        Assert.Equal(12, store.Load().Deck.Count);
        var game = new Game(new Profile { Acorns = 1234.5m, LifetimeAcorns = 2000 });
        Assert.Null(game.BuyCard("cleave"));
        Assert.Null(game.UpgradeCard("jab"));
        Assert.Null(game.Train("health"));
        Assert.Null(game.StartRun(3));
        store.Save(game.Profile);

        var json = File.ReadAllText(path);
        // Acorns are written under the JSON name Shards: 1234.5 − 28 (cleave) − 42 (jab rank) − 30
        // (training) leaves 1134.5.
        Assert.Contains("\"Shards\": 1134.5", json);
        Assert.Contains("\"LifetimeShards\": 2000", json);
        var loaded = new Game(store.Load());
        // Reserializing the loaded profile reproduces the file byte for byte, so no field is lost
        // or reshaped on load.
        Assert.Equal(json, System.Text.Json.JsonSerializer.Serialize(loaded.Profile, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        Assert.True(loaded.Profile.InRun);
        Assert.Equal((1, 1, 1), (loaded.Profile.Owned["cleave"], loaded.Profile.CardLevel("jab"), loaded.Profile.Rank("health")));
        Assert.Null(loaded.Play(0, 0));
        // No settings file exists yet, so the loaded settings carry ReducedMotion as false.
        Assert.False(store.LoadSettings().ReducedMotion);
    }

    [Fact]
    public void EveryArtPathTheGameLoadsShips()
    {
        // This climbs five directories up from the test output folder to the Art/SoftClay folder;
        // each missing file is reported by its path.
        var root = Path.Combine(AppContext.BaseDirectory, "../../../../../Art/SoftClay/");
        Assert.All(SoftClayArt.AllPaths, path => Assert.True(File.Exists(root + path), path));
    }
}
