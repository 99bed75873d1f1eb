/*
 * Checks that starting from the title shows the first line with its speaker's name, and that a
 * later narration line clears the name.
 */
using Xunit;

namespace NovelGame.Tests
{
    public class StartTests
    {
        [Fact]
        public void NewGameFromTheTitleShowsTheFirstLineWithItsSpeaker()
        {
            using var game = TestGame.Start(
                ",alice,Alice,Good morning!",
                ",,,The second line.");
            Assert.Contains("はじめから", game.Screen);
            game.NewGame();
            Assert.Single(game.Lines("\"Good morning!\""));
            Assert.Single(game.Lines("\"Alice\""));
            game.Do("key enter", "key enter");
            Assert.Single(game.Lines("\"The second line.\""));
            Assert.Empty(game.Lines("\"Alice\""));
        }
    }
}
