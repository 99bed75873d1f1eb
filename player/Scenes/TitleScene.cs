// TitleScene as its scene file would hold it: the canvas with the four title rows, the cursor and the window
// holder (SaveFiles), the EventSystem, the managers that persist from here on (with the option defaults and the
// sound catalogs), and the SceneSwitcher wired to the rows and to the load, config and quit-confirmation prefabs.
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NovelGame.Player
{
    public static class TitleScene
    {
        public static void Build(Content content)
        {
            var canvas = Ui.Canvas("Canvas");
            new GameObject("EventSystem", typeof(EventSystem));
            new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";

            var optionDefaults = ScriptableObject.CreateInstance<OptionDefaultsSO>();
            optionDefaults.name = "OptionDefaults";
            var saveFileManager = new GameObject("SaveFileManager").AddComponent<SaveFileManager>();
            Content.Set(saveFileManager, "_optionDefaults", optionDefaults);
            // The click particle (a star burst) that its ClickParticleSpawner puts where the mouse presses.
            Content.Set(saveFileManager, "particlePrefab", Engine.CreatePrefab("star", go => go.AddComponent<ParticleSystem>()));
            Content.Set(new GameObject("BGMManager").AddComponent<BGMManager>(), "_bgmCatalog", BgmCatalog(content));
            Content.Set(new GameObject("SEManager").AddComponent<SEManager>(), "_seCatalog", SeCatalog(content));
            new GameObject("UserSteamManager").AddComponent<UserSteamManager>();

            // SceneSwitcher adds the rows' click listeners itself, to each row's Button.
            GameObject Row(string name, string label, float y)
            {
                var text = Ui.Text(name, canvas, label, new Vector2(0f, y), new Vector2(320f, 60f), 40f);
                Ui.Button(text);
                return text.gameObject;
            }

            var switcherObject = new GameObject("SceneSwitcher");
            var switcher = switcherObject.AddComponent<SceneSwitcher>();
            // Start looks it up on the same object; the title only hides it.
            switcherObject.AddComponent<SaveLoadViewController>();
            Content.Set(switcher, "StartObject", Row("Start", "はじめから", -120f));
            Content.Set(switcher, "ContinueObject", Row("Continue", "つづきから", -200f));
            Content.Set(switcher, "OptionObject", Row("Option", "オプション", -280f));
            Content.Set(switcher, "GameoverObject", Row("Gameover", "ゲーム終了", -360f));
            Content.Set(switcher, "CurrentIcon", Ui.Image("CurrentIcon", canvas, content.Sprite("CurrentIcon"), new Vector2(-184f, -120f), new Vector2(48f, 48f)).gameObject);
            Content.Set(switcher, "SaveFiles", Ui.Stretch("SaveFiles", canvas).gameObject);
            Content.Set(switcher, "titleLoadPrefab", TitleLoadPrefab(content));
            Content.Set(switcher, "titleConfigPrefab", TitleConfigPrefab(content));
            Content.Set(switcher, "quitConfirmationViewPrefab", QuitConfirmationPrefab());
        }

        /// <summary>Every BGM clip of the assets, under its file name; "seamless_loop" loops from 1 s on with the
        /// entry's crossfade, as its inspector would set it.</summary>
        internal static BGMCatalogSO BgmCatalog(Content content)
        {
            var catalog = ScriptableObject.CreateInstance<BGMCatalogSO>();
            catalog.name = "BGMCatalog";
            Content.Set(catalog, "_entries", content.Bgm.Select(p => new BGMCatalogSO.Entry { clipName = p.Key, audioClip = p.Value, loopStartTime = p.Key == "seamless_loop" ? 1f : 0f }).ToList());
            return catalog;
        }

        /// <summary>Every SE clip of the assets, under its file name.</summary>
        internal static SECatalogSO SeCatalog(Content content)
        {
            var catalog = ScriptableObject.CreateInstance<SECatalogSO>();
            catalog.name = "SECatalog";
            Content.Set(catalog, "_entries", content.Se.Select(p => new SECatalogSO.Entry { clipName = p.Key, audioClip = p.Value }).ToList());
            return catalog;
        }

        /// <summary>The load window (FinalMenuSaveLoadController): four row templates under "Window" that set the
        /// page, each with the texts a row fills in, the explanation, the scroll bar and the close button.</summary>
        static GameObject TitleLoadPrefab(Content c) => Ui.Prefab("TitleLoad", new Vector2(1200f, 800f), root =>
        {
            root.gameObject.AddComponent<Image>().sprite = c.Sprite("SaveLoadWindow");
            root.gameObject.AddComponent<FinalMenuSaveLoadController>();
            Ui.Text("explaintext", root, "", new Vector2(0f, 340f), new Vector2(1000f, 60f), 32f);
            var window = Ui.Rect("Window", root, new Vector2(0f, -30f), new Vector2(1000f, 680f));
            for (int i = 0; i < 4; i++)
            {
                var row = Ui.Image(i == 0 ? "SaveFilebackground" : $"SaveFilebackground ({i})", window, c.Sprite("SaveFilebackground"),
                    new Vector2(0f, 255f - 170f * i), new Vector2(960f, 160f)).transform;
                Ui.Text("filenumber", row, "", new Vector2(-360f, 40f), new Vector2(200f, 50f), 32f);
                Ui.Text("chaptername", row, "", new Vector2(40f, 40f), new Vector2(400f, 50f), 32f);
                Ui.Text("timestamp", row, "", new Vector2(340f, 40f), new Vector2(260f, 50f), 28f);
                Ui.Text("sentence", row, "", new Vector2(0f, -30f), new Vector2(900f, 60f), 28f);
            }
            Ui.Image("Scroll_frame", root, c.Sprite("Scroll_frame"), new Vector2(530f, -30f), new Vector2(24f, 680f));
            Ui.Image("Scroll_Slider", root, c.Sprite("Scroll_Slider"), new Vector2(530f, 242f), new Vector2(24f, 136f));
            Ui.Image("ClosedButton", root, c.Sprite("ClosedButton"), new Vector2(560f, 360f), new Vector2(60f, 60f));
        });

        /// <summary>The option window (FinalMenuOptionController): four bars (title, background with its fill,
        /// value), the skip and text-SE pairs, the reset row and the close button.</summary>
        static GameObject TitleConfigPrefab(Content c) => Ui.Prefab("TitleConfig", new Vector2(1200f, 800f), root =>
        {
            root.gameObject.AddComponent<Image>().sprite = c.Sprite("OptionWindow");
            root.gameObject.AddComponent<FinalMenuOptionController>();
            void Title(string name, string label, float y) => Ui.Text(name, root, label, new Vector2(-380f, y), new Vector2(320f, 60f));
            void Bar(string key, string label, float y)
            {
                Title(key + "title", label, y);
                var background = Ui.Image(key + "background", root, c.Sprite("OptionBarBackground"), new Vector2(60f, y), new Vector2(500f, 24f));
                Ui.Image(key + "slider", background.transform, c.Sprite("OptionBarFill"), Vector2.zero, new Vector2(500f, 24f));
                Ui.Text(key + "value", root, "", new Vector2(400f, y), new Vector2(120f, 60f));
            }
            void Pair(string title, string label, float y, string left, string leftSprite, string right, string rightSprite)
            {
                Title(title, label, y);
                Ui.Image(left, root, c.Sprite(leftSprite), new Vector2(0f, y), new Vector2(220f, 60f));
                Ui.Image(right, root, c.Sprite(rightSprite), new Vector2(260f, y), new Vector2(220f, 60f));
            }
            Bar("BGM", "BGM音量", 300f);
            Bar("SE", "SE音量", 200f);
            Bar("TextSpeed", "テキスト速度", 100f);
            Bar("AutoDisplay", "オート速度", 0f);
            Pair("skipreadtitle", "スキップ", -100f, "skipreadbutton", "SkipReadOnly", "wholebutton", "SkipWhole");
            Pair("TextSEtitle", "文字送り音", -200f, "TextSEOnImage", "TextSEOn", "TextSEOffImage", "TextSEOff");
            Ui.Text("ResetName", root, "初期設定に戻す", new Vector2(0f, -300f), new Vector2(400f, 60f));
            Ui.Image("Closedbutton", root, c.Sprite("ClosedButton"), new Vector2(560f, 360f), new Vector2(60f, 60f));
        });

        /// <summary>The quit confirmation (FinalYesNoConfirmController): a dimmed cover over the screen with the
        /// question and the Yes and No buttons.</summary>
        static GameObject QuitConfirmationPrefab() => Ui.Prefab("QuitConfirmation", Vector2.zero, root =>
        {
            root.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            root.gameObject.AddComponent<FinalYesNoConfirmController>();
            Ui.Text("QuestionText", root, "", new Vector2(0f, 80f), new Vector2(700f, 80f));
            Ui.Text("YesButton", root, "はい", new Vector2(-150f, -100f), new Vector2(200f, 70f));
            Ui.Text("NoButton", root, "いいえ", new Vector2(150f, -100f), new Vector2(200f, 70f));
        });
    }
}
