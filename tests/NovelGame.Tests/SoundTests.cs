using Xunit;

namespace NovelGame.Tests
{
    public class SoundTests
    {
        /// <summary>The in-game options: a click on a bar sets it to 50.</summary>
        static void SetInGameVolume(TestGame game, string slider)
            => game.Do("click MenuButton(Clone)", "key down", "key down", "key enter", "click " + slider, "key escape", "key escape");

        [Fact]
        public void PlaybgmCrossfadesFadesOutPausesResumesStopsLoopsPastTwiceItsLengthAndFollowsTheBgmVolume()
        {
            using var game = TestGame.Start(
                "com,,playbgm,morning,fade=false",
                ",,,Morning.",
                "com,,playbgm,seamless_loop,fadetime=1",
                ",,,Seamless.",
                "com,,pausebgm,fade=false",
                ",,,Paused.",
                "com,,resumebgm,fade=false",
                ",,,Resumed.",
                "com,,pausebgm,time=0.5",
                ",,,Faded to a pause.",
                "com,,resumebgm,fade=false",
                ",,,Resumed at once.",
                "com,,playbgm,morning,fade=false;fadeout=true;fadetime=1",
                ",,,Morning again.",
                "com,,stopbgm,fadetime=1",
                ",,,Quiet.").NewGame();
            Assert.Single(game.Lines("BGMManager: ♪ morning (loop) vol 0.60"));
            SetInGameVolume(game, "bgmSlider");
            Assert.Single(game.Lines("BGMManager: ♪ morning (loop) vol 0.40"));
            // morning.wav is 4 s long.
            game.Do("wait 8");
            Assert.Single(game.Lines("BGMManager: ♪ morning (loop) vol 0.40"));

            // Halfway through the crossfade both play; seamless_loop.wav (3 s) then loops from 1 s on by its own
            // crossfades (at 2.5 s, then every 1.5 s), read here between two of them.
            game.Do("key enter");
            Assert.Single(game.Lines("♪ morning (loop)"));
            Assert.Single(game.Lines("♪ seamless_loop"));
            game.Do("wait 7.5");
            Assert.Empty(game.Lines("♪ morning"));
            Assert.Single(game.Lines("BGMManager: ♪ seamless_loop vol 0.40"));

            game.Do("key enter", "wait 3");
            Assert.Single(game.Lines("BGMManager: ♪ seamless_loop (paused) vol 0.40"));
            game.Do("key enter");
            Assert.Single(game.Lines("BGMManager: ♪ seamless_loop vol 0.40"));
            // A pause that fades out, then a resume without one: the track is heard at its volume again.
            game.Do("key enter", "key enter", "wait 1");
            Assert.Single(game.Lines("BGMManager: ♪ seamless_loop (paused) vol 0.40"));
            game.Do("key enter");
            Assert.Single(game.Lines("BGMManager: ♪ seamless_loop vol 0.40"));

            // Fade-out then play: the old track is gone before the new one starts at full volume; an Enter
            // during the fade skips no line.
            game.Do("key enter", "key enter", "wait 0.5");
            Assert.Empty(game.Lines("♪ seamless_loop"));
            Assert.Single(game.Lines("BGMManager: ♪ morning (loop) vol 0.40"));
            Assert.NotEmpty(game.Lines("\"Morning"));

            game.Do("wait 1", "key enter");
            Assert.Empty(game.Lines("♪ morning (loop) vol 0.40"));
            Assert.Single(game.Lines("♪ morning (loop)"));
            game.Do("wait 1");
            Assert.Empty(game.Lines("BGMManager: ♪"));
        }

        [Fact]
        public void ABgmStartedWhileASeamlessLoopCrossfadesPlaysOn()
        {
            using var game = TestGame.Start(
                "com,,playbgm,seamless_loop",
                ",,,Seamless.",
                "com,,playbgm,morning",
                ",,,Morning.").NewGame();
            // The step falls inside seamless_loop's own loop crossfade, which must not stop the new track.
            game.Do("wait 1.3", "key enter", "wait 2");
            Assert.Single(game.Lines("BGMManager: ♪ morning (loop) vol 0.60"));
        }

        [Fact]
        public void PlayseHoldsTheStoryForItsWaitStopsByStoptimeAndStopseTextAndTalkSoundsFollowTheScriptAndTheSeVolume()
        {
            using var game = TestGame.Start(
                ",,,Before.",
                "com,,playse,chime_long,wait=100",
                ",,,After the chime \\se{knock}a knock.",
                "com,,playse,chime_long,stoptime=1;volume=40",
                ",bob,Bob,Bob talks in the default sound.",
                "com,,changedefaulttalkse,A_Typewriter",
                ",bob,Bob,Bob talks in the new default sound.",
                ",alice,Alice,Alice keeps her own voice sound.",
                "com,,playse,chime_long",
                ",,,Chime.",
                "com,,stopse,chime_long",
                ",,,Quiet.").NewGame();
            SetInGameVolume(game, "seSlider");

            // chime_long.wav is 3 s long; a click while it plays does not move the story on.
            game.Do("key enter", "key enter", "wait 1.5");
            Assert.Single(game.Lines("SEManager: ♪ chime_long vol 1.00"));
            Assert.Empty(game.Lines("\"After"));
            game.Do("wait 1");
            Assert.Empty(game.Lines("chime_long"));
            Assert.NotEmpty(game.Lines("\"After"));
            Assert.Single(game.Lines("♪ knock (once) vol 1.00"));

            game.Do("wait 2", "key enter");
            Assert.Single(game.Lines("SEManager: ♪ chime_long vol 0.80"));
            Assert.NotEmpty(game.Lines("♪ A_Char_springin (once) vol 1.00"));
            game.Do("wait 1.5");
            Assert.Empty(game.Lines("chime_long"));

            game.Do("wait 1", "key enter");
            Assert.NotEmpty(game.Lines("♪ A_Typewriter (once)"));
            game.Do("wait 2.5", "key enter");
            Assert.NotEmpty(game.Lines("♪ A_Char_springin (once)"));
            Assert.Empty(game.Lines("A_Typewriter"));

            game.Do("wait 2.5", "key enter");
            Assert.Single(game.Lines("SEManager: ♪ chime_long vol 1.00"));
            game.Do("key enter");
            Assert.Single(game.Lines("\"Quiet.\""));
            Assert.Empty(game.Lines("chime_long"));
        }
    }
}
