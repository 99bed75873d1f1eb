/*
 * Checks both options screens: the title's config panel and the in-game option panel. Values are
 * changed by keys and clicks, then read from the panel text and from the volume printed by the
 * audio managers. Restart keeps the save folder, so a value read after it shows that the setting
 * was stored. Each test ends by resetting to the defaults.
 */
using Xunit;

namespace NovelGame.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// This prefix is on every line of the title config panel, so Lines(Config) alone finds any
        /// part of it, and an empty result means the panel is closed.
        /// </summary>
        const string Config = "TitleConfig(Clone)/";
        const string Panel = "OptionViewPanel(Clone)/";

        [Fact]
        public void TitleOptionsChangeByKeysAndBarClickSaveOnCloseAndResetToDefaults()
        {
            using var game = TestGame.Start(",,,Hello.");
            Assert.Single(game.Lines("BGMManager: ♪ 20260715_Templete46(temp33arrange) (loop) vol 0.60"));

            // Keys: the first press selects the BGM row, Enter takes it, right steps it up by 5.
            game.Do("click オプション", "key down", "key enter");
            Assert.Single(game.Lines(Config + "BGMtitle: \"BGM音量\" #FFF557 bold underline"));
            // Two rights raise BGM from 75 to 85. Escape leaves the row, two downs reach text
            // speed, and one left lowers it from 75 to 70.
            game.Do("key right", "key right", "key escape", "key down", "key down", "key enter", "key left", "key escape");
            Assert.Single(game.Lines(Config + "BGMvalue: \"85\""));
            Assert.Single(game.Lines(Config + "TextSpeedvalue: \"70\""));
            // The printed volume follows the setting at 0.008 per point: the default 75 gives 0.60
            // and 85 gives 0.68.
            Assert.Single(game.Lines("BGMManager: ♪ 20260715_Templete46(temp33arrange) (loop) vol 0.68"));

            // A click lands at the bar's middle; closing saves.
            game.Do("click TextSpeedbackground", "click Closedbutton");
            // Closing removes every config line from the screen, and the BGM keeps its new volume.
            Assert.Empty(game.Lines(Config));
            Assert.Single(game.Lines("BGMManager: ♪ 20260715_Templete46(temp33arrange) (loop) vol 0.68"));

            game.Restart();
            Assert.Single(game.Lines("(loop) vol 0.68"));
            // The bar click set text speed to 50 and closing saved it; the store holds it as the
            // fraction 0.5.
            Assert.Equal(0.5f, CurrentOptionStore.Instance.TextSpeed, 3);
            game.Do("click オプション");
            Assert.Single(game.Lines(Config + "BGMvalue: \"85\""));
            Assert.Single(game.Lines(Config + "TextSpeedvalue: \"50\""));

            // Up from the first row wraps to Reset.
            game.Do("key up", "key up", "key enter");
            Assert.Single(game.Lines(Config + "BGMvalue: \"75\""));
            Assert.Single(game.Lines(Config + "TextSpeedvalue: \"75\""));
            Assert.Single(game.Lines("(loop) vol 0.60"));
        }

        [Fact]
        public void InGameOptionsSetSeVolumeAndTextSeOffKeepThemAfterRestartAndResetToDefaults()
        {
            // Lines long enough to be still typing when the screen is read.
            using var game = TestGame.Start(
                ",,,First line is long enough that it is still being typed out.",
                ",,,Second line is long enough that it is still being typed out.",
                ",,,Third line is long enough that it is still being typed out.").NewGame();
            // The talk sound is heard while the first line types, so text SE is on by default.
            Assert.NotEmpty(game.Lines("A_Char_springin"));

            game.Do("click MenuButton(Clone)", "key down", "key down", "key enter");
            Assert.Single(game.Lines(Panel + "seVolumeText: \"75\""));
            // A click on the SE bar sets it to 50, and textSEOff is chosen.
            game.Do("click seSlider", "click textSEOff");
            Assert.Single(game.Lines(Panel + "seVolumeText: \"50\""));
            Assert.Single(game.Lines(Panel + "textSEOff: [opt_textseoff_on]"));
            Assert.Single(game.Lines("A_decision_lab (once) vol 1.00"));

            // Two escapes close the panel and the menu. The Enters then bring the second line,
            // which types with no talk sound.
            game.Do("key escape", "key escape", "key enter", "key enter");
            Assert.Single(game.Lines("\"Second line"));
            Assert.Empty(game.Lines("A_Char_springin"));

            // After a restart, the first line also types silently: text SE off was stored.
            game.Restart().NewGame();
            Assert.Single(game.Lines("\"First line"));
            Assert.Empty(game.Lines("A_Char_springin"));
            game.Do("click MenuButton(Clone)", "key down", "key down", "key enter");
            Assert.Single(game.Lines(Panel + "seVolumeText: \"50\""));
            Assert.Single(game.Lines(Panel + "textSEOff: [opt_textseoff_on]"));

            // Reset asks first, so the values stay until YesButton. Then SE returns to 75 and text
            // SE is on again.
            game.Do("click ResetButton");
            Assert.Single(game.Lines(Panel + "seVolumeText: \"50\""));
            game.Do("click YesButton");
            Assert.Single(game.Lines(Panel + "seVolumeText: \"75\""));
            Assert.Single(game.Lines(Panel + "textSEOn: [opt_textseon_on]"));
            game.Do("key escape", "key escape", "key enter", "key enter");
            Assert.NotEmpty(game.Lines("A_Char_springin"));
        }
    }
}
