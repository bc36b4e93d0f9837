using SealedGauntlet.Core;
using Xunit;
namespace SealedGauntlet.Tests;
public class GameTests
{
    [Fact]
    public void NewProfileStartsARun()
    {
        var game = new SealedGauntlet.Core.Game(new Profile());
        Assert.Null(game.StartRun(7));
    }
}
