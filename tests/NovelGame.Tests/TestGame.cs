using System;
using System.IO;
using System.Linq;
using NovelGame.Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NovelGame.Tests
{
    /// <summary>
    /// The game started through the player's own scene builders, on the player's assets with a scenario of the
    /// test's own, and a temp folder as the save folder. Commands are the player's.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        readonly string _dir;
        readonly StringWriter _log = new StringWriter();

        public GameHost Host { get; private set; }
        public string AssetsDir => Path.Combine(_dir, "Assets");
        public string SaveDir => Path.Combine(_dir, "Save");
        public string Log => _log.ToString();

        TestGame(string dir) { _dir = dir; }

        /// <summary>Starts on the title with one scenario file, "main", made of these lines.</summary>
        public static TestGame Start(params string[] lines) => StartFiles(("main", string.Join("\n", lines)));

        public static TestGame StartFiles(params (string name, string text)[] files)
        {
            var game = new TestGame(Path.Combine(Path.GetTempPath(), "novelgame-test-" + Guid.NewGuid().ToString("N")));
            Copy(Path.Combine(AppContext.BaseDirectory, "Assets"), game.AssetsDir);
            foreach (var f in Directory.GetFiles(Path.Combine(game.AssetsDir, "Scenario"))) File.Delete(f);
            foreach (var (name, text) in files) File.WriteAllText(Path.Combine(game.AssetsDir, "Scenario", name + ".txt"), text);
            return game.Restart();
        }

        /// <summary>Starts the program again on the same assets and save folder, as after a quit.</summary>
        public TestGame Restart()
        {
            Debug.Output = _log;
            // A new process would start with an empty session store; this one lives as long as the test process.
            CurrentSessionStore.Instance.ResetForNewGame();
            Host = GameHost.Start(AssetsDir, SaveDir);
            return this;
        }

        static void Copy(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        /// <summary>Runs the commands in order; returns what the last one printed.</summary>
        public string Do(params string[] commands)
        {
            string output = "";
            foreach (var c in commands) output = Host.Execute(c);
            return output;
        }

        public string Screen => string.Join("\n", Host.Screen);

        /// <summary>The screen lines that contain <paramref name="part"/>.</summary>
        public string[] Lines(string part) => Host.Screen.Where(l => l.Contains(part)).ToArray();

        /// <summary>From the title, the Start row: fades into MainScene and the scenario's first line.</summary>
        public TestGame NewGame()
        {
            Do("key enter", "wait 2");
            Assert.Equal("MainScene", Engine.ActiveSceneName);
            return this;
        }

        public void Dispose()
        {
            Debug.Output = Console.Error;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
