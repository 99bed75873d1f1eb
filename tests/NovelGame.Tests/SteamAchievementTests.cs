/*
 * Checks the steam command: the achievement it names is unset before the command runs, set once
 * the story passes it, and logged. The story then continues to the next line.
 */
using Steamworks;
using Xunit;

namespace NovelGame.Tests
{
    public class SteamAchievementTests
    {
        [Fact]
        public void SteamCommandUnlocksTheAchievementAndTheStoryGoesOn()
        {
            using var game = TestGame.Start(
                ",,,Before.",
                "com,,steam,ACH_FIRST,",
                ",,,After the achievement.");
            game.NewGame();
            SteamUserStats.GetAchievement("ACH_FIRST", out bool before);
            Assert.False(before);
            game.Do("key enter", "key enter");
            Assert.Single(game.Lines("\"After the achievement.\""));
            // GetAchievement returns true when it could read the achievement, and the out value
            // tells whether it is unlocked.
            Assert.True(SteamUserStats.GetAchievement("ACH_FIRST", out bool unlocked));
            Assert.True(unlocked);
            Assert.Contains("Steam achievement set: ACH_FIRST", game.Log);
        }
    }
}
