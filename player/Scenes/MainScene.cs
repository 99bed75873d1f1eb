// MainScene as its scene file would hold it: the canvas with the picture layers, message window, novel button,
// choices, quick menu and menu roots; the managers under GameManager with their references set; and the prefabs
// they instantiate (image items, choice button, quick-menu buttons, backlog, detailed menu and its views, text,
// progress bar, staff roll, file browsers). Also the cut-in catalog that CutinController loads from Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NovelGame.WindowSystem;
using TMP_Ruby;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NovelGame.Player
{
    /// <summary>
    /// Builds MainScene in code: its objects, its components with their serialized references set
    /// by name, and the prefabs those components instantiate.
    /// </summary>
    public static class MainScene
    {
        /// <summary>
        /// Creates everything in one pass. The objects are made first and the references are wired
        /// afterwards, because several components point at one another (for example, gm and usm).
        /// </summary>
        public static void Build(Content content)
        {
            // S returns null for a sprite name with no .png behind it, so a missing placeholder
            // leaves that field null instead of throwing. The lookup ignores case.
            Func<string, Sprite> S = content.Sprite;
            // The EventSystem is needed for the UI buttons to receive clicks, and the MainCamera
            // tag lets Camera.main find the camera.
            new GameObject("EventSystem", typeof(EventSystem));
            new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera";
            // The sound managers, for entering this scene directly; coming from the title, the persistent ones win.
            Content.Set(new GameObject("BGMManager").AddComponent<BGMManager>(), "_bgmCatalog", TitleScene.BgmCatalog(content));
            Content.Set(new GameObject("SEManager").AddComponent<SEManager>(), "_seCatalog", TitleScene.SeCatalog(content));

            // ---- managers, as children of GameManager. GameManager's own component is added last, so it starts
            // after them: its Start restores a loaded game at once, and MainTextController.Start must have run.
            var gmObject = new GameObject("GameManager");
            // Each manager gets its own child object, named after its type, under GameManager.
            T Manager<T>() where T : Component
            {
                var go = new GameObject(typeof(T).Name);
                go.transform.SetParent(gmObject.transform, false);
                return go.AddComponent<T>();
            }
            // The managers are created in this order, and GameManager's own component is added
            // after all of them.
            var usm = Manager<UserScriptManager>();
            var mtc = Manager<MainTextController>();
            var gum = Manager<GameUpdateManager>();
            var input = Manager<GameInputManager>();
            var vars = Manager<VariablesManager>();
            var chara = Manager<CharacterInfo>();
            var spriteDb = Manager<SpriteDatabase>();
            var images = Manager<ImageManager>();
            var action = Manager<ImageAction>();
            var texts = Manager<TextDisplayManager>();
            var fade = Manager<ScreenFadeController>();
            var choices = Manager<ChoicesButtonController>();
            var menu = Manager<DisplayMenu>();
            var gm = gmObject.AddComponent<GameManager>();

            // ---- canvas, back to front ----
            var c = Ui.Canvas("Canvas");
            // The array indices matter: 0 to 5 are passed below as the background, back-event,
            // chara, event, colour-filter and front-event objects. Created in this order, later
            // layers are later siblings and are drawn over earlier ones.
            var layers = new[] { "Background", "BackEvent", "Chara", "Event", "ColorFilter", "FrontEvent" }.Select(n => Ui.Stretch(n, c).gameObject).ToArray();
            var textLayer = Ui.Stretch("TextLayer", c);
            var window = Ui.Image("MessageWindow", c, S("message_window"), V(0, -390), V(1800, 280)).gameObject;
            var nameText = Ui.Text("NameText", window.transform, "", V(-700, 100), V(400, 60));
            var mainText = RubyText("MainText", window.transform, V(0, -20), V(1600, 180));
            // A clear image stretched over the whole canvas and turned into a button. It is an
            // invisible click area lying over the layers and the message window created before it.
            var novelImage = Ui.Image("NovelButton", c, null, Zero, Zero);
            novelImage.color = Color.clear;
            Fill(novelImage);
            var novelButton = Ui.Button(novelImage).gameObject;
            // These roots are created after NovelButton, so they are later siblings and sit in
            // front of it.
            var progress = Ui.Stretch("ProgressRoot", c).gameObject;
            var choicesRoot = Ui.Stretch("Choices", c).gameObject;
            var quickMenu = Ui.Stretch("QuickMenu", c).gameObject;
            var staffRollRoot = Ui.Stretch("StaffRollRoot", c);
            var screenFade = Ui.Stretch("ScreenFade", c).gameObject;
            var backlogRoot = Ui.Stretch("BacklogRoot", c).gameObject;
            var detailedMenuRoot = Ui.Stretch("DetailedMenuRoot", c).gameObject;

            // ---- references ----
            gm.userScriptManager = usm; gm.mainTextController = mtc; gm.imageManager = images; gm.gameUpdateManager = gum;
            // GameManager's references are plain fields set directly; the other managers use the
            // reflective Set below.
            gm.variablesManager = vars; gm.ScreenFadeController = fade; gm.imageAction = action; gm.characterInfo = chara;
            gm.textDisplayManager = texts; gm.choicesButtonController = choices; gm.displayMenu = menu;

            // Each field name must match the declared name exactly, since Set throws for unknown
            // names. Content.Text gives null for a missing CSV, and that null is stored as it is.
            // The field "displayMenu" receives the quick-menu root object here, not the
            // DisplayMenu component.
            Set(usm, "_gameManager", gm, "_textFiles", content.TextAssets("Scenario"), "messageWindow", window, "displayMenu", quickMenu,
                "progressBarPrefab", ProgressBarPrefab(S), "parentProgress", progress,
                "_staffRollFiles", content.TextAssets("StaffRoll"), "_fileCharacterCsv", content.Text("Texts/Novel_shikinuri/FileCharacter.csv"),
                "_fileItemCsv", content.Text("Texts/Novel_shikinuri/FileItem.csv"), "_fileInfoCsv", content.Text("Texts/Novel_shikinuri/FileInfo.csv"),
                "_fileDictCsv", content.Text("Texts/Novel_shikinuri/FileDict.csv"),
                "staffRollPrefab", StaffRollPrefab(S), "staffRollParent", staffRollRoot);
            // MainTextController gets the ruby-enabled MainText and the invisible NovelButton
            // object.
            Set(mtc, "_gameManager", gm, "_mainTextObject", mainText, "_nameTextObject", nameText, "_NovelButton", novelButton,
                "_userScriptManager", usm, "_gameUpdateManager", gum, "_variablesManager", vars, "_imageManager", images, "_displayMenu", menu);
            Set(gum, "_novelButton", novelButton, "_mainTextController", mtc, "_gameManager", gm);
            Set(input, "_gameUpdateManager", gum, "_mainTextController", mtc, "_displayMenu", menu, "_choicesButtonController", choices);
            Set(chara, "_gameManager", gm, "_characterDatabaseCsv", content.Text("Texts/CharacterInfo.csv"),
                "_characterIconDataCsv", content.Text("Texts/CharacterIcon.csv"));
            // The character sprites are grouped by name from the file names; see CharacterSprites.
            Set(spriteDb, "characterSpriteCollections", CharacterSprites(content), "_noImageSprite", S("noimage"));
            // eventsImages takes every sprite whose key starts with "bg_" or "ev_". The icon list
            // has one entry each for Exclaim and Question, both with an empty third argument, and
            // the two SE fields are set to empty strings.
            Set(images, "_characterInfo", chara, "_gameUpdateManager", gum, "_userScriptManager", usm, "_imageAction", action,
                "_background1", S("fade"), "_backgroundObject", layers[0], "_backEventObject", layers[1], "_charaObject", layers[2],
                "_eventObject", layers[3], "_colorFilterObject", layers[4], "_frontEventObject", layers[5], "_screenFadeObject", screenFade,
                "_imagePrefab_chara", ImageItemPrefab("CharaImage", V(600, 1000)), "_imagePrefab_events", ImageItemPrefab("EventImage", V(1920, 1080)),
                "eventsImages", content.Sprites.Where(p => p.Key.StartsWith("bg_") || p.Key.StartsWith("ev_"))
                    .Select(p => new ImageManager.NameSprite(p.Key, p.Value)).ToList(),
                "iconList", new List<ImageManager.IconInfo>
                {
                    new ImageManager.IconInfo(IconType.Exclaim, new List<Sprite> { S("icon_exclaim") }, ""),
                    new ImageManager.IconInfo(IconType.Question, new List<Sprite> { S("icon_question") }, ""),
                }, "SEEXCLAIM", "", "SEQUESTION", "");
            // The three move arrays are empty. Both icon types get the same animation numbers: 0.1
            // s to scale 0.15, 0.1 s back to 0.1, a 0.6 s hold, then a 0.2 s fade.
            Set(action, "_userScriptManager", usm, "_characterInfo", chara, "_gameManager", gm,
                "JumpMoveArray", new int[0], "DoubleJumpMoveArray", new int[0], "ShakeMoveArray", new int[0],
                "scaleInFadeOutAnimationSettings", new[] { IconType.Exclaim, IconType.Question }.Select(t => new ScaleInFadeOutAnimationSettings
                {
                    IconType = t, bigScale = 0.15f, normalScale = 0.1f, bigScaleDuration = 0.1f, normalScaleDuration = 0.1f, holdDuration = 0.6f, fadeOutDuration = 0.2f,
                }).ToList());
            // Each instantiated text gets a TextMeshProUGUI plus a TextMeshProRuby.
            Set(texts, "textPrefab", Ui.Prefab("Text", V(1200, 100), rt =>
                {
                    rt.gameObject.AddComponent<TextMeshProUGUI>();
                    rt.gameObject.AddComponent<TextMeshProRuby>();
                }),
                "textParent", textLayer, "_userScriptManager", usm, "_gameUpdateManager", gum);
            Set(fade, "fadeSprite", S("fade"), "_userScriptManager", usm, "_gameUpdateManager", gum);
            // A choice button is a 800×90 image with a Button, and a Text child stretched over it.
            Set(choices, "_ChoicesObject", choicesRoot, "_ChoicesButtonPrefab", Ui.Prefab("ChoiceButton", V(800, 90), rt =>
                {
                    rt.gameObject.AddComponent<Image>().sprite = S("choice_button");
                    rt.gameObject.AddComponent<Button>();
                    Fill(Ui.Text("Text", rt, "", Zero, Zero).rectTransform);
                }),
                "_finalFileBackgroundPrefab", FileBrowserPrefab("FileBrowserBackground", S, S("file_background")),
                "_finalFileOnlyPrefab", FileBrowserPrefab("FileBrowser", S, null),
                "_userScriptManager", usm, "_variablesManager", vars);
            // Each quick-menu button prefab uses the same sprite that is passed as its inactive
            // sprite, so a fresh button looks inactive.
            Set(menu, "_displayMenuObject", quickMenu, "_gameUpdateManager", gum,
                "_autoButtonPrefab", ButtonPrefab("AutoButton", S("qm_auto"), V(200, 60)), "_skipButtonPrefab", ButtonPrefab("SkipButton", S("qm_skip"), V(200, 60)),
                "_logButtonPrefab", ButtonPrefab("LogButton", S("qm_log"), V(200, 60)), "_menuButtonPrefab", ButtonPrefab("MenuButton", S("qm_menu"), V(200, 60)),
                "_autoButtonInactiveSprite", S("qm_auto"), "_autoButtonActiveSprite", S("qm_auto_on"),
                "_skipButtonInactiveSprite", S("qm_skip"), "_skipButtonActiveSprite", S("qm_skip_on"),
                "_logButtonInactiveSprite", S("qm_log"), "_logButtonActiveSprite", S("qm_log_on"),
                "_menuButtonInactiveSprite", S("qm_menu"), "_menuButtonActiveSprite", S("qm_menu_on"), "_buttonHighlightSprite", S("qm_highlight"),
                "backlogDisplay", backlogRoot, "backlogPrebab", BacklogPrefab(S),
                "detailedMenuDisplay", detailedMenuRoot, "detailedMenuPrebab", DetailedMenuPrefab(content, S));
        }

        /// <summary>The cut-in catalog at Resources/CutinSpriteCatalog: the banner prefab and the cut_* sprites; and the layer shader.</summary>
        public static void RegisterResources(Content content)
        {
            // A ScriptableObject filled here rather than loaded from an asset; it is registered
            // under the same name it is given.
            var catalog = ScriptableObject.CreateInstance<CutinSpriteCatalog>();
            catalog.name = "CutinSpriteCatalog";
            Set(catalog, "_cutinImagePrefab", Ui.Prefab("CutinImage", V(1920, 400), rt =>
            {
                rt.gameObject.AddComponent<Image>();
                rt.gameObject.AddComponent<CutinSoundSettings>();
                Ui.Image("Character", rt, null, Zero, V(600, 1000));
            }));
            // Reads the private list by reflection and takes its element type from the generic
            // argument, so entries can be made without naming that type. The field must keep this
            // exact name and be an IList.
            var entries = (IList)typeof(CutinSpriteCatalog).GetField("_cutinSprites", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(catalog);
            var entryType = entries.GetType().GetGenericArguments()[0];
            // Only sprites whose key starts with "cut_" become entries, each keeping its key as
            // the entry name.
            foreach (var name in content.Sprites.Keys.Where(k => k.StartsWith("cut_")))
            {
                // Passing true lets Activator use a non-public parameterless constructor.
                var entry = Activator.CreateInstance(entryType, true);
                Set(entry, "name", name, "sprite", content.Sprite(name));
                entries.Add(entry);
            }
            Engine.RegisterResource("CutinSpriteCatalog", catalog);
            // The project's layer shader that DistortLayerEffect finds by name.
            Shader.Register("UI/LayerDistortion");
        }

        // ---- prefabs ----
        static GameObject ImageItemPrefab(string name, Vector2 size) => Ui.Prefab(name, size, rt =>
        {
            var image = rt.gameObject.AddComponent<Image>();
            // The item receives its own Image and RectTransform as references.
            Set(rt.gameObject.AddComponent<DisplayedImageItem>(), "_imageComponent", image, "_rectTransform", rt);
        });

        static GameObject ButtonPrefab(string name, Sprite sprite, Vector2 size)
            => Ui.Prefab(name, size, rt =>
            {
                var image = rt.gameObject.AddComponent<Image>();
                image.sprite = sprite;
                Ui.Button(image);
            });

        /// <summary>
        /// A 600×40 bar: its fill image is of the Filled type, so its fillAmount controls how much
        /// shows. A percent text sits to its right, and the bar gets a default Gradient.
        /// </summary>
        static GameObject ProgressBarPrefab(Func<string, Sprite> S) => Ui.Prefab("ProgressBar", V(600, 40), rt =>
        {
            var fill = Ui.Image("BarFill", rt, S("progress_fill"), Zero, V(600, 40));
            fill.type = Image.Type.Filled;
            Set(rt.gameObject.AddComponent<ProgressBarController>(), "barFillImage", fill, "percentText", Ui.Text("PercentText", rt, "", V(360, 0), V(120, 40), 28),
                "barColorGradient", new Gradient());
        });

        /// <summary>
        /// The prefab is sized zero and then filled, so an instance covers its parent. The
        /// 1200×1000 credits text lives under a stretched mask, and the RectMask2D clips it to the
        /// mask.
        /// </summary>
        static GameObject StaffRollPrefab(Func<string, Sprite> S) => Ui.Prefab("StaffRoll", Zero, rt =>
        {
            Fill(rt);
            var mask = Ui.Stretch("Mask", rt);
            mask.gameObject.AddComponent<RectMask2D>();
            var credits = Ui.Text("CreditsText", mask, "", Zero, V(1200, 1000));
            var skip = Ui.Button(Ui.Image("SkipButton", rt, S("button"), V(860, -480), V(160, 60)));
            Set(rt.gameObject.AddComponent<StaffRollController>(), "_creditsText", credits, "_textRectTransform", credits.rectTransform,
                "_maskRectTransform", mask, "_skipButton", skip);
        });

        static GameObject BacklogPrefab(Func<string, Sprite> S)
        {
            // The row prefab is made first and handed to BacklogDisplay, which instantiates it;
            // each row has a name and a ruby sentence.
            var row = Ui.Prefab("BacklogRow", V(1600, 120), rt =>
            {
                Ui.Text("Name", rt, "", V(-600, 30), V(400, 50), 30);
                RubyText("Sentence", rt, V(100, -10), V(1400, 100));
            });
            return Ui.Prefab("Backlog", Zero, rt =>
            {
                Fill(rt);
                rt.gameObject.AddComponent<Image>().sprite = S("backlog_window");
                // The ScrollRect scrolls Content inside Viewport, which is clipped by a
                // RectMask2D. The VerticalLayoutGroup stacks the rows.
                var scroll = rt.gameObject.AddComponent<ScrollRect>();
                scroll.viewport = Ui.Stretch("Viewport", rt);
                scroll.viewport.gameObject.AddComponent<RectMask2D>();
                scroll.content = Ui.Stretch("Content", scroll.viewport);
                scroll.content.gameObject.AddComponent<VerticalLayoutGroup>();
                // The close button sits in the top-right corner; BacklogDisplay itself is given
                // only the row prefab.
                Btn("BacklogClose", rt, S("button_close"), V(870, 473), V(80, 80));
                Set(rt.gameObject.AddComponent<BacklogDisplay>(), "viewportContentsPrefab", row);
            });
        }

        /// <summary>The quick menu's detailed menu: its own buttons and texts, and the five views with their prefabs.</summary>
        static GameObject DetailedMenuPrefab(Content content, Func<string, Sprite> S)
        {
            // One close-button prefab is shared by the character detail view and DetailedMenu's
            // backlog close button.
            var close = ButtonPrefab("CloseButton", S("button_close"), V(80, 80));
            // The character list has no ScrollRect; the dictionary and save lists have one.
            var characterView = ListViewPrefab("CharacterViewPanel", false);
            var characterCell = Ui.Prefab("CharacterContent", V(300, 400), rt =>
            {
                Ui.Button(Cell(rt, S));
                Set(rt.gameObject.AddComponent<CharacterContent>(), "characterImageTransform", Ui.Image("Image", rt, null, V(0, 40), V(280, 300)).transform,
                    "characterMainNameTransform", Ui.Text("Name", rt, "", V(0, -140), V(280, 50)).transform,
                    "characterRubyTransform", Ui.Text("Ruby", rt, "", V(0, -180), V(280, 30), 20).transform);
            });
            var characterDetail = Ui.Prefab("CharacterDetailView", Zero, rt =>
            {
                Fill(rt);
                Set(rt.gameObject.AddComponent<CharacterDetailView>(), "_characterImage", Ui.Image("Image", rt, null, V(-500, 0), V(600, 900)),
                    "_rubyNameText", Ui.Text("Ruby", rt, "", V(300, 330), V(800, 40), 20), "_mainNameText", Ui.Text("Name", rt, "", V(300, 280), V(800, 60)),
                    "_descriptionText", Ui.Text("Description", rt, "", V(300, 0), V(800, 400), 28), "_closeButtonPrefab", close);
            });
            var dictView = ListViewPrefab("DictionaryViewPanel", true);
            var dictCell = Ui.Prefab("DictionaryContent", V(1200, 80), rt =>
            {
                Ui.Button(Cell(rt, S));
                Set(rt.gameObject.AddComponent<DictionaryContent>(), "DictionaryNameTransform", Ui.Text("Name", rt, "", V(-400, 0), V(400, 60)).transform,
                    "DictionaryDescriptionTransform", Ui.Text("Description", rt, "", V(200, 0), V(800, 60), 28).transform);
            });
            var optionView = Ui.Prefab("OptionViewPanel", Zero, rt =>
            {
                Fill(rt);
                // The four sliders go down from y = 300 in steps of 100 (300, 200, 100, 0), each
                // with a label at x = 400 on the same row.
                float y = 300;
                foreach (var (slider, label) in new[] { ("bgmSlider", "bgmVolumeText"), ("seSlider", "seVolumeText"), ("textSpeedSlider", "textSpeedText"), ("autoDisplaySlider", "autoDisplayText") })
                {
                    var sliderRect = Ui.Rect(slider, rt, V(0, y), V(600, 40));
                    sliderRect.gameObject.AddComponent<Slider>();
                    Fill(Ui.Image("Background", sliderRect, S("OptionBarBackground"), Zero, Zero));
                    Ui.Text(label, rt, "", V(400, y), V(150, 40), 28);
                    y -= 100;
                }
                // x += 200 runs before x is used, so the four toggle buttons land at -250, -50,
                // 150 and 350.
                float x = -450;
                foreach (var (name, sprite) in new[] { ("readSkip", "opt_readskip"), ("wholeSkip", "opt_wholeskip"), ("textSEOn", "opt_textseon"), ("textSEOff", "opt_textseoff") })
                    Btn(name, rt, S(sprite), V(x += 200, -150), V(180, 60));
                Btn("ResetButton", rt, S("button"), V(0, -300), V(200, 60));
                // An empty stretched child, named as the view expects.
                Ui.Stretch("ComfirmScreen", rt);
            });
            var optionConfirm = Ui.Prefab("OptionConfirmation", V(800, 400), rt =>
            {
                Ui.Text("QuestionText", rt, "", V(0, 100), V(700, 60));
                Btn("YesButton", rt, S("opt_yes"), V(-150, -100), V(200, 80));
                Btn("NoButton", rt, S("opt_no"), V(150, -100), V(200, 80));
            });
            var saveView = ListViewPrefab("SaveLoadViewPanel", true);
            var saveCell = Ui.Prefab("SaveLoadContent", V(1200, 150), rt =>
            {
                Ui.Button(Cell(rt, S));
                Set(rt.gameObject.AddComponent<SaveLoadContent>(), "NumberTransform", Ui.Text("Number", rt, "", V(-520, 0), V(120, 60)).transform,
                    "NameTransform", Ui.Text("Name", rt, "", V(-100, 40), V(600, 50)).transform,
                    "ChapterTransform", Ui.Text("Chapter", rt, "", V(400, 40), V(300, 50), 28).transform,
                    "DescriptionTransform", RubyText("Description", rt, V(-100, -30), V(800, 60), 28).transform,
                    "PlayDataTransform", Ui.Text("PlayData", rt, "", V(400, -30), V(300, 40), 24).transform);
            });
            var titleConfirmView = Ui.Prefab("TitleConfirmationPanel", V(800, 400), rt =>
            {
                // Each yes/no button carries a slightly larger "Selection" image child (220×100
                // over 200×80).
                foreach (var (name, sprite, x) in new[] { ("YesObject", "title_yes", -150f), ("NoObject", "title_no", 150f) })
                    Ui.Image("Selection", Btn(name, rt, S(sprite), V(x, 0), V(200, 80)).transform, S("title_selection"), Zero, V(220, 100));
            });
            // Passed to DetailedMenu as its YesNoOverlayWindow component, not as the GameObject.
            var yesNo = Ui.Prefab("YesNoOverlayWindow", V(900, 500), rt =>
            {
                rt.gameObject.AddComponent<Image>().sprite = S("yesno_window");
                rt.gameObject.AddComponent<CanvasGroup>();
                rt.gameObject.AddComponent<YesNoOverlayWindow>();
                // The prefab carries the question itself: its first Open returns early because the new
                // instance is already active (TitleConfirmationWindowAdapter configures it before opening).
                Ui.Text("Title", rt, "確認", V(0, 180), V(800, 60));
                Ui.Text("Body", rt, "タイトル画面に戻りますか？", V(0, 60), V(800, 120), 28);
                Ui.Text("Text", Btn("YesButton", rt, S("button"), V(-150, -150), V(200, 80)).transform, "Yes", Zero, V(200, 80));
                Ui.Text("Text", Btn("NoButton", rt, S("button"), V(150, -150), V(200, 80)).transform, "No", Zero, V(200, 80));
                Btn("CloseButton", rt, S("button_close"), V(410, 210), V(60, 60));
            });

            // Each view is a stretched child with its own controller, and the controllers are
            // handed to DetailedMenu at the end.
            return Ui.Prefab("DetailedMenu", Zero, rt =>
            {
                Fill(rt);
                T View<T>(string name) where T : Component => Ui.Stretch(name, rt).gameObject.AddComponent<T>();
                var chara = View<CharacterViewController>("CharacterView");
                Set(chara, "_characterViewPrefab", characterView, "_characterContentPrefab", characterCell, "_selectedSprite", S("list_selected"),
                    "_characterDetailViewPrefab", characterDetail);
                var dict = View<DictionaryViewController>("DictionaryView");
                Set(dict, "_dictionaryViewPrefab", dictView, "_dictionaryContentPrefab", dictCell, "_selectedSprite", S("list_selected"),
                    "_dictionaryCsv", content.Text("Texts/Dictionary.csv"));
                var option = View<OptionViewController>("OptionView");
                Set(option, "_optionViewPrefab", optionView, "_confirmationViewPrefab", optionConfirm,
                    "_readSkipInactiveSprite", S("opt_readskip"), "_readSkipActiveSprite", S("opt_readskip_on"),
                    "_wholeSkipInactiveSprite", S("opt_wholeskip"), "_wholeSkipActiveSprite", S("opt_wholeskip_on"),
                    "_textSEOnInactiveSprite", S("opt_textseon"), "_textSEOnActiveSprite", S("opt_textseon_on"),
                    "_textSEOffInactiveSprite", S("opt_textseoff"), "_textSEOffActiveSprite", S("opt_textseoff_on"),
                    "_yesButtonActiveSprite", S("opt_yes_on"), "_yesButtonInactiveSprite", S("opt_yes"),
                    "_noButtonActiveSprite", S("opt_no_on"), "_noButtonInactiveSprite", S("opt_no"));
                var save = View<SaveLoadViewController>("SaveLoadView");
                Set(save, "_saveLoadViewPrefab", saveView, "_saveLoadContentPrefab", saveCell, "_selectedSprite", S("list_selected"));
                var title = View<TitleConfirmationController>("TitleConfirmation");
                Set(title, "_confirmationViewPrefab", titleConfirmView, "_yesInactiveSprite", S("title_yes"), "_yesActiveSprite", S("title_yes_on"),
                    "_noInactiveSprite", S("title_no"), "_noActiveSprite", S("title_no_on"), "_selectedOptionSprite", S("title_selection"));
                // DetailedMenu gets the five controllers built just above, so they must already
                // hold their own prefabs.
                Set(rt.gameObject.AddComponent<DetailedMenu>(),
                    "_menuButtonPrefab", ButtonPrefab("MainMenuButton", null, V(300, 80)),
                    "_detailedMenuBackgroundPrefab", Ui.Prefab("MenuBackground", V(1850, 1110), bg => bg.gameObject.AddComponent<Image>().sprite = S("menu_background")),
                    "_backlogCloseButtonPrefab", close,
                    "_TextPrefab", Ui.Prefab("DescriptionText", V(1600, 120), t => { t.anchoredPosition = V(0, -450); t.gameObject.AddComponent<TextMeshProUGUI>(); }),
                    "_charaButtonInactiveSprite", S("menu_chara"), "_charaButtonActiveSprite", S("menu_chara_on"),
                    "_dictButtonInactiveSprite", S("menu_dict"), "_dictButtonActiveSprite", S("menu_dict_on"),
                    "_optionButtonInactiveSprite", S("menu_option"), "_optionButtonActiveSprite", S("menu_option_on"),
                    "_saveButtonInactiveSprite", S("menu_save"), "_saveButtonActiveSprite", S("menu_save_on"),
                    "_loadButtonInactiveSprite", S("menu_load"), "_loadButtonActiveSprite", S("menu_load_on"),
                    "_titleButtonInactiveSprite", S("menu_title"), "_titleButtonActiveSprite", S("menu_title_on"),
                    "_selectedButtonHighlightSprite", S("menu_highlight"),
                    "_characterViewController", chara, "_dictionaryViewController", dict, "_optionViewController", option,
                    "_saveLoadViewController", save, "_titleConfirmationController", title,
                    "_titleConfirmYesNoPrefab", yesNo.GetComponent<YesNoOverlayWindow>());
            });
        }

        /// <summary>A scrolling list: Viewport/Content, with a ScrollRect on the root where the view reads one.</summary>
        static GameObject ListViewPrefab(string name, bool scrollRect) => Ui.Prefab(name, V(1300, 800), rt =>
        {
            var viewport = Ui.Stretch("Viewport", rt);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = Ui.Stretch("Content", viewport);
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            // Without a ScrollRect, the list still has its masked Viewport and stacked Content.
            if (!scrollRect) return;
            var scroll = rt.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
        });

        /// <summary>The file browser that fileselections shows: category and entry texts, arrows, a strip of entry cards.</summary>
        static GameObject FileBrowserPrefab(string name, Func<string, Sprite> S, Sprite background) => Ui.Prefab(name, Zero, rt =>
        {
            Fill(rt);
            // The background image is optional: FileBrowser has none, while FileBrowserBackground
            // has the file background sprite.
            if (background != null) rt.gameObject.AddComponent<Image>().sprite = background;
            Ui.Text("CategoryName", rt, "", V(0, 420), V(800, 60));
            Ui.Text("Title", rt, "", V(0, -200), V(800, 60));
            Ui.Text("TitleRuby", rt, "", V(0, -150), V(800, 30), 20);
            Ui.Text("Sentence", rt, "", V(0, -320), V(1400, 160), 28);
            // Five 80×80 buttons: entry arrows at y = 100, category arrows at y = 420, and a close
            // button in the corner.
            foreach (var (button, x, y) in new[] { ("PrevButton", -800f, 100f), ("NextButton", 800f, 100f), ("PrevCategoryButton", -800f, 420f), ("NextCategoryButton", 800f, 420f), ("Closedbutton", 880f, 500f) })
                Btn(button, rt, S("button"), V(x, y), V(80, 80));
            // The strip holds one 240×320 entry card with its name, ruby and "Selected" overlay.
            var strip = Ui.Rect("Strip", rt, V(-600, 100), V(1400, 320));
            var entry = Ui.Image("Entry", strip, S("file_card"), Zero, V(240, 320));
            Ui.Text("Name", entry.transform, "", V(0, -100), V(240, 50));
            Ui.Text("Ruby", entry.transform, "", V(0, -140), V(240, 30), 20);
            Ui.Image("Selected", entry.transform, S("list_selected"), Zero, V(240, 320));
            // The controller is added with no fields set here.
            rt.gameObject.AddComponent<FinalFileCharacterStripController>();
        });

        /// <summary>Character sprites named &lt;name&gt;_body|face_&lt;outfit&gt;_&lt;expression&gt;, by character.</summary>
        static List<CharacterSpriteCollection> CharacterSprites(Content content)
        {
            // The lazy first group lets a name contain underscores: "mary_ann_face_casual_angry"
            // gives name "mary_ann", Face, outfit "casual" and expression "angry". The outfit
            // cannot contain an underscore, but the expression can.
            var pattern = new Regex("^(.+?)_(body|face)_([^_]+)_(.+)$", RegexOptions.IgnoreCase);
            // Sprites that do not match are skipped. Grouping ignores case, so "Alice_…" and
            // "alice_…" fall into one collection named by the first key seen.
            return content.Sprites.Select(p => (m: pattern.Match(p.Key), sprite: p.Value)).Where(x => x.m.Success)
                .GroupBy(x => x.m.Groups[1].Value, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CharacterSpriteCollection
                {
                    characterName = g.Key,
                    sprites = g.Select(x => new SpriteInfo(x.m.Groups[2].Value.ToLowerInvariant() == "face" ? ViewMode.Face : ViewMode.Body,
                        x.m.Groups[3].Value, x.m.Groups[4].Value, x.sprite)).ToList(),
                }).ToList();
        }

        // ---- building blocks (beside Ui's) ----
        static readonly Vector2 Zero = Vector2.zero;
        static Vector2 V(float x, float y) => new Vector2(x, y);

        /// <summary>Makes a rect fill its parent.</summary>
        static RectTransform Fill(RectTransform rt)
        {
            // Anchors at 0 and 1 with a zero sizeDelta and zero position make the rect exactly
            // cover its parent.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = Vector2.zero; rt.anchoredPosition = Vector2.zero;
            return rt;
        }

        static RectTransform Fill(Graphic graphic) => Fill(graphic.rectTransform);

        /// <summary>
        /// A text with a TextMeshProRuby added, at font size 36 unless another is given.
        /// </summary>
        static TextMeshProUGUI RubyText(string name, Transform parent, Vector2 pos, Vector2 size, float fontSize = 36f)
        {
            var text = Ui.Text(name, parent, "", pos, size, fontSize);
            text.gameObject.AddComponent<TextMeshProRuby>();
            return text;
        }

        /// <summary>The background image of a list cell.</summary>
        static Image Cell(RectTransform rt, Func<string, Sprite> S)
        {
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = S("list_cell");
            return image;
        }

        /// <summary>
        /// Returns the Button so that callers can attach children or pass it as a reference.
        /// </summary>
        static Button Btn(string name, Transform parent, Sprite sprite, Vector2 pos, Vector2 size) => Ui.Button(Ui.Image(name, parent, sprite, pos, size));

        /// <summary>Sets serialized fields by name, as the inspector would: pairs of field name and value.</summary>
        static void Set(object target, params object[] fieldsAndValues)
        {
            // Reads the arguments as name, value pairs in order, and each name must be a string.
            // Content.Set searches the target's type and then its base types, and throws
            // MissingFieldException when none declares the field.
            for (int i = 0; i < fieldsAndValues.Length; i += 2) Content.Set(target, (string)fieldsAndValues[i], fieldsAndValues[i + 1]);
        }
    }
}
