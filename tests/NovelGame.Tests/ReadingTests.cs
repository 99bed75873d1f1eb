/*
 * Checks reading in MainScene: typed-out text with its markup turned into TextMeshPro tags, the
 * speaker name, and the talk sounds. It then checks auto, skip and the backlog from the quick
 * menu. Shown returns the message window's one screen line and Sounds joins all SEManager lines.
 * Where the screen line hides the markup, the tests read TMP_Text.text from objects found with
 * GameHost.Find.
 */
using System.Linq;
using NovelGame.Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace NovelGame.Tests
{
    public class ReadingTests
    {
        /// <summary>
        /// Single throws unless exactly one MainText line is on screen, so every call also checks
        /// that the window is shown once.
        /// </summary>
        static string Shown(TestGame game) => game.Lines("MessageWindow/MainText:").Single();
        static string Sounds(TestGame game) => string.Join("\n", game.Lines("SEManager:"));

        [Fact]
        public void TextLinesTypeOutWithSpeakerMarkupAndVoiceThenClickCompletesAndAdvances()
        {
            // The default talk SE is changed, so Alice's own voice from CharacterInfo.csv is told apart from it.
            using var game = TestGame.Start(
                "com,,changedefaulttalkse,A_Typewriter",
                @",alice,Alice(ありす),\redHello\endred\nthere \bfriend\endb. See [ruby;ルビ]漢字[eruby] and <ruby=かな>仮名</ruby> in \large large\endlarge letters and a tail long enough to keep typing for a good while. END",
                @",,,\se{knock}Narration now.",
                ",bob,？？？_Bob,Who is there?",
                "com,,gototitle,").NewGame();
            Assert.Single(game.Lines("NameText: \"Alice(ありす)\""));
            // The bracketed part of the name column shows as is on screen, but in the text
            // component it is set at half size.
            Assert.Equal("Alice<size=50%>(ありす)</size>", GameHost.Find("NameText").GetComponent<TMP_Text>().text);
            // The \n in the script appears as " / " in the screen line and as a real line break in
            // the component text.
            Assert.StartsWith("Canvas/MessageWindow/MainText: \"Hello / there", Shown(game));
            // The long line is still typing, so its END tail is not shown yet.
            Assert.DoesNotContain("END", Shown(game));
            Assert.Contains("♪ A_Char_springin", Sounds(game));
            Assert.DoesNotContain("A_Typewriter", Sounds(game));
            string text = GameHost.Find("MainText").GetComponent<TMP_Text>().text;
            Assert.Contains("<color=red>Hello</color>\nthere", text);
            // \b gives a color written as six hex digits; only the form is checked, not the value.
            Assert.Matches("<color=#[0-9A-F]{6}>friend</color>", text);
            Assert.Contains("<size=90> large</size>", text);

            // A click on the window while the line types completes it without moving on.
            game.Do("click NovelButton");
            // Both ruby forms show as the base text followed by the reading in parentheses. "in
            // large" has two spaces because the space after \large is kept inside the size tag.
            Assert.Contains("See 漢字(ルビ) and 仮名(かな) in  large letters", Shown(game));
            Assert.EndsWith("good while. END\" at (0, -20)", Shown(game));

            // The narration line has no name, plays \se{knock} once, and types with the changed
            // default talk sound.
            game.Do("key enter");
            Assert.Empty(game.Lines("NameText"));
            Assert.StartsWith("Canvas/MessageWindow/MainText: \"Narration", Shown(game));
            Assert.Single(game.Lines("♪ knock (once)"));
            Assert.Contains("♪ A_Typewriter", Sounds(game));

            game.Do("key enter", "key enter");
            // From "？？？_Bob" only the part before the underscore is shown as the name.
            Assert.Single(game.Lines("NameText: \"？？？\""));
            Assert.StartsWith("Canvas/MessageWindow/MainText: \"Who is", Shown(game));
        }

        [Fact]
        public void AutoAdvancesAfterTheAutoWaitUntilTurnedOff()
        {
            using var game = TestGame.Start(",,,One.", ",,,Two.", ",,,Three.", ",,,Four.", ",,,Five.", "com,,gototitle,").NewGame();
            game.Do("click AutoButton(Clone)");
            Assert.Single(game.Lines("AutoButton(Clone): [qm_auto_on]"));
            Assert.Single(game.Lines("\"One.\""));
            // The auto wait is 1.25 s at the default option once a line is fully shown.
            game.Do("wait 1.5");
            Assert.Single(game.Lines("\"Two.\""));
            game.Do("wait 1.5");
            Assert.Single(game.Lines("\"Three.\""));

            game.Do("click AutoButton(Clone)");
            Assert.Single(game.Lines("AutoButton(Clone): [qm_auto]"));
            string line = Shown(game);
            // Four seconds is more than three times the 1.25 s auto wait, yet the line does not
            // change once auto is off.
            game.Do("wait 4");
            Assert.Equal(line, Shown(game));
        }

        [Fact]
        public void SkipFliesOverReadLinesStopsOnAKeyOrClickAndAtTheFirstUnreadLineUnlessWholeSkipIsChosen()
        {
            // The lines between the tag and the jump are read once, then met again.
            var lines = new[] { "com,,setvar,auto,pass,=,0", "com,,tag,top" }
                .Concat(Enumerable.Range(1, 60).Select(i => $",,,Line {i}."))
                .Concat(new[] { "com,,if,v[pass]==0", "com,,setvar,auto,pass,=,1", "com,,tagjump,top", "com,,ifend,", ",,,Never read before.", ",,,After.", "com,,gototitle," });
            using var game = TestGame.Start(lines.ToArray()).NewGame();
            for (int i = 0; i < 60; i++) game.Do("key enter");
            Assert.Single(game.Lines("\"Line 1.\""));

            // Reads n out of "Line n." in the shown line.
            int Number() => int.Parse(Shown(game).Split("Line ")[1].Split('.')[0]);
            // Escape right after Skip stops it partway. The button is off again, and waiting shows
            // the line no longer moves.
            game.Do("click SkipButton(Clone)", "key escape");
            Assert.Single(game.Lines("SkipButton(Clone): [qm_skip]"));
            int stoppedAt = Number();
            Assert.InRange(stoppedAt, 5, 40);
            game.Do("wait 2");
            Assert.Equal(stoppedAt, Number());

            // A click on the window stops skip too, at least five lines past where the first stop
            // was.
            game.Do("click SkipButton(Clone)", "click NovelButton", "wait 2");
            Assert.Single(game.Lines("SkipButton(Clone): [qm_skip]"));
            int clickedAt = Number();
            Assert.InRange(clickedAt, stoppedAt + 5, 59);
            game.Do("wait 2");
            Assert.Equal(clickedAt, Number());

            // Skip alone runs over the read lines and halts at the first unread one, turning
            // itself off.
            game.Do("click SkipButton(Clone)", "wait 3");
            Assert.Single(game.Lines("\"Never read before.\""));
            Assert.Single(game.Lines("SkipButton(Clone): [qm_skip]"));

            // Whole skip chosen in the in-game Option is used by the next press: it runs over the unread lines.
            game.Do("click MenuButton(Clone)", "key down", "key down", "key enter", "click wholeSkip", "key escape", "key escape");
            // With whole skip, the press runs over the unread lines and through gototitle, so the
            // title scene is reached.
            game.Do("click SkipButton(Clone)", "wait 3");
            Assert.Equal("TitleScene", Engine.ActiveSceneName);
        }

        [Fact]
        public void TheLogButtonListsTheLinesShownAndItsCloseButtonGoesBackToTheStory()
        {
            using var game = TestGame.Start(
                ",alice,Alice(ありす),Good morning.",
                ",,,The sun is up.",
                ",bob,？？？_Bob,Who is there?",
                ",,,Fourth line.",
                "com,,gototitle,").NewGame();
            // The waits let each line finish, so the window shows the third line, and the fourth
            // has not been shown.
            game.Do("key enter", "wait 1", "key enter", "wait 1");
            game.Do("click LogButton(Clone)");
            string row = "Backlog(Clone)/Viewport/Content/BacklogRow(Clone)/";
            // The log lists the shown name Alice without its bracketed part, and the narration
            // line has no Name row.
            Assert.Equal(new[] { "Name: \"Alice\"", "Sentence: \"Good morning.\"", "Sentence: \"The sun is up.\"", "Name: \"？？？\"", "Sentence: \"Who is there?\"" },
                game.Lines(row).Select(l => l.Split(row)[1].Split(" at ")[0]));
            // Enter does not close the log.
            game.Do("key enter");
            Assert.NotEmpty(game.Lines("Backlog(Clone)"));

            game.Do("click BacklogClose");
            Assert.Empty(game.Lines("Backlog(Clone)"));
            // Closing the log goes back to the same line, and the story continues from it.
            Assert.Single(game.Lines("MainText: \"Who is there?\""));
            game.Do("key enter", "wait 1");
            Assert.Single(game.Lines("MainText: \"Fourth line.\""));
        }
    }
}
