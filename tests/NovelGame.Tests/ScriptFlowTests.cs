/*
 * Checks how a script moves from line to line: choices, variables, tag, debug and cheat jumps,
 * file changes with arguments, and if/elseif/else blocks with int, string and bool conditions.
 * Each test builds its script from rows and steps it with Do, reading the message window through
 * Shown. Next presses Enter and waits one second. Read collects the shown line plus count - 1 more
 * through Next, so Read(game, 6) returns six texts in story order.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NovelGame.Tests
{
    public class ScriptFlowTests
    {
        /// <summary>The text of the message window now.</summary>
        static string Shown(TestGame game) => game.Lines("MainText:").Select(l => l.Split('"')[1]).SingleOrDefault();

        /// <summary>Enter, then the text of the next line once it is typed out.</summary>
        static string Next(TestGame game)
        {
            game.Do("key enter", "wait 1");
            return Shown(game);
        }

        /// <summary>The shown line and the next ones: <paramref name="count"/> lines in all.</summary>
        static string[] Read(TestGame game, int count)
            => new[] { Shown(game) }.Concat(Enumerable.Range(1, count - 1).Select(_ => Next(game))).ToArray();

        [Fact]
        public void AChoiceBranchesOneWayByClickAndTheOtherByKeys()
        {
            using var game = TestGame.Start(
                "com,,choicebegin,",
                "com,,choice,0,0,100,Have tea",
                "com,,choice,1,0,-100,Go for a walk",
                "com,,choiceend,",
                "com,,if,v[choiceValue]==1",
                ",,,Tea it is.",
                "com,,else,",
                ",,,A walk then.",
                "com,,ifend,");
            // No to the menu's title question keeps the choice's own window on top of the window stack.
            game.NewGame().Do("wait 1", "click MenuButton(Clone)", "key up", "key enter", "click No", "key escape");
            // After the menu is opened and left, the choices window must still be the top window,
            // or the choice could not take the click.
            Assert.IsType<WindowSystem.ChoicesWindowAdapter>(WindowSystem.WindowManager.Instance.GetTopWindow());
            game.Do("click Have tea", "wait 1");
            Assert.Equal("Tea it is.", Shown(game));
            // Once a choice is made, the other option is no longer on screen.
            Assert.Empty(game.Lines("Go for a walk"));

            // Restart gives a fresh game. Key down moves from the first option to the second, and
            // choiceValue counts from 1: Have tea gives 1 and Go for a walk gives 2.
            game.Restart().NewGame().Do("wait 1", "key down", "key enter", "wait 1");
            Assert.Equal("A walk then.", Shown(game));
            Assert.Equal(2, UnityEngine.Object.FindFirstObjectByType<GameManager>().variablesManager.GetVariable("choiceValue"));
        }

        [Fact]
        public void VariablesJumpsAndFileChangesLandOnTheRightLines()
        {
            // score becomes 5, then 8 after += 3, and next = v[score]+1 = 9. changefile passes
            // tea, 2 and 6 as side_0 to side_2 with the given types and starts at tag sub, so "Not
            // reached." is skipped. return comes back to the row after changefile.
            using var game = TestGame.StartFiles(
                ("main", string.Join("\n",
                    "com,,chapter,Day One",
                    "com,,setvar,int,score,=,5",
                    "com,,setvar,int,score,+=,3",
                    "com,,setvar,auto,next,=,v[score]+1",
                    ",,,Score is v[score] then v[next].",
                    "com,,changefile,side,arguments=tea,2,6;types=string,int,int;tagname=sub,",
                    ",,,Back from the side file.",
                    "com,,tagjump,t1",
                    ",,,Skipped by tagjump.",
                    "com,,tag,t1",
                    ",,,After tagjump.",
                    "com,,debugjump,far",
                    ",,,Skipped by debugjump.",
                    "com,,tag,home",
                    "com,,cheatjump,end",
                    ",,,Cheatjump passed over.",
                    "com,,cheatjump,end",
                    ",,,Skipped by cheatjump.",
                    "com,,tag,end",
                    ",,,After cheatjump.")),
                ("side", string.Join("\n",
                    ",,,Not reached.",
                    "com,,tag,sub",
                    ",,,In the side file: v[side_0] v[side_1] v[side_2].",
                    "com,,return,",
                    "com,,tag,far",
                    ",,,After debugjump.",
                    "com,,debugjump,home")));
            // NewGame runs the rows up to the first text line, including the chapter command.
            game.NewGame();
            Assert.Equal("Day One", CurrentSessionStore.Instance.ChapterName);
            // debugjump far crosses into the side file, and its debugjump home returns to main.
            // The first cheatjump is passed over because the gate is off.
            Assert.Equal(new[] { "Score is 8 then 9.", "In the side file: tea 2 6.", "Back from the side file.", "After tagjump.", "After debugjump.", "Cheatjump passed over." },
                Read(game, 6));

            // The gate is the editor tool's; in the game it stays off.
            CheatJumpGate.SetEnabled(true);
            // With the gate on, the second cheatjump lands on tag end.
            try { Assert.Equal("After cheatjump.", Next(game)); }
            finally { CheatJumpGate.SetEnabled(false); }
        }

        [Fact]
        public void ConditionsPickTheirBranchForIntStringAndBool()
        {
            (string condition, bool expected)[] cases =
            {
                ("v[flag]", true),
                ("NOT v[flag]", false),
                ("v[flag] == true", true),
                ("v[flag] == false", false),
                ("v[off] == false", true),
                ("v[flag] != true", false),
                ("(v[flag] == true) AND NOT v[off]", true),
                ("v[off] == true OR v[score] > 7", true),
                ("v[never] > 3", false),
            };
            // score is 8, name is Alice, flag is true and off is false. never is not set, and the
            // case comparing it to 3 takes the else branch.
            var lines = new List<string>
            {
                "com,,setvar,int,score,=,8",
                "com,,setvar,string,name,=,Alice",
                "com,,setvar,bool,flag,=,true",
                "com,,setvar,bool,off,=,false",
                "com,,if,v[score]==7", ",,,int if", "com,,elseif,v[score]==8", ",,,int elseif", "com,,else,", ",,,int else", "com,,ifend,",
                "com,,if,v[name]==Bob", ",,,string if", "com,,elseif,v[name]==Alice", ",,,string elseif", "com,,ifend,",
                // Nested blocks inside a branch not taken are skipped with it.
                "com,,if,v[score]==7", "com,,if,v[score]==8", ",,,nested if", "com,,ifend,", ",,,outer if", "com,,else,", ",,,outer else", "com,,ifend,",
                "com,,if,v[score]==8", ",,,taken", "com,,else,", "com,,if,v[score]==8", ",,,nested else", "com,,ifend,", "com,,ifend,",
            };
            // Each case becomes its own if/else block, so case i shows either "i true" or "i
            // false".
            for (int i = 0; i < cases.Length; i++)
                lines.AddRange(new[] { "com,,if," + cases[i].condition, $",,,{i} true", "com,,else,", $",,,{i} false", "com,,ifend," });

            using var game = TestGame.Start(lines.ToArray());
            game.NewGame();
            // The four fixed blocks come first, then one line per case: with nine cases, Read
            // takes 13 lines.
            var expected = new[] { "int elseif", "string elseif", "outer else", "taken" }.Concat(cases.Select((c, i) => $"{i} {(c.expected ? "true" : "false")}"));
            Assert.Equal(expected, Read(game, cases.Length + 4));
        }
    }
}
