// The game content the scenes are built from, read from the assets folder: scenario and staff-roll text,
// CSV data, placeholder sprites (.png: only the size is read) and placeholder clips (.wav: the length is read).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NovelGame.Player
{
    public sealed class Content
    {
        public string Root { get; }
        public Dictionary<string, Sprite> Sprites { get; } = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, AudioClip> Bgm { get; } = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, AudioClip> Se { get; } = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        public Content(string root)
        {
            Root = root;
            foreach (var f in Files("Sprites", "*.png")) Sprites[Path.GetFileNameWithoutExtension(f)] = LoadSprite(f);
            foreach (var f in Files("Audio/BGM", "*.wav")) Bgm[Path.GetFileNameWithoutExtension(f)] = LoadClip(f);
            foreach (var f in Files("Audio/SE", "*.wav")) Se[Path.GetFileNameWithoutExtension(f)] = LoadClip(f);
        }

        IEnumerable<string> Files(string dir, string pattern)
        {
            string d = Path.Combine(Root, dir);
            return Directory.Exists(d) ? Directory.GetFiles(d, pattern).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        /// <summary>The text files of a folder as TextAssets, in name order.</summary>
        public List<TextAsset> TextAssets(string dir, string pattern = "*.txt")
            => Files(dir, pattern).Select(f => new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) }).ToList();

        public TextAsset Text(string relativePath)
        {
            string f = Path.Combine(Root, relativePath);
            return File.Exists(f) ? new TextAsset(File.ReadAllText(f)) { name = Path.GetFileNameWithoutExtension(f) } : null;
        }

        public Sprite Sprite(string name) => Sprites.TryGetValue(name, out var s) ? s : null;

        /// <summary>Resources that the code loads by path.</summary>
        public void RegisterResources()
        {
            MainScene.RegisterResources(this);
        }

        static Sprite LoadSprite(string file)
        {
            // PNG: the IHDR chunk holds the width and height, big-endian, at bytes 16 and 20.
            byte[] head = new byte[24];
            using (var s = File.OpenRead(file)) s.ReadExactly(head, 0, 24);
            int w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            int h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            string name = Path.GetFileNameWithoutExtension(file);
            var tex = new Texture2D(w, h) { name = name };
            var sprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            return sprite;
        }

        static AudioClip LoadClip(string file)
        {
            // WAV: walk the RIFF chunks for "fmt " (channels, rate, bits) and "data" (its size).
            byte[] b = File.ReadAllBytes(file);
            int channels = 1, rate = 44100, bits = 16, dataSize = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToInt16(b, p + 22); }
                else if (id == "data") dataSize = size;
                p += 8 + size + (size & 1);
            }
            int samples = dataSize / Math.Max(1, channels * bits / 8);
            return AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples, channels, rate, false);
        }

        /// <summary>Sets a serialized field by name, as the inspector would: private [SerializeField] fields too.</summary>
        public static void Set(object target, string field, object value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
