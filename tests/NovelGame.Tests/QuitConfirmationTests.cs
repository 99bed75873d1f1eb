/*
 * Checks the quit question opened from the title's fourth row. No is selected first, and left or
 * right move the choice, shown by which button has a SelectionImage. No, Escape, and Yes by key or
 * click are each tried, and game.Host.Ended tells whether the program ended.
 */
using Xunit;

namespace NovelGame.Tests
{
    public class QuitConfirmationTests
    {
        const string Question = "\"ゲームを終了しますか？\"";

        /// <summary>
        /// From the top title row, three downs reach the quit row.
        /// </summary>
        static void OpenQuitQuestion(TestGame game) => game.Do("key down", "key down", "key down", "key enter");

        [Fact]
        public void NoAndEscapeCloseTheQuestionAndTheTitleWorksAgain()
        {
            using var game = TestGame.Start(",,,Hello.");
            OpenQuitQuestion(game);
            Assert.Single(game.Lines(Question));
            Assert.Single(game.Lines("NoButton/SelectionImage"));
            game.Do("key left");
            Assert.Single(game.Lines("YesButton/SelectionImage"));
            Assert.Empty(game.Lines("NoButton/SelectionImage"));
            game.Do("key right", "key enter");
            Assert.Empty(game.Lines(Question));
            Assert.False(game.Host.Ended);
            // The title cursor stays on the quit row after No, so one Enter opens the question
            // again.
            game.Do("key enter");
            Assert.Single(game.Lines(Question));
            game.Do("key escape");
            Assert.Empty(game.Lines(Question));
            game.Do("key up");
            // Up from the quit row lands on the row at -280, which shows the title takes keys
            // again after Escape.
            Assert.Contains("(-184, -280)", game.Lines("Canvas/CurrentIcon:")[0]);
        }

        [Fact]
        public void YesByEnterOrByClickQuitsTheGame()
        {
            using var game = TestGame.Start(",,,Hello.");
            OpenQuitQuestion(game);
            game.Do("key left", "key enter");
            Assert.True(game.Host.Ended);
            // Restart gives a new host, whose Ended starts false.
            game.Restart();
            Assert.False(game.Host.Ended);
            OpenQuitQuestion(game);
            game.Do("click YesButton");
            Assert.True(game.Host.Ended);
        }
    }
}
