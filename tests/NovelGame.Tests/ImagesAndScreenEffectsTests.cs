/*
 * Runs scripted games through TestGame and checks the screen lines it reports: images and
 * characters on their layers, move actions, fades and layer effects, and windows, overlay text,
 * the progress bar, telepathy and click particles. Each test starts a game from script rows and
 * steps it with key presses, clicks and waits through Do. It then reads state back with Lines,
 * which returns each reported "path: details" line that contains the given fragment. Shown, Line
 * and Next are the shared readers. Next presses Enter and waits, so each call moves the story one
 * text line on and returns what the window shows.
 */
using System.Linq;
using NovelGame.Player;
using TMPro;
using UnityEngine;
using Xunit;

namespace NovelGame.Tests
{
    public class ImagesAndScreenEffectsTests
    {
        /// <summary>The text of the message window now.</summary>
        static string Shown(TestGame game) => game.Lines("MainText:").Select(l => l.Split('"')[1]).SingleOrDefault();

        /// <summary>The screen line of the object at that path (under Canvas), or null.</summary>
        static string Line(TestGame game, string path) => game.Lines("Canvas/" + path + ":").SingleOrDefault();

        /// <summary>Enter, then the shown text once the effects before it have run and it is typed out.</summary>
        static string Next(TestGame game, string wait = "wait 1.5")
        {
            game.Do("key enter", wait);
            // Shown takes the text between the first pair of double quotes on the single MainText
            // line, so it is null while the message window reports no text.
            return Shown(game);
        }

        [Fact]
        public void ImagesAndCharactersShowOnTheirLayersAndTheStoryGoesOn()
        {
            // Rows starting with com run the command named in the third field, with its arguments
            // after it. The other rows are text lines whose last field is the text shown; a name
            // in the second and third fields marks the speaker.
            using var game = TestGame.Start(
                "com,,putbg,bg_room",
                "com,,setchara,alice",
                "com,,setchara,bob",
                "com,,charaimage,alice,x=-400",
                "com,,charaimage,bob,x=400; y=-20; scale=90",
                ",alice,Alice,Alice speaks.",
                "com,,express,alice,smile",
                "com,,outfit,alice,school",
                "com,,changecolor,bob,blue",
                ",alice,Alice,Bob is blue.",
                "com,,setlockcolor,bob,false",
                "com,,setallcharacolor,red",
                "com,,wait,1",
                "com,,putimage,name=letter; sprite=ev_letter; parent=event; x=100; y=50; scale=150; color=red_50",
                "com,,puticon,alice,question,seflag=false; wait=100",
                ",bob,Bob,A letter.",
                "com,,puticon,alice,nosuchicon,",
                ",,,No such icon.",
                "com,,cutin,cut_flash,alice,smile",
                ",,,After the cut-in.",
                "com,,removeimage,letter",
                "com,,charablack,bob",
                ",,,Bob is gone.",
                "com,,charawhite,bob",
                ",,,Bob is back.");
            // NewGame and a one-second wait run every command up to the first text line, Alice
            // speaks.
            game.NewGame().Do("wait 1");
            Assert.Equal("Canvas/Background/background: [bg_room]", game.Lines("Background/").Single());
            // A character with no x/y option sits at 0 on that axis. Scale is given in percent, so
            // bob's scale=90 is reported as scale 0.9, and alice's default size adds no scale
            // term.
            Assert.Equal("Canvas/Chara/alice: [alice_body_default_default] at (-400, 0)", Line(game, "Chara/alice"));
            // The speaker is highlighted: the one who does not speak is greyed.
            Assert.Equal("Canvas/Chara/bob: [bob_body_default_default] #808080 at (400, -20) scale 0.9", Line(game, "Chara/bob"));

            // The sprite name is built as body, outfit, expression: after express smile and outfit
            // school, alice_body_default_default becomes alice_body_school_smile.
            Assert.Equal("Bob is blue.", Next(game));
            Assert.Equal("Canvas/Chara/alice: [alice_body_school_smile] at (-400, 0)", Line(game, "Chara/alice"));
            Assert.Contains("[bob_body_default_default] #0000FF", Line(game, "Chara/bob"));

            // This Enter runs setlockcolor, setallcharacolor red and the one-second wait, so both
            // characters are read while that wait is still running.
            game.Do("key enter");
            Assert.Contains("#FF0000", Line(game, "Chara/alice"));
            Assert.Contains("#FF0000", Line(game, "Chara/bob"));
            // The wait ends; the icon runs to its end before the story goes on, and a press meanwhile is not taken.
            game.Do("wait 1");
            // With parent=event the image goes under Canvas/Event, scale=150 reads as 1.5, and
            // color=red_50 gives #FF0000 with alpha 0.5.
            Assert.Equal("Canvas/Event/letter: [ev_letter] #FF0000 alpha 0.5 at (100, 50) scale 1.5", Line(game, "Event/letter"));
            // The icon is a child of the character it was put on, named after the character and
            // the icon.
            Assert.Contains("[icon_question]", Line(game, "Chara/alice/alice's icon Question"));
            game.Do("key enter");
            // Null means the Enter was not taken while the icon's wait=100 still holds the story.
            Assert.Null(Shown(game));
            game.Do("wait 1");
            Assert.Equal("A letter.", Shown(game));
            // Once the icon has run to its end, its object is gone from the report.
            Assert.Null(Line(game, "Chara/alice/alice's icon Question"));
            // An unknown icon is passed over, and the line after it is shown.
            Assert.Equal("No such icon.", Next(game));

            // cutin shows its image with the named character inside it, using the given
            // expression, before the text line after it appears.
            game.Do("key enter");
            Assert.Equal("Canvas/CutinDisplay/CutinImage: [cut_flash]", Line(game, "CutinDisplay/CutinImage"));
            Assert.Equal("Canvas/CutinDisplay/CutinImage/Character: [alice_body_default_smile]", Line(game, "CutinDisplay/CutinImage/Character"));
            game.Do("wait 1");
            Assert.Equal("After the cut-in.", Shown(game));
            // Lines matches any reported line containing the fragment, so an empty result means no
            // cut-in object is left anywhere.
            Assert.Empty(game.Lines("CutinImage"));

            Assert.Equal("Bob is gone.", Next(game));
            Assert.Null(Line(game, "Event/letter"));
            Assert.Null(Line(game, "Chara/bob"));
            Assert.Equal("Bob is back.", Next(game));
            // charawhite brings bob back at his old position and scale, and with no color term:
            // the tints set earlier are not carried over.
            Assert.Equal("Canvas/Chara/bob: [bob_body_default_default] at (400, -20) scale 0.9", Line(game, "Chara/bob"));
        }

        /// <summary>
        /// Each effect command is followed by a text line named after it, so reaching that line
        /// shows the effect's hold on the story is over. After then checks where the effect left
        /// the object.
        /// </summary>
        [Fact]
        public void MoveActionsFadesAndLayerEffectsRunAndTheStoryGoesOnAfterThem()
        {
            using var game = TestGame.Start(
                "com,,putbg,bg_room",
                "com,,setchara,alice",
                "com,,setchara,bob",
                "com,,charaimage,alice,x=-400",
                "com,,charaimage,bob,x=400",
                "com,,putimage,name=letter; sprite=ev_letter; parent=event",
                ",,,Start.",
                "com,,wait,0.2",
                "com,,moveimage,alice,jump,",
                ",,,jump done.",
                "com,,moveimage,alice,doublejump,",
                ",,,doublejump done.",
                "com,,moveimage,alice,shake,",
                ",,,shake done.",
                "com,,moveimage,bob,dashout,x=1400; time=0.5",
                ",,,dashout done.",
                "com,,moveimage,bob,dashin,x=300; time=0.5",
                ",,,dashin done.",
                "com,,moveimage,letter,fadecolor,color=red; time=0.3",
                ",,,fadecolor done.",
                "com,,moveimage,alice,scale,scale=150; time=0.3",
                ",,,scale done.",
                "com,,moveimage,alice,rotate,angle=90; time=0.3",
                ",,,rotate done.",
                "com,,moveimage,alice,pulse,num=2; time=0.4",
                ",,,pulse done.",
                "com,,moveimage,alice,pendulum,angle=20; num=1; time=0.4",
                ",,,pendulum done.",
                "com,,moveimage,bob,knockdown,time=0.6",
                ",,,knockdown done.",
                "com,,screenfadeout,",
                ",,,screenfadeout done.",
                "com,,screenfadein,",
                ",,,screenfadein done.",
                "com,,blackfade,alice",
                ",,,blackfade done.",
                "com,,whitefade,alice",
                ",,,whitefade done.",
                "com,,distlayer,chara",
                ",,,distlayer done.",
                "com,,stopdistlayer,chara",
                ",,,stopdistlayer done.",
                "com,,blurlayer,name=background; time=1",
                ",,,blurlayer done.",
                "com,,shakelayer,name=chara; time=1; strength=strong",
                ",,,shakelayer done.");
            game.NewGame().Do("wait 1", "key enter");
            // Pressed after the short wait, the jump is in the air.
            Assert.DoesNotContain("at (-400, 0)", Line(game, "Chara/alice"));
            // One more second lets the jump finish and the text line after it be typed out.
            game.Do("wait 1");
            Assert.Equal("jump done.", Shown(game));

            // Moves to the line named after the action and compares the object's whole report
            // line; a null expected means the object must not be reported at all.
            void After(string action, string path, string expected)
            {
                Assert.Equal(action + " done.", Next(game));
                Assert.Equal(expected == null ? null : "Canvas/" + path + ": " + expected, Line(game, path));
            }
            After("doublejump", "Chara/alice", "[alice_body_default_default] at (-400, 0)");
            After("shake", "Chara/alice", "[alice_body_default_default] at (-400, 0)");
            // dashout and dashin end at the x they were given (1400, then 300), not at bob's first
            // x of 400.
            After("dashout", "Chara/bob", "[bob_body_default_default] at (1400, 0)");
            After("dashin", "Chara/bob", "[bob_body_default_default] at (300, 0)");
            After("fadecolor", "Event/letter", "[ev_letter] #FF0000");
            // Changes add up: the scale 1.5 set here stays through rotate, and pulse and pendulum
            // leave both scale and rotation as they found them.
            After("scale", "Chara/alice", "[alice_body_default_default] at (-400, 0) scale 1.5");
            After("rotate", "Chara/alice", "[alice_body_default_default] at (-400, 0) scale 1.5 rot 90");
            After("pulse", "Chara/alice", "[alice_body_default_default] at (-400, 0) scale 1.5 rot 90");
            After("pendulum", "Chara/alice", "[alice_body_default_default] at (-400, 0) scale 1.5 rot 90");
            After("knockdown", "Chara/bob", "[bob_body_default_default] at (1500, 0)");
            // screenfadeout leaves a black fade image on the ScreenFade layer; screenfadein
            // removes it.
            After("screenfadeout", "ScreenFade/fade", "[fade] #000000 scale 1.2");
            After("screenfadein", "ScreenFade/fade", null);
            // blackfade takes alice off the report, and whitefade brings her back with the scale
            // and rotation she had before.
            After("blackfade", "Chara/alice", null);
            After("whitefade", "Chara/alice", "[alice_body_default_default] at (-400, 0) scale 1.5 rot 90");
            // distlayer puts the UI/LayerDistortion material on the characters of the named layer,
            // and stopdistlayer takes it off again.
            After("distlayer", "Chara/alice", "[alice_body_default_default] material UI/LayerDistortion at (-400, 0) scale 1.5 rot 90");
            After("stopdistlayer", "Chara/alice", "[alice_body_default_default] at (-400, 0) scale 1.5 rot 90");

            // The blur is read while it runs: the background carries the material during the
            // one-second effect and no longer has it afterwards.
            game.Do("key enter");
            Assert.Equal("Canvas/Background/background: [bg_room] material UI/LayerDistortion", Line(game, "Background/background"));
            game.Do("wait 1.5");
            Assert.Equal("blurlayer done.", Shown(game));
            Assert.Equal("Canvas/Background/background: [bg_room]", Line(game, "Background/background"));

            // The Chara layer's own RectTransform is read, since shakelayer moves the layer object
            // rather than the character lines.
            var chara = (RectTransform)GameHost.Find("Canvas/Chara").transform;
            game.Do("key enter");
            Assert.NotEqual(Vector2.zero, chara.anchoredPosition);
            // Null while the layer shakes: the story waits for the shake before showing its text
            // line.
            Assert.Null(Shown(game));
            game.Do("wait 1.5");
            Assert.Equal("shakelayer done.", Shown(game));
            // When the shake ends, the layer is back at its rest position.
            Assert.Equal(Vector2.zero, chara.anchoredPosition);
        }

        [Fact]
        public void WindowsOverlayTextProgressBarTelepathyAndClickParticles()
        {
            using var game = TestGame.Start(
                ",,,Start.",
                "com,,windowout,",
                "com,,wait,1",
                "com,,windowin,",
                ",,,Window back.",
                "com,,textwindowout,",
                "com,,puttext,in=fade;out=fade;x=0;y=200;color=#FF0000;fontsize=48;text=Hello there;time=1",
                "com,,puttext,in=typewriter;out=instant;x=-300;y=-100;text=Typed;time=2;nextflag=true",
                "com,,windowin,",
                ",,,After the texts.",
                "com,,startprogressbar,",
                "com,,updateprogressbar,40",
                ",,,Forty.",
                "com,,endprogressbar,",
                "com,,starttelepathy,",
                ",alice,Alice,(Can you hear me?)",
                "com,,endtelepathy,",
                "com,,puttext,in=typewriter;out=fade;text=Bye;time=0.5;nextflag=true",
                ",,,Out loud.",
                ",,,The end.");
            // windowout hides both the message window and the quick menu while the wait command
            // runs.
            game.NewGame().Do("wait 1", "key enter");
            Assert.Empty(game.Lines("MessageWindow"));
            Assert.Empty(game.Lines("QuickMenu"));
            game.Do("wait 1.5");
            Assert.Equal("Window back.", Shown(game));
            Assert.NotEmpty(game.Lines("QuickMenu"));

            // textwindowout hides only the message window; the quick menu stays.
            game.Do("key enter");
            Assert.Empty(game.Lines("MessageWindow"));
            Assert.NotEmpty(game.Lines("QuickMenu"));
            // The fading-in text is read mid-fade, so any alpha of the form 0.x is accepted, and
            // the fontsize option is checked on the TMP_Text itself.
            Assert.Matches(@"^Canvas/TextLayer/Text\(Clone\): ""Hello there"" #FF0000 alpha 0\.\d+ at \(0, 200\)$", game.Lines("TextLayer").Single());
            Assert.Equal(48f, GameHost.Find("TextLayer/Text(Clone)").GetComponent<TMP_Text>().fontSize);
            game.Do("wait 2.5");
            Assert.Equal("After the texts.", Shown(game));
            // With nextflag=true the story goes on while the text types, so the regex accepts any
            // part of Typed from T onward.
            Assert.Matches(@"^Canvas/TextLayer/Text\(Clone\): ""T(y(p(e(d)?)?)?)?"" at \(-300, -100\)$", game.Lines("TextLayer").Single());

            Assert.Equal("Forty.", Next(game));
            // updateprogressbar 40 sets the bar's fill to 0.40 and its label to 40%.
            Assert.Equal("Canvas/ProgressRoot/ProgressBar_Instance/BarFill: [progress_fill] fill 0.40", game.Lines("BarFill").Single());
            Assert.Contains("\"40%\"", game.Lines("PercentText").Single());
            Assert.Empty(game.Lines("TextLayer"));

            Assert.Equal("(Can you hear me?)", Next(game));
            Assert.Empty(game.Lines("ProgressBar"));
            // The telepathy state is kept on SaveFileManager: it is on for the line between
            // starttelepathy and endtelepathy, and off after.
            Assert.True(SaveFileManager.Instance.GetCurrentTelepathyFlag());
            Assert.Equal("Out loud.", Next(game));
            Assert.False(SaveFileManager.Instance.GetCurrentTelepathyFlag());
            // The typed text fades out beside the story, which goes on.
            Assert.Equal("The end.", Next(game));

            // Where the mouse presses (the message window, below the centre), a particle burst plays.
            game.Do("click MessageWindow");
            // The burst is spawned as star(Clone) under SaveFileManager.
            Assert.Equal("SaveFileManager/star(Clone): * particles * at (0, -3.9)", game.Lines("particles").Single());
        }
    }
}
