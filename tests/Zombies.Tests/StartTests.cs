/*
 * Starts a game through RunningGame and checks that its current menu is "mainmenu".
 */
using Xunit;

namespace Zombies.Tests
{
    /// <summary>
    /// xUnit runs tests in the "Game" collection one after another, not in parallel.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void TheProgramStartsThroughTheLogosToTheMainMenu()
        {
            RunningGame game = RunningGame.AtMainMenu();
            Assert.Equal("mainmenu", game.CurrentMenu);
        }
    }
}
