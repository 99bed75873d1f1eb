/*
 * Drives a whole game through TestGame: each test starts it from comma-separated script lines,
 * steps it with click, key and wait commands, and asserts on the lines the text screen shows. The
 * tests cover the detailed menu's pages, going back to the title, and both forms of staff roll.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace NovelGame.Tests
{
    public class DetailedMenuTests
    {
        /// <summary>
        /// The menu button's on-screen name, which click commands target; it carries the suffix an
        /// instantiated copy gets.
        /// </summary>
        const string Menu = "MenuButton(Clone)";

        [Fact]
        public void MenuListsTheMetCharactersWithDetailAndTheUnlockedTermsThenEscapeLetsTheStoryGoOn()
        {
            // Alice and Bob are marked as met, and terms are unlocked both directly and from two
            // files, all before the first spoken line. Carol is never set, so the list must leave
            // her out.
            using var game = TestGame.Start(
                "com,,setchara,alice",
                "com,,setchara,bob",
                "com,,setdict,tea",
                "com,,setdictfile,dict_park",
                "com,,setitemfile,item_kettle",
                ",alice,Alice,Hello.",
                ",,,Next line.").NewGame();

            // Enter picks the first menu entry, the character list. Alice shows a face image,
            // while Bob shows only his ruby text.
            game.Do("click " + Menu, "key enter");
            Assert.Single(game.Lines("CharacterContent(Clone)/Image: [alice_face_default_default]"));
            Assert.Single(game.Lines("CharacterContent(Clone)/Ruby: \"bob\""));
            Assert.Empty(game.Lines("\"Carol\""));

            game.Do("click Bob");
            Assert.Single(game.Lines("CharacterDetailView(Clone)/Image: [bob_body_default_default]"));
            Assert.Single(game.Lines("CharacterDetailView(Clone)/Description: \"Bob knows every path in the park.\""));
            // Escape closes the detail view alone and leaves the character list open.
            game.Do("key escape");
            Assert.Empty(game.Lines("CharacterDetailView(Clone)"));
            Assert.NotEmpty(game.Lines("CharacterContent(Clone)"));

            // Escape goes back to the menu, Down moves to the next entry, and Enter opens the
            // dictionary. It holds the directly set term, the file-loaded term and the item
            // together.
            game.Do("key escape", "key down", "key enter");
            Assert.Single(game.Lines("DictionaryContent(Clone)/Description: \"A hot drink made from leaves.\""));
            Assert.Single(game.Lines("DictionaryContent(Clone)/Name: \"Park\""));
            Assert.Single(game.Lines("DictionaryContent(Clone)/Description: \"An old copper kettle.\""));

            // The first Escape leaves the list and the second closes the menu, after which Enter
            // resumes the story.
            game.Do("key escape", "key escape");
            Assert.Empty(game.Lines("DetailedMenu(Clone)"));
            game.Do("key enter");
            Assert.Single(game.Lines("\"Next line.\""));
        }

        [Fact]
        public void TitleInTheMenuAsksNoKeepsTheMenuYesAndGototitleReachTheTitleAndNewGameStartsAfresh()
        {
            using var game = TestGame.Start(
                "com,,charaimage,alice,x=0",
                ",,,First line.",
                "com,,chapter,Chapter Old",
                "com,,setchara,alice",
                "com,,charaimage,alice,x=0;outfit=school;express=smile",
                ",alice,Alice,Hello.",
                "com,,gototitle,").NewGame();
            // Enter passes the first line. The menu then opens, and the entry that Up reaches asks
            // for a yes/no confirmation.
            game.Do("key enter", "click " + Menu, "key up", "key enter");
            Assert.Single(game.Lines("YesNoOverlayWindow(Clone)/NoButton/Text: \"No\""));
            game.Do("click No");
            Assert.Empty(game.Lines("YesNoOverlayWindow(Clone)"));
            Assert.NotEmpty(game.Lines("DetailedMenu(Clone)/MenuBackground(Clone)"));

            // Yes leads to the title scene, and the 2-second wait lets that load finish.
            game.Do("key up", "key enter", "click Yes", "wait 2");
            Assert.Equal("TitleScene", Engine.ActiveSceneName);
            Assert.Contains("はじめから", game.Screen);

            // Two Enters run through to the script's gototitle, which also returns to the title.
            game.NewGame().Do("key enter", "key enter", "wait 2");
            Assert.Equal("TitleScene", Engine.ActiveSceneName);
            // A third new game must start clean: default outfit, empty chapter and no met
            // characters.
            game.NewGame();
            Assert.Single(game.Lines("\"First line.\""));
            // The previous game's outfit and chapter are gone.
            Assert.Single(game.Lines("Chara/alice: [alice_body_default_default]"));
            Assert.Equal("", CurrentSessionStore.Instance.ChapterName);
            game.Do("click " + Menu, "key enter");
            Assert.Empty(game.Lines("CharacterContent(Clone)"));
        }

        [Fact]
        public void StaffRollsInTextAndCsvFormRunAndOnlyASkippableRollOffersItsSkipButton()
        {
            // The first roll is in text form at a high speed; the second is the CSV-based slide
            // form, made skippable.
            using var game = TestGame.Start(
                "com,,staffroll,staffroll,speed=1000",
                ",,,After the text roll.",
                "com,,staffroll,credits,slide,speed=200;skippable=true",
                ",,,After the csv roll.");
            // Written after Start but before NewGame so the roll finds it. Row id 1 is listed
            // second yet shows first, then id 2 about 0.8 s later.
            File.WriteAllText(Path.Combine(game.AssetsDir, "StaffRoll", "credits.txt"),
                "id,sentence,image,align\n2,Music by Sample Composer,,center\n1,Story by Sample Writer,bg_park,left\n");
            game.NewGame();
            // The text roll runs first and holds back the next line.
            Assert.Empty(game.Lines("\"After the text roll.\""));
            Assert.Contains("Thanks for playing", game.Screen);
            // skippable defaults to false: no skip button, the roll runs to its end.
            Assert.Empty(game.Lines("StaffRoll(Clone)/SkipButton"));

            game.Do("wait 3");
            Assert.Empty(game.Lines("StaffRoll(Clone)"));
            Assert.Single(game.Lines("\"After the text roll.\""));

            // Enter advances past the first line to the CSV roll.
            game.Do("key enter");
            Assert.Single(game.Lines("StaffRollEntry/Still: [bg_park]"));
            Assert.Single(game.Lines("StaffRollEntry/Sentence: \"Story by Sample Writer\""));
            game.Do("wait 0.8");
            Assert.Single(game.Lines("StaffRollEntry/Sentence: \"Music by Sample Composer\""));
            // Clicking skip ends the roll early and the story goes on.
            game.Do("click SkipButton", "wait 0.1");
            Assert.Empty(game.Lines("StaffRoll(Clone)"));
            Assert.NotEmpty(game.Lines("\"After"));
        }
    }
}
