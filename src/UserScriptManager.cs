/*
 * Runs a comma-separated novel script one line at a time. Awake loads every registered text asset
 * into one global line list and maps each line to its asset, its local line and the tag it names.
 * GoToTheNextLine advances the session's line, shows the text and passes statement lines to
 * ExecuteStatement. There, a command is a line marked "com" in its first field with its name in
 * the third, and it goes through five switch tables to a handler. A handler either calls
 * GoToTheNextLine at once, which chains the following statements recursively, or puts
 * GameUpdateManager into wait or choices mode and advances later from a callback or coroutine. If
 * blocks are tracked by two depth counters, and changefile and return share a stack of line
 * numbers. After each change the whole state is sent to CurrentSessionStore, which also owns the
 * current line number, so saves and loads read it back through LoadData.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

namespace NovelGame
{
    public class UserScriptManager : MonoBehaviour
    {
        [SerializeField] private GameManager _gameManager;

        /// <summary>
        /// Every line of every registered script, kept in registration order. The list index is the
        /// global line number that CurrentLineNumber, the jumps and the read-line set all use.
        /// </summary>
        private List<string> _sentences = new();
        /// <summary>
        /// Maps each global line number to its asset name, its zero-based line inside that asset,
        /// and the tag named on that line (null when the line is not a tag command). Awake fills it
        /// once; the tag and line jumps search it.
        /// </summary>
        private Dictionary<int, (string fileName, int localLineNumber, string tagName)> _lineMapping = new();
        /// <summary>
        /// Return points for changefile. Each changefile pushes the line it ran on, and return pops
        /// that line, so execution resumes just after the changefile. Awake replaces this stack
        /// with the one held in the session store.
        /// </summary>
        private Stack<int> _lineNumberStack = new Stack<int>();
        [SerializeField] private UIVariantCatalog.UICategoryId displayMenuCategory = UIVariantCatalog.UICategoryId.DisplayMenu;
        /// <summary>
        /// Holds the flag returned by the most recent image action (moveimage, blackfade,
        /// whitefade, screen fades). That is the parsed nextflag setting, or false when the action
        /// was rejected before it started.
        /// </summary>
        private bool nextFlag;
        /// <summary>
        /// True from choicebegin or fileselections until ChoiceEnd. It is saved through
        /// SaveChoiceFlag, and on load it decides whether the old choice buttons are cleared and
        /// new ones rebuilt.
        /// </summary>
        private bool choiceFlag;
        /// <summary>
        /// Global line of the choicebegin or fileselections that opened the current choice; other
        /// code reads it through GetLatestChoiceLine.
        /// </summary>
        private int latestChoiceLine;
        /// <summary>
        /// Whether the current line is already in the session's read-line set. It is refreshed in
        /// Start and after every advance.
        /// </summary>
        private bool readFlag;
        /// <summary>
        /// Number of if blocks the script position is inside, counting blocks whose body is being
        /// skipped.
        /// </summary>
        private int textIndentNum;
        /// <summary>
        /// Number of those blocks in which a branch is actually running. It equals textIndentNum
        /// inside a running branch and is smaller while skipping. Example: a false top-level if
        /// leaves textIndentNum 1 and currentIndentNum 0.
        /// </summary>
        private int currentIndentNum;
        private string condition;
        private ImageInfo charaImageInfo;
        /// <summary>
        /// Last colour given by setallcharacolor.
        /// </summary>
        private string colorCode = "white";
        /// <summary>
        /// Character names registered by setchara, without duplicates. This same list object is
        /// published to the session and handed out by GetCharacterList.
        /// </summary>
        List<string> charaNameList = new List<string>();
        /// <summary>
        /// Dictionary names: those added by setdict and setdictfile, plus the "fileitem:" and
        /// "fileinfo:" script names that UpdateDictionaryListForFileDictionary keeps sorted by
        /// order at the end.
        /// </summary>
        List<string> dictNameList = new List<string>();
        /// <summary>
        /// Character definitions applied from the character CSV, at most one for each order and
        /// narrator pair, because ApplyCharacterFileDefinition updates an existing pair in place.
        /// </summary>
        private List<FileCharacterEntry> fileCharacterEntries = new List<FileCharacterEntry>();
        /// <summary>
        /// Item definitions from the item CSV, one for each "fileitem:narrator:order" script name.
        /// </summary>
        private List<FileDictionaryEntry> fileItemEntries = new List<FileDictionaryEntry>();
        /// <summary>
        /// Info definitions from the info CSV, one for each "fileinfo:narrator:order" script name.
        /// </summary>
        private List<FileDictionaryEntry> fileInfoEntries = new List<FileDictionaryEntry>();
        /// <summary>
        /// Definitions from the dict CSV, keyed by "filedict:id". Refresh clears the item and info
        /// lists but leaves this list in place.
        /// </summary>
        private List<FileDictionaryEntry> fileDictEntries = new List<FileDictionaryEntry>();
        /// <summary>
        /// Rows with this order value are passed over by wholefileset in the character, item and
        /// info CSVs. The single-row lookups do not check it.
        /// </summary>
        private const int WholeFileSetSeparatorOrder = 9999;

        /// <summary>
        /// Chooses the CSV asset, the fallback path, the entry list, the script-name prefix and the
        /// command wording for the code that item and info share.
        /// </summary>
        private enum FileDictionaryKind
        {
            Item,
            Info
        }

        /// <summary>
        /// Stored form of one applied character CSV row. It is serializable so the session store
        /// can keep the list in saves.
        /// </summary>
        [Serializable]
        public sealed class FileCharacterEntry
        {
            public int Order;
            public int UpdateNumber;
            public string Narrator;
            public string VariableName;
            public string SpriteName;
            public string FullName;
            public string Ruby;
            public string Sentence;
        }

        /// <summary>
        /// One parsed row of the character CSV before ApplyCharacterFileDefinition copies it into
        /// an entry.
        /// </summary>
        private sealed class FileCharacterDefinition
        {
            public int Order;
            public int UpdateNumber;
            public string Narrator;
            public string VariableName;
            public string SpriteName;
            public string FullName;
            public string Ruby;
            public string Sentence;
        }

        /// <summary>
        /// Stored form of one applied item, info or dict row. ScriptName is the key for updates and
        /// the name that appears in dictNameList.
        /// </summary>
        [Serializable]
        public sealed class FileDictionaryEntry
        {
            public string ScriptName;
            public int Order;
            public int UpdateNumber;
            public string Narrator;
            public string VariableName;
            public string SpriteName;
            public string Name;
            public string Ruby;
            public string Description;
        }

        /// <summary>
        /// Parsed row of the item, info or dict CSV. Rows from the dict CSV fill only Id,
        /// VariableName, FullName, Ruby and Sentence, and Id is set only by the id lookups and by
        /// wholefileset.
        /// </summary>
        private sealed class FileDictionaryDefinition
        {
            public string Id;
            public int Order;
            public int UpdateNumber;
            public string Narrator;
            public string VariableName;
            public string SpriteName;
            public string FullName;
            public string Ruby;
            public string Sentence;
        }

        /// <summary>
        /// 読み込む全てのシナリオファイルをここに登録する
        /// </summary>
        [Header("【シナリオファイル】")]
        [Tooltip("読み込む全てのシナリオファイルをここに登録します。")]
        [SerializeField] private List<TextAsset> _textFiles;

        /// <summary>
        /// 表示/非表示を切り替えるメッセージウィンドウのGameObject
        /// </summary>
        [Header("【UIオブジェクトの関連付け】")]
        [Tooltip("表示/非表示を切り替えるメッセージウィンドウのGameObject")]
        [SerializeField] private GameObject messageWindow;
        /// <summary>
        /// When assigned, and when ApplyCategory returns true for a category, the catalog handles
        /// showing or hiding and the single messageWindow and displayMenu objects are not touched.
        /// </summary>
        [SerializeField] private UIVariantCatalog uiVariantCatalog;
        /// <summary>
        /// Category passed to uiVariantCatalog by SetMessageWindowActive; displayMenuCategory plays
        /// the same part for SetDisplayMenuActive.
        /// </summary>
        [SerializeField] private UIVariantCatalog.UICategoryId messageWindowCategory = UIVariantCatalog.UICategoryId.MessageWindow;

        /// <summary>
        /// 表示/非表示を切り替えるクイックメニューのGameObject
        /// </summary>
        [Tooltip("表示/非表示を切り替えるクイックメニューのGameObject")]
        [SerializeField] private GameObject displayMenu;

       [Header("【プログレスバー関連】")]
        [Tooltip("進捗表示用のプログレスバーのプレハブ")]
        [SerializeField] private GameObject progressBarPrefab;
        [Tooltip("生成したプログレスバーの親となるTransform")]
        [SerializeField] private GameObject parentProgress;
        /// <summary>
        /// The progress bar on screen now. StartProgressBar and StartProgressBarInternal destroy
        /// the object this refers to before making a new one, so at most one bar is referenced.
        /// </summary>
        ProgressBarController _activeProgressBarController;

        [Header("【スタッフロール関連】")]
        [Tooltip("スタッフロール用のテキストファイル（.txt）をここに登録します。")]
        [SerializeField] private List<TextAsset> _staffRollFiles;
        [Tooltip("setcharafile が参照するキャラファイル定義 CSV。未設定時は Assets/Texts/Novel_shikinuri/FileCharacter.csv を読みます。")]
        [SerializeField] private TextAsset _fileCharacterCsv;
        [Tooltip("setitemfile が参照するアイテムファイル定義 CSV。未設定時は Assets/Texts/Novel_shikinuri/FileItem.csv を読みます。")]
        [SerializeField] private TextAsset _fileItemCsv;
        [Tooltip("setinfofile が参照する情報ファイル定義 CSV。未設定時は Assets/Texts/Novel_shikinuri/FileInfo.csv を読みます。")]
        [SerializeField] private TextAsset _fileInfoCsv;
        [Tooltip("setdictfile が参照する用語ファイル定義 CSV。未設定時は Assets/Texts/Novel_shikinuri/FileDict.csv を読みます。")]
        [SerializeField] private TextAsset _fileDictCsv;
        [Tooltip("スタッフロールのプレハブ")]
        [SerializeField] private GameObject staffRollPrefab;
        [Tooltip("生成したスタッフロールの親となるTransform")]
        [SerializeField] private Transform staffRollParent;

        // --- 定数 ---
       // 画像関連
        const string FADE = "fade";                           // フェードタイプ
        const string MOVETYPE_FADE = "fadecolor";              // フェードアクション
        /// <summary>
        /// The three screen-fade strings are ParseSettings input. The image string places an image
        /// named by FADE under the screenfade parent. The two action strings drive the fadecolor
        /// action on it, toward black in 0.4 s or back to blacktransparent and hidden in 0.8 s,
        /// both with nextflag=false.
        /// </summary>
        const string SCREEN_FADE_IN_ACTION_SETTINGS = "color=blacktransparent; time=0.8;nextflag=false;visibled=false";
        const string SCREEN_FADE_IMAGE_SETTINGS = "name=fade; parent=screenfade;color=blacktransparent; visibled=true; scale=120";
        const string SCREEN_FADE_OUT_ACTION_SETTINGS = "color=black; time=0.4;nextflag=false";
        /// <summary>
        /// Paths under Application.dataPath that are read only when the matching TextAsset field is
        /// left unset.
        /// </summary>
        const string FILE_CHARACTER_CSV_RELATIVE_PATH = "Texts/Novel_shikinuri/FileCharacter.csv";
        const string FILE_ITEM_CSV_RELATIVE_PATH = "Texts/Novel_shikinuri/FileItem.csv";
        const string FILE_INFO_CSV_RELATIVE_PATH = "Texts/Novel_shikinuri/FileInfo.csv";
        const string FILE_DICT_CSV_RELATIVE_PATH = "Texts/Novel_shikinuri/FileDict.csv";

        /// <summary>
        /// 引数である台詞を実行する。
        /// </summary>
        /// <param name="sentence">台詞(複数行の台詞は想定せず、単体の行のみ想定)</param>
        public void ExecuteStatement(string sentence)
        {
            // Each comma field passes through VariablesManager.ReplaceVariablesInExpression before
            // anything inspects it, so the "com" marker and the command name are checked after
            // that replacement.
            string[] words = ParseWords(sentence);
            // Lines not marked "com" do nothing here and simply advance. GoToTheNextLine sends
            // only lines whose first field is non-empty.
            if (!IsCommandLine(words))
            {
                GoToTheNextLine();
                return;
            }

            // Other paths also reach DispatchCommand through ExecuteStatement: the conditional
            // skips run the line they stop on, and TryExecuteSkipCheatJump runs the line it jumps
            // to.
            DispatchCommand(words);
        }

        private string[] ParseWords(string sentence)
        {
            // A plain split on every comma, with no quoting. An argument cannot hold a comma
            // unless its handler joins the fields again, as changefile does for its parameter
            // string.
            string[] parsedWords = sentence.Split(',');
            for (int i = 0; i < parsedWords.Length; i++)
            {
                parsedWords[i] = VariablesManager.ReplaceVariablesInExpression(parsedWords[i]);
            }
            return parsedWords;
        }

        private bool IsCommandLine(string[] words)
        {
            // Case-insensitive here, so "COM" also counts. Awake's tag scan and the load-time
            // choice rebuild compare "com" exactly.
            return words[0].ToLower() == "com";
        }

        private void DispatchCommand(string[] words)
        {
            string commandName = ResolveCommandName(words);
            DispatchKnownCommand(commandName, words);
        }

        private string ResolveCommandName(string[] words)
        {
            // The command name is always the third field, lower-cased; the second field is never
            // read by the dispatcher. Example: "com,x,PutBG,room" dispatches "putbg" with "room"
            // as words[3].
            return words[2].ToLower();
        }

        /// <summary>
        /// Tries each group in turn and stops at the first that knows the name. No name appears in
        /// two groups, so the order does not change which handler runs.
        /// </summary>
        private void DispatchKnownCommand(string commandName, string[] words)
        {
            if (TryDispatchPresentationCommand(commandName, words))
            {
                return;
            }

            if (TryDispatchDomainCommand(commandName, words))
            {
                return;
            }

            if (TryDispatchFlowCommand(commandName, words))
            {
                return;
            }

            if (TryDispatchInfrastructureCommand(commandName, words))
            {
                return;
            }

            if (TryDispatchApplicationCommand(commandName, words))
            {
                return;
            }

            // An unknown command is passed over by advancing to the next line, with nothing
            // logged.
            HandleUnknownCommand(commandName);
        }

        private bool TryDispatchPresentationCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "putimage":
                    HandlePutImageCommand(words);
                    return true;
                case "putbg":
                    HandlePutBackgroundCommand(words);
                    return true;
                case "distlayer":
                    HandleDistLayerCommand(words);
                    return true;
                case "stopdistlayer":
                    HandleStopDistLayerCommand(words);
                    return true;
                case "blurlayer":
                    HandleBlurLayerCommand(words);
                    return true;
                case "shakelayer":
                    HandleShakeLayerCommand(words);
                    return true;
                case "removeimage":
                    HandleRemoveImageCommand(words);
                    return true;
                case "moveimage":
                    HandleMoveImageCommand(words);
                    return true;
                case "blackfade":
                    HandleBlackFadeCommand(words);
                    return true;
                case "whitefade":
                    HandleWhiteFadeCommand(words);
                    return true;
                case "charablack":
                    HandleCharaBlackCommand(words);
                    return true;
                case "charawhite":
                    HandleCharaWhiteCommand(words);
                    return true;
                case "charaimage":
                    HandleCharaImageCommand(words);
                    return true;
                case "express":
                    HandleExpressCommand(words);
                    return true;
                case "outfit":
                    HandleOutfitCommand(words);
                    return true;
                case "puticon":
                    HandlePutIconCommand(words);
                    return true;
                case "cutin":
                    HandleCutinCommand(words);
                    return true;
                case "changecolor":
                    HandleChangeColorCommand(words);
                    return true;
                case "setlockcolor":
                    HandleSetLockColorCommand(words);
                    return true;
                case "setallcharacolor":
                    HandleSetAllCharaColorCommand(words);
                    return true;
                case "screenfadeout":
                    HandleScreenFadeOutCommand(words);
                    return true;
                case "screenfadein":
                    HandleScreenFadeInCommand(words);
                    return true;
                case "windowin":
                    HandleWindowInCommand(words);
                    return true;
                case "windowout":
                    HandleWindowOutCommand(words);
                    return true;
                case "textwindowout":
                    HandleTextWindowOutCommand(words);
                    return true;
                case "puttext":
                    HandlePutTextCommand(words);
                    return true;
                case "startprogressbar":
                    HandleStartProgressBarCommand(words);
                    return true;
                case "updateprogressbar":
                    HandleUpdateProgressBarCommand(words);
                    return true;
                case "endprogressbar":
                    HandleEndProgressBarCommand(words);
                    return true;
                case "starttelepathy":
                    HandleStartTelepathyCommand(words);
                    return true;
                case "endtelepathy":
                    HandleEndTelepathyCommand(words);
                    return true;
            }

            return false;
        }

        private bool TryDispatchDomainCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "if":
                    HandleIfCommand(words);
                    return true;
                case "elseif":
                    HandleElseIfCommand(words);
                    return true;
                case "else":
                    HandleElseCommand(words);
                    return true;
                case "ifend":
                    HandleIfEndCommand(words);
                    return true;
                case "ifendreset":
                    HandleIfEndResetCommand(words);
                    return true;
                case "setvar":
                    HandleSetVarCommand(words);
                    return true;
                case "setchara":
                    HandleSetCharaCommand(words);
                    return true;
                case "setcharafile":
                    HandleSetCharaFileCommand(words);
                    return true;
                case "deletecharafile":
                    HandleDeleteCharaFileCommand(words);
                    return true;
                case "setitemfile":
                    HandleSetItemFileCommand(words);
                    return true;
                case "setinfofile":
                    HandleSetInfoFileCommand(words);
                    return true;
                case "setdictfile":
                    HandleSetDictFileCommand(words);
                    return true;
                case "wholefileset":
                    HandleWholeFileSetCommand(words);
                    return true;
                case "refresh":
                    HandleRefreshCommand(words);
                    return true;
                case "deleteitemfile":
                    HandleDeleteItemFileCommand(words);
                    return true;
                case "deleteinfofile":
                    HandleDeleteInfoFileCommand(words);
                    return true;
                case "setdict":
                    HandleSetDictCommand(words);
                    return true;
                case "changedefaulttalkse":
                    HandleChangeDefaultTalkSECommand(words);
                    return true;
            }

            return false;
        }

        private bool TryDispatchFlowCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "choicebegin":
                    HandleChoiceBeginCommand(words);
                    return true;
                case "choice":
                    HandleChoiceCommand(words);
                    return true;
                case "choiceend":
                    HandleChoiceEndCommand(words);
                    return true;
                case "fileselections":
                    HandleFileSelectionsCommand(words);
                    return true;
                case "changefile":
                    HandleChangeFileCommand(words);
                    return true;
                case "return":
                    HandleReturnCommand(words);
                    return true;
                case "tagjump":
                    HandleTagJumpCommand(words);
                    return true;
                case "debugjump":
                    HandleDebugJumpCommand(words);
                    return true;
                case "cheatjump":
                    HandleCheatJumpCommand(words);
                    return true;
                case "chapter":
                    HandleChapterCommand(words);
                    return true;
                case "staffroll":
                    HandleStaffRollCommand(words);
                    return true;
                case "wait":
                    HandleWaitCommand(words);
                    return true;
            }

            return false;
        }

        private bool TryDispatchInfrastructureCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "playbgm":
                    HandlePlayBgmCommand(words);
                    return true;
                case "stopbgm":
                    HandleStopBgmCommand(words);
                    return true;
                case "playse":
                    HandlePlaySeCommand(words);
                    return true;
                case "stopse":
                    HandleStopSeCommand(words);
                    return true;
                case "pausebgm":
                    HandlePauseBgmCommand(words);
                    return true;
                case "resumebgm":
                    HandleResumeBgmCommand(words);
                    return true;
                case "steam":
                    HandleSteamCommand(words);
                    return true;
            }

            return false;
        }

        private bool TryDispatchApplicationCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "checkpoint":
                    HandleCheckpointCommand(words);
                    return true;
                case "loadcheck":
                    HandleLoadCheckCommand(words);
                    return true;
                case "gototitle":
                    HandleGoToTitleCommand(words);
                    return true;
            }

            return false;
        }

        private void HandleUnknownCommand(string commandName)
        {
            GoToTheNextLine();
        }

        private void HandlePutImageCommand(string[] words)
        {
            // words[3] is a whole settings string such as "name=chair; sprite=chair_red; x=200".
            // HandleEventsImage fills every key left out with its default.
            HandleEventsImage(words[3]);
            GoToTheNextLine();
        }

        private void HandleDistLayerCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning($"distlayer command: 対象レイヤーが指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            string layerName = words[3].Trim();
            // Enabled unless a fifth field reads "off" in any case. Example: "distlayer,bg" and
            // "distlayer,bg,on" enable distortion; "distlayer,bg,OFF" disables it.
            bool enabled = words.Length < 5
                           || !string.Equals(words[4].Trim(), "off", StringComparison.OrdinalIgnoreCase);

            LegacyImagePresentationBridge.SetLayerDistortion(layerName, enabled);
            GoToTheNextLine();
        }

        private void HandleStopDistLayerCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning($"stopdistlayer command: 対象レイヤーが指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            // Same as distlayer with "off", kept as its own command.
            LegacyImagePresentationBridge.SetLayerDistortion(words[3].Trim(), false);
            GoToTheNextLine();
        }

        private void HandleBlurLayerCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning($"blurlayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            // words[3] is a semicolon list such as "name=bg; time=2; nextflag=true". Keys match
            // case-insensitively, and the name must be present and not blank.
            Dictionary<string, string> settings = ParseKeyValueSettings(words[3]);
            if (!settings.TryGetValue("name", out string layerName) || string.IsNullOrWhiteSpace(layerName))
            {
                Debug.LogWarning($"blurlayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            float blurTime = 1f;
            if (settings.TryGetValue("time", out string tempBlurTime))
            {
                // A negative or unparsable time falls back to one second; zero is accepted and
                // passed on.
                if (!float.TryParse(tempBlurTime, out blurTime) || blurTime < 0f)
                {
                    Debug.LogWarning($"blurlayer command: time の値 '{tempBlurTime}' は無効です。デフォルト値1秒を使用します。Line: {CurrentLineNumber}");
                    blurTime = 1f;
                }
            }

            bool nextFlag = false;
            // The local nextFlag hides the field of the same name, so blurlayer never changes the
            // stored image-action flag.
            if (settings.TryGetValue("nextflag", out string tempNextFlag) && !bool.TryParse(tempNextFlag, out nextFlag))
            {
                Debug.LogWarning($"blurlayer command: nextflag の値 '{tempNextFlag}' は無効です。デフォルト値falseを使用します。Line: {CurrentLineNumber}");
                nextFlag = false;
            }

            // With nextflag=true the script moves on while the effect runs. Otherwise wait mode
            // holds the script until the effect's callback restores the previous mode and
            // advances.
            if (nextFlag)
            {
                LegacyImagePresentationBridge.SetLayerDistortionForDuration(layerName.Trim(), blurTime);
                GoToTheNextLine();
                return;
            }

            GameUpdateManager.TurnOnWaitMode();
            LegacyImagePresentationBridge.SetLayerDistortionForDuration(layerName.Trim(), blurTime, () =>
            {
                GameUpdateManager.RestorePreviousMode();
                GoToTheNextLine();
            });
        }

        private void HandleShakeLayerCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning($"shakelayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            Dictionary<string, string> settings = ParseKeyValueSettings(words[3]);
            if (!settings.TryGetValue("name", out string layerName) || string.IsNullOrWhiteSpace(layerName))
            {
                Debug.LogWarning($"shakelayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            float shakeTime = 1f;
            if (settings.TryGetValue("time", out string tempShakeTime))
            {
                if (!float.TryParse(tempShakeTime, out shakeTime) || shakeTime < 0f)
                {
                    Debug.LogWarning($"shakelayer command: time の値 '{tempShakeTime}' は無効です。デフォルト値1秒を使用します。Line: {CurrentLineNumber}");
                    shakeTime = 1f;
                }
            }

            bool nextFlag = false;
            if (settings.TryGetValue("nextflag", out string tempNextFlag) && !bool.TryParse(tempNextFlag, out nextFlag))
            {
                Debug.LogWarning($"shakelayer command: nextflag の値 '{tempNextFlag}' は無効です。デフォルト値falseを使用します。Line: {CurrentLineNumber}");
                nextFlag = false;
            }

            // Strength keywords map to fixed values: weak 10, normal 20, strong 30. Any other word
            // logs a warning and keeps 20.
            float strength = 20f;
            if (settings.TryGetValue("strength", out string shakeStrengthText))
            {
                switch (shakeStrengthText.Trim().ToLowerInvariant())
                {
                    case "weak":
                        strength = 10f;
                        break;
                    case "normal":
                        strength = 20f;
                        break;
                    case "strong":
                        strength = 30f;
                        break;
                    default:
                        Debug.LogWarning($"shakelayer command: strength の値 '{shakeStrengthText}' は無効です。デフォルト値normalを使用します。Line: {CurrentLineNumber}");
                        break;
                }
            }

            // Same split as blurlayer: nextflag=true advances at once, otherwise wait mode lasts
            // until the shake's callback.
            if (nextFlag)
            {
                LegacyImagePresentationBridge.ShakeLayerForDuration(layerName.Trim(), shakeTime, strength);
                GoToTheNextLine();
                return;
            }

            GameUpdateManager.TurnOnWaitMode();
            LegacyImagePresentationBridge.ShakeLayerForDuration(layerName.Trim(), shakeTime, strength, () =>
            {
                GameUpdateManager.RestorePreviousMode();
                GoToTheNextLine();
            });
        }

        private void HandlePutBackgroundCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                GameLogger.LogError("Command", $"putbgコマンドエラー: name が指定されていません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            string bgName = words[3].Trim();
            // A missing fifth field gives white; a given one is checked by
            // NormalizePutBackgroundColor and falls back to white when invalid.
            string color = (words.Length > 4) ? NormalizePutBackgroundColor(words[4]) : "white";
            // Goes through the putimage path with the fixed image name "background", so each putbg
            // replaces that one image's sprite and colour.
            HandleEventsImage($"name=background; sprite={bgName}; color={color}; visibled=true;");
            GoToTheNextLine();
        }

        /// <summary>
        /// Accepts "#RRGGBB" or "#RRGGBBAA" hex unchanged. Otherwise it accepts a listed colour
        /// name, optionally followed by "_" and a number, e.g. "black_0.5". Anything else, such as
        /// "black_x" or "navy", becomes white with a warning.
        /// </summary>
        private static string NormalizePutBackgroundColor(string colorCode)
        {
            if (string.IsNullOrWhiteSpace(colorCode))
            {
                return "white";
            }

            string normalizedColorCode = colorCode.Trim();
            if (Regex.IsMatch(normalizedColorCode, @"^#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?$"))
            {
                return normalizedColorCode;
            }

            string[] colorParts = normalizedColorCode.ToLowerInvariant().Split('_');
            string baseColor = colorParts[0];
            bool validBaseColor =
                baseColor is "white" or "gray" or "grey" or "black" or "transparent" or "blacktransparent"
                or "red" or "green" or "blue" or "yellow" or "cyan" or "magenta" or "orange" or "purple"
                or "pink" or "brown" or "sepia" or "clear" or "none" or "lightgray" or "darkgray" or "lightblue"
                or "lightgreen" or "lightpink" or "darkred" or "darkgreen" or "darkblue";
            // At most one underscore: "black_0.5_1" splits into three parts and is rejected, and
            // so is "black_" because its empty second part does not parse.
            bool validAlpha = colorParts.Length == 1 || (colorParts.Length == 2 && float.TryParse(colorParts[1], out _));

            if (validBaseColor && validAlpha)
            {
                return normalizedColorCode;
            }

            Debug.LogWarning($"putbg: 無効なカラー '{colorCode}' のため white を使用します。");
            return "white";
        }

        private void HandleCharaImageCommand(string[] words)
        {
            // Needs both words[3] (the sprite name) and words[4] (a ParseSettings string such as
            // "outfit=school; x=-300"). Fields the string leaves out keep the character's stored
            // values.
            charaImageInfo = HandleCharaImage(words[3], words[4]);
            if (charaImageInfo != null)
            {
                LegacyImagePresentationBridge.PutImage(charaImageInfo);
            }
            GoToTheNextLine();
        }

        private void HandleCharaBlackCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                GameLogger.LogError("Command", $"charablackコマンドエラー: name が指定されていません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            string charaName = words[3].Trim();
            // Fields after the name are positional: x, outfit, express. Empty ones are left out,
            // so "charablack,hero,,,smile" changes only the expression.
            string charaBlackSettings = BuildCharaBlackSettings(words);
            charaImageInfo = HandleCharaImage(charaName, charaBlackSettings);
            if (charaImageInfo != null)
            {
                LegacyImagePresentationBridge.PutImage(charaImageInfo);
            }
            GoToTheNextLine();
        }

        private void HandleCharaWhiteCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                GameLogger.LogError("Command", $"charawhiteコマンドエラー: name が指定されていません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            string charaName = words[3].Trim();
            string charaWhiteSettings = BuildCharaWhiteSettings(words);
            // Unlike charablack, the white variant leaves the character visible.
            charaImageInfo = HandleCharaImage(charaName, charaWhiteSettings);
            if (charaImageInfo != null)
            {
                LegacyImagePresentationBridge.PutImage(charaImageInfo);
            }
            GoToTheNextLine();
        }

        private void HandleExpressCommand(string[] words)
        {
            if (words.Length < 5)
            {
                GameLogger.LogError("Command", $"expressコマンドエラー: パラメータ不足 (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }
            // Changes only the expression; position, outfit, layer and colour come from the
            // character's stored state.
            charaImageInfo = HandleCharaImage(words[3], $"express={words[4]}");
            if (charaImageInfo != null)
            {
                LegacyImagePresentationBridge.PutImage(charaImageInfo);
            }
            GoToTheNextLine();
        }

        private void HandleOutfitCommand(string[] words)
        {
            if (words.Length < 5)
            {
                GameLogger.LogError("Command", $"outfitコマンドエラー: パラメータ不足 (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }
            // Changes only the outfit; everything else comes from the stored state, like express.
            charaImageInfo = HandleCharaImage(words[3], $"outfit={words[4]}");
            if (charaImageInfo != null)
            {
                LegacyImagePresentationBridge.PutImage(charaImageInfo);
            }
            GoToTheNextLine();
        }

        private void HandlePutIconCommand(string[] words)
        {
            // PutIconHandle does not advance itself, so puticon stays on its line after the icon
            // is placed.
            PutIconHandle(words);
        }

        private void HandleCutinCommand(string[] words)
        {
            if (words.Length < 6)
            {
                GameLogger.LogError("Command", $"cutinコマンドエラー: 画像名、キャラ名、表情が必要です (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }
            // Needs image, character and expression in words[3..5]. Wait mode holds the script
            // until PlayCutinCommand restores the mode and advances.
            GameUpdateManager.TurnOnWaitMode();
            StartCoroutine(PlayCutinCommand(words[3], words[4], words[5]));
        }

        private void HandleChangeColorCommand(string[] words)
        {
            HandleChangeColor(words);
            GoToTheNextLine();
        }

        private void HandleSetLockColorCommand(string[] words)
        {
            SetLockColor(words);
            GoToTheNextLine();
        }

        private void HandleSetAllCharaColorCommand(string[] words)
        {
            // Also kept in the colorCode field before every character is recoloured.
            colorCode = words[3];
            LegacyImagePresentationBridge.SetAllCharactersToColor(colorCode);
            GoToTheNextLine();
        }

        private void HandleRemoveImageCommand(string[] words)
        {
            LegacyImagePresentationBridge.RemoveImage(words[3]);
            GoToTheNextLine();
        }

        private void HandleScreenFadeOutCommand(string[] words)
        {
            // Rebuilds the session's read cache around the current line before the screen goes
            // black. Neither screen fade advances here; only the returned action flag is kept.
            CurrentSessionStore.Instance.RebuildReadCacheAroundLine(CurrentLineNumber);
            HandleEventsImage(SCREEN_FADE_IMAGE_SETTINGS);
            nextFlag = HandleActionImage(FADE, MOVETYPE_FADE, SCREEN_FADE_OUT_ACTION_SETTINGS);
        }

        private void HandleScreenFadeInCommand(string[] words)
        {
            nextFlag = HandleActionImage(FADE, MOVETYPE_FADE, SCREEN_FADE_IN_ACTION_SETTINGS);
        }

        private void HandleMoveImageCommand(string[] words)
        {
            // words[3] is the image name, words[4] the action type and words[5] the settings. All
            // three must be present. HandleActionImage advances only when it rejects the action.
            nextFlag = HandleActionImage(words[3], words[4], words[5]);
        }

        private void HandleBlackFadeCommand(string[] words)
        {
            HandleSimpleFadeColorCommand(words, "black", false);
        }

        private void HandleWhiteFadeCommand(string[] words)
        {
            HandleSimpleFadeColorCommand(words, "white", true);
        }

        /// <summary>
        /// Shared by blackfade and whitefade. words[3] names the image to fade and optional
        /// words[4] is a loose next flag. Time is fixed at 0.3 seconds; black ends hidden and white
        /// ends visible.
        /// </summary>
        private void HandleSimpleFadeColorCommand(string[] words, string colorCode, bool visibled)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                // words[2] here is the command name as written in the script, before lower-casing.
                GameLogger.LogError("Command", $"{words[2]}コマンドエラー: name が指定されていません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            string fadeName = words[3].Trim();
            // Example: "blackfade,fade" gives nextflag=false, while "blackfade,fade,yes" gives
            // true.
            bool nextFlag = ParseLooseNextFlag(words.Length >= 5 ? words[4] : null);
            string fadeColorSettings =
                $"color={colorCode}; time=0.3;visibled={visibled.ToString().ToLower()};nextflag={nextFlag.ToString().ToLower()}";
            // this.nextFlag is the field; the local nextFlag above only feeds the settings string.
            this.nextFlag = HandleActionImage(fadeName, MOVETYPE_FADE, fadeColorSettings);
        }

        /// <summary>
        /// A blank value counts as false, and so do false, f, 0, null, none, no and off in any
        /// case. Any other text, e.g. "yes", "1" or "true", counts as true.
        /// </summary>
        private bool ParseLooseNextFlag(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = value.Trim().ToLower();
            return normalized != "false" && normalized != "f" && normalized != "0" && normalized != "null" && normalized != "none" && normalized != "no" && normalized != "off";
        }

        private string BuildCharaBlackSettings(string[] words)
        {
            List<string> settings = new List<string>
            {
                "color=black",
                "visibled=false"
            };

            if (words.Length >= 5 && !string.IsNullOrWhiteSpace(words[4]))
            {
                settings.Add($"x={words[4].Trim()}");
            }

            if (words.Length >= 6 && !string.IsNullOrWhiteSpace(words[5]))
            {
                settings.Add($"outfit={words[5].Trim()}");
            }

            if (words.Length >= 7 && !string.IsNullOrWhiteSpace(words[6]))
            {
                settings.Add($"express={words[6].Trim()}");
            }

            return string.Join("; ", settings);
        }

        private string BuildCharaWhiteSettings(string[] words)
        {
            List<string> settings = new List<string>
            {
                "color=white",
                "visibled=true"
            };

            if (words.Length >= 5 && !string.IsNullOrWhiteSpace(words[4]))
            {
                settings.Add($"x={words[4].Trim()}");
            }

            if (words.Length >= 6 && !string.IsNullOrWhiteSpace(words[5]))
            {
                settings.Add($"outfit={words[5].Trim()}");
            }

            if (words.Length >= 7 && !string.IsNullOrWhiteSpace(words[6]))
            {
                settings.Add($"express={words[6].Trim()}");
            }

            return string.Join("; ", settings);
        }

        private void HandleWaitCommand(string[] words)
        {
            // A missing or non-numeric time falls back to one second. Wait mode keeps the script
            // here until WaitCoroutine restores the mode and advances.
            float waitTime = ConvertToFloat(words[3], 1f);
            GameUpdateManager.TurnOnWaitMode();
            StartCoroutine(WaitCoroutine(waitTime));
        }

        private void HandleIfCommand(string[] words)
        {
            ProcessIf(words[3]);
        }

        private void HandleElseIfCommand(string[] words)
        {
            ProcessElseIf(words[3]);
        }

        private void HandleElseCommand(string[] words)
        {
            ProcessElse();
        }

        private void HandleIfEndCommand(string[] words)
        {
            ProcessIfEnd();
        }

        private void HandleIfEndResetCommand(string[] words)
        {
            // Sets both depths to zero and moves on, so the script is treated as outside every if
            // block from here.
            textIndentNum = 0;
            currentIndentNum = 0;
            PublishCurrentIndents();
            GoToTheNextLine();
        }

        private void HandleChoiceBeginCommand(string[] words)
        {
            // With the skip cheat active, a whole choice block may be jumped over to a cheatjump
            // placed just after its choiceend.
            if (TrySkipChoiceWithCheatJump())
            {
                return;
            }

            choiceFlag = true;
            latestChoiceLine = CurrentLineNumber;
            PublishCurrentChoiceFlag();
            GoToTheNextLine();
        }

        /// <summary>
        /// Scans forward from choicebegin within the same file and not past the skip target line.
        /// At the first choiceend it hands off to TryExecuteSkipCheatJump for the line right after.
        /// A line from another file, or one past the target, ends the scan with false, and the
        /// choice runs normally.
        /// </summary>
        private bool TrySkipChoiceWithCheatJump()
        {
            if (!SkipCheatGate.Enabled || !_lineMapping.TryGetValue(CurrentLineNumber, out var choiceBeginInfo))
            {
                return false;
            }

            for (int lineNumber = CurrentLineNumber + 1; lineNumber < _sentences.Count; lineNumber++)
            {
                if (!_lineMapping.TryGetValue(lineNumber, out var lineInfo)
                    || !string.Equals(lineInfo.fileName, choiceBeginInfo.fileName, StringComparison.Ordinal)
                    || lineNumber > SkipCheatGate.TargetGlobalLine)
                {
                    return false;
                }

                // Fields are split here without variable replacement, so the choiceend check sees
                // the raw text of the line.
                string[] words = _sentences[lineNumber].Split(',');
                if (words.Length <= 2 || !string.Equals(words[2], "choiceend", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return TryExecuteSkipCheatJump(lineNumber + 1);
            }

            return false;
        }

        private void HandleChoiceCommand(string[] words)
        {
            // Choices mode is turned on for each button; the script keeps advancing so that each
            // choice line places its button until choiceend.
            GameUpdateManager.TurnOnChoicesMode();
            // Field layout: words[3] is the button index, words[4] and words[5] are two integers
            // passed to the button, and words[6] is the label. Non-numeric integers become 0.
            int choiceIndex = ConvertToInt(words[3], 0);
            string choiceText = words[6];
            NovelDebugStateLogger.LogChoice("choice", CurrentLineNumber, $"button={choiceIndex}, text={choiceText}");
            ChoicesButtonController.PutChoicesButton(
                choiceIndex,
                choiceText,
                ConvertToInt(words[4], 0),
                ConvertToInt(words[5], 0));
            GoToTheNextLine();
        }

        /// <summary>
        /// Does not advance: the script stays on choiceend until a selection moves it on elsewhere.
        /// </summary>
        private void HandleChoiceEndCommand(string[] words)
        {
            GameUpdateManager.TurnOnChoicesMode();
            NovelDebugStateLogger.LogChoice("choiceend", CurrentLineNumber, "waiting for selection");
        }

        private void HandleFileSelectionsCommand(string[] words)
        {
            // The skip cheat can pass over fileselections too, but only when the very next line is
            // a cheatjump.
            if (TryExecuteSkipCheatJump(CurrentLineNumber + 1))
            {
                return;
            }

            StartFileSelectionsCommand(words);
        }

        /// <summary>
        /// Jumps only when all hold: the skip cheat is enabled; the current line and the target are
        /// mapped to the same file; the target lies inside the script and not past the skip target;
        /// and the target's third field is cheatjump. The target line then runs at once through
        /// ExecuteStatement, without GoToTheNextLine marking the line between as read.
        /// </summary>
        private bool TryExecuteSkipCheatJump(int cheatJumpLineNumber)
        {
            if (!SkipCheatGate.Enabled
                || !_lineMapping.TryGetValue(CurrentLineNumber, out var choiceGroupInfo)
                || cheatJumpLineNumber >= _sentences.Count
                || !_lineMapping.TryGetValue(cheatJumpLineNumber, out var cheatJumpInfo)
                || !string.Equals(cheatJumpInfo.fileName, choiceGroupInfo.fileName, StringComparison.Ordinal)
                || cheatJumpLineNumber > SkipCheatGate.TargetGlobalLine)
            {
                return false;
            }

            string nextSentence = _sentences[cheatJumpLineNumber];
            string[] nextWords = nextSentence.Split(',');
            if (nextWords.Length <= 2 || !string.Equals(nextWords[2], "cheatjump", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            CurrentLineNumber = cheatJumpLineNumber;
            PublishCurrentLineNumber();
            ExecuteStatement(nextSentence);
            return true;
        }

        private void HandleStopSeCommand(string[] words)
        {
            // A missing name only warns; the script advances either way.
            if (words.Length < 4)
            {
                GameLogger.LogWarning("Command", $"stopseコマンドエラー: SE名が指定されていません (Line: {CurrentLineNumber})");
            }
            else
            {
                SEManager.Instance.StopSE(words[3].Trim());
            }
            GoToTheNextLine();
        }

        private void HandleSetVarCommand(string[] words)
        {
            // Layout: words[3] is the type, words[4] the name, words[5] the operator, words[6] the
            // value. The type "auto" in any case lets VariablesManager pick the type itself; any
            // other type is passed on as given.
            string vartype = words[3];
            string varName = words[4];
            string operatorSymbol = words[5];
            string calculationValue = words[6];

            // autoの場合は推論モード、それ以外は明示的型指定
            if (vartype.ToLower() == "auto" || string.IsNullOrEmpty(vartype))
            {
                VariablesManager.SetVariable(varName, operatorSymbol, calculationValue);
            }
            else
            {
                VariablesManager.SetVariable(varName, operatorSymbol, calculationValue, vartype);
            }
            GoToTheNextLine();
        }

        private void HandleSetCharaCommand(string[] words)
        {
            AddCharaList(words[3]);
            GoToTheNextLine();
        }

        private void HandleSetCharaFileCommand(string[] words)
        {
            // Exactly four non-empty trailing fields are needed: order, upd_num, narrator and
            // vari_name. Empty fields are not counted, so "3,,1,narr,var" still gives four.
            if (!TryGetTrailingArguments(words, out var arguments) || arguments.Count != 4)
            {
                GameLogger.LogError(
                    "Command",
                    $"setcharafileコマンドエラー: order, upd_num, narrator, vari_name が必要です (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            if (!int.TryParse(arguments[0], out int order))
            {
                GameLogger.LogError(
                    "Command",
                    $"setcharafileコマンドエラー: order '{arguments[0]}' を int に変換できません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            if (!int.TryParse(arguments[1], out int updateNumber))
            {
                GameLogger.LogError(
                    "Command",
                    $"setcharafileコマンドエラー: upd_num '{arguments[1]}' を int に変換できません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            // Narrator and variable name are compared case-insensitively with the CSV row. A row
            // that matches nothing only logs a warning, and the script still advances.
            ApplyCharacterFileDefinition(order, updateNumber, arguments[2], arguments[3]);
            GoToTheNextLine();
        }

        private void HandleDeleteCharaFileCommand(string[] words)
        {
            // The argument rules (none, one, or four) are in TryBuildFileCharacterDeleteMatcher. A
            // rejected argument list logs an error and deletes nothing.
            DeleteCharacterFileDefinitions(words);
            GoToTheNextLine();
        }

        private void HandleSetItemFileCommand(string[] words)
        {
            HandleSetDictionaryFileCommand(words, FileDictionaryKind.Item);
        }

        private void HandleSetInfoFileCommand(string[] words)
        {
            HandleSetDictionaryFileCommand(words, FileDictionaryKind.Info);
        }

        private void HandleSetDictFileCommand(string[] words)
        {
            HandleSetDictFileCommandInternal(words);
        }

        private void HandleWholeFileSetCommand(string[] words)
        {
            HandleWholeFileSetCommandInternal(words);
        }

        private void HandleDeleteItemFileCommand(string[] words)
        {
            DeleteDictionaryFileDefinitions(words, FileDictionaryKind.Item);
            GoToTheNextLine();
        }

        private void HandleDeleteInfoFileCommand(string[] words)
        {
            DeleteDictionaryFileDefinitions(words, FileDictionaryKind.Info);
            GoToTheNextLine();
        }

        private void HandleSetDictCommand(string[] words)
        {
            // words[3] is added as given; AddDictList skips it if already present.
            AddDictList(words[3]);
            GoToTheNextLine();
        }

        private void HandleReturnCommand(string[] words)
        {
            // The popped line is the changefile line itself, so the advance below resumes on the
            // line after that changefile.
            if (_lineNumberStack.Count > 0)
            {
                CurrentLineNumber = _lineNumberStack.Pop();
                PublishCurrentLineNumber();
                PublishCurrentLineNumberStack();
            }
            else
            {
                GameLogger.LogWarning("Command", "'return' コマンドで戻るべき行がスタックにありません。");
            }
            GoToTheNextLine();
        }

        private void HandleTagJumpCommand(string[] words)
        {
            try
            {
                // The tag is searched only in the current file. A current line with no mapping, or
                // a tag not found, ends up in the catch, and the script goes on with the next
                // line.
                string currentFileName = _lineMapping[CurrentLineNumber].fileName;
                // The returned line is the tag line; the advance below starts on the line after
                // it.
                CurrentLineNumber = GetGlobalLineNumber(currentFileName, words[3], 0);
                PublishCurrentLineNumber();
            }
            catch (Exception ex)
            {
                GameLogger.LogError("Command", $"タグジャンプエラー: {ex.Message}");
            }
            GoToTheNextLine();
        }

        private void HandleDebugJumpCommand(string[] words)
        {
            try
            {
                if (words.Length < 4 || string.IsNullOrEmpty(words[3]))
                {
                    throw new ArgumentException("タグ名が指定されていません。");
                }

                // Unlike tagjump, the search covers every file and takes the first mapping entry
                // named with that tag.
                CurrentLineNumber = GetGlobalLineNumberByTagAcrossFiles(words[3]);
                PublishCurrentLineNumber();
            }
            catch (ArgumentException ex)
            {
                GameLogger.LogError("Command", $"デバッグジャンプエラー: {ex.Message}");
            }
            GoToTheNextLine();
        }

        private void HandleCheatJumpCommand(string[] words)
        {
            // With the cheat gate off, cheatjump does nothing but advance.
            if (!CheatJumpGate.Enabled)
            {
                GoToTheNextLine();
                return;
            }

            try
            {
                if (words.Length < 4 || string.IsNullOrEmpty(words[3]))
                {
                    throw new ArgumentException("タグ名が指定されていません。");
                }

                CurrentLineNumber = GetGlobalLineNumberByTagAcrossFiles(words[3]);
                PublishCurrentLineNumber();
            }
            catch (ArgumentException ex)
            {
                GameLogger.LogError("Command", $"cheatjumpエラー: {ex.Message}");
            }
            GoToTheNextLine();
        }

        private void HandleSteamCommand(string[] words)
        {
            if (UserSteamManager.Instance != null)
            {
                // words[3], trimmed, is the achievement name passed to UnlockAchievement; the
                // script advances whether or not the manager exists.
                UserSteamManager.Instance.UnlockAchievement(words[3].Trim());
            }
            else
            {
                GameLogger.LogWarning("System", "SteamManagerが見つかりません。");
            }
            GoToTheNextLine();
        }
        
        /// <summary>
        /// 現在位置を checkpoint として保存する。
        /// </summary>
        private void HandleCheckpointCommand(string[] words)
        {
            string checkpointId = words.Length > 3 ? words[3] : string.Empty;
            if (SaveFileManager.Instance == null)
            {
                GameLogger.LogWarning("System", "SaveFileManagerが見つからないためcheckpointを保存できません。");
            }
            else
            {
                // Saves the line after the checkpoint, so a later load resumes past it instead of
                // running the checkpoint again.
                SaveFileManager.Instance.SaveCheckpoint(checkpointId, CurrentLineNumber + 1);
            }
            GoToTheNextLine();
        }
        
        /// <summary>
        /// オートロードとしてチェックポイントデータを読み込む。
        /// </summary>
        private void HandleLoadCheckCommand(string[] words)
        {
            string checkpointId = words.Length > 3 ? words[3] : string.Empty;
            // A successful load does not advance here. If the load fails, or there is no
            // SaveFileManager, the title scene is loaded instead.
            if (SaveFileManager.Instance != null &&
                SaveFileManager.Instance.LoadCheckpoint(checkpointId))
            {
                return;
            }

            HandleGoToTitleCommand(words);
        }

        /// <summary>
        /// gototitle command: go to the title scene
        /// </summary>
        private void HandleGoToTitleCommand(string[] words)
        {
            // Loads the title scene by name only; the script position is not advanced first.
            SceneManager.LoadScene("TitleScene");
        }

        /// <summary>
        /// Displays the previously hidden message window
        /// </summary>
        /// <param name="words"></param>
        private void HandleWindowInCommand(string[] words)
        {
            WindowIn();
            GoToTheNextLine();
        }

        /// <summary>
        /// Hides the currently displayed text window.
        /// </summary>
        /// <param name="words"></param>
        private void HandleWindowOutCommand(string[] words)
        {
            WindowOut();
            GoToTheNextLine();
        }

        /// <summary>
        /// Hide the currently displayed text window. ( does not hide UI;display menu )
        /// </summary>
        /// <param name="words"></param>
        private void HandleTextWindowOutCommand(string[] words)
        {
            TextWindowOut();
            GoToTheNextLine();
        }

        private void HandlePutTextCommand(string[] words)
        {
            // words[3] goes to TextDisplayManager and this handler does not advance.
            TextDisplayManager.DisplayText(words[3]);
        }

        private void HandleStartProgressBarCommand(string[] words)
        {
            StartProgressBar();
            GoToTheNextLine();
        }

        private void HandleEndProgressBarCommand(string[] words)
        {
            HandleEndProgressBarCommand();
            GoToTheNextLine();
        }

        private void HandleChapterCommand(string[] words)
        {
            // The chapter name is stored trimmed in the session.
            CurrentSessionStore.Instance.SetChapterName(words[3].Trim());
            GoToTheNextLine();
        }

        private void HandleStartTelepathyCommand(string[] words)
        {
            MainTextController.TurnOnTelepathy();
            GoToTheNextLine();
        }

        private void HandleEndTelepathyCommand(string[] words)
        {
            MainTextController.TurnOffTelepathy();
            GoToTheNextLine();
        }

        private void HandleChangeDefaultTalkSECommand(string[] words)
        {
            // An absent field stores an empty name. "default" in any case is replaced by the fixed
            // talk SE name below.
            string seName = words.Length > 3 ? words[3].Trim() : string.Empty;
            if (string.Equals(seName, "default", StringComparison.OrdinalIgnoreCase))
            {
                seName = "A_Char_springin";
            }

            CurrentSessionStore.Instance.SetDefaultTalkSE(seName);
            GoToTheNextLine();
        }


        private IEnumerator PlayCutinCommand(string cutinImageName, string characterName, string expressionName)
        {
            // Runs even when no controller is returned, so the script always leaves wait mode and
            // advances once the cutin is over or skipped.
            CutinController cutinController = CutinController.GetOrCreate();
            if (cutinController != null)
            {
                yield return cutinController.PlayCutin(characterName, expressionName, cutinImageName);
            }

            if (GameUpdateManager != null)
            {
                GameUpdateManager.RestorePreviousMode();
            }

            GoToTheNextLine();
        }

        /// <summary>
        /// charaimage command: Adds or updates a character image.
        /// </summary>
        /// <param name="imageName"></param>
        /// <param name="settings"></param>
        private ImageInfo HandleCharaImage(string imageName, string settings)
        {
            // Looked up in the scene on every call instead of being cached. Without it the command
            // is skipped, and the caller still advances.
            CharacterInfo characterInfo = FindFirstObjectByType<CharacterInfo>();
            if (characterInfo == null)
            {
                Debug.LogWarning("UserScriptManager: CharacterInfo is null. charaimage command was skipped.");
                return null;
            }
            List<CharacterInfo.CharacterData> allCharacters = characterInfo.GetAllCharacters();
            // Matches on sprite name, case-insensitively; the first match in the list wins.
            CharacterInfo.CharacterData character = allCharacters.FirstOrDefault(c => c.SpriteName.Equals(imageName,StringComparison.OrdinalIgnoreCase));

            if (character == null)
            {
                Debug.LogWarning("Character with name '" + imageName + "' not found.");
                return null;
            }

            // Starts from the character's stored state, so a settings string only needs the values
            // that change.
            ImageSettings parsedSettings = new ImageSettings
            {
                Name = character.SpriteName,
                Outfit = character.CurrentOutfit,
                Expression = character.CurrentExpression,
                X = character.CurrentX,
                Y = character.CurrentY,
                Layer = character.CurrentLayer,
                Scale = character.CurrentScale,
                ColorCode = character.CurrentColorCode,
                LockColor = character.LockColor,
                Visibled = character.Visibled,
                PreserveAspect = true
            };

            parsedSettings = ParseSettings(parsedSettings, settings);
            // Writes the merged values back to the character, so the next charaimage, express or
            // outfit starts from this result.
            ApplyCharacterSettings(character, parsedSettings);

            // Example: sprite "hero", outfit "casual" and expression "smile" give
            // "hero_body_casual_smile".
            string finalImageName = imageName + "_body_" + parsedSettings.Outfit + "_" + parsedSettings.Expression;
            return new ImageInfo(
                imageName,
                finalImageName,
                "chara",
                parsedSettings.Layer,
                parsedSettings.X,
                parsedSettings.Y,
                parsedSettings.Scale,
                parsedSettings.ColorCode,
                parsedSettings.LockColor,
                parsedSettings.Visibled,
                parsedSettings.PreserveAspect
            );
        }

        /// <summary>
        /// Sets character properties(outfit、expression、x、y、layer、scale、color,visibled) and update it.
        /// </summary>
        /// <param name="character">CharacterData object representing the character.</param>
        /// <param name="settings">ImageSettings object containing property information.</param>
        public void ApplyCharacterSettings(CharacterInfo.CharacterData character, ImageSettings settings)
        {
            character.CurrentOutfit = settings.Outfit;
            character.CurrentExpression = settings.Expression;
            character.CurrentX = settings.X;
            character.CurrentY = settings.Y;
            character.CurrentLayer = settings.Layer;
            character.CurrentScale = settings.Scale;
            character.CurrentColorCode = settings.ColorCode;
            character.LockColor = settings.LockColor;
            character.Visibled = settings.Visibled;
        }
   

        /// <summary>
        /// Places each character of the list on the chara layer as saved. A load passes only the characters
        /// whose image the save holds, so one that was not on screen then stays off.
        /// </summary>
        /// <param name="characterList"></param>
        public void LoadCharaImage(List<CharacterInfo.CharacterData> characterList)
        {
            // Characters marked as file definitions, and null entries, are skipped. Each other
            // entry is drawn from its stored values without any settings string.
            foreach (var character in characterList)
            {
                if (character == null || character.IsFileCharacterDefinition)
                {
                    continue;
                }

                ImageSettings parsedSettings = new ImageSettings
                {
                    Name = character.SpriteName,
                    Outfit = character.CurrentOutfit,
                    Expression = character.CurrentExpression,
                    X = character.CurrentX,
                    Y = character.CurrentY,
                    Layer = character.CurrentLayer,
                    Scale = character.CurrentScale,
                    ColorCode = character.CurrentColorCode,
                    LockColor = character.LockColor,
                    Visibled = character.Visibled,
                    PreserveAspect = true
                };
                // The settings were built from the same fields they are written back to, so this
                // call leaves the character unchanged.
                ApplyCharacterSettings(character, parsedSettings);
                string finalImageName = character.SpriteName + "_body_" + character.CurrentOutfit + "_" + character.CurrentExpression;
                LegacyImagePresentationBridge.PutImage(new ImageInfo(character.SpriteName, finalImageName, "chara", character.CurrentLayer, character.CurrentX, character.CurrentY, character.CurrentScale, character.CurrentColorCode, character.LockColor, character.Visibled, true));
            }
        }

        /// <summary>
        /// Processes an image command with the specified settings.
        /// Updates existing images or creates new ones based on the provided settings.
        /// </summary>
        /// <param name="settings">The settings string defining image properties.</param>
        /// <example>
        /// Usage example:
        /// putimage,#$$,1037,2,0,0,0,null,null,com,putimage,name=background; sprite=kitchen; color=white
        /// This example sets the full screen background to "kitchen".
        /// </example>
        private void HandleEventsImage(string settings)
        {
            // Defaults for putimage and putbg: parent background, position 0,0, layer 0, scale
            // 100, white, colour locked, visible, aspect kept. Keys in the settings string replace
            // only the ones they name.
            ImageSettings parsedSettings = new ImageSettings
            {
                ParentName = "background",
                X = 0,
                Y = 0,
                Layer = 0,
                Scale = 100,
                ColorCode = "white",
                LockColor = true,
                Visibled = true,
                Name = string.Empty,
                SpriteName = string.Empty,
                BackgroundSpriteName = string.Empty,
                PreserveAspect = true
            };

            parsedSettings = ParseSettings(parsedSettings, settings);

            // With neither key present nothing is placed, and the caller still advances.
            if (string.IsNullOrEmpty(parsedSettings.Name) && string.IsNullOrEmpty(parsedSettings.SpriteName))
            {
                Debug.LogError("Both 'name' and 'sprite' cannot be empty.");
                return;
            }

            // Either key may stand for both: "sprite=room" alone names the image "room", and
            // "name=bg" alone uses sprite "bg".
            if (string.IsNullOrEmpty(parsedSettings.Name))
            {
                parsedSettings.Name = parsedSettings.SpriteName;
            }
            else if (string.IsNullOrEmpty(parsedSettings.SpriteName))
            {
                parsedSettings.SpriteName = parsedSettings.Name;
            }

            var imageInfo = new ImageInfo(
                parsedSettings.Name,
                parsedSettings.SpriteName,
                parsedSettings.ParentName,
                parsedSettings.Layer,
                parsedSettings.X,
                parsedSettings.Y,
                parsedSettings.Scale,
                parsedSettings.ColorCode,
                parsedSettings.LockColor,
                parsedSettings.Visibled,
                parsedSettings.PreserveAspect,
                parsedSettings.BackgroundSpriteName
                 );
            
            LegacyImagePresentationBridge.PutImage(imageInfo);
        }

        /// <summary>
        /// Moves an image to a new location, with optional fade-in/fade-out effects.
        /// </summary>
        /// <param name="settings">The settings string defining image properties.</param>
        /// <example>
        /// Usage example:
        /// moveaction,#$$,1037,2,0,0,0,null,null,com,moveaction,image_name_0;fadecolor;name=fade;parent=screenfade;color=black; time=0.4;nextflag=true;visibled=true;
        /// This example shows a fade out by specifying "fadecolor".
        /// </example>
        private bool HandleActionImage(string imageName, string moveType, string settings)
        {
            // The action type matches an ImageActionType name, case-insensitively. None or an
            // unknown name warns, advances and returns false without touching any image.
            string normalizedMoveType = moveType.Trim().ToLower();
            if (!Enum.TryParse(normalizedMoveType, true, out ImageActionType anim) || anim == ImageActionType.None)
            {
                Debug.LogWarning($"moveimage command: Unknown action type '{normalizedMoveType}' in line {CurrentLineNumber}. Command ignored.");
                GoToTheNextLine();
                return false;
            }

            ImageActionType moveAnimation = anim;
            // Takes the first placed image whose name matches exactly, case-sensitively.
            ImageInfo image = LegacyImagePresentationBridge.GetImageInfo()
                         .FirstOrDefault(info => info.imageName == imageName);
            
            if (image == null)
            {
                Debug.LogWarning("No ImageInfo found for imageName: " + imageName);
                GoToTheNextLine();
                return false;
            }

            ImageSettings parsedSettings = new();
            // Needed for every action, even for images that are not characters, because its lookup
            // result is passed to MoveImage (null when the image is not a character).
            CharacterInfo characterInfo = FindFirstObjectByType<CharacterInfo>();
            if (characterInfo == null)
            {
                Debug.LogWarning("UserScriptManager: CharacterInfo is null. moveimage command was skipped.");
                GoToTheNextLine();
                return false;
            }
            var allCharacters = characterInfo.GetAllCharacters();
            CharacterInfo.CharacterData character = allCharacters
            .FirstOrDefault(c => c.SpriteName.Equals(imageName, StringComparison.OrdinalIgnoreCase));

            if (image.parentObjectName == "chara")
            {
               
                if (character == null)
                {
                    Debug.LogWarning("Character with name '" + imageName + "' not found.");
                    GoToTheNextLine();
                    return false;
                }

                // Character images start from stored state with time 1 s, nextflag false and no
                // SE. The merged values are then written back, so a later command starts from the
                // moved position.
                parsedSettings = new ImageSettings
                {
                    Name = character.SpriteName,
                    Outfit = character.CurrentOutfit,
                    Expression = character.CurrentExpression,
                    X = character.CurrentX,
                    Y = character.CurrentY,
                    Time = 1.0f,
                    NextFlag = false,
                    SEName = "",
                    Layer = character.CurrentLayer,
                    Scale = character.CurrentScale,
                    ColorCode = character.CurrentColorCode,
                    LockColor = character.LockColor,
                    Visibled = character.Visibled
                };

                parsedSettings = ParseSettings(parsedSettings, settings);
                ApplyCharacterSettings(character, parsedSettings);

            }
            else
            {
                // Other images start from their current position and colour (white when it has
                // none), visible, time 1 s and nextflag false.
                parsedSettings = new ImageSettings
                {
                    X = image.img_x,
                    Y = image.img_y,
                    Time = 1.0f,
                    NextFlag = false,
                    SEName = "",
                    Visibled = true,
                    ColorCode = image.colorCode ?? "white"
                };
                
                parsedSettings = ParseSettings(parsedSettings,settings);
            }

            var imageAction = new ActionImageInfo(
                imageName,
                moveAnimation,
                parsedSettings.X,
                parsedSettings.Y,
                parsedSettings.Time,
                parsedSettings.NextFlag,
                parsedSettings.Visibled,
                parsedSettings.ColorCode
            );

            LegacyImagePresentationBridge.MoveImage(imageAction,character , parsedSettings);
            // Does not advance on success; the caller stores the flag and the line stays where it
            // is.
            return parsedSettings.NextFlag;
        }

        /// <summary>
        /// puticon com command: アイコンをアニメーション付きで表示する
        /// </summary>
        /// <param name="words"></param>
        private void PutIconHandle(string[] words)
        {
            // Character name and icon type are required; an optional words[5] holds "seflag=...;
            // wait=..." settings.
            if (words.Length < 5)
            {
                Debug.LogWarning($"puticonコマンドエラー: パラメータが不足しています。キャラクター名とアイコンタイプは必須です。 (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            string characterSpriteName = words[3].Trim();
            string iconType = words[4].Trim(); // 'sei', 'attention', 'music', 'moon'

            // デフォルトのパラメータ
            bool playSe = true;
            float delayPercentage = 0f;

            // エフェクトパラメータの解析
            if (words.Length > 5 && !string.IsNullOrEmpty(words[5].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(words[5]);

                // seflagパラメータの処理
                if (parsedParameter.TryGetValue("seflag", out string seFlagString))
                {
                    if (bool.TryParse(seFlagString, out bool seFlag))
                    {
                        playSe = seFlag;
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] puticon: 'seflag' の値 '{seFlagString}' は有効な真偽値ではありません。デフォルト値 {playSe} を使用します。");
                    }
                }

                // waitパラメータの処理
                if (parsedParameter.TryGetValue("wait", out string waitString))
                {
                    if (float.TryParse(waitString, out float waitValue))
                    {
                        // wait is a percentage clamped to 0–100; e.g. 150 becomes 100 and -5
                        // becomes 0.
                        delayPercentage = Mathf.Clamp(waitValue, 0f, 100f);
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] puticon: 'wait' の値 '{waitString}' は有効な数値ではありません。デフォルト値 {delayPercentage}% を使用します。");
                    }
                }
            }
            // Does not advance the line after placing the icon.
            LegacyImagePresentationBridge.PutCharacterIcon(characterSpriteName, iconType, playSe, delayPercentage);
        }

        /// <summary>
        /// Changes the color of the specified image.
        /// </summary>
        /// <param name="words">words[3]= characterName,words[4]= colorCode</param>
        private void HandleChangeColor(string[] words)
        {
            var spriteName = words[3];
            var color = words[4];
            // words[3] is the sprite name and words[4] the colour, passed on unchecked.
            var character = CharacterInfo.GetCharacterBySpriteName(spriteName);
            if (character != null )
            {
                LegacyImagePresentationBridge.ChangeColorImage(spriteName, color);
                if (spriteName.Equals(character.SpriteName, StringComparison.OrdinalIgnoreCase))
                {
                    // Once an explicit colour is applied, the character's colour is marked locked.
                    character.LockColor = true;
                }
            }
            else
            {
                Debug.LogWarning("Character with sprite name '" + spriteName + "' not found.");
            }
               
        }
        
        /// <summary>
        /// Changes the lock state of an image's color based on the specified lockColor value.
        /// </summary>
        /// <param name="words">words[3]= characterName,words[4]= lockColor</param>

        private void SetLockColor(string[] words)
        {
            var spriteName = words[3];
            // bool.Parse accepts only "true" or "false" (any case, surrounding spaces allowed) and
            // throws FormatException on anything else or when the field is missing.
            var lockColor = bool.Parse(words[4]);
        
            var character = CharacterInfo.GetCharacterBySpriteName(spriteName);
            if (character != null)
            {
                character.LockColor = lockColor;
            }
            else
            {
                Debug.LogWarning("Character with SpriteName '" + spriteName + "' not found.");
            }
        }

        /// <summary>
        /// Initializes the message window and quick menu to a visible state.
        /// </summary>
        private void WindowIn()
        {
            SetMessageWindowActive(true);
            SetDisplayMenuActive(true);
        }
   
        /// <summary>
        /// Hide the message window and quick menu
        /// </summary>
        private void WindowOut()
        {
            SetMessageWindowActive(false);
            SetDisplayMenuActive(false);
        }

        private void TextWindowOut()
        {
            SetMessageWindowActive(false);
        }

        private void SetDisplayMenuActive(bool isActive)
        {
            // The catalog is tried first. Only when it is missing, or returns false for the
            // category, is the single assigned object toggled.
            if (uiVariantCatalog != null && uiVariantCatalog.ApplyCategory(displayMenuCategory, isActive))
            {
                return;
            }

            ApplySingle(displayMenu, isActive, "DisplayMenu");
        }

        private void SetMessageWindowActive(bool isActive)
        {
            if (uiVariantCatalog != null && uiVariantCatalog.ApplyCategory(messageWindowCategory, isActive))
            {
                return;
            }

            ApplySingle(messageWindow, isActive, "Message window");
        }

        /// <summary>
        /// A missing object is warned about only when asked to show it; hiding a missing object is
        /// silent.
        /// </summary>
        private void ApplySingle(GameObject target, bool isActive, string label)
        {
            if (target != null)
            {
                target.SetActive(isActive);
            }
            else if (isActive)
            {
                Debug.LogWarning($"{label} object is not assigned.");
            }
        }

        // playseコマンドの処理
        private void HandlePlaySeCommand(string[] words)
        {
            // Layout: words[3] is the SE name and optional words[4] is "wait=..; stoptime=..;
            // volume=..". Bad values warn and keep their defaults.
            if (words.Length < 4)
            {
                Debug.LogWarning($"[UserScriptManager_Debug] playseコマンドエラー: SE名が指定されていません。");
                GoToTheNextLine();
                return;
            }
            string seName = words[3].Trim();
            float delayPercentage = 0f; // デフォルトは0%
            float stopTime = -1f; // -1fは停止しないことを示す
            float seVolume = 1f; // デフォルト100%

            if (words.Length > 4 && !string.IsNullOrEmpty(words[4].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(words[4]);

                // waitパラメータの処理
                if (parsedParameter.TryGetValue("wait", out string waitString))
                {
                    if (float.TryParse(waitString, out float waitValue))
                    {
                        // The delay percentage only has its negatives raised to 0; unlike puticon
                        // there is no upper limit.
                        delayPercentage = Mathf.Max(0f, waitValue);
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] playse: 'wait' の値 '{waitString}' は有効な数値ではありません。デフォルト値 {delayPercentage}% を使用します。");
                    }
                }

                // stoptimeパラメータの処理
                if (parsedParameter.TryGetValue("stoptime", out string stoptimeString))
                {
                    if (float.TryParse(stoptimeString, out float stoptimeValue))
                    {
                        stopTime = stoptimeValue > 0 ? stoptimeValue : -1f; // 0以下なら停止しない
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] playse: 'stoptime' の値 '{stoptimeString}' は有効な数値ではありません。デフォルト値 (時間指定停止なし) を使用します。");
                    }
                }

                // volumeパラメータの処理
                if (parsedParameter.TryGetValue("volume", out string volumeString))
                {
                    if (float.TryParse(volumeString, out float volumePercent))
                    {
                        // パーセンテージを0-1の範囲に変換
                        seVolume = Mathf.Max(0f, volumePercent / 100f);
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] playse: 'volume' の値 '{volumeString}' は有効な数値ではありません。デフォルト値 {seVolume * 100f}% を使用します。");
                    }
                }
            }

            // ウェイトモードに設定
            GameUpdateManager.TurnOnWaitMode();

            // Wait mode lasts until SEManager calls back. The callback restores the previous mode
            // and advances, so the script moves on only then.
            SEManager.Instance.PlaySEWithProgressCallback(seName, delayPercentage, () =>
            {
                // SEの進捗通知またはstoptimeによる停止時にノベルモードに戻す
                GameUpdateManager.RestorePreviousMode();
                GoToTheNextLine();
            }, seVolume, stopTime);
        }

        // playbgmコマンドの処理
        private void HandlePlayBgmCommand(string[] words)
        {
            if (words.Length < 4)
            {
                Debug.LogWarning("playbgmコマンドエラー: BGM名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            string bgmName = words[3].Trim();
            float? volumeOverride = null;

            // パラメータのデフォルト値
            bool fadeIn = true;
            bool fadeOut = true;
            float fadeTime = 1.0f;
            // The fade-out-only path uses half of fadetime. Example: fadetime=2 gives a 1 s
            // fade-out and a crossfade of 2 s.
            float crossfadeOutFadeTime = fadeTime * 0.5f;

            if (words.Length > 4 && !string.IsNullOrEmpty(words[4].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(words[4]);

                // volumeパラメータの処理
                if (parsedParameter.TryGetValue("volume", out string volumeString) && float.TryParse(volumeString, out float volumePercent))
                {
                    // Percentage clamped to 0–1: volume=150 gives 1, and volume=40 gives 0.4. An
                    // unparsable volume is ignored without a warning.
                    volumeOverride = Mathf.Clamp(volumePercent / 100f, 0f, 1f);
                }

                // fadeパラメータの処理
                if (parsedParameter.TryGetValue(FADE, out string fadeInString) && bool.TryParse(fadeInString, out bool parsedFadeIn))
                {
                    fadeIn = parsedFadeIn;
                }

                // fadeoutパラメータの処理
                if (parsedParameter.TryGetValue("fadeout", out string fadeOutString) && bool.TryParse(fadeOutString, out bool parsedFadeOut))
                {
                    fadeOut = parsedFadeOut;
                }

                // fadetimeパラメータの処理
                if (parsedParameter.TryGetValue("fadetime", out string fadeTimeString) && float.TryParse(fadeTimeString, out float parsedFadeTime))
                {
                    fadeTime = Mathf.Max(0f, parsedFadeTime);
                    crossfadeOutFadeTime = fadeTime * 0.5f; // クロスフェードの場合はフェードアウト時間を調整
                }
            }

            // 既にBGMが再生中の場合、クロスフェード条件をチェック
            if (BGMManager.Instance.IsPlaying())
            {
                // Decision when a track is playing: both fades true gives a crossfade; only
                // fadeout gives fade-out then play; no fadeout gives an immediate stop and then
                // play, with a fade-in if fade is true.
                if (fadeIn && fadeOut)
                {
                    // クロスフェード再生
                    BGMManager.Instance.CrossfadeToBGM(bgmName, fadeTime);
                    PublishCurrentBGMState();
                }
                else if (!fadeIn && fadeOut)
                {
                    // フェードアウト後に新しいBGMを再生
                    GameUpdateManager.TurnOnWaitMode();
                    // Returns without advancing; FadeOutThenPlayCoroutine restores the mode and
                    // advances after the new track starts.
                    StartCoroutine(FadeOutThenPlayCoroutine(bgmName, crossfadeOutFadeTime, volumeOverride));
                    return;
                }
                else
                {
                    // フェードアウトなしの場合は即座に停止・再生
                    BGMManager.Instance.StopBGM(0f);
                    BGMManager.Instance.PlayBGM(bgmName, fadeIn ? fadeTime : 0f, volumeOverride);
                    PublishCurrentBGMState();
                }
            }
            else
            {
                // 再生中でなければ指定条件で再生
                BGMManager.Instance.PlayBGM(bgmName, fadeIn ? fadeTime : 0f, volumeOverride);
                PublishCurrentBGMState();
            }
            GoToTheNextLine();
        }

        // フェードアウト後に一定時間待ってから新しいBGMを再生するコルーチン
        private IEnumerator FadeOutThenPlayCoroutine(string bgmName, float fadeOutTime, float? volumeOverride)
        {
            // 現在のBGMをフェードアウト
            BGMManager.Instance.StopBGM(fadeOutTime);

            // フェードアウトが完了するまで待機
            yield return new WaitForSeconds(fadeOutTime + 0.1f);

            // フェードイン無しでBGMを再生
            BGMManager.Instance.PlayBGM(bgmName, 0f, volumeOverride);
            PublishCurrentBGMState();
            GameUpdateManager.RestorePreviousMode();
            GoToTheNextLine();
        }

        // stopbgmコマンドの処理
        private void HandleStopBgmCommand(string[] words)
        {
            // パラメータのデフォルト値
            bool fade = true;
            // Default is a 0.5 s fade; fade=false stops at once, and fadetime below 0 is raised to
            // 0.
            float fadeTime = 0.5f;

            if (words.Length > 3 && !string.IsNullOrEmpty(words[3].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(words[3]);

                // fadeパラメータの処理
                if (parsedParameter.TryGetValue(FADE, out string fadeString) && bool.TryParse(fadeString, out bool parsedFade))
                {
                    fade = parsedFade;
                }

                // fadetimeパラメータの処理
                if (parsedParameter.TryGetValue("fadetime", out string fadeTimeString) && float.TryParse(fadeTimeString, out float parsedFadeTime))
                {
                    fadeTime = Mathf.Max(0f, parsedFadeTime);
                }
            }


            // 停止実行
            if (fade)
            {
                BGMManager.Instance.StopBGM(fadeTime);
            }
            else
            {
                BGMManager.Instance.StopBGM(0f);
            }
            PublishCurrentBGMState();
            GoToTheNextLine();
        }

        // pausebgmコマンドの処理
        private void HandlePauseBgmCommand(string[] words)
        {
            // パラメータのデフォルト値
            bool fade = true;
            // When no time is given, -1 is passed on to PauseBGM unchanged.
            float fadeTime = -1f; // pauseBGMのデフォルトのフェード時間

            if (words.Length > 3 && !string.IsNullOrEmpty(words[3].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(words[3]);

                // fadeパラメータの処理
                if (parsedParameter.TryGetValue(FADE, out string fadeString) && bool.TryParse(fadeString, out bool parsedFade))
                {
                    fade = parsedFade;
                }

                // timeパラメータの処理
                if (parsedParameter.TryGetValue("time", out string timeString) && float.TryParse(timeString, out float parsedFadeTime))
                {
                    fadeTime = Mathf.Max(0f, parsedFadeTime);
                }
            }


            // 一時停止実行
            BGMManager.Instance.PauseBGM(fade, fadeTime);
            PublishCurrentBGMState();
            GoToTheNextLine();
        }

        // resumebgmコマンドの処理
        private void HandleResumeBgmCommand(string[] words)
        {
            // パラメータのデフォルト値
            bool fadeIn = true;
            // As with pausebgm, -1 reaches ResumeBGM when no time is given.
            float fadeTime = -1f; // resumeBGMのデフォルトのフェード時間

            if (words.Length > 3 && !string.IsNullOrEmpty(words[3].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(words[3]);

                // fadeパラメータの処理
                if (parsedParameter.TryGetValue(FADE, out string fadeString) && bool.TryParse(fadeString, out bool parsedFade))
                {
                    fadeIn = parsedFade;
                }

                // timeパラメータの処理
                if (parsedParameter.TryGetValue("time", out string fadeTimeString) && float.TryParse(fadeTimeString, out float parsedFadeTime))
                {
                    fadeTime = Mathf.Max(0f, parsedFadeTime);
                }
            }


            // 再開実行
            BGMManager.Instance.ResumeBGM(fadeIn, fadeTime);
            PublishCurrentBGMState();
            GoToTheNextLine();
        }

        /// <summary>
        /// スタッフロールコマンドのハンドリング処理。
        /// </summary>
        /// <param name="words">コマンドを構成する単語。</param>
        /// <remarks>
        /// staffroll,textfilename,staffroll=50, epilogue, skippable=false
        /// textfilename: スタッフロールのテキストファイル名 (拡張子なし)
        /// parameter: パラメータ文字列 ("key=value;key2=value2" の形式)
        /// chapter: 任意。次スナップショットへ渡すチャプター名
        /// </remarks>
        private void HandleStaffRollCommand(string[] words)
        {
            if (words.Length < 4)
            {
                Debug.LogError("staffroleコマンドエラー: テキストファイル名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            string requestedFileName = words[3].Trim();
            string chapterCandidate = string.Empty;
            string parameter = string.Empty;

            // Only fields 4 and 5 are examined. One containing '=' or ';' becomes the parameter
            // string, and a later one replaces an earlier. The first plain word becomes the
            // chapter passed to the roll.
            for (int i = 4; i < words.Length && i <= 5; i++)
            {
                string candidateWord = words[i]?.Trim();
                if (string.IsNullOrEmpty(candidateWord))
                {
                    continue;
                }

                if (candidateWord.Contains("=") || candidateWord.Contains(";"))
                {
                    parameter = candidateWord;
                }
                else if (string.IsNullOrEmpty(chapterCandidate))
                {
                    chapterCandidate = candidateWord;
                }
            }

            // 指定されたテキストファイルを取得
            string requestedName = Path.GetFileNameWithoutExtension(requestedFileName);
            bool hasChapterCandidate = !string.IsNullOrEmpty(chapterCandidate);
            List<TextAsset> sameNameFiles = _staffRollFiles.Where(file => file != null && file.name.Equals(requestedName, StringComparison.OrdinalIgnoreCase)).ToList();
            // With a chapter, it prefers a same-named asset for which HasCsvEntries is true;
            // without one, an asset for which it is false. Either way it falls back to the first
            // same-named asset.
            TextAsset textFile = hasChapterCandidate
                ? sameNameFiles.FirstOrDefault(file => StaffRollController.HasCsvEntries(file.text))
                : sameNameFiles.FirstOrDefault(file => !StaffRollController.HasCsvEntries(file.text));

            if (textFile == null)
            {
                textFile = sameNameFiles.FirstOrDefault();
            }

            if (textFile == null)
            {
                Debug.LogError($"staffroleエラー: 指定されたテキストファイル '{requestedFileName}' がUserScriptManagerのStaffRollFilesに登録されていません。");
                GoToTheNextLine();
                return;
            }

            string textContent = textFile.text;

            // デフォルトのパラメータ
            float staffRollSpeed = GameConstants.StaffRoll.DEFAULT_SCROLL_SPEED;
            bool staffRollSkippable = false;

            // パラメータ文字列を解析
            if (!string.IsNullOrEmpty(parameter))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(parameter);

                // speedパラメータの処理
                if (parsedParameter.TryGetValue("speed", out string speedString))
                {
                    if (float.TryParse(speedString, out float speedValue))
                    {
                        staffRollSpeed = speedValue;
                    }
                    else
                    {
                        Debug.LogWarning($"staffroleパラメータエラー: speedの値 '{speedString}' は有効な数値ではありません。デフォルト値 {staffRollSpeed} を使用します。");
                    }
                }

                // skippableパラメータの処理
                if (parsedParameter.TryGetValue("skippable", out string skippableString))
                {
                    if (bool.TryParse(skippableString, out bool skippableValue))
                    {
                        staffRollSkippable = skippableValue;
                    }
                    else
                    {
                        Debug.LogWarning($"staffroleパラメータエラー: skippableの値 '{skippableString}' は有効な真偽値ではありません。デフォルト値 {staffRollSkippable} を使用します。");
                    }
                }
            }

            // StaffRoll Prefabをインスタンス化
            if (staffRollPrefab == null)
            {
                Debug.LogError("StaffRoll PrefabがUserScriptManagerに設定されていません。");
                GoToTheNextLine();
                return;
            }
            if (staffRollParent == null)
            {
                Debug.LogError("StaffRoll ParentがUserScriptManagerに設定されていません。");
                GoToTheNextLine();
                return;
            }

            // The roll object is created under staffRollParent and destroyed again at once if the
            // prefab has no StaffRollController.
            GameObject staffRollGo = Instantiate(staffRollPrefab, staffRollParent);
            StaffRollController staffRollController = staffRollGo.GetComponent<StaffRollController>();

            if (staffRollController == null)
            {
                Debug.LogError("staffRollPrefabにStaffRollControllerがアタッチされていません。");
                Destroy(staffRollGo);
                GoToTheNextLine();
                return;
            }

            // スタッフロールの開始処理
            GameUpdateManager.TurnOnWaitMode();

            staffRollController.StartRoll(textContent, staffRollSpeed, staffRollSkippable, () =>
            {
                GameUpdateManager.RestorePreviousMode();
                GoToTheNextLine();
            }, chapterCandidate);
        }

        /// <summary>
        /// シナリオコマンド changefile: 指定されたシナリオファイルに切り替え、指定タグの行番号にジャンプします。
        /// </summary>
        /// <remarks>
        /// 書式: 
        ///    changefile,[ファイル名],tagname=[タグ名]; linenum=[行番号]; arguments=[値1,値2,...]; types=[型1,型2,...]
        /// 
        /// [ファイル名]: 移動先のシナリオテキストファイル名 (拡張子なし)
        /// [タグ名]    : 移動先の行につけたタグ名 (指定した場合、linenumは無視)
        /// [行番号]    : 移動先のローカル行番号 (タグ名が未指定の場合)
        /// [値列]      : 次ファイルに渡す実値の CSV リスト（例: pc_f1,1,6）。型の指定がなければ"string"として取り扱う
        /// [型列]      : 値列に対応する型指定リスト (例: string,int,int、デフォルトは"string")
        /// 
        /// 数値引数には <name_idx> 形式で、次ファイルのコード式として参照できる変数名が設定される。
        /// </remarks>
        private void HandleChangeFileCommand(string[] words)
        {
            if (words.Length < 4)
            {
                Debug.LogError("changefileコマンドエラー: ファイル名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            // The target file name is the asset name without extension, compared exactly with the
            // names in _lineMapping.
            string fileName = words[3].Trim();

            // パラメータ変数の初期化
            string tagName = null;
            int localLineNumber = 0;
            List<string> argumentValues = new List<string>();
            List<string> argumentTypes = new List<string>();

            // 4番目のコマンドトークンがパラメータ文字列 (セパレータ=または;を含む)
            if (words.Length > 4 && !string.IsNullOrEmpty(words[4].Trim()))
            {
                Dictionary<string, string> parsedParameter = ParseKeyValueSettings(string.Join(",", words.Skip(4)).TrimEnd(','));

                // tagnameの処理
                if (parsedParameter.TryGetValue("tagname", out string parsedTagName))
                {
                    tagName = parsedTagName;
                }

                // linenumの処理
                if (parsedParameter.TryGetValue("linenum", out string linenumStr))
                {
                    if (int.TryParse(linenumStr, out int parsedLinenum))
                    {
                        localLineNumber = parsedLinenum;
                    }
                    else
                    {
                        Debug.LogWarning($"changefile: 'linenum' の値 '{linenumStr}' は有効な数値ではありません。0を使用します。");
                    }
                }

                // argumentsの処理(渡す値、カンマ区切り)
                if (parsedParameter.TryGetValue("arguments", out string argsValueStr))
                {
                    // The values are split again on commas. ExecuteStatement splits the whole line
                    // on commas first, so the parameter string is rejoined from every field after
                    // the file name (trailing empty fields dropped) before it is parsed.
                    string[] argValueArray = argsValueStr.Split(',');
                    foreach (string argVal in argValueArray)
                    {
                        argumentValues.Add(argVal.Trim());
                    }
                }

                // typesの処理(各引数に対応する型、カンマ区切り)
                if (parsedParameter.TryGetValue("types", out string argsTypeStr))
                {
                    string[] argTypeArray = argsTypeStr.Split(',');
                    foreach (string argType in argTypeArray)
                    {
                        argumentTypes.Add(argType.Trim().ToLower());
                    }
                }
            }

            // ファイル存在チェックとライン番号の取得
            try
            {
                // 現在行を次の行としてスタックに保存しておく（returnキーで戻るための布石）
                _lineNumberStack.Push(CurrentLineNumber);
                PublishCurrentLineNumberStack();

                int nextGlobalLine;
                // A tag wins over linenum. When nothing matches, GetGlobalLineNumber throws
                // ArgumentException, which the catch below logs before advancing.
                if (!string.IsNullOrEmpty(tagName))
                {
                    nextGlobalLine = GetGlobalLineNumber(fileName, tagName, 0);
                }
                else
                {
                    nextGlobalLine = GetGlobalLineNumber(fileName, null, localLineNumber);
                }

                // 次ファイルに渡す値列は、空でなければ常に設定する。
                // 型列が足りない要素は string として扱うため、値だけ渡して型を省略しても受け取れる。
                if (argumentValues.Count > 0)
                {
                    // Example fields after the command name: "chap2,tagname=start;
                    // arguments=pc_f1,1,6; types=string,int,int" sets chap2_0 = "pc_f1", chap2_1 =
                    // 1 and chap2_2 = 6.
                    SetChangeFileArguments(fileName, argumentValues, argumentTypes);
                }

                // ファイルが正しくロード＆移動し終わったら
                CurrentLineNumber = nextGlobalLine;
                PublishCurrentLineNumber();
                GoToTheNextLine();
            }
            catch (ArgumentException ex)
            {
                Debug.LogError($"changefileエラー: {ex.Message}");
                GoToTheNextLine();
            }
        }

        private IEnumerator WaitCoroutine(float waitTime)
        {
            // Adds frame time each frame, so the wait ends on the first frame where the total
            // reaches waitTime: about 30 frames for 0.5 s at 60 fps.
            for (float elapsedTime = 0f; elapsedTime < waitTime; elapsedTime += Time.deltaTime)
            {
                yield return null;
            }
            GameUpdateManager.RestorePreviousMode();
            GoToTheNextLine();
        }

        /// <summary>
        /// プログレスバーを表示する
        /// </summary>
        private void StartProgressBar()
        {
            // Neither this method nor its failures advance the line; HandleStartProgressBarCommand
            // advances afterwards.
            if (progressBarPrefab == null)
            {
                Debug.LogError("UserScriptManager: ProgressBar Prefabが設定されていません。");
                return;
            }

            if (parentProgress == null)
            {
                Debug.LogError("UserScriptManager: ParentProgress (プログレスバーの親)が設定されていません。");
                return;
            }

            if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
            {
                Destroy(_activeProgressBarController.gameObject);
            }

            GameObject progressBarObject = Instantiate(progressBarPrefab, parentProgress.transform);
            progressBarObject.name = "ProgressBar_Instance";

            _activeProgressBarController = progressBarObject.GetComponent<ProgressBarController>();

            if (_activeProgressBarController != null)
            {
                // The bar starts at the current progressnum; a missing or unconvertible value
                // gives 0.
                object progressNumObj = VariablesManager.GetVariable("progressnum");
                int initial = 0;

                if (progressNumObj != null)
                {
                    try
                    {
                        initial = Convert.ToInt32(progressNumObj);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"UserScriptManager: StartProgressBar - progressnumの初期値の取得/変換に失敗しました。0で初期化します。エラー: {e.Message}");
                    }
                }

                _activeProgressBarController.SetInitialProgress(initial);
                // The progressbar variable and the session state record an open bar, which Start
                // and loads use to rebuild it.
                VariablesManager.SetVariable("progressbar", "=", "true", "bool");
                CurrentSessionStore.Instance.SetProgressBarState(true, initial);
            }
            else
            {
                Debug.LogError("UserScriptManager: インスタンス化されたProgressBarにProgressBarControllerが見つかりません。");
            }
        }


        /// <summary>
        /// プログレスバーの値を更新する
        /// </summary>
        /// <param name="words"></param>
        private void HandleUpdateProgressBarCommand(string[] words)
        {
            // コマンド変数に更新値が存在するかチェック
            if (words.Length <= 3 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning("UserScriptManager: updateprogressbarコマンドのパラメータ (更新値) が不足しています。");
                GoToTheNextLine();
                return;
            }

            string progressBarUpdateValue = words[3].Trim();

            // Adds words[3] to progressnum as an int, e.g. 30 plus "10" gives 40.
            VariablesManager.SetVariable("progressnum", "+=", progressBarUpdateValue, "int");

            object progressNumObj = VariablesManager.GetVariable("progressnum");
            if (progressNumObj == null)
            {
                Debug.LogError("UserScriptManager: updateprogressbar - VariablesManagerから \"progressnum\" の値を取得できませんでした。");
                GoToTheNextLine();
                return;
            }

            // objectをint型に変換
            int progressBarValue;
            try
            {
                progressBarValue = Convert.ToInt32(progressNumObj);
            }
            catch (Exception e)
            {
                Debug.LogError($"UserScriptManager: updateprogressbar - \"progressnum\" の値 '{progressNumObj}' をintに変換できませんでした。エラー: {e.Message}");
                GoToTheNextLine();
                return;
            }

            // The sum is clamped to the GameConstants progress range and written back when
            // clamping changed it, so progressnum never stays outside that range.
            int clampedValue = Mathf.Clamp(progressBarValue, GameConstants.Progress.MIN_PROGRESS_VALUE, GameConstants.Progress.MAX_PROGRESS_VALUE);
            if (clampedValue != progressBarValue)
            {
                VariablesManager.SetVariable("progressnum", "=", clampedValue.ToString(), "int");
                progressBarValue = clampedValue;
            }

            // With a bar on screen the script waits for the animation's callback; without one it
            // advances at once and only the variable changes.
            if (_activeProgressBarController != null)
            {
                CurrentSessionStore.Instance.SetProgressBarState(true, progressBarValue);
                GameUpdateManager.TurnOnWaitMode();
                _activeProgressBarController.UpdateProgress(progressBarValue, () =>
                {
                    GameUpdateManager.RestorePreviousMode();
                    GoToTheNextLine();
                });
            }
            else
            {
                Debug.LogWarning("UserScriptManager: updateprogressbar - アクティブなプログレスバーがありません。UIは更新されず、即座に次の行へ。");
                GoToTheNextLine();
            }
        }

        /// <summary>
        /// プログレスバーを非表示する
        /// </summary>
        private void HandleEndProgressBarCommand()
        {
            // Also resets progressnum to 0 and progressbar to false whether or not a bar existed.
            // The caller advances.
            if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
            {
                Destroy(_activeProgressBarController.gameObject);
                _activeProgressBarController = null;
            }
            else
            {
                Debug.LogWarning("UserScriptManager: endprogressbar - 破棄するアクティブなプログレスバーが見つかりません。");
            }

            VariablesManager.SetVariable("progressbar", "=", "false", "bool");
            VariablesManager.SetVariable("progressnum", "=", "0", "int");

            CurrentSessionStore.Instance.SetProgressBarState(false, CurrentSessionStore.Instance.ProgressNumValue);
        }

        /// <summary>
        /// プログレスバーをロードにより開始する。
        /// </summary>
        /// <param name="_loadedProgressBarActiveState"></param>
        /// <param name="_loadedProgressNumValue"></param>
        private void StartProgressBarInternal(bool _loadedProgressBarActiveState, int _loadedProgressNumValue)
        {
            // Used by Start and LoadData. It destroys any current bar, builds a new one only when
            // the loaded state is active, and does nothing at all without both prefab and parent.
            if (progressBarPrefab == null || parentProgress == null) return;

            if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
            {
                Destroy(_activeProgressBarController.gameObject);
            }

            if (_loadedProgressBarActiveState)
            {
                GameObject progressBarObject = Instantiate(progressBarPrefab, parentProgress.transform);
                progressBarObject.name = "ProgressBar_Instance";
                _activeProgressBarController = progressBarObject.GetComponent<ProgressBarController>();
                _activeProgressBarController.SetInitialProgress(_loadedProgressNumValue);
            }
        }

        /// <summary>
        /// if文の条件を処理して、ネストのレベルを更新を行う。
        /// </summary>
        /// <param name="condition"></param>
        private void ProcessIf(string condition)
        {
            // Entering an if always deepens textIndentNum. The condition is evaluated only when
            // every enclosing block is running (equal depths). True also deepens currentIndentNum
            // and runs the body; false scans to the next elseif, else or ifend. Example: a false
            // top-level if leaves 1 and 0, so a following else takes its branch.
            if (currentIndentNum == textIndentNum)
            {
                if (this.VariablesManager.EvaluateExpression(condition))
                {
                    textIndentNum++;
                    currentIndentNum++;
                    PublishCurrentIndents();
                    GoToTheNextLine();
                }
                else
                {
                    textIndentNum++;
                    PublishCurrentIndents();
                    SkipToNextConditionalState() ;
                }
            }
            else
            {
                // Inside a skipped block the condition is never evaluated; only the depth is
                // counted, so the matching ifend can be paired.
                textIndentNum++;
                PublishCurrentIndents();
                SkipToNextConditionalState() ;
            }
        }

        private void ProcessElseIf(string condition)
        {
            // An elseif can take its branch only when the innermost if has no branch taken yet.
            // Once a branch is taken, the depths are equal and every later elseif skips to the
            // block's ifend.
            if (currentIndentNum + 1 == textIndentNum)
            {
                if (this.VariablesManager.EvaluateExpression(condition))
                {
                    currentIndentNum++;
                    PublishCurrentIndents();
                    GoToTheNextLine();
                }
                else
                {
                    SkipToNextConditionalState() ;
                }
            }
            else if (currentIndentNum == textIndentNum)
            {
                SkipToMatchingIfEnd();
            }
            else
            {
                // The block itself lies inside a skipped block (the gap is two or more), so
                // scanning just continues to the next marker.
                SkipToNextConditionalState() ;
            }
        }

        private void ProcessElse()
        {
            // Same depth tests as elseif but unconditional: an else takes its branch only when no
            // earlier branch of its block ran.
            if (currentIndentNum + 1 == textIndentNum)
            {
                currentIndentNum++;
                PublishCurrentIndents();
                GoToTheNextLine();
            }
            else if (currentIndentNum == textIndentNum)
            {
                SkipToMatchingIfEnd();
            }
            else
            {
                SkipToNextConditionalState() ;
            }
        }

        private void ProcessIfEnd()
        {
            // Equal depths mean a running branch ends here, so both depths drop and the script
            // continues.
            if (currentIndentNum == textIndentNum)
            {
                textIndentNum--;
                currentIndentNum--;
                PublishCurrentIndents();
                GoToTheNextLine();
            }
            else
            {
                // Otherwise only textIndentNum drops. If currentIndentNum is still below it, the
                // enclosing block is also being skipped, so scanning goes on. Example: a nested if
                // inside a false outer if gives 2 and 0; its ifend leaves 1 and 0 and keeps
                // scanning to the outer else or ifend.
                textIndentNum--;
                PublishCurrentIndents();
                if (currentIndentNum < textIndentNum)
                {
                    SkipToNextConditionalState();
                }
                else
                {
                    GoToTheNextLine();
                }
            }
        }

        /// <summary>
        /// Moves forward one line at a time, publishing each position, until the third field reads
        /// if, elseif, else or ifend. It then executes that line, which re-enters the matching
        /// Process method. Nested blocks are not counted here; a nested if found this way deepens
        /// textIndentNum itself.
        /// </summary>
        private void SkipToNextConditionalState()
        {
            string commandName = "";
            string sentence = "";
            do
            {
                CurrentLineNumber++;
                PublishCurrentLineNumber();
                sentence = GetCurrentSentence();
                // The first field is not checked, and a line with fewer than three comma fields
                // makes words[2] throw. Skipped lines are not added to the read-line set.
                string[] words = sentence.Split(',');
                commandName = words[2].ToLower();
            }
            while (!(commandName == "if"
                    || commandName == "elseif"
                    || commandName == "else"
                    || commandName == "ifend"));
            ExecuteStatement(sentence);
        }

        /// <summary>
        /// A branch of this block was already taken, so the rest of the block is passed over
        /// whole: moves forward to the ifend that closes it, nested blocks included, and runs it.
        /// </summary>
        private void SkipToMatchingIfEnd()
        {
            int depth = 0;
            while (true)
            {
                CurrentLineNumber++;
                PublishCurrentLineNumber();
                string sentence = GetCurrentSentence();
                string commandName = sentence.Split(',')[2].ToLower();
                // Counts nested ifs so that only the ifend at the same level stops the scan. The
                // post-decrement tests depth before lowering it: at 0 this ifend closes the block,
                // otherwise it closes one nested level. Example: if, ifend, ifend passes the first
                // ifend and stops at the second.
                if (commandName == "if")
                {
                    depth++;
                }
                else if (commandName == "ifend" && depth-- == 0)
                {
                    // Running this ifend with equal depths lowers both counters, leaving the block
                    // completely.
                    ExecuteStatement(sentence);
                    return;
                }
            }
        }

        /// <summary>
        /// Publishes only when the name is new; duplicates are compared exactly, case included.
        /// </summary>
        private void AddCharaList(string charaName)
        {
            if (!charaNameList.Contains(charaName))
            {
                charaNameList.Add(charaName);
                PublishCurrentCharacterLists();
            }
        }

        private void ApplyCharacterFileDefinition(int order, int updateNumber, string narrator, string variableName)
        {
            // Needs an exact row for all four keys, with narrator and variable name compared
            // case-insensitively. No match only logs a warning.
            if (!TryFindFileCharacterDefinition(order, updateNumber, narrator, variableName, out var definition))
            {
                GameLogger.LogWarning(
                    "Command",
                    $"setcharafile: FileCharacter.csv に一致行がありません。order={order}, upd_num={updateNumber}, narrator={narrator}, vari_name={variableName} (Line: {CurrentLineNumber})");
                return;
            }

            ApplyCharacterFileDefinition(definition);
        }

        private void ApplyCharacterFileDefinition(FileCharacterDefinition definition)
        {
            // Updates in place, keyed by order and narrator, case-insensitively. So a later
            // upd_num for the same pair replaces the earlier one instead of adding a second entry.
            var entry = fileCharacterEntries.FirstOrDefault(character =>
                character != null
                && character.Order == definition.Order
                && string.Equals(character.Narrator, definition.Narrator, StringComparison.OrdinalIgnoreCase));

            if (entry == null)
            {
                entry = new FileCharacterEntry();
                fileCharacterEntries.Add(entry);
            }

            entry.Order = definition.Order;
            entry.UpdateNumber = definition.UpdateNumber;
            entry.Narrator = definition.Narrator;
            entry.VariableName = definition.VariableName;
            entry.SpriteName = definition.SpriteName;
            entry.FullName = definition.FullName;
            entry.Ruby = definition.Ruby ?? string.Empty;
            entry.Sentence = definition.Sentence;
            // Publishes the entry list after every single definition, including each row applied
            // by wholefileset.
            CurrentSessionStore.Instance.SetFileCharacterEntries(fileCharacterEntries);
        }

        private bool TryFindFileCharacterDefinition(int order, int updateNumber, string narrator, string variableName,
            out FileCharacterDefinition definition)
        {
            definition = null;

            if (!TryGetFileCharacterCsvText(out string csvText))
            {
                return false;
            }

            string[] lines = csvText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                // The limit of 9 keeps every later comma inside column 8. The columns are id,
                // order, upd_num, narrator, vari_name, sprite, full name, ruby and sentence.
                string[] columns = lines[i].Split(new[] { ',' }, 9);

                if (columns.Length < 9)
                {
                    continue;
                }

                if (!int.TryParse(columns[1].Trim(), out int currentOrder)
                    || !int.TryParse(columns[2].Trim(), out int currentUpdateNumber)
                    || currentOrder != order
                    || currentUpdateNumber != updateNumber
                    || !columns[3].Trim().Equals(narrator.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !columns[4].Trim().Equals(variableName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                definition = new FileCharacterDefinition
                {
                    Order = currentOrder,
                    UpdateNumber = currentUpdateNumber,
                    Narrator = columns[3].Trim(),
                    VariableName = columns[4].Trim(),
                    SpriteName = columns[5].Trim(),
                    FullName = columns[6].Trim(),
                    Ruby = columns[7].Trim(),
                    Sentence = columns[8].Trim().Replace("\\n", "\n")
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns how many definitions were applied; 0 also covers a missing or empty CSV.
        /// </summary>
        private int ApplyWholeFileCharacterDefinitions()
        {
            if (!TryGetWholeFileCharacterDefinitions(out var definitions))
            {
                return 0;
            }

            foreach (FileCharacterDefinition definition in definitions)
            {
                ApplyCharacterFileDefinition(definition);
            }

            return definitions.Count;
        }

        private bool TryGetWholeFileCharacterDefinitions(out List<FileCharacterDefinition> definitions)
        {
            definitions = new List<FileCharacterDefinition>();

            if (!TryGetFileCharacterCsvText(out string csvText))
            {
                return false;
            }

            var selectedByOrder = new Dictionary<string, FileCharacterDefinition>(StringComparer.OrdinalIgnoreCase);
            string[] lines = csvText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new[] { ',' }, 9);
                // Rows that are short, have a non-numeric order or upd_num, or carry the separator
                // order are passed over.
                if (columns.Length < 9
                    || !int.TryParse(columns[1].Trim(), out int order)
                    || !int.TryParse(columns[2].Trim(), out int updateNumber)
                    || order == WholeFileSetSeparatorOrder)
                {
                    continue;
                }

                var definition = new FileCharacterDefinition
                {
                    Order = order,
                    UpdateNumber = updateNumber,
                    Narrator = columns[3].Trim(),
                    VariableName = columns[4].Trim(),
                    SpriteName = columns[5].Trim(),
                    FullName = columns[6].Trim(),
                    Ruby = columns[7].Trim(),
                    Sentence = columns[8].Trim().Replace("\\n", "\n")
                };

                // For each narrator:order key, SelectWholeFileCandidate keeps one row; the kept
                // rows are returned sorted by order.
                SelectWholeFileCandidate(
                    selectedByOrder,
                    BuildWholeFileSelectionKey(definition.Narrator, definition.Order),
                    definition.UpdateNumber,
                    definition);
            }

            definitions = selectedByOrder.Values.OrderBy(definition => definition.Order).ToList();
            return true;
        }

        private void DeleteCharacterFileDefinitions(string[] words)
        {
            if (!TryBuildFileCharacterDeleteMatcher(words, out var matcher))
            {
                return;
            }

            // Null entries are never removed, and the updated list is published even when nothing
            // matched.
            fileCharacterEntries.RemoveAll(character => character != null && matcher(character));
            CurrentSessionStore.Instance.SetFileCharacterEntries(fileCharacterEntries);
        }

        private void HandleRefreshCommand(string[] words)
        {
            // Any non-empty extra field only warns; refresh still clears everything.
            if (words.Length > 3)
            {
                bool hasArguments = words.Skip(3).Any(word => !string.IsNullOrWhiteSpace(word));
                if (hasArguments)
                {
                    GameLogger.LogWarning(
                        "Command",
                        $"refreshコマンドは引数を使いません。指定分は無視します。 (Line: {CurrentLineNumber})");
                }
            }

            // Clears every character definition and the item and info definitions; dict
            // definitions and their "filedict:" names stay.
            ClearFileCharacterDefinitions();
            ClearFileDictionaryDefinitionsForRefresh();
            GoToTheNextLine();
        }

        private void ClearFileCharacterDefinitions()
        {
            fileCharacterEntries.Clear();
            CurrentSessionStore.Instance.SetFileCharacterEntries(fileCharacterEntries);
        }

        private void ClearFileDictionaryDefinitionsForRefresh()
        {
            fileItemEntries.Clear();
            fileInfoEntries.Clear();
            // Drops every "fileitem:" and "fileinfo:" name and also removes duplicates,
            // case-insensitively, among the names that remain.
            dictNameList = dictNameList
                .Where(name => !IsFileDictionaryScriptName(FileDictionaryKind.Item, name)
                               && !IsFileDictionaryScriptName(FileDictionaryKind.Info, name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            CurrentSessionStore.Instance.SetFileDictionaryEntries(fileItemEntries, fileInfoEntries, fileDictEntries);
            PublishCurrentCharacterLists();
        }

        private bool TryBuildFileCharacterDeleteMatcher(string[] words, out Func<FileCharacterEntry, bool> matcher)
        {
            matcher = _ => true;

            // Counts raw fields after the command name, empty ones included, unlike
            // TryGetTrailingArguments. So "deletecharafile,3," counts two and is rejected.
            int argumentCount = Math.Max(0, words.Length - 3);
            if (argumentCount == 0)
            {
                return true;
            }

            if (argumentCount == 1)
            {
                string argument = words[3].Trim();
                // A single number matches by order; any other single word matches the variable
                // name, case-insensitively. No argument matches every entry.
                if (int.TryParse(argument, out int order))
                {
                    matcher = character => character.Order == order;
                    return true;
                }

                matcher = character => string.Equals(GetFileCharacterVariableName(character), argument, StringComparison.OrdinalIgnoreCase);
                return true;
            }

            // With four arguments, all four must match: order, upd_num, narrator and vari_name,
            // the last two case-insensitively.
            if (argumentCount == 4)
            {
                if (!int.TryParse(words[3], out int order))
                {
                    GameLogger.LogError(
                        "Command",
                        $"deletecharafileコマンドエラー: order '{words[3]}' を int に変換できません (Line: {CurrentLineNumber})");
                    return false;
                }

                if (!int.TryParse(words[4], out int updateNumber))
                {
                    GameLogger.LogError(
                        "Command",
                        $"deletecharafileコマンドエラー: upd_num '{words[4]}' を int に変換できません (Line: {CurrentLineNumber})");
                    return false;
                }

                string narrator = words[5].Trim();
                string variableName = words[6].Trim();
                matcher = character => character.Order == order
                                       && character.UpdateNumber == updateNumber
                                       && string.Equals(character.Narrator, narrator, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(GetFileCharacterVariableName(character), variableName, StringComparison.OrdinalIgnoreCase);
                return true;
            }

            GameLogger.LogError(
                "Command",
                $"deletecharafileコマンドエラー: 引数は 0個 / 1個 / 4個 のいずれかです (Line: {CurrentLineNumber})");
            return false;
        }

        private string GetFileCharacterVariableName(FileCharacterEntry character)
        {
            return character.VariableName ?? string.Empty;
        }

        private void HandleSetDictionaryFileCommand(string[] words, FileDictionaryKind kind)
        {
            string commandName = kind == FileDictionaryKind.Item ? "setitemfile" : "setinfofile";
            if (!TryGetTrailingArguments(words, out List<string> arguments))
            {
                GameLogger.LogError(
                    "Command",
                    $"{commandName}コマンドエラー: id 1個、または order, upd_num, narrator, vari_name が必要です (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            // With one to three non-empty arguments, the first is taken as an id and the rest are
            // ignored. With four or more, the first four are order, upd_num, narrator and
            // vari_name.
            if (arguments.Count < 4)
            {
                ApplyDictionaryFileDefinitionById(kind, arguments[0]);
                GoToTheNextLine();
                return;
            }

            if (!int.TryParse(arguments[0], out int order))
            {
                GameLogger.LogError(
                    "Command",
                    $"{commandName}コマンドエラー: order '{arguments[0]}' を int に変換できません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            if (!int.TryParse(arguments[1], out int updateNumber))
            {
                GameLogger.LogError(
                    "Command",
                    $"{commandName}コマンドエラー: upd_num '{arguments[1]}' を int に変換できません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            ApplyDictionaryFileDefinition(kind, order, updateNumber, arguments[2], arguments[3]);
            GoToTheNextLine();
        }

        private void ApplyDictionaryFileDefinitionById(FileDictionaryKind kind, string id)
        {
            if (!TryFindFileDictionaryDefinitionById(kind, id, out var definition))
            {
                string csvName = kind == FileDictionaryKind.Item ? "FileItem.csv" : "FileInfo.csv";
                GameLogger.LogWarning(
                    "Command",
                    $"{csvName} に一致行がありません。id={id} (Line: {CurrentLineNumber})");
                return;
            }

            ApplyDictionaryFileDefinition(kind, definition);
        }

        private void ApplyDictionaryFileDefinition(FileDictionaryKind kind, int order, int updateNumber, string narrator, string variableName)
        {
            if (!TryFindFileDictionaryDefinition(kind, order, updateNumber, narrator, variableName, out var definition))
            {
                string csvName = kind == FileDictionaryKind.Item ? "FileItem.csv" : "FileInfo.csv";
                GameLogger.LogWarning(
                    "Command",
                    $"{csvName} に一致行がありません。order={order}, upd_num={updateNumber}, narrator={narrator}, vari_name={variableName} (Line: {CurrentLineNumber})");
                return;
            }

            ApplyDictionaryFileDefinition(kind, definition);
        }

        private void ApplyDictionaryFileDefinition(FileDictionaryKind kind, FileDictionaryDefinition definition)
        {
            var entries = GetFileDictionaryEntriesInternal(kind);
            // The key is the prefix, narrator and order, e.g. "fileitem:narr:3". A later upd_num
            // for the same narrator and order updates that entry in place.
            string scriptName = BuildFileDictionaryScriptName(kind, definition.Narrator, definition.Order);
            var entry = entries.FirstOrDefault(item => item.ScriptName == scriptName);

            if (entry == null)
            {
                entry = new FileDictionaryEntry
                {
                    ScriptName = scriptName
                };
                entries.Add(entry);
            }

            entry.Name = definition.FullName;
            entry.Ruby = definition.Ruby;
            entry.SpriteName =  definition.SpriteName;
            entry.Description = definition.Sentence;
            entry.Order = definition.Order;
            entry.UpdateNumber = definition.UpdateNumber;
            entry.Narrator = definition.Narrator;
            entry.VariableName = definition.VariableName;
            // Rebuilds the file names in dictNameList after each definition, so the names stay
            // sorted by order.
            UpdateDictionaryListForFileDictionary(kind);
        }

        private void HandleWholeFileSetCommandInternal(string[] words)
        {
            // Any non-empty argument is an error, and nothing is applied.
            if (words.Length > 3
                && words.Skip(3).Any(word => !string.IsNullOrWhiteSpace(word)))
            {
                GameLogger.LogError(
                    "Command",
                    $"wholefilesetコマンドエラー: 引数は不要です (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            // Character rows are applied first, then item, then info; the three counts are logged.
            int characterCount = ApplyWholeFileCharacterDefinitions();
            int itemCount = ApplyWholeFileDictionaryDefinitions(FileDictionaryKind.Item);
            int infoCount = ApplyWholeFileDictionaryDefinitions(FileDictionaryKind.Info);
            GameLogger.LogInfo(
                "Command",
                $"wholefileset: character={characterCount}, item={itemCount}, info={infoCount} (Line: {CurrentLineNumber})");
            GoToTheNextLine();
        }

        private int ApplyWholeFileDictionaryDefinitions(FileDictionaryKind kind)
        {
            if (!TryGetWholeFileDictionaryDefinitions(kind, out var definitions))
            {
                return 0;
            }

            foreach (FileDictionaryDefinition definition in definitions)
            {
                ApplyDictionaryFileDefinition(kind, definition);
            }

            return definitions.Count;
        }

        private bool TryGetWholeFileDictionaryDefinitions(FileDictionaryKind kind, out List<FileDictionaryDefinition> definitions)
        {
            // Same row filter and selection as the character version, but it also keeps column 0
            // as Id.
            definitions = new List<FileDictionaryDefinition>();

            if (!TryGetFileDictionaryCsvText(kind, out string csvText))
            {
                return false;
            }

            var selectedByOrder = new Dictionary<string, FileDictionaryDefinition>(StringComparer.OrdinalIgnoreCase);
            string[] lines = csvText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new[] { ',' }, 9);
                if (columns.Length < 9
                    || !int.TryParse(columns[1].Trim(), out int order)
                    || !int.TryParse(columns[2].Trim(), out int updateNumber)
                    || order == WholeFileSetSeparatorOrder)
                {
                    continue;
                }

                var definition = new FileDictionaryDefinition
                {
                    Id = columns[0].Trim(),
                    Order = order,
                    UpdateNumber = updateNumber,
                    Narrator = columns[3].Trim(),
                    VariableName = columns[4].Trim(),
                    SpriteName = columns[5].Trim(),
                    FullName = columns[6].Trim(),
                    Ruby = columns[7].Trim(),
                    Sentence = columns[8].Trim().Replace("\\n", "\n")
                };

                SelectWholeFileCandidate(
                    selectedByOrder,
                    BuildWholeFileSelectionKey(definition.Narrator, definition.Order),
                    definition.UpdateNumber,
                    definition);
            }

            definitions = selectedByOrder.Values.OrderBy(definition => definition.Order).ToList();
            return true;
        }

        private void SelectWholeFileCandidate<TDefinition>(
            Dictionary<string, TDefinition> selectedByOrder,
            string selectionKey,
            int updateNumber,
            TDefinition definition)
        {
            // The first row seen for a key is kept. It is replaced only when a later row has
            // upd_num 0 and the kept one does not. Example: rows with upd_num 2, 0 and 3 for one
            // key keep the row with 0; rows with 2 and 3 keep 2.
            if (!selectedByOrder.TryGetValue(selectionKey, out TDefinition selectedDefinition))
            {
                selectedByOrder.Add(selectionKey, definition);
                return;
            }

            int selectedUpdateNumber = GetWholeFileUpdateNumber(selectedDefinition);
            if (updateNumber == 0 && selectedUpdateNumber != 0)
            {
                selectedByOrder[selectionKey] = definition;
            }
        }

        /// <summary>
        /// Example: narrator " narr " with order 4 gives the key "narr:4", compared
        /// case-insensitively.
        /// </summary>
        private string BuildWholeFileSelectionKey(string narrator, int order)
        {
            return $"{(narrator ?? string.Empty).Trim()}:{order}";
        }

        private int GetWholeFileUpdateNumber<TDefinition>(TDefinition definition)
        {
            if (definition is FileCharacterDefinition characterDefinition)
            {
                return characterDefinition.UpdateNumber;
            }

            if (definition is FileDictionaryDefinition dictionaryDefinition)
            {
                return dictionaryDefinition.UpdateNumber;
            }

            // Any other type counts as a nonzero upd_num, so a later row with 0 would replace it.
            return int.MaxValue;
        }

        private void HandleSetDictFileCommandInternal(string[] words)
        {
            // Exactly one non-empty argument, the id, is accepted.
            if (!TryGetTrailingArguments(words, out List<string> arguments)
                || arguments.Count != 1)
            {
                GameLogger.LogError(
                    "Command",
                    $"setdictfileコマンドエラー: id が1つだけ必要です (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            ApplyDictFileDefinition(arguments[0]);
            GoToTheNextLine();
        }

        private bool TryGetTrailingArguments(string[] words, out List<string> arguments)
        {
            arguments = new List<string>();
            // Collects trimmed, non-empty fields from index 3 on; false means none were found.
            for (int i = 3; i < words.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(words[i]))
                {
                    arguments.Add(words[i].Trim());
                }
            }

            return arguments.Count > 0;
        }

        private void ApplyDictFileDefinition(string id)
        {
            if (!TryFindFileDictDefinition(id, out var definition))
            {
                GameLogger.LogWarning(
                    "Command",
                    $"setdictfile: FileDict.csv に一致行がありません。id={id} (Line: {CurrentLineNumber})");
                return;
            }

            string scriptName = BuildFileDictScriptName(definition.Id);
            // Keyed by "filedict:" and the id from the CSV, case-insensitively. A repeated
            // setdictfile updates the entry instead of adding one.
            var entry = fileDictEntries.FirstOrDefault(item => string.Equals(item.ScriptName, scriptName, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new FileDictionaryEntry
                {
                    ScriptName = scriptName
                };
                fileDictEntries.Add(entry);
            }

            entry.VariableName = definition.VariableName;
            entry.Name = definition.FullName;
            entry.Ruby = definition.Ruby;
            entry.Description = definition.Sentence;
            // AddDictList adds the script name once and publishes, so the entry appears among the
            // dictionary names.
            AddDictList(scriptName);
        }

        private bool TryFindFileDictDefinition(string id, out FileDictionaryDefinition definition)
        {
            definition = null;

            if (!TryGetFileDictCsvText(out string csvText))
            {
                return false;
            }

            string[] lines = csvText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                // The dict CSV has six columns, with commas kept in the last. Columns 0, 1, 3, 4
                // and 5 are read as id, variable name, full name, ruby and sentence; column 2 is
                // not read.
                string[] columns = lines[i].Split(new[] { ',' }, 6);
                if (columns.Length < 6 || !columns[0].Trim().Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                definition = new FileDictionaryDefinition
                {
                    Id = columns[0].Trim(),
                    VariableName = columns[1].Trim(),
                    FullName = columns[3].Trim(),
                    Ruby = columns[4].Trim(),
                    Sentence = columns[5].Trim().Replace("\\n", "\n")
                };
                return true;
            }

            return false;
        }

        private string BuildFileDictDisplayName(FileDictionaryDefinition definition)
        {
            // Example: "Tower" with ruby "tou" gives "Tower(tou)"; a blank ruby gives just the
            // name.
            if (string.IsNullOrWhiteSpace(definition.Ruby))
            {
                return definition.FullName;
            }

            return $"{definition.FullName}({definition.Ruby})";
        }

        private string BuildFileDictScriptName(string id)
        {
            return $"filedict:{id}";
        }

        private bool TryFindFileDictionaryDefinition(FileDictionaryKind kind, int order, int updateNumber, string narrator,
            string variableName, out FileDictionaryDefinition definition)
        {
            definition = null;

            if (!TryGetFileDictionaryCsvText(kind, out string csvText))
            {
                return false;
            }

            string[] lines = csvText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new[] { ',' }, 9);

                if (columns.Length < 9)
                {
                    continue;
                }

                if (!int.TryParse(columns[1].Trim(), out int currentOrder)
                    || !int.TryParse(columns[2].Trim(), out int currentUpdateNumber)
                    || currentOrder != order
                    || currentUpdateNumber != updateNumber
                    || !columns[3].Trim().Equals(narrator.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !columns[4].Trim().Equals(variableName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                definition = new FileDictionaryDefinition
                {
                    Order = currentOrder,
                    UpdateNumber = currentUpdateNumber,
                    Narrator = columns[3].Trim(),
                    VariableName = columns[4].Trim(),
                    SpriteName = columns[5].Trim(),
                    FullName = columns[6].Trim(),
                    Ruby = columns[7].Trim(),
                    Sentence = columns[8].Trim().Replace("\\n", "\n")
                };
                return true;
            }

            return false;
        }

        private bool TryFindFileDictionaryDefinitionById(FileDictionaryKind kind, string id, out FileDictionaryDefinition definition)
        {
            definition = null;
            if (!TryGetFileDictionaryCsvText(kind, out string csvText))
            {
                return false;
            }

            string[] lines = csvText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new[] { ',' }, 9);
                // Matches the id in column 0, case-insensitively. Rows whose order or upd_num do
                // not parse are passed over even if the id matches.
                if (columns.Length < 9
                    || !columns[0].Trim().Equals(id.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(columns[1].Trim(), out int order)
                    || !int.TryParse(columns[2].Trim(), out int updateNumber))
                {
                    continue;
                }

                definition = new FileDictionaryDefinition
                {
                    Id = columns[0].Trim(),
                    Order = order,
                    UpdateNumber = updateNumber,
                    Narrator = columns[3].Trim(),
                    VariableName = columns[4].Trim(),
                    SpriteName = columns[5].Trim(),
                    FullName = columns[6].Trim(),
                    Ruby = columns[7].Trim(),
                    Sentence = columns[8].Trim().Replace("\\n", "\n")
                };
                return true;
            }

            return false;
        }

        private void UpdateDictionaryListForFileDictionary(FileDictionaryKind kind)
        {
            // All current script names of this kind, without duplicates, case-insensitively.
            var fileDictionaryNames = new HashSet<string>(
                GetFileDictionaryEntriesInternal(kind)
                    .Select(entry => entry.ScriptName),
                StringComparer.OrdinalIgnoreCase);

            // Every name with this kind's prefix is removed first and duplicates of other names
            // dropped, then the current names are added at the end in order. So deleted entries
            // also disappear from the list.
            dictNameList = dictNameList
                .Where(name => !IsFileDictionaryScriptName(kind, name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (string fileDictionaryName in fileDictionaryNames.OrderBy(GetFileDictionaryOrder))
            {
                dictNameList.Add(fileDictionaryName);
            }

            PublishCurrentCharacterLists();
        }

        private void DeleteDictionaryFileDefinitions(string[] words, FileDictionaryKind kind)
        {
            string commandName = kind == FileDictionaryKind.Item ? "deleteitemfile" : "deleteinfofile";
            if (!TryBuildFileDictionaryDeleteMatcher(words, commandName, out var matcher))
            {
                return;
            }

            GetFileDictionaryEntriesInternal(kind).RemoveAll(entry => entry != null && matcher(entry));
            UpdateDictionaryListForFileDictionary(kind);
        }

        private bool TryBuildFileDictionaryDeleteMatcher(string[] words, string commandName, out Func<FileDictionaryEntry, bool> matcher)
        {
            matcher = _ => true;

            int argumentCount = Math.Max(0, words.Length - 3);
            if (argumentCount == 0)
            {
                return true;
            }

            if (argumentCount == 1)
            {
                string argument = words[3].Trim();
                if (int.TryParse(argument, out int order))
                {
                    matcher = entry => entry.Order == order;
                    return true;
                }

                matcher = entry => string.Equals(entry.VariableName, argument, StringComparison.OrdinalIgnoreCase);
                return true;
            }

            if (argumentCount == 4)
            {
                if (!int.TryParse(words[3], out int order))
                {
                    GameLogger.LogError(
                        "Command",
                        $"{commandName}コマンドエラー: order '{words[3]}' を int に変換できません (Line: {CurrentLineNumber})");
                    return false;
                }

                if (!int.TryParse(words[4], out int updateNumber))
                {
                    GameLogger.LogError(
                        "Command",
                        $"{commandName}コマンドエラー: upd_num '{words[4]}' を int に変換できません (Line: {CurrentLineNumber})");
                    return false;
                }

                string narrator = words[5].Trim();
                string variableName = words[6].Trim();
                matcher = entry => entry.Order == order
                                   && entry.UpdateNumber == updateNumber
                                   && string.Equals(entry.Narrator, narrator, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(entry.VariableName, variableName, StringComparison.OrdinalIgnoreCase);
                return true;
            }

            GameLogger.LogError(
                "Command",
                $"{commandName}コマンドエラー: 引数は 0個 / 1個 / 4個 のいずれかです (Line: {CurrentLineNumber})");
            return false;
        }

        /// <summary>
        /// Builds a new list on each call, in the order item, info, dict. The entry objects inside
        /// are the stored ones.
        /// </summary>
        public List<FileDictionaryEntry> GetFileDictionaryEntries()
        {
            var entries = new List<FileDictionaryEntry>();
            entries.AddRange(fileItemEntries);
            entries.AddRange(fileInfoEntries);
            entries.AddRange(fileDictEntries);
            return entries;
        }

        private List<FileDictionaryEntry> GetFileDictionaryEntriesInternal(FileDictionaryKind kind)
        {
            // Dict entries are not part of this choice; only Item returns the item list, and every
            // other kind returns the info list.
            return kind == FileDictionaryKind.Item ? fileItemEntries : fileInfoEntries;
        }

        private string BuildFileDictionaryScriptName(FileDictionaryKind kind, string narrator, int order)
        {
            return $"{GetFileDictionaryPrefix(kind)}:{(narrator ?? string.Empty).Trim()}:{order}";
        }

        private bool IsFileDictionaryScriptName(FileDictionaryKind kind, string scriptName)
        {
            return !string.IsNullOrEmpty(scriptName)
                   && scriptName.StartsWith(GetFileDictionaryPrefix(kind) + ":", StringComparison.OrdinalIgnoreCase);
        }

        private string GetFileDictionaryPrefix(FileDictionaryKind kind)
        {
            return kind == FileDictionaryKind.Item ? "fileitem" : "fileinfo";
        }

        /// <summary>
        /// Reads the number after the last colon: "fileitem:narr:12" gives 12. A trailing colon or
        /// a non-number gives int.MaxValue, so such names sort last.
        /// </summary>
        private int GetFileDictionaryOrder(string scriptName)
        {
            int separatorIndex = scriptName.IndexOf(':');
            if (separatorIndex < 0 || separatorIndex >= scriptName.Length - 1)
            {
                return int.MaxValue;
            }

            int lastSeparatorIndex = scriptName.LastIndexOf(':');
            if (lastSeparatorIndex < 0 || lastSeparatorIndex >= scriptName.Length - 1)
            {
                return int.MaxValue;
            }

            return int.TryParse(scriptName.Substring(lastSeparatorIndex + 1), out int order)
                ? order
                : int.MaxValue;
        }

        private bool TryGetFileDictionaryCsvText(FileDictionaryKind kind, out string csvText)
        {
            TextAsset csvAsset = kind == FileDictionaryKind.Item ? _fileItemCsv : _fileInfoCsv;
            string relativePath = kind == FileDictionaryKind.Item ? FILE_ITEM_CSV_RELATIVE_PATH : FILE_INFO_CSV_RELATIVE_PATH;
            string csvName = kind == FileDictionaryKind.Item ? "FileItem.csv" : "FileInfo.csv";
            csvText = null;

            // An assigned asset always wins; if its text is blank this returns false without the
            // warnings that the file path gives.
            if (csvAsset != null)
            {
                csvText = csvAsset.text;
                return !string.IsNullOrWhiteSpace(csvText);
            }

            // Application.dataPath is the project's Assets folder in the editor, so the fallback
            // finds the CSV there.
            string path = Path.Combine(Application.dataPath, relativePath);
            if (!File.Exists(path))
            {
                GameLogger.LogWarning("Command", csvName + " が見つかりません。path=" + path);
                return false;
            }

            csvText = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(csvText))
            {
                GameLogger.LogWarning("Command", csvName + " が空です。path=" + path);
                return false;
            }

            return true;
        }

        private bool TryGetFileDictCsvText(out string csvText)
        {
            csvText = null;

            if (_fileDictCsv != null)
            {
                csvText = _fileDictCsv.text;
                return !string.IsNullOrWhiteSpace(csvText);
            }

            string path = Path.Combine(Application.dataPath, FILE_DICT_CSV_RELATIVE_PATH);
            if (!File.Exists(path))
            {
                GameLogger.LogWarning("Command", "setdictfile: FileDict.csv が見つかりません。path=" + path);
                return false;
            }

            csvText = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(csvText))
            {
                GameLogger.LogWarning("Command", "setdictfile: FileDict.csv が空です。path=" + path);
                return false;
            }

            return true;
        }

        private bool TryGetFileCharacterCsvText(out string csvText)
        {
            csvText = null;

            if (_fileCharacterCsv != null)
            {
                csvText = _fileCharacterCsv.text;
                return !string.IsNullOrWhiteSpace(csvText);
            }

            string path = Path.Combine(Application.dataPath, FILE_CHARACTER_CSV_RELATIVE_PATH);
            if (!File.Exists(path))
            {
                GameLogger.LogWarning("Command", "setcharafile: FileCharacter.csv が見つかりません。path=" + path);
                return false;
            }

            csvText = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(csvText))
            {
                GameLogger.LogWarning("Command", "setcharafile: FileCharacter.csv が空です。path=" + path);
                return false;
            }

            return true;
        }

        /// <summary>
        /// dictlistに辞書を登録する。
        /// </summary>
        private void AddDictList(string dictName)
        {
            // Publishes even when the name was already present, so a repeated setdict republishes
            // unchanged lists.
            if (!dictNameList.Contains(dictName)) // 重複を確認
            {
                dictNameList.Add(dictName);
            }
            PublishCurrentCharacterLists();
        }

        /// <summary>
        /// キャラクターリスト名を返す
        /// </summary>
        /// <returns>キャラクターリスト名</returns>
        public List<string> GetCharacterList()
        {
            // Returns the live list, so changes made by the caller become this object's state.
            return charaNameList;
        }

        /// <summary>
        /// 辞書リスト名を返す
        /// </summary>
        /// <returns>辞書リスト名</returns>
        public List<string> GetDictionaryList()
        {
            return dictNameList;
        }

        private float ConvertToFloat(string str, float defaultNum = 0f)
        {
            if (!float.TryParse(str, out float result))
            {
                return defaultNum;
            }
            return result;
        }

        private int ConvertToInt(string str, int defaultNum = 0)
        {
            if (!int.TryParse(str, out int result))
            {
                return defaultNum;
            }
            return result;
        }

        private Dictionary<string, string> ParseKeyValueSettings(string settingsString)
        {
            // Keys match case-insensitively and a repeated key keeps its last value. Parts without
            // '=' or with an empty key are dropped, and only the first '=' splits, so a value may
            // contain '='. Example: "name=a; time=2;; x" gives name=a and time=2.
            Dictionary<string, string> parsedSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(settingsString))
            {
                return parsedSettings;
            }

            string[] parsedSetting = settingsString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string setting in parsedSetting)
            {
                string[] keyValue = setting.Split(new[] { '=' }, 2);
                if (keyValue.Length == 2)
                {
                    string key = keyValue[0].Trim();
                    string value = keyValue[1].Trim();
                    if (!string.IsNullOrEmpty(key))
                    {
                        parsedSettings[key] = value;
                    }
                }
            }

            return parsedSettings;
        }

        /// <summary>
        /// Parses the input settings string into the parsedSettings
        /// </summary>
        /// <param name="parsedSettings">The ImageSettings object to be updated</param>
        /// <param name="settings">Input settings string</param>
        private ImageSettings ParseSettings(ImageSettings parsedSettings, string settings)
        {
            // Unlike ParseKeyValueSettings, unknown keys log a warning. Convert.ToInt32,
            // Convert.ToBoolean and float.Parse throw on bad text, so "x=left" stops the command
            // with an exception.
            string[] parsedSetting = settings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string setting in parsedSetting)
            {
                string[] keyValue = setting.Split(new[] { '=' }, 2);
                if (keyValue.Length == 2)
                {
                    string key = keyValue[0].Trim().ToLower();
                    string value = keyValue[1].Trim();

                    switch (key)
                    {
                        case "name":
                            parsedSettings.Name = value;
                            break;
                        case "sprite":
                            parsedSettings.SpriteName = value;
                            break;
                        case "bg":
                            parsedSettings.BackgroundSpriteName = value;
                            break;
                        case "parent":
                            parsedSettings.ParentName = value;
                            break;
                        case "x":
                            parsedSettings.X = Convert.ToInt32(value);
                            break;
                        case "y":
                            parsedSettings.Y = Convert.ToInt32(value);
                            break;
                        case "layer":
                            parsedSettings.Layer = Convert.ToInt32(value);
                            break;
                        case "scale":
                            parsedSettings.Scale = Convert.ToInt32(value);
                            break;
                        case "color":
                            parsedSettings.ColorCode = value;
                            break;
                        case "lockcolor":
                            parsedSettings.LockColor = Convert.ToBoolean(value);
                            break;
                        case "visibled":
                            parsedSettings.Visibled = Convert.ToBoolean(value);
                            break;
                        case "time":
                            // Parsed with the invariant culture, so "0.8" always means eight
                            // tenths whatever the system locale.
                            parsedSettings.Time = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "nextflag":
                            parsedSettings.NextFlag = Convert.ToBoolean(value);
                            break;
                        case "sename":
                            parsedSettings.SEName = value;
                            break;
                        case "outfit":
                            parsedSettings.Outfit = value;
                            break;
                        case "express":
                            parsedSettings.Expression = value;
                            break;
                        case "aspect":
                            parsedSettings.PreserveAspect = Convert.ToBoolean(value);
                            break;
                        case "angle":
                            if (float.TryParse(value, out float angle))
                            {
                                parsedSettings.Angle = angle;
                            }
                            break;
                        case "num":
                            if (int.TryParse(value, out int num))
                            {
                                parsedSettings.Num = num;
                            }
                            break;
                        default:
                            Debug.LogWarning("Unknown variable: " + key);
                            break;
                    }
                }
            }
            return parsedSettings;
        }

        /// <summary>
        /// changefileで取得した値（通常は数値）を、次ファイルの専用引数変数に代入する。
        /// 次ファイルでは <変数名>_<インデックス> の形式（例: pc_f1_0, pc_f1_1）で直接アクセスできる。
        /// 型が移動先で受け取れないと推論に失敗しやすいので、明示する。
        /// </summary>
        /// <param name="fileName">次の移動先ファイル名（プレフィックス）</param>
        /// <param name="argumentValues">引数の実値リスト（カンマ区切りで取得した配列）</param>
        /// <param name="argumentTypes">引数の型リスト (string, int, bool, float など)</param>
        private void SetChangeFileArguments(string fileName, List<string> argumentValues, List<string> argumentTypes)
        {
            for (int i = 0; i < argumentValues.Count; i++)
            {
                // Variables are named after the target file plus the index: file "chap2" gives
                // chap2_0, chap2_1, and so on.
                string varName = string.Format("{0}_{1}", fileName, i);
                // Missing or empty type entries default to string, so types may be shorter than
                // arguments.
                string typeToken = "string";
                if (i < argumentTypes.Count && !string.IsNullOrEmpty(argumentTypes[i]))
                {
                    typeToken = argumentTypes[i];
                }

                string valueString = argumentValues[i];

                try
                {
                    // 変数管理クラスに値をそのまま格納（推論させず型を明示）
                    VariablesManager.SetVariable(
                        varName,
                        "=",
                        valueString,
                        typeToken
                    );
                }
                catch (Exception ex)
                {
                    // A failure is logged per variable, and the remaining arguments are still set.
                    Debug.LogWarning($"changefile引数設定エラー: 変数 '{varName}' の設定に失敗しました。エラー: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// choiceを閉じる
        /// </summary>
        public void ChoiceEnd()
        {
            // Publishes the closed state. Buttons and mode are left to the caller.
            choiceFlag = false;
            PublishCurrentChoiceFlag();
        }

        /// <summary>
        /// Handle fileselections: ファイル一覧を表示し、選択結果を変数へ保存する。
        /// </summary>
        /// <param name="words">scope=save または load。</param>
        private void StartFileSelectionsCommand(string[] words)
        {
            // Needs at least two non-empty arguments: the scope (for example save or load) and the
            // variable that receives the chosen name.
            if (!TryGetTrailingArguments(words, out List<string> arguments) || arguments.Count < 2)
            {
                GameLogger.LogError(
                    "Command",
                    $"fileselectionsコマンドエラー: 種別と変数名が必要です (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            if (ChoicesButtonController == null)
            {
                GameLogger.LogError(
                    "Command",
                    $"fileselectionsコマンドエラー: ChoicesButtonController が見つかりません (Line: {CurrentLineNumber})");
                GoToTheNextLine();
                return;
            }

            string scope = arguments[0];
            string targetVariableName = arguments[1];
            choiceFlag = true;
            latestChoiceLine = CurrentLineNumber;
            PublishCurrentChoiceFlag();

            GameUpdateManager.TurnOnChoicesMode();
            NovelDebugStateLogger.LogChoice("fileselections", CurrentLineNumber, $"scope={scope}, variable={targetVariableName}, waiting for file selection");

            // True means a list is now shown. Its callback later stores the selection, closes the
            // choice, returns to novel mode, raises LineAdvanced and advances. False means nothing
            // was shown, so the choice closes and the script advances at once.
            if (ChoicesButtonController.ShowFileSelections(scope, selectedVariableName =>
            {
                NovelDebugStateLogger.LogChoice("fileselections-selected", CurrentLineNumber, $"scope={scope}, variable={targetVariableName}, selected={selectedVariableName}");
                VariablesManager.SetVariable(targetVariableName, "=", selectedVariableName, "string");
                ChoiceEnd();

                if (GameUpdateManager != null)
                {
                    GameUpdateManager.TurnOnNovelMode();
                }

                GameEvents.Trigger.LineAdvanced();
                GoToTheNextLine();
            }))
            {
                return;
            }

            ChoiceEnd();
            if (GameUpdateManager != null)
            {
                GameUpdateManager.TurnOnNovelMode();
            }
            GoToTheNextLine();
        }

        public int GetLatestChoiceLine()
        {
            return latestChoiceLine;
        }
        
        /// <summary>
        /// 指定されたファイル名および行番号/タグに対応するグローバル行番号を返す。
        /// changefileで使用される。
        /// </summary>
        /// <param name="fileName">スクリプトファイル名</param>
        /// <param name="tagName">指定するタグ名、指定した場合はlocalLineNumberは無視</param>
        /// <param name="localLineNumber">指定するローカル行</param>
        /// <returns>グローバル行番号</returns>
        private int GetGlobalLineNumber(string fileName, string tagName = null, int localLineNumber = 0)
        {
            // Compares the file name, tag and local line exactly and case-sensitively, and returns
            // the first entry reached. Without a tag the local line decides; otherwise only the
            // tag. No match throws ArgumentException.
            foreach (var kvp in _lineMapping)
            {
                string fName = kvp.Value.fileName;
                int lnum = kvp.Value.localLineNumber;
                string tag = kvp.Value.tagName;

                // An empty tag counts as no tag, so the local line number is used.
                if (tagName != null && tagName != "")
                {
                    if (fName == fileName && tag == tagName)
                    {
                        return kvp.Key;
                    }
                }
                else
                {
                    if (fName == fileName && lnum == localLineNumber)
                    {
                        return kvp.Key;
                    }
                }
            }
            throw new ArgumentException($"ファイル名 '{fileName}', タグ名 '{tagName}', 行番号 '{localLineNumber}' に対応する行が存在しません。");
        }

        /// <summary>
        /// タグ名から検索してグローバル行番号を返す。
        /// デバッグジャンプ用。どのファイルにあっても見つかったら返す。
        /// </summary>
        /// <param name="tagName">タグ名</param>
        /// <returns>グローバル行番号</returns>
        private int GetGlobalLineNumberByTagAcrossFiles(string tagName)
        {
            // Searches every file and returns the first entry reached whose tag equals the name
            // exactly; none throws ArgumentException.
            foreach (var kvp in _lineMapping)
            {
                if (kvp.Value.tagName != null && kvp.Value.tagName == tagName)
                {
                    return kvp.Key;
                }
            }
            throw new ArgumentException($"指定されたタグ名 '{tagName}' はどのファイルにも見つかりませんでした。");
        }
         public bool GetReadFlag()
        {
            return readFlag;
        }

        public Stack<int> GetLineNumberStack()
        {
            return _lineNumberStack;
        }

        private GameManager CurrentGameManager
        {
            // Found in the scene on first use and then cached. All the manager properties below
            // return null while no GameManager exists.
            get
            {
                if (_gameManager == null)
                {
                    _gameManager = FindFirstObjectByType<GameManager>();
                }
                return _gameManager;
            }
        }

        /// <summary>
        /// The line number lives in CurrentSessionStore rather than in this component, so it is
        /// shared with the saves and with anything else reading the session.
        /// </summary>
        private int CurrentLineNumber
        {
            get { return CurrentSessionStore.Instance.LineNumber; }
            set { CurrentSessionStore.Instance.SetLineNumber(value); }
        }

        private VariablesManager VariablesManager => CurrentGameManager?.variablesManager;
        private GameUpdateManager GameUpdateManager => CurrentGameManager?.gameUpdateManager;
        private MainTextController MainTextController => CurrentGameManager?.mainTextController;
        private ChoicesButtonController ChoicesButtonController => CurrentGameManager?.choicesButtonController;
        private TextDisplayManager TextDisplayManager => CurrentGameManager?.textDisplayManager;
        private CharacterInfo CharacterInfo => CurrentGameManager?.characterInfo;
        private UserScriptManager ActiveUserScriptManager => CurrentGameManager?.userScriptManager;

        /// <summary>
        /// Restores the if depths and the return stack before any line runs, then builds the line
        /// list and the line map.
        /// </summary>
        private void Awake()
        {
            var request = CurrentSessionStore.Instance.CreateUserScriptStateRequest();
            textIndentNum = request.TextIndentNum;
            currentIndentNum = request.CurrentIndentNum;
            _lineNumberStack = request.LineNumberStack;

            int globalLineCounter = 0;
            foreach (var textFile in _textFiles)
            {
                var stringReader = new StringReader(textFile.text);
                int localLineCounter = 0;

                while (stringReader.Peek() != -1)
                {
                    string line = stringReader.ReadLine();
                    _sentences.Add(line);

                    // CSVの場合、コマンド行のコマンド種別を見てタグを抽出 (シンプルにコマンドラインを判定: "com" と "tag")
                    // ただし、main.txtなどのローカル行管理のためにデータ構造に格納
                    string tag = null;
                    var parts = line.Split(',');
                    // The tag is taken from the raw line, compared exactly as lowercase "com" and
                    // "tag", before any variable replacement.
                    if (parts.Length > 3 && parts[0] == "com" && parts[2] == "tag")
                    {
                        tag = parts[3];
                    }
                    _lineMapping[globalLineCounter] = (textFile.name, localLineCounter, tag);

                    globalLineCounter++;
                    localLineCounter++;
                }
            }
        }

        private void Start()
        {
            // Takes the saved lists from the session; missing entry lists become empty ones.
            var request = CurrentSessionStore.Instance.CreateUserScriptStateRequest();
            charaNameList = request.CharaList;
            dictNameList = request.DictList;
            fileCharacterEntries = request.FileCharacterEntries ?? new List<FileCharacterEntry>();
            fileItemEntries = request.FileItemEntries ?? new List<FileDictionaryEntry>();
            fileInfoEntries = request.FileInfoEntries ?? new List<FileDictionaryEntry>();
            fileDictEntries = request.FileDictEntries ?? new List<FileDictionaryEntry>();

            // readFlag を初期化する前に、GameManager が利用可能であることを確認
            if (CurrentGameManager != null)
            {
              // The read flag needs a GameManager; without one it is set to false.
              readFlag = CurrentSessionStore.Instance.IsReadLine(CurrentLineNumber);
            }
            else
            {
                 Debug.LogWarning("UserScriptManager: Start() - GameManager が見つからないため、readFlag の初期化をスキップします。");
                 readFlag = false; 
            }

            int initialProgressNum = 0;
            bool progressBarState = false;

            // VariablesManagerが存在するか確認してから進捗バー情報を復元
            if (CurrentGameManager != null && VariablesManager != null)
            {
                object progressNumObject = VariablesManager.GetVariable("progressnum");
                object progressBarActiveObject = VariablesManager.GetVariable("progressbar");

                if (progressNumObject != null)
                {
                    try
                    {
                        initialProgressNum = Convert.ToInt32(progressNumObject);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"UserScriptManager: Start() - progressnum の復元に失敗したため、0 を使用します。 error={e.Message}");
                        initialProgressNum = 0; // 失敗したらデフォルト値
                    }
                }
                if (progressBarActiveObject != null)
                {
                    try
                    {
                        progressBarState = Convert.ToBoolean(progressBarActiveObject);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"UserScriptManager: Start() - progressbar の復元に失敗したため、false を使用します。 error={e.Message}");
                        progressBarState = false; // 失敗したらデフォルト値
                    }
                }
                else
                {
                    // 変数progressbarが設定されていない場合、デフォルトでfalseと仮定
                     Debug.LogWarning("UserScriptManager: Start() - 変数 'progressbar' が見つからないため、デフォルト値(false)を使用します。");
                }

                // 進捗バー状態を変数から復元
                StartProgressBarInternal(progressBarState, initialProgressNum);
            }
            else
            {
                 Debug.LogWarning("UserScriptManager: Start() - GameManager または VariablesManager が見つからないため、progressbar の初期化をスキップします。");
                 // GameManager/VariablesManager が見つからない場合でも、プレハブがあったら破棄し、リファレンスをクリア
                 if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
                 {
                     Destroy(_activeProgressBarController.gameObject);
                     _activeProgressBarController = null;
                 }
            }
        }
        
        /// <summary>
        /// Save the state of choicesystem.
        /// </summary>
        /// <returns></returns>
        public bool SaveChoiceFlag()
        {
            return choiceFlag;
        }

        /// <summary>
        /// Save the indents of if statement.
        /// </summary>
        /// <returns>
        /// 0:textIndentNum　1:currentIndentNum
        /// </returns>
        public int[] SaveIndents()
        {
            // Index 0 is textIndentNum and index 1 is currentIndentNum.
            return new int[] { textIndentNum, currentIndentNum };
        }

        /// <summary>
        /// Reload the userscript from savefile.
        /// </summary>
        public void LoadData(List<string> charaList, List<string> dictList, bool loadedChoiceFlag, int loadedTextIndentNum, int loadedCurrentIndentNum, bool _loadedProgressBarActiveState = false, int _loadedProgressNumValue = 0)
        {
            // Keeps the session's current file entries and replaces the rest with the values
            // passed in.
            var request = CurrentSessionStore.Instance.CreateUserScriptStateRequest();
            LoadData(
                charaList,
                dictList,
                request.FileCharacterEntries,
                request.FileItemEntries,
                request.FileInfoEntries,
                request.FileDictEntries,
                loadedChoiceFlag,
                loadedTextIndentNum,
                loadedCurrentIndentNum,
                _loadedProgressBarActiveState,
                _loadedProgressNumValue);
        }

        private void LoadData(List<string> charaList, List<string> dictList, List<FileCharacterEntry> loadedFileCharacterEntries, List<FileDictionaryEntry> loadedFileItemEntries, List<FileDictionaryEntry> loadedFileInfoEntries, List<FileDictionaryEntry> loadedFileDictEntries, bool loadedChoiceFlag, int loadedTextIndentNum, int loadedCurrentIndentNum, bool _loadedProgressBarActiveState = false, int _loadedProgressNumValue = 0)
        {
            // Null lists become empty ones, so the later code never meets null.
            charaNameList = charaList ?? new List<string>();
            dictNameList = dictList ?? new List<string>();
            fileCharacterEntries = loadedFileCharacterEntries ?? new List<FileCharacterEntry>();
            fileItemEntries = loadedFileItemEntries ?? new List<FileDictionaryEntry>();
            fileInfoEntries = loadedFileInfoEntries ?? new List<FileDictionaryEntry>();
            fileDictEntries = loadedFileDictEntries ?? new List<FileDictionaryEntry>();
            textIndentNum = loadedTextIndentNum;
            currentIndentNum = loadedCurrentIndentNum;
            PublishCurrentCharacterLists();
            PublishCurrentIndents();
            StartProgressBarInternal(_loadedProgressBarActiveState, _loadedProgressNumValue);
            // Tested before the flag is overwritten: only a choice open before the load has
            // buttons to clear.
            if (choiceFlag)
            {
                ChoicesButtonController?.ClearChoicesForLoad();
            }
            choiceFlag = loadedChoiceFlag;
            PublishCurrentChoiceFlag();
            if (choiceFlag)
            {
                // A restored open choice gets its buttons rebuilt from the script text, since the
                // buttons themselves are not saved.
                RestoreChoicesForLoadedState();
            }
        }

        private void RestoreChoicesForLoadedState()
        {
            // Needs the choice controller and the script data; without them nothing is rebuilt.
            if (ChoicesButtonController == null || _sentences == null || _lineMapping == null)
            {
                Debug.LogWarning("UserScriptManager: 選択肢のロード復元先が見つかりません。");
                return;
            }

            if (CurrentLineNumber < 0
                || CurrentLineNumber >= _sentences.Count
                || !_lineMapping.TryGetValue(CurrentLineNumber, out var currentLineInfo))
            {
                Debug.LogWarning($"UserScriptManager: 選択肢のロード復元位置が不正です。line={CurrentLineNumber}");
                return;
            }

            string[] currentWords = _sentences[CurrentLineNumber].Split(',');
            // If the saved line is a fileselections command, the whole command runs again to show
            // the file list.
            if (currentWords.Length > 2
                && currentWords[0] == "com"
                && currentWords[2] == "fileselections")
            {
                StartFileSelectionsCommand(currentWords);
                return;
            }

            int choiceBeginLine = -1;
            // Scans backward from the saved line within the same file for the nearest choicebegin,
            // using an exact field match.
            for (int lineNumber = CurrentLineNumber; lineNumber >= 0; lineNumber--)
            {
                if (!_lineMapping.TryGetValue(lineNumber, out var lineInfo)
                    || lineInfo.fileName != currentLineInfo.fileName)
                {
                    break;
                }

                string[] words = _sentences[lineNumber].Split(',');
                if (words.Length > 2
                    && words[0] == "com"
                    && words[2] == "choicebegin")
                {
                    choiceBeginLine = lineNumber;
                    break;
                }
            }

            if (choiceBeginLine < 0)
            {
                Debug.LogWarning($"UserScriptManager: choicebegin が見つからないため、選択肢を復元できません。line={CurrentLineNumber}");
                return;
            }

            latestChoiceLine = choiceBeginLine;
            // Places a button for each choice line between choicebegin and the saved line, in
            // script order, with the same field layout as HandleChoiceCommand.
            for (int lineNumber = choiceBeginLine + 1; lineNumber <= CurrentLineNumber; lineNumber++)
            {
                if (!_lineMapping.TryGetValue(lineNumber, out var lineInfo)
                    || lineInfo.fileName != currentLineInfo.fileName)
                {
                    break;
                }

                string[] words = _sentences[lineNumber].Split(',');
                if (words.Length > 6
                    && words[0] == "com"
                    && words[2] == "choice")
                {
                    ChoicesButtonController.PutChoicesButton(
                        ConvertToInt(words[3]),
                        words[6],
                        ConvertToInt(words[4]),
                        ConvertToInt(words[5]));
                }
            }

            GameUpdateManager?.TurnOnChoicesMode();
        }

        public void LoadData(CurrentSessionStore.UserScriptStateRequest request)
        {
            // A null request changes nothing.
            if (request == null)
            {
                return;
            }

            LoadData(
                request.CharaList,
                request.DictList,
                request.FileCharacterEntries,
                request.FileItemEntries,
                request.FileInfoEntries,
                request.FileDictEntries,
                request.ChoiceFlag,
                request.TextIndentNum,
                request.CurrentIndentNum,
                request.ProgressBarActiveState,
                request.ProgressNumValue);
        }

        private void PublishCurrentLineNumber()
        {
            // This one alone skips publishing when no GameManager is found. Each Publish method
            // sends the same full snapshot; the names only tell what changed.
            if (CurrentGameManager == null)
            {
                return;
            }
            CurrentSessionStore.Instance.ApplyUserScriptState(CreateCurrentSessionState(CurrentSessionStore.Instance.BGMState));
        }

        private void PublishCurrentIndents()
        {
            CurrentSessionStore.Instance.ApplyUserScriptState(CreateCurrentSessionState(CurrentSessionStore.Instance.BGMState));
        }

        private void PublishCurrentChoiceFlag()
        {
            CurrentSessionStore.Instance.ApplyUserScriptState(CreateCurrentSessionState(CurrentSessionStore.Instance.BGMState));
        }

        private void PublishCurrentCharacterLists()
        {
            CurrentSessionStore.Instance.ApplyUserScriptState(CreateCurrentSessionState(CurrentSessionStore.Instance.BGMState));
        }

        private void PublishCurrentLineNumberStack()
        {
            CurrentSessionStore.Instance.ApplyUserScriptState(CreateCurrentSessionState(CurrentSessionStore.Instance.BGMState));
        }

        private void PublishCurrentBGMState()
        {
            if (BGMManager.Instance == null)
            {
                return;
            }
            // The BGM state is read again from BGMManager and turned into session data before
            // publishing.
            var bgmState = CurrentSessionStore.BGMStateData.FromLegacyDictionary(BGMManager.Instance.GetBGMState());
            CurrentSessionStore.Instance.ApplyUserScriptState(CreateCurrentSessionState(bgmState));
        }

        private CurrentSessionStore.UserScriptState CreateCurrentSessionState(CurrentSessionStore.BGMStateData bgmState)
        {
            // The lists and the return stack are handed over as the same objects; only the BGM
            // state is cloned, and a null state becomes a new empty one.
            return new CurrentSessionStore.UserScriptState
            {
                LineNumber = CurrentLineNumber,
                TextIndentNum = textIndentNum,
                CurrentIndentNum = currentIndentNum,
                CharaList = charaNameList,
                DictList = dictNameList,
                FileCharacterEntries = fileCharacterEntries,
                FileItemEntries = fileItemEntries,
                FileInfoEntries = fileInfoEntries,
                FileDictEntries = fileDictEntries,
                ChoiceFlag = choiceFlag,
                LineNumberStack = _lineNumberStack,
                BGMState = bgmState?.Clone() ?? new CurrentSessionStore.BGMStateData(),
                DefaultTalkSE = CurrentSessionStore.Instance.DefaultTalkSE
            };
        }

        //テキスト読み込みで使用する関数群
        public string GetCurrentSentence()
        {
            // Indexes _sentences directly, so the current line must lie within the loaded script.
            return _sentences[CurrentLineNumber];
        }

        public bool IsStatement(string sentence)
        {
            // A line is a statement when its first comma field is non-empty. Text lines start with
            // a comma.
            return sentence.Split(',')[0] != "";
        }

        /// <summary>
        /// Marks the current line as read, resets the text controller, moves one line on, then
        /// shows the new line and runs it when it is a statement. Handlers call this again, so a
        /// run of commands runs recursively until a text line or a wait stops it.
        /// </summary>
        public void GoToTheNextLine()
        {
            CurrentSessionStore.Instance.AddReadLine(CurrentLineNumber);
            this.MainTextController.NextLineInitial();
            CurrentLineNumber++;
            PublishCurrentLineNumber();
            string linedText = GetCurrentSentence();
            bool isStatement = IsStatement(linedText);
            // The read flag describes the new line; the old line was added to the read set above.
            readFlag = CurrentSessionStore.Instance.IsReadLine(CurrentLineNumber);
            string[] words = linedText.Split(',');
            string fileName = "";
            int localLine = 0;
            string localTag = "";
            if (_lineMapping.TryGetValue(CurrentLineNumber, out var lineInfo))
            {
                fileName = lineInfo.fileName;
                localLine = lineInfo.localLineNumber;
                localTag = lineInfo.tagName;
            }
            bool skipCheatActive = SkipCheatGate.Enabled;
            // While the skip cheat is on, a false result from UpdatePosition turns skip off on the
            // display menu.
            bool skipCheatMetTarget = SkipCheatGate.UpdatePosition(CurrentLineNumber);
            if (skipCheatActive && !skipCheatMetTarget)
            {
                CurrentGameManager?.displayMenu?.TurnOffSkip();
            }
            string commandName = words.Length > 2 ? words[2] : "";
            NovelDebugStateLogger.LogLine(CurrentLineNumber, fileName, localLine, localTag, commandName, isStatement);
            this.MainTextController.DisplayText(linedText, isStatement);
            if (isStatement)
            {
                // Runs through the GameManager's registered instance, so statements reach the
                // manager that GameManager holds.
                ActiveUserScriptManager.ExecuteStatement(linedText);
            }
            else
            {
                // A text line puts the game back in novel mode if another mode is still active.
                if (!this.GameUpdateManager.IsNovelMode)
                {
                    this.GameUpdateManager.TurnOnNovelMode();
                }
            }
        }
    }
}
