/*
 * Checks the title menu by keys: up and down move the cursor icon, read from its screen position,
 * and Enter starts the game and then advances the story.
 */
using System.Linq;
using Xunit;

namespace NovelGame.Tests
{
    public class GameControlsTests
    {
        [Fact]
        public void ArrowKeysMoveTheTitleCursorAndEnterRunsTheRowAndAdvancesTheStory()
        {
            using var game = TestGame.Start(",,,The first line.", ",,,The second line.");
            // Each press needs the release's canceled before the next one registers.
            game.Do("key down", "key down");
            // Two downs move the icon from y -120 to -280, which is 80 units per row.
            Assert.Contains("(-184, -280)", game.Lines("Canvas/CurrentIcon:").Single());
            game.Do("key up", "key up");
            Assert.Contains("(-184, -120)", game.Lines("Canvas/CurrentIcon:").Single());
            game.NewGame();
            Assert.Single(game.Lines("\"The first line.\""));
            game.Do("key enter", "key enter");
            Assert.Single(game.Lines("\"The second line.\""));
        }
    }
}
