/*
 * Drives the fileselections command through TestGame and checks what the browser shows and what it
 * stores. Each scenario first collects files with the set and delete commands, then opens the
 * browser. The tests read the category label and the card names from the screen, move with keys or
 * clicks, and check that the pick lands in the named variable. One test covers the chara scope
 * with two picks. The other covers the all scope after removals, a strip that is passed over, and
 * the log line written when nothing can be chosen.
 */
using System.Linq;
using Xunit;

namespace NovelGame.Tests
{
    public class FileSelectionsTests
    {
        /// <summary>The browser's category and the names on its cards, as shown.</summary>
        static string Shown(TestGame game)
            => string.Join(" ", game.Lines("/CategoryName:").Concat(game.Lines("/Name:")).Select(l => l.Split('"')[1]));

        /// <summary>
        /// The item is collected too, but the chara scope lists only Alice and Bob. The second
        /// fileselections call stores into again, so a click pick is checked the same way as a key
        /// pick.
        /// </summary>
        [Fact]
        public void CharaBrowserListsTheCollectedCharactersAndStoresThePickedOneByKeysOrClicks()
        {
            using var game = TestGame.Start(
                ",,,Collecting.",
                "com,,setcharafile,1,0,shikinuri,alice",
                "com,,setcharafile,2,0,shikinuri,bob",
                "com,,setitemfile,item_kettle",
                "com,,fileselections,chara,picked",
                ",,,You picked v[picked].",
                "com,,fileselections,chara,again",
                ",,,Then v[again].");
            // NewGame stops on "Collecting."; this Enter runs the set commands and opens the
            // browser on its first card.
            game.NewGame().Do("key enter");
            // Shown puts the category label first and then the card names in screen order, so this
            // also checks that Bob follows Alice.
            Assert.Equal("キャラクター Alice Bob", Shown(game));
            Assert.Single(game.Lines("Sentence: \"Lives next door. / Loves tea.\""));
            game.Do("key right");
            Assert.Single(game.Lines("Sentence: \"Knows every path in the park.\""));
            // Enter picks the card under the cursor, and the stored value is the file key bob, not
            // the shown name Bob.
            game.Do("key enter", "wait 1");
            Assert.Single(game.Lines("\"You picked bob.\""));

            // The first click on a card only selects it and shows its title; a second click on the
            // same card picks it.
            game.Do("key enter", "click Bob");
            Assert.Single(game.Lines("Title: \"Bob\""));
            game.Do("click Bob", "wait 1");
            Assert.Single(game.Lines("\"Then bob.\""));
        }

        [Fact]
        public void AllScopeShowsAStripPerCategoryAsTheFileCommandsLeftThemAndAnEmptyOneIsPassedOver()
        {
            using var game = TestGame.Start(
                ",,,Collecting.",
                "com,,wholefileset,",
                "com,,deletecharafile,alice",
                "com,,deleteitemfile,1",
                "com,,deleteinfofile,1,0,spirit,spirit",
                "com,,setdictfile,dict_tea",
                "com,,fileselections,all,picked",
                ",,,Got v[picked].",
                "com,,refresh,",
                "com,,fileselections,chara,none",
                ",,,Nothing left.");
            // The strips show what wholefileset left after one character, one item and one info
            // entry were deleted.
            game.NewGame().Do("key enter");
            Assert.Equal("キャラクター Bob", Shown(game));
            game.Do("key down");
            Assert.Equal("アイテム Coat", Shown(game));
            game.Do("key down");
            Assert.Equal("式塗り Town", Shown(game));
            // Spirit was deleted and the dictionary entry has no strip: nothing further down.
            game.Do("key down");
            Assert.Equal("式塗り Town", Shown(game));
            // Enter picks the selected Town card of the third strip and stores its key, town.
            game.Do("key enter", "wait 1");
            Assert.Single(game.Lines("\"Got town.\""));

            // After refresh the chara scope has nothing to show, so the command writes its scope
            // to the log and the story goes straight on.
            game.Do("key enter", "wait 1");
            Assert.Contains("fileselections has no selectable content. scope=chara", game.Log);
            Assert.Single(game.Lines("\"Nothing left.\""));
        }
    }
}
