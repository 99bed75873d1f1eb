/*
 * Checks saving and loading through the in-game menu and the loadcheck command. The first test
 * builds three scenario files and saves to slot 1 while two changefile calls deep. It then plays
 * on and loads slot 1, once in game and once after Restart from the title. AssertSlotOneBack
 * checks that the screen, the backlog, the return path and a variable all came back. The second
 * test checks that loadcheck restores the state at its checkpoint, or goes to the title when there
 * is none.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NovelGame.Tests
{
    public class SaveLoadTests
    {
        const string Menu = "MenuButton(Clone)";

        /// <summary>The text of the message window now.</summary>
        static string Shown(TestGame game) => game.Lines("MainText:").Select(l => l.Split('"')[1]).SingleOrDefault();

        /// <summary>The saved state is on screen: the line, the pictures, the progress bar, the backlog; then the return stack (two
        /// files deep) leads back through the sub file to the main one, where the variable shows in "Score is 15.".</summary>
        static void AssertSlotOneBack(TestGame game)
        {
            Assert.Equal("MainScene", UnityEngine.Engine.ActiveSceneName);
            // Shown gives null when no MainText line is on screen and throws when there is more
            // than one.
            Assert.Equal("Inside the deep file.", Shown(game));
            Assert.Single(game.Lines("Background/background: [bg_room]"));
            Assert.Single(game.Lines("Chara/alice: [alice_body_default_default] at (-400, 0)"));
            // Only the characters on screen at the save come back, not every row of CharacterInfo.csv.
            Assert.Empty(game.Lines("Chara/bob"));
            Assert.Single(game.Lines("ProgressBar_Instance/PercentText: \"30%\""));
            game.Do("click LogButton(Clone)");
            Assert.Equal(new[] { "Line one in the room.", "Pick one.", "You picked 2.", "Inside the deep file." },
                game.Lines("BacklogRow(Clone)/Sentence:").Select(l => l.Split('"')[1]));
            // Closing the log and one Enter finish the deep file, and its return leads back into
            // sub.
            game.Do("click BacklogClose", "key enter", "wait 1");
            Assert.Equal("Back in the sub file.", Shown(game));
            game.Do("key enter", "wait 1", "key enter", "wait 1");
            // Sub's return lands in main after its changefile. There score, set to 5 in sub, gets
            // += 10, which makes 15.
            Assert.Equal("Score is 15.", Shown(game));
        }

        [Fact]
        public void SlotOneSavedAfterAChoiceFileChangesAndASetvarComesBackInGameAndAfterARestart()
        {
            using var game = TestGame.StartFiles(
                ("main", string.Join("\n",
                    "com,,chapter,Prologue",
                    "com,,putbg,bg_room",
                    "com,,startprogressbar,",
                    "com,,updateprogressbar,30",
                    ",,,Line one in the room.",
                    "com,,setchara,alice",
                    "com,,charaimage,alice,x=-400",
                    ",alice,Alice,Pick one.",
                    "com,,choicebegin,",
                    "com,,choice,0,0,100,Have tea",
                    "com,,choice,1,0,-100,Go for a walk",
                    "com,,choiceend,",
                    ",alice,Alice,You picked v[choiceValue].",
                    "com,,changefile,sub,tagname=start",
                    "com,,setvar,int,score,+=,10",
                    "com,,putbg,bg_park",
                    ",,,Now somewhere else.",
                    ",,,Score is v[score].")),
                ("sub", string.Join("\n",
                    "com,,tag,start",
                    "com,,setvar,int,score,=,5",
                    "com,,changefile,sub2,tagname=deep",
                    ",,,Back in the sub file.",
                    "com,,return,")),
                ("sub2", string.Join("\n",
                    "com,,tag,deep",
                    ",,,Inside the deep file.",
                    "com,,return,")));
            // Fewer than four characters: a Continue once threw on a debug line that read the fourth.
            File.WriteAllText(Path.Combine(game.AssetsDir, "Texts", "CharacterInfo.csv"),
                "SpriteName,DisplayName,FullName,Hiragana,Description,DetailedDescription,VoiceSE\nalice,Alice,Alice,alice,A,B,\nbob,Bob,Bob,bob,C,D,");
            // The presses reach the choice, the click picks "Go for a walk", and the next Enter
            // passes both changefile calls into sub2.
            game.NewGame().Do("key enter", "key enter", "click Go for a walk", "key enter", "wait 1");
            Assert.Equal("Inside the deep file.", Shown(game));

            // Three downs and Enter open the save screen from the menu. The next Enter saves into
            // the first slot, and two escapes return to the story.
            game.Do("click " + Menu, "key down", "key down", "key down", "key enter", "key enter", "key escape", "key escape");
            // Playing on runs the two returns, through sub and then back to main's next line.
            game.Do("key enter", "wait 1", "key enter", "wait 1");
            Assert.Equal("Now somewhere else.", Shown(game));

            // Load: slot 2 is empty and only beeps; slot 1 brings the saved state back.
            game.Do("click " + Menu, "key down", "key down", "key down", "key down", "key enter", "key down", "key enter");
            Assert.Single(game.Lines("A_beep_lab"));
            Assert.Equal("Now somewhere else.", Shown(game));
            // Up returns to slot 1 and Enter loads it; the wait covers the scene change.
            game.Do("key up", "key enter", "wait 2");
            AssertSlotOneBack(game);

            // After a restart, the title's second row opens the load screen, where the slot shows
            // the chapter saved with it.
            game.Restart().Do("key down", "key enter");
            Assert.Single(game.Lines("chaptername: \"Prologue\""));
            game.Do("key enter", "wait 2");
            AssertSlotOneBack(game);
        }

        [Fact]
        public void LoadcheckBringsBackItsCheckpointOrGoesToTheTitleWithoutOne()
        {
            using var game = TestGame.Start(
                "com,,putbg,bg_room",
                ",,,Before the checkpoint.",
                "com,,setvar,int,tries,=,1",
                "com,,checkpoint,cp1",
                ",,,After the checkpoint try v[tries].",
                "com,,setvar,int,tries,+=,1",
                "com,,putbg,bg_park",
                ",,,Something went wrong.",
                "com,,loadcheck,cp1").NewGame();
            // The story is now past the checkpoint, with tries at 2 and bg_park as the background.
            game.Do("key enter", "wait 1", "key enter", "wait 1");
            Assert.Equal("Something went wrong.", Shown(game));
            game.Do("key enter", "wait 3");
            // loadcheck brought back tries 1 and bg_room, the state at checkpoint cp1.
            Assert.Equal("After the checkpoint try 1.", Shown(game));
            Assert.Single(game.Lines("Background/background: [bg_room]"));

            // This scenario never makes cp1, so loadcheck can only send the game back to the
            // title.
            using var none = TestGame.Start(",,,No checkpoint here.", "com,,loadcheck,cp1").NewGame();
            none.Do("key enter", "wait 1");
            Assert.Equal("TitleScene", UnityEngine.Engine.ActiveSceneName);
            Assert.Contains("はじめから", none.Screen);
        }
    }
}
