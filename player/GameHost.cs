// The host's part that Unity would play: loads the content, registers the scene builders, boots the game on
// TitleScene and turns the player's commands into input frames, printing what changed on the text screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NovelGame.Player
{
    /// <summary>
    /// Wraps one running game and keeps the last captured screen lines, so that each command can
    /// report only the lines that appeared or disappeared since the previous report.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>Game time that runs after each command before the screen is compared.</summary>
        public const float SettleSeconds = 0.5f;

        public Content Content { get; }
        /// <summary>
        /// The baseline for the next diff. Start sets it, and so do the "screen" command and every
        /// call to Changes; Screen never does.
        /// </summary>
        List<string> _screen = new List<string>();

        GameHost(Content content) { Content = content; }

        public bool Ended => Engine.QuitRequested;

        /// <summary>
        /// The Application paths are set before Content and the scenes exist, and both scene
        /// builders and the resources are registered before Boot. Each builder closes over host, so
        /// it reads Content each time its scene is built. The capture after SettleSeconds becomes
        /// the first baseline.
        /// </summary>
        public static GameHost Start(string assetsDir, string saveDir)
        {
            Directory.CreateDirectory(saveDir);
            Application.dataPath = Path.GetFullPath(assetsDir);
            Application.persistentDataPath = Path.GetFullPath(saveDir);
            var host = new GameHost(new Content(assetsDir));
            Engine.RegisterScene("TitleScene", () => TitleScene.Build(host.Content));
            Engine.RegisterScene("MainScene", () => MainScene.Build(host.Content));
            host.Content.RegisterResources();
            Engine.Boot("TitleScene", typeof(GameManager).Assembly);
            Engine.RunFor(SettleSeconds);
            host._screen = TextScreen.Capture();
            return host;
        }

        /// <summary>
        /// A fresh capture that leaves _screen alone, so reading it does not change what the next
        /// command reports.
        /// </summary>
        public IReadOnlyList<string> Screen => TextScreen.Capture();

        /// <summary>Runs one command line; returns what to print, or null for quit.</summary>
        public string Execute(string line)
        {
            // The line splits into at most two parts, the command word and the rest, so "click
            // Start Button" gives the argument "Start Button". The trim below drops any extra
            // spaces.
            string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // A blank line runs no frames and yields "", which Program prints nothing for.
            if (parts.Length == 0) return "";
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "quit":
                    // The null return is what makes Program's loop stop.
                    Application.Quit();
                    return null;
                case "screen":
                    // Resets the baseline, so the next command's diff is relative to the full
                    // screen printed here.
                    _screen = TextScreen.Capture();
                    return string.Join(Environment.NewLine, _screen);
                case "wait":
                    // Invariant culture makes "0.5" parse under any locale. Negative or
                    // non-numeric values get the usage text and no frames run.
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
                        return "usage: wait SECONDS";
                    Engine.RunFor(seconds);
                    return Changes();
                case "key":
                    // PressKey's ArgumentException for an unknown key becomes the usage text, and
                    // no frames run.
                    try { SimulatedInput.PressKey(arg.ToLowerInvariant()); }
                    catch (ArgumentException) { return "usage: key enter|space|escape|up|down|left|right"; }
                    return Settle();
                case "click":
                    // When nothing matches, the message returns before any input or frame, so the
                    // game state is untouched.
                    var target = Find(arg);
                    if (target == null) return $"no active object '{arg}'";
                    SimulatedInput.Click(target);
                    return Settle();
                default:
                    return "commands: click NAME_OR_PATH, key KEY, wait SECONDS, screen, quit";
            }
        }

        string Settle()
        {
            // Runs at most 600 frames while simulated input is still pending, so a press that
            // never goes idle cannot hang the host. It stops early once quit is requested. The
            // settle time then runs in full.
            for (int i = 0; i < 600 && !SimulatedInput.Idle && !Engine.QuitRequested; i++) Engine.Frame();
            Engine.RunFor(SettleSeconds);
            return Changes();
        }

        string Changes()
        {
            var now = TextScreen.Capture();
            // Except is a set difference, so a line shown twice is reported once, and unchanged
            // lines are not reported. For example, [A, B] then [B, C] gives "- A" then "+ C".
            var gone = _screen.Except(now).Select(l => "- " + l);
            var come = now.Except(_screen).Select(l => "+ " + l);
            _screen = now;
            return string.Join(Environment.NewLine, gone.Concat(come));
        }

        /// <summary>The topmost active object with that name, or whose path ends with that path; failing that,
        /// the topmost one that shows that text (a player clicks what they read).</summary>
        public static GameObject Find(string nameOrPath)
        {
            // Normalises the argument into a rooted path: "Canvas/Button/" becomes
            // "/Canvas/Button".
            string path = "/" + nameOrPath.Trim('/');
            GameObject found = null, byText = null;
            // Active-scene roots are walked first, then persistent ones, and a later match
            // overwrites an earlier one. The last match in this order wins.
            foreach (var root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Concat(PersistentRoots()))
                foreach (var t in root.GetComponentsInChildren<Transform>())
                {
                    string full = PathOf(t);
                    if (t.gameObject.name == nameOrPath || full == path || full.EndsWith(path)) found = t.gameObject;
                    // A text match needs the whole text to be equal; substrings do not count.
                    if (t.GetComponent<TMPro.TMP_Text>() is TMPro.TMP_Text text && text.text == nameOrPath) byText = t.gameObject;
                }
            // A name or path match always beats a text match.
            return found ?? byText;
        }

        /// <summary>
        /// Objects moved to DontDestroyOnLoad are not among the active scene's roots, so they are
        /// found among all transforms by their scene's name.
        /// </summary>
        static IEnumerable<GameObject> PersistentRoots()
            => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null && t.gameObject.scene.name == "DontDestroyOnLoad").Select(t => t.gameObject);

        /// <summary>
        /// Builds the path from the root down, such as "/Canvas/MessageWindow/MainText", in the
        /// same form Find compares against.
        /// </summary>
        static string PathOf(Transform t) => t.parent == null ? "/" + t.name : PathOf(t.parent) + "/" + t.name;
    }
}
