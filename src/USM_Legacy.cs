/*
 * Runs a comma-separated scenario script for a Unity novel game. Awake joins every registered
 * TextAsset into one list of lines with a global index, plus a map from each index back to its
 * file, local line and tag. GoToTheNextLine moves the line number kept in CurrentSessionStore
 * forward, shows the line, and hands statement lines to the UserScriptManager held by the
 * GameManager. This component's ExecuteStatement expands $variables$ and routes com lines by their
 * third field, through a chain of switch tables, to one handler per command. Each handler either
 * calls GoToTheNextLine at once or puts GameUpdateManager into wait mode and advances later from a
 * callback or coroutine, so the script runs as a chain of calls rather than a loop. Conditional
 * depth, return points, choice state and character lists are kept in fields and written to
 * CurrentSessionStore after each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement; 

namespace NovelGame
{
    /// <summary>
    /// GameファイルとViewファイルを使わないとき用のファイル
    /// ダイアログの表示部分の管理、シナリオファイルの管理などを行っている
    /// </summary>
    public class USM_Legacy : MonoBehaviour
    {
        /// <summary>
        /// List order fixes global numbering. Awake reads these files in order and keeps counting
        /// across them, so with files of 3 and 2 lines the second file's first line gets global
        /// number 3. The line number in CurrentSessionStore indexes this combined list, so changing
        /// the list or its order changes what a stored line number points at.
        /// </summary>
        [Header("【シナリオファイル】")]
        [Tooltip("読み込む全てのシナリオファイルをここに登録します。")]
        [SerializeField] private List<TextAsset> _textFiles;
        [Header("【UIオブジェクトの関連付け】")]
        [Tooltip("表示/非表示を切り替えるメッセージウィンドウのGameObject")]
        [SerializeField]
        private GameObject messageWindow;
        /// <summary>
        /// Optional. When set, SetMessageWindowActive and SetDisplayMenuActive first ask it to
        /// switch the configured category. The single GameObjects are touched only if it reports
        /// that it did not handle the request.
        /// </summary>
        [SerializeField] private UIVariantCatalog uiVariantCatalog;
        [SerializeField] private UIVariantCatalog.UICategoryId messageWindowCategory;
        [Tooltip("表示/非表示を切り替えるクイックメニューのGameObject")]
        [SerializeField]
        private GameObject displayMenu; 
        /// <summary>
        /// Category passed to uiVariantCatalog for the quick menu. displayMenu is its fallback
        /// object; windowin and windowout switch it, while textwindowout leaves it alone.
        /// </summary>
        [SerializeField]
        private UIVariantCatalog.UICategoryId displayMenuCategory = UIVariantCatalog.UICategoryId.DisplayMenu;

        [Header("【プログレスバー関連】")]
        [Tooltip("進捗表示用のプログレスバーのプレハブ")]
        [SerializeField] private GameObject progressBarPrefab;
        [Tooltip("生成したプログレスバーの親となるTransform")]
        [SerializeField] private GameObject parentProgress;


        [Header("【スタッフロール関連】")]
        [Tooltip("スタッフロール用のテキストファイル（.txt）をここに登録します。")]
        [SerializeField] private List<TextAsset> _staffRollFiles;
        [Tooltip("スタッフロールのプレハブ")]
        [SerializeField] private GameObject staffRollPrefab;
        [Tooltip("生成したスタッフロールの親となるTransform")]
        [SerializeField] private Transform staffRollParent;

        /// <summary>
        /// Receives the NextFlag result of HandleActionImage for moveimage, screenfadeout and
        /// screenfadein. It is also false when that method skipped the command.
        /// </summary>
        private bool nextFlag;

        // progressbar と progressnum は VariablesManager 経由で管理

        /// <summary>
        /// シナリオ内の全文字列リスト
        /// Readメソッドで読み込んだシナリオファイルを格納する
        /// </summary>
        private List<string> _sentences = new List<string>();

        /// <summary>
        /// グローバル行番号をキー、(ファイル名, ローカル行番号, タグ名) のタプルを値とするマッピング
        /// </summary>
        private Dictionary<int, (string FileName, int LocalLineNumber, string TagName)> _lineMapping = new Dictionary<int, (string FileName, int LocalLineNumber, string TagName)>();
        private Stack<int> _lineNumberStack = new Stack<int>(); // 戻り先の行番号をスタックで保持

        /// <summary>
        /// キャラクター名のリスト
        /// 読み込んだキャラクター名を保存するリスト
        /// </summary>
        private List<string> charaNameList = new List<string>();
        /// <summary>
        /// Entries added by setdict. AddDictList keeps it free of duplicates, and it is published
        /// to CurrentSessionStore together with charaNameList.
        /// </summary>
        private List<string> dictNameList = new List<string>();
        /// <summary>
        /// True when the line the script is on was already in CurrentSessionStore's read-line
        /// record at the moment it was reached. Set in Start and on every GoToTheNextLine, and
        /// exposed through GetReadFlag.
        /// </summary>
        private bool readFlag;

        // ifcommand用
        private int textIndentNum;
        /// <summary>
        /// textIndentNum counts the if blocks the script is inside, whether or not their branches
        /// run. currentIndentNum counts the blocks whose taken branch is being executed. The two
        /// are equal during normal execution; a lower currentIndentNum means lines are being
        /// skipped. Example: at 0/0, a false if gives 1/0 and skipping starts; a true elseif then
        /// gives 1/1; the matching ifend returns both to 0.
        /// </summary>
        private int currentIndentNum;

        private string condition; // ifcommandの条件式

        // 表示しているキャラクターのイメージ
        private ImageInfo charaImageInfo;

        /// <summary>
        /// Set by choicebegin, cleared by ChoiceEnd and replaced by LoadData. SaveChoiceFlag
        /// reports it, and each change is published to CurrentSessionStore.
        /// </summary>
        private bool choiceFlag = false; // 選択肢の表示状態

        /// <summary>
        /// Global line number of the most recent choicebegin, read back through
        /// GetLatestChoiceLine. LoadData does not restore it.
        /// </summary>
        private int latestChoiceLine;

        // 現在アクティブなプログレスバーインスタンスのControllerを保持
        private ProgressBarController _activeProgressBarController;

        /// <summary>
        /// Last color passed by setallcharacolor; starts as white.
        /// </summary>
        private string colorCode = "white";

        [Header("Legacy Runtime References")]
        [Tooltip("Legacy USM が参照する GameManager。未設定の場合は Scene 上から補完します。")]
        [SerializeField] private GameManager _gameManager;
        [Tooltip("Legacy USM が CSS へ状態を渡す前提確認に使う SaveFileManager。未設定の場合は Scene 上から補完します。")]
        [SerializeField] private SaveFileManager _saveFileManager;

        /// <summary>
        /// On first access it searches the scene with FindFirstObjectByType and caches the result.
        /// While nothing is found, each access searches again and returns null.
        /// </summary>
        private GameManager CurrentGameManager
        {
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
        /// Resolved the same way as CurrentGameManager. Only its presence matters: Start and the
        /// Publish methods skip their CurrentSessionStore reads and writes when it is null.
        /// </summary>
        private SaveFileManager SaveFileManagerRef
        {
            get
            {
                if (_saveFileManager == null)
                {
                    _saveFileManager = FindFirstObjectByType<SaveFileManager>();
                }

                return _saveFileManager;
            }
        }

        // ★★★ 追加: CurrentSessionStore のラッパー活用 (LocalSave -> CurrentSessionStore) ★★★
        private int CurrentLineNumber
        {
            // No local copy is kept: every read and write goes to CurrentSessionStore. Anything
            // that changes the stored line number, such as loading, moves this script with it.
            get { return CurrentSessionStore.Instance.LineNumber; }
            set { CurrentSessionStore.Instance.SetLineNumber(value); }
        }

        // ★★★ 追加: 各コントローラーと変数マネージャーへの参照プロパティ ★★★
        private VariablesManager VariablesManager => CurrentGameManager != null ? CurrentGameManager.variablesManager : null;
        /// <summary>
        /// These forward to the GameManager's members and resolve on each access, yielding null
        /// when no GameManager is found. Most handlers call them without a null check, so running
        /// script lines requires a GameManager in the scene.
        /// </summary>
        private GameUpdateManager GameUpdateManager => CurrentGameManager != null ? CurrentGameManager.gameUpdateManager : null;
        private MainTextController MainTextController => CurrentGameManager != null ? CurrentGameManager.mainTextController : null;
        private ChoicesButtonController ChoicesButtonController => CurrentGameManager != null ? CurrentGameManager.choicesButtonController : null;
        private TextDisplayManager TextDisplayManager => CurrentGameManager != null ? CurrentGameManager.textDisplayManager : null;
        private CharacterInfo CharacterInfo => CurrentGameManager != null ? CurrentGameManager.characterInfo : null;
        private UserScriptManager ActiveUserScriptManager => CurrentGameManager != null ? CurrentGameManager.userScriptManager : null;

        private void Awake()
        {
            // Indent counters and the return stack are taken from CurrentSessionStore before the
            // script tables are built. Conditional depth and return points therefore carry over
            // from whatever the store holds.
            textIndentNum = CurrentSessionStore.Instance.TextIndentNum;
            currentIndentNum = CurrentSessionStore.Instance.CurrentIndentNum;
            _lineNumberStack = CurrentSessionStore.Instance.LineNumberStack;

            // Not reset per file. This counter is the global line number shared by _sentences and
            // _lineMapping, so _sentences[n] and _lineMapping[n] describe the same line.
            var globalLineNumber = 0;
            foreach (var textFile in _textFiles)
            {
                var stringReader = new StringReader(textFile.text);
                int localLineNumber = 0;
                // An empty asset adds no lines. A final newline does not add an empty last line,
                // because StringReader reports the end of text first.
                while (stringReader.Peek() != -1)
                {
                    string readline = stringReader.ReadLine();
                    _sentences.Add(readline);

                    // タグ名を抽出
                    string tagName = null;
                    // A tag line has com as its first field and tag as its third; the fourth field
                    // is the tag name. For com,x,tag,start the tag is start. The check is
                    // case-sensitive and needs at least four fields; only lines that pass it get a
                    // tag name in the mapping.
                    string[] words = readline.Split(',');
                    if (words.Length > 3 && words[0] == "com" && words[2] == "tag")
                    {
                        tagName = words[3];
                    }

                    // The key is the global line number. The value holds the asset name and the
                    // zero-based line inside that asset, which changefile, tagjump and debugjump
                    // search to turn file and tag targets back into global numbers.
                    _lineMapping[globalLineNumber] = (textFile.name, localLineNumber, tagName);
                    globalLineNumber++;
                    localLineNumber++;
                }
            }
        }

        /// <summary>
        /// Runs after every Awake, so the line tables exist by then. It restores the character
        /// lists and the read flag from CurrentSessionStore, then rebuilds the progress bar from
        /// the progressnum and progressbar variables.
        /// </summary>
        private void Start()
        {
            // SaveFileManagerは依然としてUnityの標準機能を使用するため、nullチェック
            if (SaveFileManagerRef != null)
            {
                // CurrentSessionStoreから読み込み
                charaNameList = CurrentSessionStore.Instance.CharaList;
                // The lists are taken from the store only when a SaveFileManager is present;
                // otherwise they start empty. Because the Publish methods check the same
                // reference, later additions are then kept only in this component.
                dictNameList = CurrentSessionStore.Instance.DictList;

                // ★★★ 追加: 最初の行が呼び出し済みかどうかを調べる ★★★
                if (CurrentGameManager != null)
                {
                    // Whether the line the store points at has been read before, so the first line
                    // shown after a load carries the right read state.
                    readFlag = CurrentSessionStore.Instance.IsReadLine(CurrentLineNumber);
                }
                else
                {
                    Debug.LogWarning("USM_Legacy: Start skipped readFlag initialization because GameManager is null.");
                    readFlag = false;
                }
            }
            else
            {
                Debug.LogWarning("USM_Legacy: Start skipped saved list initialization because SaveFileManager is null.");
                charaNameList = new List<string>();
                dictNameList = new List<string>();
                readFlag = false;
            }

            int initialProgressNum = 0;
            bool loadedProgressBarState = false;

            // Progress state lives in VariablesManager as progressnum and progressbar. Both are
            // read here and passed to StartProgressBarInternal, which shows a bar only if
            // progressbar converts to true.
            if (CurrentGameManager != null && VariablesManager != null)
            {
                object _progressnumValue = VariablesManager.GetVariable("progressnum");
                object _barflagValue = VariablesManager.GetVariable("progressbar");

                if (_progressnumValue != null)
                {
                    try
                    {
                        // Convert.ToInt32 accepts boxed numbers and numeric strings, so a stored
                        // "40" gives 40. Text that is not a number throws, and the start value
                        // falls back to 0.
                        initialProgressNum = Convert.ToInt32(_progressnumValue);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"UserScriptManager: Start() - progressnumの初期値の取得/変換に失敗しました。0で初期化します。エラー: {ex.Message}");
                        initialProgressNum = 0;
                    }
                }

                if (_barflagValue != null)
                {
                    try
                    {
                        // On a string, Convert.ToBoolean accepts only true or false, in any letter
                        // case. Other text throws and the bar stays hidden.
                        loadedProgressBarState = Convert.ToBoolean(_barflagValue);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"UserScriptManager: Start() - progressbarの初期値の取得/変換に失敗しました。falseで初期化します。エラー: {ex.Message}");
                        loadedProgressBarState = false;
                    }
                }
                else
                {
                    Debug.LogWarning("UserScriptManager: Start() - 変数 'progressbar' がVariablesManagerに見つかりませんでした。デフォルト値 (false) を使用します。");
                }

                StartProgressBarInternal(loadedProgressBarState, initialProgressNum);
            }
            else
            {
                Debug.LogWarning("USM_Legacy: Start skipped progress bar initialization because GameManager or VariablesManager is null.");
                if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
                {
                    Destroy(_activeProgressBarController.gameObject);
                    _activeProgressBarController = null;
                }
            }
        }
        /// <summary>
        /// Reports the choice flag for save code; LoadData takes it back as loadedChoiceFlag.
        /// </summary>
        public bool SaveChoiceFlag()
        {
            return choiceFlag;
        }

        /// <summary>
        /// The order is fixed: index 0 is textIndentNum and index 1 is currentIndentNum, matching
        /// the two indent parameters of LoadData.
        /// </summary>
        public int[] SaveIndents()
        {
            return new int[] { textIndentNum, currentIndentNum };
        }

        /// <summary>
        /// Restores state captured by the Save methods. The lists are assigned as given, so later
        /// setchara and setdict calls also add to the lists the caller passed in.
        /// </summary>
        public void LoadData(List<string> charaList, List<string> dictList, bool loadedChoiceFlag, int loadedTextIndentNum, int loadedCurrentIndentNum, bool _loadedProgressBarActiveState = false, int _loadedProgressNumValue = 0)
        {
            charaNameList = charaList;
            dictNameList = dictList;

            textIndentNum = loadedTextIndentNum;
            currentIndentNum = loadedCurrentIndentNum;
            // Published before the progress bar and choice handling, so the store already holds
            // the loaded lists and indents if the GoToTheNextLine call below runs.
            PublishCurrentCharacterLists();
            PublishCurrentIndents();

            // LoadContinueData メソッドから呼び出すことを前提とし、プログレスバーの状態を復元
            StartProgressBarInternal(_loadedProgressBarActiveState, _loadedProgressNumValue);

            // --- 選択肢リセットのロジックを追加 ---
            if (choiceFlag) // ロード前に選択肢表示中だった場合
            {
                // The old flag is tested before being overwritten because it tells whether choice
                // buttons from before the load are still on screen.
                this.ChoicesButtonController.ClearChoices(); // 既存の選択肢ボタンをすべて破棄
            }
            // choiceFlag を復元
            choiceFlag = loadedChoiceFlag;
            PublishCurrentChoiceFlag();
            // ------------------------------------

            // 選択肢表示中だったらGoToTheNextLine()を呼ぶ
            if (choiceFlag)
            {
                // When the loaded state had a choice open, the script advances once from the line
                // the store now holds.
                GoToTheNextLine();
            }
        }

        /// <summary>
        /// The CurrentLineNumber setter already writes the store. This method writes the same value
        /// again, and only when both the SaveFileManager and the GameManager resolve.
        /// </summary>
        private void PublishCurrentLineNumber()
        {
            if (SaveFileManagerRef == null || CurrentGameManager == null)
            {
                return;
            }

            CurrentSessionStore.Instance.SetLineNumber(CurrentLineNumber);
        }

        /// <summary>
        /// Like the other Publish methods, it does nothing when no SaveFileManager is in the scene.
        /// </summary>
        private void PublishCurrentIndents()
        {
            if (SaveFileManagerRef == null)
            {
                return;
            }

            CurrentSessionStore.Instance.SetIndents(textIndentNum, currentIndentNum);
        }

        private void PublishCurrentChoiceFlag()
        {
            if (SaveFileManagerRef == null)
            {
                return;
            }

            CurrentSessionStore.Instance.SetChoiceFlag(choiceFlag);
        }

        private void PublishCurrentCharacterLists()
        {
            if (SaveFileManagerRef == null)
            {
                return;
            }

            CurrentSessionStore.Instance.SetCharacterLists(charaNameList, dictNameList);
        }

        private void PublishCurrentLineNumberStack()
        {
            if (SaveFileManagerRef == null)
            {
                return;
            }

            CurrentSessionStore.Instance.SetLineNumberStack(_lineNumberStack);
        }

        /// <summary>
        /// Also needs a BGMManager instance. It records the state GetBGMState reports at the moment
        /// of the call.
        /// </summary>
        private void PublishCurrentBGMState()
        {
            if (SaveFileManagerRef == null || BGMManager.Instance == null)
            {
                return;
            }

            CurrentSessionStore.Instance.SetBGMState(BGMManager.Instance.GetBGMState());
        }

        /// <summary>
        /// 現在の文字列を取ってくる
        /// </summary>
        /// <returns></returns>
        public string GetCurrentSentence()
        {
            // Indexes the combined list with the stored line number. A number past the last line
            // throws ArgumentOutOfRangeException, which is how the skip loops end when no closing
            // line exists.
            return _sentences[CurrentLineNumber];
        }

        public bool IsStatement(string sentence)
        {
            // A statement is a line whose first comma field is non-empty, such as com,...; lines
            // that start with a comma, and empty lines, count as text.
            return sentence.Split(',')[0] != "";
        }

        /// <summary>
        /// The single step that moves the script; everything else calls it either directly or from
        /// a callback. It marks the line being left as read, clears the text, moves to the next
        /// global line, then logs and displays it. Finally it either runs the line as a statement
        /// or switches to novel mode for text.
        /// </summary>
        public void GoToTheNextLine()
        {
            // 読み込んだ行を記録する
            CurrentSessionStore.Instance.AddReadLine(CurrentLineNumber);
            // テキストを初期化する
            MainTextController.NextLineInitial(true);
            // 現在のLineNumberを進める
            CurrentLineNumber++;
            PublishCurrentLineNumber();

            // 新しい行の文字列を取得し、文かどうかを調べる
            string sentence = GetCurrentSentence();

            bool isStatement = IsStatement(sentence);
            // Read state is checked after advancing, so it describes the new line; the line just
            // left was recorded above.
            readFlag = CurrentSessionStore.Instance.IsReadLine(CurrentLineNumber);

            string[] words = sentence.Split(',');
            string fileName = "";
            int localLine = 0;
            string tagName = "";

            // Every line loaded in Awake has an entry, so these defaults matter only if the store
            // points outside the loaded lines. They feed the debug log only.
            if (_lineMapping.TryGetValue(CurrentLineNumber, out var sourceInfo))
            {
                fileName = sourceInfo.FileName;
                localLine = sourceInfo.LocalLineNumber;
                tagName = sourceInfo.TagName;
            }
            // On com lines the third field is the command name; shorter lines log an empty
            // preview.
            string commandPreview = words.Length > 2 ? words[2] : "";
            NovelDebugStateLogger.LogLine(CurrentLineNumber, fileName, localLine, tagName, commandPreview, isStatement);
            // Every line is passed to the text controller, statements included; isStatement tells
            // it which kind it got.
            MainTextController.DisplayText(sentence, isStatement, false);

            // 文だったら
            if (isStatement)
            {
                // Statement lines go to the ExecuteStatement of the UserScriptManager that the
                // GameManager holds.
                ActiveUserScriptManager.ExecuteStatement(sentence);
            }
            // 文ではない
            // テキストを出し切り
            else
            {
                // Nothing advances here for text lines; the next call to GoToTheNextLine comes
                // from outside this method.
                if (!GameUpdateManager.IsNovelMode)
                {
                    GameUpdateManager.TurnOnNovelMode();
                }
            }
        }

        /// <summary>
        /// Non-command statements are passed over by advancing one line; com lines are routed by
        /// their third field. The skip methods below call this directly on the line where they
        /// stop.
        /// </summary>
        public void ExecuteStatement(string sentence)
        {
            string[] words = ParseWords(sentence);

            if (!IsCommandLine(words))
            {
                GoToTheNextLine();
                return;
            }

            DispatchCommand(words);
        }

        // 変数展開を行うメソッド
        private string[] ParseWords(string sentence)
        {
            // 文を一旦分割
            string[] words = sentence.Split(',');

            // 文字列内の特殊文定義 $変数名$ を特定の処理に置き換える
            for (int i = 0; i < words.Length; i++)
            {
                // Replacement runs field by field after the split, so a variable whose value
                // contains a comma does not add fields.
                words[i] = VariablesManager.ReplaceVariablesInExpression(words[i]);
            }
            return words;
        }

        private bool IsCommandLine(string[] words)
        {
            // com is matched in any letter case here, unlike the tag test in Awake.
            return words[0].ToLower() == "com";
        }

        // com系の処理を行うメソッドを呼び出す
        private void DispatchCommand(string[] words)
        {
            // Command names are taken from the third field in lower case, so a com line needs at
            // least three fields or ResolveCommandName throws.
            var commandName = ResolveCommandName(words);
            DispatchKnownCommand(commandName, words);
        }

        private string ResolveCommandName(string[] words)
        {
            return words[2].ToLower();
        }

        /// <summary>
        /// Each table returns false for names it does not own, and the first table that claims a
        /// name runs it. A name no table owns goes to HandleUnknownCommand, which only advances, so
        /// a misspelled command is passed over without a message.
        /// </summary>
        private void DispatchKnownCommand(string commandName, string[] words)
        {
            if (TryDispatchPresentationCommand(commandName, words)) return;
            if (TryDispatchDomainCommand(commandName, words)) return;
            if (TryDispatchFlowCommand(commandName, words)) return;
            if (TryDispatchInfrastructureCommand(commandName, words)) return;
            if (TryDispatchApplicationCommand(commandName, words)) return;

            HandleUnknownCommand(commandName);
        }

        private bool TryDispatchPresentationCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "putimage":
                    HandlePutImageCommand(words);
                    break;
                case "distlayer":
                    HandleDistLayerCommand(words);
                    break;
                case "stopdistlayer":
                    HandleStopDistLayerCommand(words);
                    break;
                case "blurlayer":
                    HandleBlurLayerCommand(words);
                    break;
                case "shakelayer":
                    HandleShakeLayerCommand(words);
                    break;
                case "removeimage":
                    HandleRemoveImageCommand(words);
                    break;
                case "moveimage":
                    HandleMoveImageCommand(words);
                    break;
                case "charaimage":
                    HandleCharaImageCommand(words);
                    break;
                case "express":
                    HandleExpressCommand(words);
                    break;
                case "outfit":
                    HandleOutfitCommand(words);
                    break;
                case "puticon":
                    HandlePutIconCommand(words);
                    break;
                case "changecolor":
                    HandleChangeColorCommand(words);
                    break;
                case "setlockcolor":
                    HandleSetLockColorCommand(words);
                    break;
                case "setallcharacolor":
                    HandleSetAllCharaColorCommand(words);
                    break;
                case "screenfadeout":
                    HandleScreenFadeOutCommand(words);
                    break;
                case "screenfadein":
                    HandleScreenFadeInCommand(words);
                    break;
                case "windowin":
                    HandleWindowInCommand(words);
                    break;
                case "windowout":
                    HandleWindowOutCommand(words);
                    break;
                case "textwindowout":
                    HandleTextWindowOutCommand(words);
                    break;
                case "puttext":
                    HandlePutTextCommand(words);
                    break;
                case "startprogressbar":
                    HandleStartProgressBarCommand(words);
                    break;
                case "updateprogressbar":
                    HandleUpdateProgressBarCommand(words);
                    break;
                case "endprogressbar":
                    HandleEndProgressBarCommand(words);
                    break;
                case "starttelepathy":
                    HandleStartTelepathyCommand(words);
                    break;
                case "endtelepathy":
                    HandleEndTelepathyCommand(words);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private bool TryDispatchDomainCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "if":
                    HandleIfCommand(words);
                    break;
                case "elseif":
                    HandleElseIfCommand(words);
                    break;
                case "else":
                    HandleElseCommand(words);
                    break;
                case "ifend":
                    HandleIfEndCommand(words);
                    break;
                case "ifendreset":
                    HandleIfEndResetCommand(words);
                    break;
                case "setvar":
                    HandleSetVarCommand(words);
                    break;
                case "setchara":
                    HandleSetCharaCommand(words);
                    break;
                case "setdict":
                    HandleSetDictCommand(words);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private bool TryDispatchFlowCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "choicebegin":
                    HandleChoiceBeginCommand(words);
                    break;
                case "choice":
                    HandleChoiceCommand(words);
                    break;
                case "choiceend":
                    HandleChoiceEndCommand(words);
                    break;
                case "changefile":
                    HandleChangeFileCommand(words);
                    break;
                case "return":
                    HandleReturnCommand(words);
                    break;
                case "tagjump":
                    HandleTagJumpCommand(words);
                    break;
                case "debugjump":
                    HandleDebugJumpCommand(words);
                    break;
                case "chapter":
                    HandleChapterCommand(words);
                    break;
                case "staffroll":
                    HandleStaffRollCommand(words);
                    break;
                case "wait":
                    HandleWaitCommand(words);
                    break;
                default:
                    return false;
            }

            return true;
        }

        private bool TryDispatchInfrastructureCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "playbgm":
                    HandlePlayBgmCommand(words);
                    break;
                case "stopbgm":
                    HandleStopBgmCommand(words);
                    break;
                case "playse":
                    HandlePlaySeCommand(words);
                    break;
                case "stopse":
                    HandleStopSeCommand(words);
                    break;
                case "pausebgm":
                    HandlePauseBgmCommand(words);
                    break;
                case "resumebgm":
                    HandleResumeBgmCommand(words);
                    break;
                case "steam":
                    HandleSteamCommand(words);
                    break;
                default:
                    return false;
            }
            return true;
        }

        private bool TryDispatchApplicationCommand(string commandName, string[] words)
        {
            switch (commandName)
            {
                case "gototitle":
                    HandleGoToTitleCommand(words);
                    break;
                default:
                    return false;
            }
            return true;
        }

        private void HandleUnknownCommand(string commandName)
        {
            GoToTheNextLine();
        }

        /// <summary>
        /// putimage takes all its settings in the fourth field as key=value pairs separated by
        /// semicolons. ParseSettings throws on a malformed number before the advance is reached.
        /// </summary>
        private void HandlePutImageCommand(string[] words)
        {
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

            string targetLayer = words[3].Trim();
            // Distortion is turned on unless a fifth field reads off in any letter case:
            // com,x,distlayer,bg enables it, and com,x,distlayer,bg,OFF disables it.
            bool enabled = words.Length < 5 || !string.Equals(words[4].Trim(), "off", StringComparison.OrdinalIgnoreCase);
            LegacyImagePresentationBridge.SetLayerDistortion(targetLayer, enabled);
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

            // Same effect as distlayer with off.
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

            // The fourth field holds key=value pairs, for example name=bg;time=2;nextflag=true.
            // Keys match in any letter case because ParseKeyValueSettings builds a
            // case-insensitive dictionary.
            var keyValueParams = ParseKeyValueSettings(words[3]);

            if (!keyValueParams.TryGetValue("name", out string targetLayer) || string.IsNullOrWhiteSpace(targetLayer))
            {
                Debug.LogWarning($"blurlayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            float duration = 1.0f;
            if (keyValueParams.TryGetValue("time", out string timeVal))
            {
                // A time that fails to parse or is negative falls back to 1 second; 0 is accepted.
                if (!float.TryParse(timeVal, out duration) || duration < 0f)
                {
                    Debug.LogWarning($"blurlayer command: time の値 '{timeVal}' は無効です。デフォルト値1秒を使用します。Line: {CurrentLineNumber}");
                    duration = 1.0f;
                }
            }

            bool nextflag = false;
            if (keyValueParams.TryGetValue("nextflag", out string nextflagVal))
            {
                if (!bool.TryParse(nextflagVal, out nextflag))
                {
                    Debug.LogWarning($"blurlayer command: nextflag の値 '{nextflagVal}' は無効です。デフォルト値falseを使用します。Line: {CurrentLineNumber}");
                    nextflag = false;
                }
            }

            // With nextflag=true the effect starts and the script moves on at once. Otherwise the
            // script waits in wait mode and advances from the completion callback after restoring
            // the previous mode.
            if (nextflag)
            {
                LegacyImagePresentationBridge.SetLayerDistortionForDuration(targetLayer.Trim(), duration, null);
                GoToTheNextLine();
            }
            else
            {
                GameUpdateManager.TurnOnWaitMode();
                LegacyImagePresentationBridge.SetLayerDistortionForDuration(targetLayer.Trim(), duration, () =>
                {
                    GameUpdateManager.RestorePreviousMode();
                    GoToTheNextLine();
                });
            }
        }

        private void HandleShakeLayerCommand(string[] words)
        {
            if (words.Length < 4 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning($"shakelayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            var keyValueParams = ParseKeyValueSettings(words[3]);

            if (!keyValueParams.TryGetValue("name", out string targetLayer) || string.IsNullOrWhiteSpace(targetLayer))
            {
                Debug.LogWarning($"shakelayer command: name が指定されていません。Line: {CurrentLineNumber}");
                GoToTheNextLine();
                return;
            }

            float duration = 1.0f;
            if (keyValueParams.TryGetValue("time", out string timeVal))
            {
                if (!float.TryParse(timeVal, out duration) || duration < 0f)
                {
                    Debug.LogWarning($"shakelayer command: time の値 '{timeVal}' は無効です。デフォルト値1秒を使用します。Line: {CurrentLineNumber}");
                    duration = 1.0f;
                }
            }

            bool nextflag = false;
            if (keyValueParams.TryGetValue("nextflag", out string nextflagVal))
            {
                if (!bool.TryParse(nextflagVal, out nextflag))
                {
                    Debug.LogWarning($"shakelayer command: nextflag の値 '{nextflagVal}' は無効です。デフォルト値falseを使用します。Line: {CurrentLineNumber}");
                    nextflag = false;
                }
            }

            // strength maps weak, normal and strong to 10, 20 and 30. Any other word logs a
            // warning and keeps 20.
            float strength = 20f;
            if (keyValueParams.TryGetValue("strength", out string strengthVal))
            {
                switch (strengthVal.Trim().ToLowerInvariant())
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
                        Debug.LogWarning($"shakelayer command: strength の値 '{strengthVal}' は無効です。デフォルト値normalを使用します。Line: {CurrentLineNumber}");
                        break;
                }
            }

            if (nextflag)
            {
                LegacyImagePresentationBridge.ShakeLayerForDuration(targetLayer.Trim(), duration, strength, null);
                GoToTheNextLine();
            }
            else
            {
                GameUpdateManager.TurnOnWaitMode();
                LegacyImagePresentationBridge.ShakeLayerForDuration(targetLayer.Trim(), duration, strength, () =>
                {
                    GameUpdateManager.RestorePreviousMode();
                    GoToTheNextLine();
                });
            }
        }

        private void HandleCharaImageCommand(string[] words)
        {
            // The fourth field is the character's sprite name and the fifth its settings. When
            // HandleCharaImage returns null, nothing is drawn and charaImageInfo is cleared, but
            // the script still advances.
            charaImageInfo = HandleCharaImage(words[3], words[4]);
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
            // Wraps the bare value as a one-key settings string. com,x,express,hero,smile
            // therefore acts like charaimage with express=smile, keeping every other value from
            // the character's current state.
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
            // Same pattern as express, with the value sent as outfit=.
            charaImageInfo = HandleCharaImage(words[3], $"outfit={words[4]}");
            if (charaImageInfo != null)
            {
                LegacyImagePresentationBridge.PutImage(charaImageInfo);
            }
            GoToTheNextLine();
        }

        private void HandlePutIconCommand(string[] words)
        {
            // PutIconHandle advances by itself only when parameters are missing; on success it
            // does not call GoToTheNextLine.
            PutIconHandle(words);
        }

        private void HandleChangeColorCommand(string[] words)
        {
            // Colors a character by sprite name and locks its color; see HandleChangeColor.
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
            // The color is stored in colorCode as well as passed to the bridge.
            colorCode = words[3];
            LegacyImagePresentationBridge.SetAllCharactersToColor(colorCode);
            GoToTheNextLine();
        }

        private void HandleRemoveImageCommand(string[] words)
        {
            LegacyImagePresentationBridge.RemoveImage(words[3]);
            GoToTheNextLine();
        }

        private const string FADE = "fade"; // フェード効果の名前
        private const string MOVETYPE_FADE = "fadecolor";

        /// <summary>
        /// Screen fades work on one full-screen image named fade under the screenfade parent.
        /// Fade-out places it as blacktransparent and animates it to black in 0.4 seconds. Fade-in
        /// animates it back to blacktransparent in 0.8 seconds and hides it. Both use
        /// nextflag=false.
        /// </summary>
        private const string SCREEN_FADE_IN_ACTION_SETTINGS = "color=blacktransparent; time=0.8;nextflag=false;visibled=false";
        private const string SCREEN_FADE_IMAGE_SETTINGS = "name=fade; parent=screenfade;color=blacktransparent; visibled=true; scale=120";
        private const string SCREEN_FADE_OUT_ACTION_SETTINGS = "color=black; time=0.4;nextflag=false";

        /// <summary>
        /// The fade image is placed before it is animated, so fade-out works from any state. This
        /// handler does not call GoToTheNextLine itself.
        /// </summary>
        private void HandleScreenFadeOutCommand(string[] words)
        {
            HandleEventsImage(SCREEN_FADE_IMAGE_SETTINGS);
            nextFlag = HandleActionImage(FADE, MOVETYPE_FADE, SCREEN_FADE_OUT_ACTION_SETTINGS);
        }

        /// <summary>
        /// Reuses the image placed by screenfadeout. Without it, HandleActionImage finds no image
        /// named fade, logs a warning and advances.
        /// </summary>
        private void HandleScreenFadeInCommand(string[] words)
        {
            nextFlag = HandleActionImage(FADE, MOVETYPE_FADE, SCREEN_FADE_IN_ACTION_SETTINGS);
        }

        private void HandleMoveImageCommand(string[] words)
        {
            // Needs fields 3 to 5: image name, action type and settings string.
            nextFlag = HandleActionImage(words[3], words[4], words[5]);
        }

        private void HandleWaitCommand(string[] words)
        {
            // A missing or unparseable time defaults to 1 second. WaitCoroutine adds
            // Time.deltaTime each frame and advances once the total reaches the time. With 0 or a
            // negative value, it advances inside StartCoroutine itself.
            float time = ConvertToFloat(words.Length > 3 ? words[3] : null, 1f);
            GameUpdateManager.TurnOnWaitMode();
            StartCoroutine(WaitCoroutine(time));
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
            // Resets both counters to zero regardless of how many blocks are open, discarding all
            // conditional state.
            textIndentNum = 0;
            currentIndentNum = 0;
            PublishCurrentIndents();
            GoToTheNextLine();
        }

        private void HandleChoiceBeginCommand(string[] words)
        {
            // The flag is set and published before advancing, so the store shows a choice in
            // progress while the following choice lines run.
            choiceFlag = true;
            latestChoiceLine = CurrentLineNumber;
            PublishCurrentChoiceFlag();
            GoToTheNextLine();
        }

        private void HandleChoiceCommand(string[] words)
        {
            // Fields 3 to 6 are button index, x, y and label; numbers that fail to parse become 0.
            // Each choice line adds one button and moves on.
            GameUpdateManager.TurnOnChoicesMode();

            int button = ConvertToInt(words[3]);
            int x = ConvertToInt(words[4]);
            int y = ConvertToInt(words[5]);
            string text = words[6];
            NovelDebugStateLogger.LogChoice("choice", CurrentLineNumber, $"button={button}, text={text}");

            // ボタンを生成する
            ChoicesButtonController.PutChoicesButton(button, text, x, y);

            GoToTheNextLine();
        }

        /// <summary>
        /// Does not advance. The script stays here in choices mode until a selection moves it on
        /// from outside this method.
        /// </summary>
        private void HandleChoiceEndCommand(string[] words)
        {
            GameUpdateManager.TurnOnChoicesMode();
            NovelDebugStateLogger.LogChoice("choiceend", CurrentLineNumber, "waiting for selection");
        }

        private void HandleStopSeCommand(string[] words)
        {
            // A missing name only logs a warning; the script advances either way.
            if (words.Length < 4)
            {
                GameLogger.LogWarning("Command", $"stopseコマンドエラー: SE名が指定されていません (Line: {CurrentLineNumber})");
            }
            else
            {
                string seName = words[3].Trim();
                SEManager.Instance.StopSE(seName);
            }
            GoToTheNextLine();
        }

        private void HandleSetVarCommand(string[] words)
        {
            string typeName = words[3];
            string varName = words[4];
            string operatorType = words[5];
            string value = words[6];
            // auto in any letter case, or an empty type field, lets VariablesManager choose the
            // type; any other value is passed as the type name. Fields 3 to 6 are type, variable,
            // operator and value, for example com,x,setvar,int,score,+=,10.
            if (typeName.ToLower() == "auto" || string.IsNullOrEmpty(typeName))
            {
                VariablesManager.SetVariable(varName, operatorType, value);
            }
            else
            {
                VariablesManager.SetVariable(varName, operatorType, value, typeName);
            }

            GoToTheNextLine();
        }

        private void HandleSetCharaCommand(string[] words)
        {
            // AddCharaList ignores names already in the list.
            AddCharaList(words[3]);
            GoToTheNextLine();
        }

        private void HandleSetDictCommand(string[] words)
        {
            AddDictList(words[3]);
            GoToTheNextLine();
        }

        private void HandleReturnCommand(string[] words)
        {
            // After the pop, GoToTheNextLine moves one past the popped line, so play resumes after
            // the changefile that pushed it. With an empty stack the script simply advances from
            // the return line.
            if (_lineNumberStack.Count > 0)
            {
                CurrentLineNumber = _lineNumberStack.Pop(); // スタックからポップして復帰先を取得
                PublishCurrentLineNumber();
                PublishCurrentLineNumberStack();
            }
            else
            {
                // スタックが空の場合は、警告を出してそのまま次の行へ進む
                GameLogger.LogWarning("Command", "'return' コマンドで戻るべき行がスタックにありません。");
            }
            GoToTheNextLine(); // CurrentLineNumberが設定された後に、その行に移動する
        }

        private void HandleTagJumpCommand(string[] words)
        {
            try
            {
                // The search stays in the file of the current line, so the tag must be in the same
                // asset. After the jump, GoToTheNextLine moves past the tag line, so the tag line
                // itself is not run.
                string fileName = _lineMapping[CurrentLineNumber].FileName;
                CurrentLineNumber = GetGlobalLineNumber(fileName, words[3], 0);
                PublishCurrentLineNumber();
            }
            catch (System.Exception ex)
            {
                // Any failure, such as an unknown tag, logs an error and leaves the line number
                // unchanged, so the script continues after the tagjump line.
                GameLogger.LogError("Command", $"タグジャンプエラー: {ex.Message}");
            }

            GoToTheNextLine();
        }

        private void HandleDebugJumpCommand(string[] words)
        {
            try
            {
                if (words.Length < 4 || string.IsNullOrEmpty(words[3]))
                    throw new System.ArgumentException("タグ名が指定されていません。");

                // Searches all files and takes the first line whose tag matches exactly. Only
                // ArgumentException is caught, which covers both a missing argument and an unknown
                // tag.
                CurrentLineNumber = GetGlobalLineNumberByTagAcrossFiles(words[3]);
                PublishCurrentLineNumber();
            }
            catch (System.ArgumentException ex)
            {
                GameLogger.LogError("Command", $"デバッグジャンプエラー: {ex.Message}");
            }

            GoToTheNextLine();
        }

        private void HandleSteamCommand(string[] words)
        {
            if (UserSteamManager.Instance != null)
            {
                // The achievement name is the fourth field, trimmed.
                UserSteamManager.Instance.UnlockAchievement(words[3].Trim());
            }
            else
            {
                GameLogger.LogWarning("System", "SteamManagerが見つかりません。");
            }
            GoToTheNextLine();
        }

        private void HandleGoToTitleCommand(string[] words)
        {
            // Loads the title scene and does not advance the script.
            SceneManager.LoadScene("TitleScene");
        }

        private void HandleWindowInCommand(string[] words)
        {
            WindowIn();
            GoToTheNextLine();
        }

        private void HandleWindowOutCommand(string[] words)
        {
            WindowOut();
            GoToTheNextLine();
        }

        private void HandleTextWindowOutCommand(string[] words)
        {
            TextWindowOut();
            GoToTheNextLine();
        }

        private void HandlePutTextCommand(string[] words)
        {
            // The fourth field goes to TextDisplayManager; this handler does not call
            // GoToTheNextLine.
            TextDisplayManager.DisplayText(words[3]);

        }

        private void HandleStartProgressBarCommand(string[] words)
        {
            // Advances even when StartProgressBar stopped early with an error.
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
            // Stores the chapter name in CurrentSessionStore only; nothing is shown here.
            string chapterName = words[3].Trim();
            CurrentSessionStore.Instance.SetChapterName(chapterName);
            GoToTheNextLine();
        }

        private void HandleStartTelepathyCommand(string[] words)
        {
            // Turns on the main text controller's telepathy mode; endtelepathy turns it off.
            MainTextController.TurnOnTelepathy();
            GoToTheNextLine();
        }

        private void HandleEndTelepathyCommand(string[] words)
        {
            MainTextController.TurnOffTelepathy();
            GoToTheNextLine();
        }

        /// <summary>
        /// charaimageコマンドの処理
        /// </summary>
        /// <param name="imageName">キャラの名前</param>
        /// <param name="settings">パラメーター</param>
        /// <returns></returns>
        private ImageInfo HandleCharaImage(string imageName, string settings)
        {
            // Finds the CharacterInfo in the scene directly rather than through the GameManager.
            // Returns null and draws nothing when either it or the character is missing.
            var charaInfo = UnityEngine.Object.FindFirstObjectByType<CharacterInfo>();
            if (charaInfo == null)
            {
                Debug.LogWarning("USM_Legacy: CharacterInfo is null. charaimage command was skipped.");
                return null;
            }

            // Sprite names are compared without regard to letter case.
            CharacterInfo.CharacterData character = charaInfo.GetAllCharacters().FirstOrDefault(c => c.SpriteName.Equals(imageName, StringComparison.OrdinalIgnoreCase));

            if (character == null)
            {
                Debug.LogWarning("Character with name '" + imageName + "' not found.");
                return null;
            }

            // CharacterDataのプロパティを初期値として設定し、ParseSettingsで上書きする方式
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

            // Settings start from the character's current state, so only keys in the settings
            // string change anything. For example, layer=3 moves the character to layer 3 and
            // keeps outfit, expression and position.
            parsedSettings = ParseSettings(parsedSettings, settings);

            // Writing back makes the next express, outfit or charaimage command start from this
            // state.
            ApplyCharacterSettings(character, parsedSettings);

            // The sprite name is built from the name as written in the script: hero with outfit
            // casual and expression smile gives hero_body_casual_smile.
            string imageSpriteName = imageName + "_body_" + parsedSettings.Outfit + "_" + parsedSettings.Expression;

            // HandleActionImage later checks for the parent chara to treat the image as a
            // character.
            return new ImageInfo(imageName, imageSpriteName, "chara",
                parsedSettings.Layer, parsedSettings.X, parsedSettings.Y, parsedSettings.Scale, parsedSettings.ColorCode, parsedSettings.LockColor, parsedSettings.Visibled, parsedSettings.PreserveAspect);
        }

        /// <summary>
        /// Copies the per-character fields from the settings into the CharacterData; Name,
        /// SpriteName and PreserveAspect are not stored.
        /// </summary>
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

        // ★★★ 追加: charaListのデータをもとにキャラクターを配置する ★★★
        public void LoadCharaImage(List<CharacterInfo.CharacterData> characterList)
        {
            // Places each character in the list using its saved fields. The settings are rebuilt
            // from the same CharacterData, so ApplyCharacterSettings writes back the values it
            // already holds. PreserveAspect is set to true for every character.
            foreach (var character in characterList)
            {
                var tempImageSettings = new ImageSettings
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
                    PreserveAspect = true // ロード時もPreserveAspectは常にtrueとする
                };
                ApplyCharacterSettings(character, tempImageSettings); // CharacterDataを更新

                string imageSpriteName = character.SpriteName + "_body_" + character.CurrentOutfit + "_" + character.CurrentExpression;
                LegacyImagePresentationBridge.PutImage(new ImageInfo(
                    character.SpriteName, // Controller側のObjectNameにはSpriteNameを使用
                    imageSpriteName, // Outfitと表情を使用したImageSpriteNameを生成
                    "chara",
                    character.CurrentLayer,
                    character.CurrentX,
                    character.CurrentY,
                    character.CurrentScale,
                    character.CurrentColorCode,
                    character.LockColor,
                    character.Visibled,
                    true
                ));
            }
        }

        /// <summary>
        /// puteventsImageコマンドの処理
        /// </summary>
        /// <param name="settings">パラメーター</param>
        /// <returns></returns>
        private void HandleEventsImage(string settings)
        {
            // Defaults for images placed by putimage and screenfadeout: parent background,
            // position 0,0, layer 0, scale 100, white, color locked and visible. Keys in the
            // settings string override them.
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
                Name = string.Empty, // 初期値は空文字列
                SpriteName = string.Empty, // 初期値は空文字列
                BackgroundSpriteName = string.Empty, // 初期値は空文字列
                PreserveAspect = true
            };

            parsedSettings = ParseSettings(parsedSettings, settings);

            // nameかspriteのどちらか片方が空だったら、空ではない方に合わせるロジック
            if (string.IsNullOrEmpty(parsedSettings.Name) && string.IsNullOrEmpty(parsedSettings.SpriteName))
            {
                // Nothing is placed when both are empty; the callers carry on regardless.
                Debug.LogError("Both 'name' and 'sprite' cannot be empty.");
                return;
            }
            else if (string.IsNullOrEmpty(parsedSettings.Name))
            {
                // Either value stands in for the other: sprite=forest gives both name and sprite
                // forest, and name=forest does the same.
                parsedSettings.Name = parsedSettings.SpriteName;
            }
            else if (string.IsNullOrEmpty(parsedSettings.SpriteName))
            {
                parsedSettings.SpriteName = parsedSettings.Name;
            }

            // すべてのパラメーターを使用してImageInfoオブジェクトを作成し、PutImageを呼び出す
            LegacyImagePresentationBridge.PutImage(new ImageInfo(
                parsedSettings.Name,
                parsedSettings.SpriteName,
                parsedSettings.ParentName,  // パラメーターから取得
                parsedSettings.Layer,       // パラメーターから取得
                parsedSettings.X,           // パラメーターから取得
                parsedSettings.Y,           // パラメーターから取得
                parsedSettings.Scale,       // パラメーターから取得
                parsedSettings.ColorCode,   // パラメーターから取得
                parsedSettings.LockColor,   // パラメーターから取得
                parsedSettings.Visibled,    // パラメーターから取得
                parsedSettings.PreserveAspect,
                parsedSettings.BackgroundSpriteName

            ));
        }

        /// <summary>
        /// moveimageコマンドの処理
        /// </summary>
        /// <param name="imageName">背景の画像の名前</param>
        /// <param name="moveType">移動方法</param>
        /// <param name="settings">パラメーター</param>
        /// <returns></returns>
        private bool HandleActionImage(string imageName, string moveType, string settings)
        {
            // Action names are trimmed and parsed as ImageActionType in any letter case. A name
            // not in the enum, or None, skips the command.
            string type = moveType.Trim().ToLower();

            if (!Enum.TryParse<ImageActionType>(type, true, out ImageActionType resultType) || resultType == ImageActionType.None)
            {
                Debug.LogWarning($"moveimage command: Unknown action type '{type}' in line {CurrentLineNumber}. Command ignored.");
                GoToTheNextLine();
                return false;
            }

            // The image name must match exactly, with case, unlike the character lookup below.
            // When an image is not found the command is skipped and the script advances.
            ImageInfo imageInfo = LegacyImagePresentationBridge.GetImageInfo().FirstOrDefault(info => info.imageName == imageName);
            if (imageInfo == null)
            {
                Debug.LogWarning("No ImageInfo found for imageName: " + imageName);
                GoToTheNextLine();
                return false; // 終了
            }

            // Each early exit below logs, advances the script and returns false. The successful
            // path does not call GoToTheNextLine.
            ImageSettings parsedSettings = new ImageSettings();
            var charaInfo = UnityEngine.Object.FindFirstObjectByType<CharacterInfo>();
            if (charaInfo == null)
            {
                Debug.LogWarning("USM_Legacy: CharacterInfo is null. moveimage command was skipped.");
                GoToTheNextLine();
                return false;
            }
            // Looked up for every image, not only characters, and passed to MoveImage as found, so
            // it can be null for non-character images.
            CharacterInfo.CharacterData character = charaInfo.GetAllCharacters().FirstOrDefault(c => c.SpriteName.Equals(imageName, StringComparison.OrdinalIgnoreCase));

            // Character images start from the stored character state with time 1 and nextflag
            // false. The parsed values are written back, so a move sets the character's position
            // for later commands.
            if (imageInfo.parentObjectName == "chara")
            {
                // characterがnullでないことをチェック
                if (character == null)
                {
                    Debug.LogWarning($"Character with name '{imageName}' not found.");
                    GoToTheNextLine();
                    return false; // キャラクターが見つからない場合は終了
                }

                // CharacterDataから初期設定を読み込む
                parsedSettings = new ImageSettings
                {
                    Name = character.SpriteName,
                    Outfit = character.CurrentOutfit,
                    Expression = character.CurrentExpression,
                    X = character.CurrentX,
                    Y = character.CurrentY, // このY座標がキャラクター表示場所 
                    Time = 1,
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
                // Other images start from their current position and color, white if none is set.
                // Only the image moves; no CharacterData changes.
                parsedSettings = new ImageSettings
                {
                    X = imageInfo.img_x,
                    Y = imageInfo.img_y,
                    Time = 1,
                    NextFlag = false,
                    SEName = "",
                    Visibled = true,
                    ColorCode = imageInfo.colorCode ?? "white"
                };
                parsedSettings = ParseSettings(parsedSettings, settings);
            }

            LegacyImagePresentationBridge.MoveImage(new ActionImageInfo(
                imageName,
                resultType,
                parsedSettings.X,
                parsedSettings.Y,
                parsedSettings.Time,
                parsedSettings.NextFlag,
                parsedSettings.Visibled,
                parsedSettings.ColorCode
                ), character, parsedSettings);

            // Returns nextflag from the settings; the callers store it in nextFlag.
            return parsedSettings.NextFlag;
        }

        /// <summary>
        /// puticon コマンドを処理します。
        /// </summary>
        private void PutIconHandle(string[] words)
        {
            // Needs the character name and icon type in fields 3 and 4. The optional fifth field
            // holds seflag and wait.
            if (words.Length < 5) // キャラクター名とアイコンタイプが必要
            {
                Debug.LogWarning($"puticonコマンドエラー: パラメータが不足しています。キャラクター名とアイコンタイプは必須です。 (Line: {CurrentLineNumber})");
                GoToTheNextLine();

                return;
            }

            string characterName = words[3].Trim();
            string iconType = words[4].Trim();

            // オプションパラメータのデフォルト値
            bool playSe = true; // デフォルトでSE再生
            float waitPercentage = 0f; // デフォルトではウェイトなし、次の行へ進む

            // オプションパラメータの処理 (words[5]が存在し、かつ空でない場合のみ解析)
            if (words.Length > 5 && !string.IsNullOrEmpty(words[5].Trim()))
            {
                // Defaults are SE playback on and wait 0. A value that fails to parse logs a
                // warning and keeps its default.
                var optionalParams = ParseKeyValueSettings(words[5]);

                if (optionalParams.TryGetValue("seflag", out string seFlagStr))
                {
                    if (bool.TryParse(seFlagStr, out bool parsedPlaySe))
                    {
                        playSe = parsedPlaySe;
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] puticon: 'seflag' の値 '{seFlagStr}' は有効な真偽値ではありません。デフォルト値 {playSe} を使用します。");
                    }
                }

                if (optionalParams.TryGetValue("wait", out string waitStr))
                {
                    if (float.TryParse(waitStr, out float parsedWaitPercentage))
                    {
                        // wait is clamped to the range 0 to 100, so wait=150 becomes 100 and
                        // wait=-5 becomes 0.
                        waitPercentage = Mathf.Clamp(parsedWaitPercentage, 0f, 100f); // 0-100の範囲にクランプ
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] puticon: 'wait' の値 '{waitStr}' は有効な数値ではありません。デフォルト値 {waitPercentage}% を使用します。");
                    }
                }
            }

            // On this path the handler does not call GoToTheNextLine.
            LegacyImagePresentationBridge.PutCharacterIcon(characterName, iconType, playSe, waitPercentage);
        }

        private void HandleChangeColor(string[] words)
        {
            string imageName = words[3]; // 引数で渡されたイメージ名
            string newColorCode = words[4]; // 引数で渡された新しい色コード
            // Uses the GameManager's CharacterInfo, unlike HandleCharaImage, which searches the
            // scene. When no character matches, no color change is sent at all.
            CharacterInfo.CharacterData character = this.CharacterInfo.GetCharacterBySpriteName(imageName); // SpriteNameで検索

            if (character != null)
            {
                LegacyImagePresentationBridge.ChangeColorImage(imageName, newColorCode);
                // The lock is set only when imageName also matches the found character's
                // SpriteName, compared without regard to letter case.
                if (imageName.Equals(character.SpriteName, StringComparison.OrdinalIgnoreCase))
                {
                    character.LockColor = true;
                }
            }
            else
            {
                Debug.LogWarning("Character with sprite name '" + imageName + "' not found.");
            }
        }

        private void SetLockColor(string[] words)
        {
            string imageName = words[3]; // 引数で渡されたイメージ名
            // bool.Parse accepts true or false in any letter case and throws on anything else, so
            // a bad fifth field stops the handler before it advances.
            bool newLockColor = bool.Parse(words[4]); // 引数で渡された新しいロックカラー
            CharacterInfo.CharacterData character = this.CharacterInfo.GetCharacterBySpriteName(imageName);
            if (character != null)
            {
                character.LockColor = newLockColor;
            }
            else
            {
                Debug.LogWarning("Character with SpriteName '" + imageName + "' not found.");
            }
        }

        /// <summary>
        /// Shows the message window and then the quick menu; each tries uiVariantCatalog before its
        /// fallback object.
        /// </summary>
        private void WindowIn()
        {
            SetMessageWindowActive(true);
            // ディスプレイメニューの制御
            SetDisplayMenuActive(true);
        }

        private void WindowOut()
        {
            SetMessageWindowActive(false);
            SetDisplayMenuActive(false);
        }

        /// <summary>
        /// Hides only the message window and leaves the quick menu as it is.
        /// </summary>
        private void TextWindowOut()
        {
            SetMessageWindowActive(false);
        }

        private void SetDisplayMenuActive(bool isActive)
        {
            // ApplyCategory returning true means the catalog handled the request. Only a false
            // result, or no catalog at all, leads to the fallback GameObject.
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
        /// A missing target is reported only when showing; hiding a missing object is silent.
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

        /// <summary>
        /// playSeコマンドの処理
        /// 新しい形式: com,playse,SE名,wait=0;stoptime=1;volume=50
        /// </summary>
        /// <param name="words">コマンドの引数</param>
        private void HandlePlaySeCommand(string[] words)
        {
            // Fields are the SE name, then optional key=value pairs wait, stoptime and volume. The
            // script waits in wait mode until SEManager's callback, which restores the previous
            // mode and advances.
            if (words.Length < 4)
            {
                Debug.LogWarning("[UserScriptManager_Debug] playseコマンドエラー: SE名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            string seName = words[3].Trim();

            // デフォルト値
            float waitToStart = 0f;
            // -1 means no timed stop; a stoptime of 0 or below is also turned into -1.
            float stopTimeAndVolume = -1f; // デフォルトでは時間指定なし
            float volume = 1.0f; // デフォルトは100%

            // 3番目のパラメータが存在し、かつ空でなければ解析
            if (words.Length > 4 && !string.IsNullOrEmpty(words[4].Trim()))
            {
                var keyValueParams = ParseKeyValueSettings(words[4]);

                if (keyValueParams.TryGetValue("wait", out string waitVal))
                {
                    if (float.TryParse(waitVal, out float parsedWait))
                    {
                        // Negative wait values are raised to 0.
                        waitToStart = Mathf.Max(0f, parsedWait);
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] playse: 'wait' の値 '{waitVal}' は有効な数値ではありません。デフォルト値 {waitToStart}% を使用します。");
                    }
                }

                if (keyValueParams.TryGetValue("stoptime", out string stopTimeAndVolumeVal))
                {
                    if (float.TryParse(stopTimeAndVolumeVal, out float parsedStopTimeAndVolume))
                    {
                        stopTimeAndVolume = parsedStopTimeAndVolume > 0f ? parsedStopTimeAndVolume : -1f;
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] playse: 'stoptime' の値 '{stopTimeAndVolumeVal}' は有効な数値ではありません。デフォルト値 (時間指定停止なし) を使用します。");
                    }
                }

                if (keyValueParams.TryGetValue("volume", out string volumeVal))
                {
                    if (float.TryParse(volumeVal, out float parsedVolumePercentage))
                    {
                        // volume is a percentage: volume=50 gives 0.5 and volume=150 gives 1.5,
                        // since only the lower bound is clamped.
                        volume = Mathf.Max(0f, parsedVolumePercentage / 100f); // 100%を1.0fとする
                    }
                    else
                    {
                        Debug.LogWarning($"[UserScriptManager_Debug] playse: 'volume' の値 '{volumeVal}' は有効な数値ではありません。デフォルト値 {volume * 100}% を使用します。");
                    }
                }
            }

            GameUpdateManager.TurnOnWaitMode();

            // SEManager.PlaySEWithProgressCallback に volume を渡す
            SEManager.Instance.PlaySEWithProgressCallback(seName, waitToStart, () =>
            {
                GameUpdateManager.RestorePreviousMode();
                GoToTheNextLine();
            }, volume, stopTimeAndVolume);
        }

        /// <summary>
        /// playbgmコマンドの処理
        /// 新しい形式: com,playbgm,BGM名,volume=100;fade=true;fadeout=true;fadetime=1
        /// </summary>
        /// <param name="words">コマンドの引数</param>
        private void HandlePlayBgmCommand(string[] words)
        {
            // Defaults are fade in on, fade out on, fadetime 1 second, and volume left to
            // BGMManager. Values that fail to parse keep their defaults without a warning here,
            // unlike in playse.
            if (words.Length < 4)
            {
                Debug.LogWarning("playbgmコマンドエラー: BGM名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            string bgmName = words[3].Trim();
            float? volumeOverride = null;
            bool fadeInFlag = true;
            bool fadeOutOrStopFlag = true;
            float fadeTime = 1.0f;
            // The fade-out-only path uses half of fadetime: fadetime=2 fades the old track out
            // over 1 second.
            float fadeOutPhaseTime = fadeTime * 0.5f;

            if (words.Length > 4 && !string.IsNullOrEmpty(words[4].Trim()))
            {
                // キー=値ペアの短縮形式を解析
                var keyValueParams = ParseKeyValueSettings(words[4]);

                if (keyValueParams.TryGetValue("volume", out string volStr) && float.TryParse(volStr, out float parsedVol))
                {
                    // volume is a percentage, clamped to the range 0 to 1 after dividing:
                    // volume=80 gives 0.8 and volume=150 gives 1.
                    volumeOverride = Mathf.Clamp(parsedVol / 100f, 0f, 1f);
                }

                if (keyValueParams.TryGetValue("fade", out string fadeStr) && bool.TryParse(fadeStr, out bool parsedFadeIn))
                {
                    fadeInFlag = parsedFadeIn;
                }
                if (keyValueParams.TryGetValue("fadeout", out string fadeoutStr) && bool.TryParse(fadeoutStr, out bool parsedFadeOutOrStop))
                {
                    fadeOutOrStopFlag = parsedFadeOutOrStop;
                }
                if (keyValueParams.TryGetValue("fadetime", out string fadetimeStr) && float.TryParse(fadetimeStr, out float parsedFadeTime))
                {
                    fadeTime = Mathf.Max(0f, parsedFadeTime);
                    fadeOutPhaseTime = fadeTime * 0.5f;
                }
            }

            if (BGMManager.Instance.IsPlaying())
            {
                // With a track already playing: fade and fadeout both true crossfade over
                // fadetime. fadeout alone fades the old track out, then a coroutine starts the new
                // one without a fade. Otherwise the old track stops at once and the new one
                // starts, fading in if fade is true. With nothing playing, the new track simply
                // starts.
                if (fadeInFlag && fadeOutOrStopFlag)
                {
                    // 新しいBGMをフェードインし、現在のBGMを自動的にフェードアウトさせる（クロスフェード）
                    BGMManager.Instance.CrossfadeToBGM(bgmName, fadeTime);
                    PublishCurrentBGMState();
                }
                else
                {
                    if (fadeOutOrStopFlag && !fadeInFlag)
                    {
                        // コルーチン側で次の行へ進む
                        GameUpdateManager.TurnOnWaitMode();
                        // Returns without advancing; the coroutine advances when it finishes.
                        StartCoroutine(FadeOutThenPlayCoroutine(bgmName, fadeOutPhaseTime, volumeOverride));
                        return;
                    }
                    else
                    {
                        BGMManager.Instance.StopBGM(0f);// 新規BGMをすぐ再生（フェードなし）
                        BGMManager.Instance.PlayBGM(bgmName, fadeInFlag ? fadeTime : 0f, volumeOverride); // 新しいBGMをフェードイン
                        PublishCurrentBGMState();
                    }

                }
            }
            else
            {
                BGMManager.Instance.PlayBGM(bgmName, fadeInFlag ? fadeTime : 0f, volumeOverride); // 新しいBGMをフェードイン
                PublishCurrentBGMState();
            }

            GoToTheNextLine();
        }

        /// <summary>
        /// Waits the fade-out time plus 0.1 seconds before starting the new track, then publishes
        /// the BGM state, leaves wait mode and advances. With fadetime=2 the wait is 1.1 seconds.
        /// </summary>
        private IEnumerator FadeOutThenPlayCoroutine(string bgmName, float fadeOutTime, float? volumeOverride)
        {
            BGMManager.Instance.StopBGM(fadeOutTime); // フェードアウト
            yield return new WaitForSeconds(fadeOutTime + 0.1f); // フェードアウト完了を待つ
            BGMManager.Instance.PlayBGM(bgmName, 0f, volumeOverride); // 新しいBGMをすぐ再生（フェードなし）
            PublishCurrentBGMState();
            GameUpdateManager.RestorePreviousMode();
            GoToTheNextLine();
        }

        private void HandleStopBgmCommand(string[] words)
        {
            // Defaults to a 0.5 second fade, and fade=false stops at once. The fourth field holds
            // the fade and fadetime pairs.
            bool isFade = true;
            float fadeTime = 0.5f; // デフォルトのフェードアウト時間

            if (words.Length > 3 && !string.IsNullOrEmpty(words[3].Trim()))
            {
                var keyValueParams = ParseKeyValueSettings(words[3]);

                if (keyValueParams.TryGetValue("fade", out string fadeStr) && bool.TryParse(fadeStr, out bool parsedFade))
                {
                    isFade = parsedFade;
                }
                if (keyValueParams.TryGetValue("fadetime", out string fadetimeStr) && float.TryParse(fadetimeStr, out float parsedFadeTime))
                {
                    fadeTime = Mathf.Max(0f, parsedFadeTime);
                }
            }

            if (isFade)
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

        private void HandlePauseBgmCommand(string[] words)
        {
            bool isFade = true;
            // -1 is passed to BGMManager unchanged when no time is given; a given time is raised
            // to at least 0.
            float fadeTime = -1f; // デフォルト値

            if (words.Length > 3 && !string.IsNullOrEmpty(words[3].Trim()))
            {
                var keyValueParams = ParseKeyValueSettings(words[3]);

                if (keyValueParams.TryGetValue("fade", out string fadeStr) && bool.TryParse(fadeStr, out bool parsedFade))
                {
                    isFade = parsedFade;
                }
                if (keyValueParams.TryGetValue("time", out string timeStr) && float.TryParse(timeStr, out float parsedTime))
                {
                    fadeTime = Mathf.Max(0f, parsedTime);
                }
            }

            BGMManager.Instance.PauseBGM(isFade, fadeTime);
            PublishCurrentBGMState();
            GoToTheNextLine();
        }

        private void HandleResumeBgmCommand(string[] words)
        {
            // Same parameters and defaults as pausebgm, passed to ResumeBGM.
            bool isFade = true;
            float fadeTime = -1f; // デフォルト値

            if (words.Length > 3 && !string.IsNullOrEmpty(words[3].Trim()))
            {
                var keyValueParams = ParseKeyValueSettings(words[3]);

                if (keyValueParams.TryGetValue("fade", out string fadeStr) && bool.TryParse(fadeStr, out bool parsedFade))
                {
                    isFade = parsedFade;
                }
                if (keyValueParams.TryGetValue("time", out string timeStr) && float.TryParse(timeStr, out float parsedTime))
                {
                    fadeTime = Mathf.Max(0f, parsedTime);
                }
            }

            BGMManager.Instance.ResumeBGM(isFade, fadeTime);
            PublishCurrentBGMState();
            GoToTheNextLine();
        }

        /// <summary>
        /// Fields are the file name, then up to two optional fields in either order: a scroll mode
        /// word and a key=value string with speed and skippable. The script waits in wait mode
        /// until the roll's completion callback.
        /// </summary>
        private void HandleStaffRollCommand(string[] words)
        {
            // com,staffrole,ファイル名,speed=数値;skippable=true/false
            if (words.Length < 4)
            {
                Debug.LogError("staffroleコマンドエラー: テキストファイル名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            string fileName = words[3].Trim();

            string scrollMode = string.Empty;
            string parameters = string.Empty;
            // Only fields 4 and 5 are checked. A field containing = or ; is the parameter string,
            // and the last such field wins. The first other non-empty field is the scroll mode.
            for (int i = 4; i < words.Length && i <= 5; i++)
            {
                string word = words[i]?.Trim();
                if (string.IsNullOrEmpty(word))
                {
                    continue;
                }

                if (word.Contains("=") || word.Contains(";"))
                {
                    parameters = word;
                }
                else if (string.IsNullOrEmpty(scrollMode))
                {
                    scrollMode = word;
                }
            }

            // The extension is dropped, so staff.txt and staff both look for an asset named staff,
            // in any letter case.
            string requestedName = Path.GetFileNameWithoutExtension(fileName);
            bool requestedVerticalCsv = !string.IsNullOrEmpty(scrollMode);
            var matchingFiles = _staffRollFiles
                .Where(file => file != null && file.name.Equals(requestedName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // With a scroll mode, the first matching asset that has CSV entries is preferred;
            // without one, the first that has none. If no asset fits, the first name match is
            // used.
            TextAsset staffRollTextAsset = requestedVerticalCsv
                ? matchingFiles.FirstOrDefault(file => StaffRollController.HasCsvEntries(file.text))
                : matchingFiles.FirstOrDefault(file => !StaffRollController.HasCsvEntries(file.text));
            if (staffRollTextAsset == null)
            {
                staffRollTextAsset = matchingFiles.FirstOrDefault();
            }

            if (staffRollTextAsset == null)
            {
                Debug.LogError($"staffroleエラー: 指定されたテキストファイル '{fileName}' がUserScriptManagerのStaffRollFilesに登録されていません。");
                GoToTheNextLine();
                return;
            }
            string staffRollContent = staffRollTextAsset.text;

            // デフォルト値
            float scrollSpeed = 50.0f;
            bool isSkippable = false;

            // スクロール速度とスキップ可否のパラメータ処理
            if (!string.IsNullOrEmpty(parameters))
            {
                var keyValueParams = ParseKeyValueSettings(parameters);
                if (keyValueParams.TryGetValue("speed", out string speedStr) && float.TryParse(speedStr, out float parsedSpeed))
                {
                    scrollSpeed = parsedSpeed;
                }
                if (keyValueParams.TryGetValue("skippable", out string skipStr) && bool.TryParse(skipStr, out bool parsedSkip))
                {
                    isSkippable = parsedSkip;
                }
            }

            // StaffRollControllerをPrefabからシーンにインスタンス化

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

            GameObject staffRollGO = Instantiate(staffRollPrefab, staffRollParent);
            StaffRollController staffRollController = staffRollGO.GetComponent<StaffRollController>();

            if (staffRollController == null)
            {
                Debug.LogError("staffRollPrefabにStaffRollControllerがアタッチされていません。");
                // The instance is destroyed again, so no roll object without a controller stays
                // under the parent.
                Destroy(staffRollGO);
                GoToTheNextLine();
                return;
            }


            // GameUpdateManagerをスクロール中モードに設定してゲーム進行を停止
            GameUpdateManager.TurnOnWaitMode();

            // The completion callback restores the previous mode and advances; until then the
            // script stays on this line.
            staffRollController.StartRoll(staffRollContent, scrollSpeed, isSkippable, () =>
            {
                GameUpdateManager.RestorePreviousMode(); // ゲーム進行を再開
                GoToTheNextLine(); // スタッフロール完了後、次の行へ
            }, scrollMode);
        }



        /// <summary>
        /// Jumps into another registered file and pushes the current line for return. Optional
        /// pairs after the file name are tagname, linenum, arguments and types.
        /// </summary>
        private void HandleChangeFileCommand(string[] words)
        {
            if (words.Length < 4)
            {
                Debug.LogError("changefileコマンドエラー: ファイル名が指定されていません。");
                GoToTheNextLine();
                return;
            }

            string fileName = words[3].Trim();

            // パラメータのデフォルト値
            string tagName = null;
            int localLineNumber = 0;
            List<string> argumentValues = new List<string>();
            List<string> argumentTypes = new List<string>();

            // オプションパラメータの処理 (words[4]が存在し、かつ空でない場合のみ解析)
            if (words.Length > 4 && !string.IsNullOrEmpty(words[4].Trim()))
            {
                // The fields after the file name are joined back with commas, because arguments
                // and types contain commas that the first split cut. arguments=10,20;types=int,int
                // arrives as arguments=10, 20;types=int and int, and is rebuilt whole here.
                // Trailing commas from empty fields are trimmed.
                var optionalParams = ParseKeyValueSettings(string.Join(",", words.Skip(4)).TrimEnd(','));

                if (optionalParams.TryGetValue("tagname", out string tagVal))
                {
                    tagName = tagVal;
                }

                if (optionalParams.TryGetValue("linenum", out string lineNumValStr))
                {
                    if (int.TryParse(lineNumValStr, out int parsedLineNum))
                    {
                        localLineNumber = parsedLineNum;
                    }
                    else
                    {
                        Debug.LogWarning($"changefile: 'linenum' の値 '{lineNumValStr}' は有効な数値ではありません。0を使用します。");
                    }
                }

                if (optionalParams.TryGetValue("arguments", out string argsVal))
                {
                    // Values and types are split on commas and paired by position in
                    // SetChangeFileArguments.
                    string[] splitArgs = argsVal.Split(',');
                    foreach (var arg in splitArgs)
                    {
                        argumentValues.Add(arg.Trim());
                    }
                }

                if (optionalParams.TryGetValue("types", out string typesVal))
                {
                    string[] splitTypes = typesVal.Split(',');
                    foreach (var type in splitTypes)
                    {
                        argumentTypes.Add(type.Trim().ToLower());
                    }
                }
            }

            try
            {
                // The line of this changefile is pushed and published before the target is
                // resolved.
                _lineNumberStack.Push(CurrentLineNumber);
                PublishCurrentLineNumberStack();
                int newGlobalLineNumber;
                if (!string.IsNullOrEmpty(tagName))
                {
                    // A tag takes priority over linenum when both are given. linenum is the
                    // zero-based line inside the file, 0 by default.
                    newGlobalLineNumber = GetGlobalLineNumber(fileName, tagName, 0);
                }
                else
                {
                    newGlobalLineNumber = GetGlobalLineNumber(fileName, null, localLineNumber);
                }

                // 変数引数があれば設定
                if (argumentValues.Count > 0)
                {
                    // Arguments are set before the jump, so the target file's lines can read them.
                    SetChangeFileArguments(fileName, argumentValues, argumentTypes);
                }

                CurrentLineNumber = newGlobalLineNumber;
                PublishCurrentLineNumber();
                GoToTheNextLine();
            }
            catch (System.ArgumentException e)
            {
                Debug.LogError("changefileエラー: " + e.Message);
                GoToTheNextLine();
            }
        }

        private IEnumerator WaitCoroutine(float waitTime)
        {
            float elapsedTime = 0f;
            while (elapsedTime < waitTime)
            {
                yield return null;
                elapsedTime += Time.deltaTime;
            }
            GoToTheNextLine();
        }

        // ★★★ 追加: プログレスバー関連のメソッド (既存) ★★★
        private void StartProgressBar()
        {
            // Creates a new bar, replacing any current one, sets it to the present progressnum and
            // sets progressbar to true in VariablesManager. A missing prefab or parent only logs
            // an error.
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

            // 既に別のプログレスバーインスタンスがあれば破棄
            if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
            {
                Destroy(_activeProgressBarController.gameObject);
            }

            GameObject progressBarInstance = Instantiate(progressBarPrefab, parentProgress.transform);
            progressBarInstance.name = "ProgressBar_Instance";

            _activeProgressBarController = progressBarInstance.GetComponent<ProgressBarController>();
            if (_activeProgressBarController != null)
            {
                // A progressnum that cannot be converted leaves the bar at 0.
                object _progressnumValue = VariablesManager.GetVariable("progressnum");
                int initialProgressNum = 0;
                if (_progressnumValue != null)
                {
                    try
                    {
                        initialProgressNum = Convert.ToInt32(_progressnumValue);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"UserScriptManager: StartProgressBar - progressnumの初期値の取得/変換に失敗しました。0で初期化します。エラー: {ex.Message}");
                    }
                }

                _activeProgressBarController.SetInitialProgress(initialProgressNum);

                VariablesManager.SetVariable("progressbar", "=", "true", "bool");
            }
            else
            {
                Debug.LogError("UserScriptManager: インスタンス化されたProgressBarにProgressBarControllerが見つかりません。");
            }
        }

        private void HandleUpdateProgressBarCommand(string[] words)
        {

            // The fourth field is added to progressnum as an int; for example, updateprogressbar
            // with 10 raises 40 to 50.
            if (words.Length <= 3 || string.IsNullOrWhiteSpace(words[3]))
            {
                Debug.LogWarning("UserScriptManager: updateprogressbarコマンドのパラメータ (更新値) が不足しています。");
                GoToTheNextLine();
                return;
            }
            string valueToAddStr = words[3].Trim();
            // 1. VariablesManagerの "progressnum" を更新
            VariablesManager.SetVariable("progressnum", "+=", valueToAddStr, "int"); // "+=" で加算、型は "int"

            // 2. 更新された "progressnum" の値を取得
            object updatedValueObj = VariablesManager.GetVariable("progressnum");
            // The value is read back after the add, so the bar shows what VariablesManager now
            // holds.
            if (updatedValueObj == null)
            {
                Debug.LogError("UserScriptManager: updateprogressbar - VariablesManagerから \"progressnum\" の値を取得できませんでした。");
                GoToTheNextLine();
                return;
            }

            int currentPercentage;
            try
            {
                currentPercentage = Convert.ToInt32(updatedValueObj);
            }
            catch (Exception ex)
            {
                Debug.LogError($"UserScriptManager: updateprogressbar - \"progressnum\" の値 '{updatedValueObj}' をintに変換できませんでした。エラー: {ex.Message}");
                GoToTheNextLine();
                return;
            }

            // 3. 値を0～100%の範囲にクランプ (VariablesManagerの値も更新)
            int clampedPercentage = Mathf.Clamp(currentPercentage, GameConstants.Progress.MIN_PROGRESS_VALUE, GameConstants.Progress.MAX_PROGRESS_VALUE);
            // A result outside GameConstants.Progress MIN_PROGRESS_VALUE to MAX_PROGRESS_VALUE is
            // clamped and stored back, so progressnum is within that range after this command.
            if (clampedPercentage != currentPercentage)
            {
                VariablesManager.SetVariable("progressnum", "=", clampedPercentage.ToString(), "int"); // クランプされた値を再度設定
                currentPercentage = clampedPercentage;
            }

            // 4. ProgressBarControllerに新しい値を渡してアニメーション再生
            if (_activeProgressBarController != null)
            {
                // With a bar on screen, the script waits for its animation callback; without one,
                // it advances at once.
                GameUpdateManager.TurnOnWaitMode(); // アニメーション中はウェイトモード
                _activeProgressBarController.UpdateProgress(currentPercentage, () =>
                {
                    GameUpdateManager.RestorePreviousMode(); // ウェイト解除
                    GoToTheNextLine(); // アニメーション完了後、次の行へ
                });
            }
            else
            {
                Debug.LogWarning("UserScriptManager: updateprogressbar - アクティブなプログレスバーがありません。UIは更新されず、即座に次の行へ。");
                GoToTheNextLine(); // アクティブなバーがない場合は即座に次の行へ
            }
        }

        /// <summary>
        /// Removes the bar if there is one, then resets both progress variables and the store's
        /// progress state to hidden and 0, whether or not a bar existed.
        /// </summary>
        private void HandleEndProgressBarCommand()
        {

            if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
            {
                Destroy(_activeProgressBarController.gameObject); // シーンからインスタンスを削除
                _activeProgressBarController = null; // 参照をクリア
            }
            else
            {
                Debug.LogWarning("UserScriptManager: endprogressbar - 破棄するアクティブなプログレスバーが見つかりません。");
            }

            // 値を再設定（VariablesManager経由）
            VariablesManager.SetVariable("progressbar", "=", "false", "bool");
            VariablesManager.SetVariable("progressnum", "=", "0", "int");

            // CurrentSessionStore にも直接反映
            CurrentSessionStore.Instance.SetProgressBarState(false, 0);
        }

        /// <summary>
        /// プログレスバーを内部的に初期化するメソッド (ロード処理から呼び出し用)
        /// </summary>
        private void StartProgressBarInternal(bool _loadedProgressBarActiveState, int _loadedProgressNumValue)
        {
            // Restore path: does nothing, with no message, when the prefab or parent is missing.
            // Any current bar is destroyed, and a new one is created only when the loaded state is
            // active, set to the loaded value.
            if (progressBarPrefab == null || parentProgress == null) return;

            // 既に別のプログレスバーインスタンスがあれば破棄
            if (_activeProgressBarController != null && _activeProgressBarController.gameObject != null)
            {
                Destroy(_activeProgressBarController.gameObject);
            }
            if (_loadedProgressBarActiveState)
            {
                GameObject progressBarInstance = Instantiate(progressBarPrefab, parentProgress.transform);
                progressBarInstance.name = "ProgressBar_Instance";
                _activeProgressBarController = progressBarInstance.GetComponent<ProgressBarController>();
                _activeProgressBarController.SetInitialProgress(_loadedProgressNumValue);
            }
        }


        /// <summary>
        /// ifコマンドの処理を実行する
        /// </summary>
        /// <param name="condition">式</param>
        private void ProcessIf(string condition)
        {
            // An if always opens a level, so textIndentNum rises in every case. currentIndentNum
            // follows only when the script is executing (counters equal) and the condition holds;
            // otherwise lines are skipped up to the next conditional line. Example: at 1/1, a
            // false if gives 2/1 and skipping starts.
            if (currentIndentNum == textIndentNum)
            {
                if (VariablesManager.EvaluateExpression(condition))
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
                    SkipToNextConditionalState();
                }
            }
            else
            {
                textIndentNum++;
                PublishCurrentIndents();
                SkipToNextConditionalState();
            }
        }

        /// <summary>
        /// elseifコマンドの処理を実行する
        /// </summary>
        /// <param name="condition">式</param>
        private void ProcessElseIf(string condition)
        {
            // A branch is considered only when this level's if has not yet taken one. Being
            // exactly one level behind means no branch was taken. Once a branch runs, the counters
            // are equal and later elseif lines skip to the block's ifend.
            if (currentIndentNum + 1 == textIndentNum)
            {
                if (VariablesManager.EvaluateExpression(condition))
                {
                    currentIndentNum++;
                    PublishCurrentIndents();
                    GoToTheNextLine();
                }
                else
                {
                    // Condition false: keep looking for another elseif, an else or the ifend.
                    SkipToNextConditionalState();
                }
            }
            else if (currentIndentNum == textIndentNum)
            {
                SkipToMatchingIfEnd();
            }
            else
            {
                // Not being exactly one level behind means an enclosing block is being skipped, so
                // this line is passed over too.
                SkipToNextConditionalState();
            }
        }

        /// <summary>
        /// elseコマンドの処理を実行する
        /// </summary>
        private void ProcessElse()
        {
            // Same rules as elseif without a condition: the else branch runs only if no branch of
            // this level ran yet.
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
                SkipToNextConditionalState();
            }
        }

        /// <summary>
        /// ifendコマンドの処理を実行する
        /// </summary>
        private void ProcessIfEnd()
        {
            // Equal counters close an executed block: both drop and play continues. Otherwise only
            // textIndentNum drops, ending a skipped level, and skipping goes on while
            // currentIndentNum is still lower. Example: 2/1 becomes 1/1 and execution resumes; 3/1
            // becomes 2/1 and skipping continues.
            if (currentIndentNum == textIndentNum)
            {
                textIndentNum--;
                currentIndentNum--;
                PublishCurrentIndents();
                GoToTheNextLine();
            }
            else
            {
                textIndentNum--;
                PublishCurrentIndents();
                // Still inside a block whose branch is not taken, so skipping goes on.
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
        /// A branch of this block was already taken, so the rest of the block is passed over
        /// whole: moves forward to the ifend that closes it, nested blocks included, and runs it.
        /// </summary>
        private void SkipToMatchingIfEnd()
        {
            // Counts nested if lines, so only the ifend at the starting depth stops the scan.
            // Example: for if, ifend, ifend, depth goes to 1, back to 0, and the third line
            // matches and runs.
            int depth = 0;
            while (true)
            {
                CurrentLineNumber++;
                PublishCurrentLineNumber();
                string sentence = GetCurrentSentence();
                // Every line passed over needs at least three comma fields, since the third is
                // read without a length check. If no closing ifend exists, the index runs past the
                // last line and GetCurrentSentence throws.
                string commandName = sentence.Split(',')[2].ToLower();
                if (commandName == "if")
                {
                    depth++;
                }
                else if (commandName == "ifend" && depth-- == 0)
                {
                    // The found ifend goes through ExecuteStatement, so ProcessIfEnd adjusts the
                    // counters and advances.
                    ExecuteStatement(sentence);
                    return;
                }
            }
        }

        /// <summary>
        /// 次のelseif/else/ifendまで飛ばす処理
        /// </summary>
        private void SkipToNextConditionalState()
        {
            // Moves forward one line at a time, publishing each step, until it reaches a line
            // whose third field is if, elseif, else or ifend, then runs that line through
            // ExecuteStatement. Nested if lines also stop the scan, so ProcessIf can count their
            // level while skipping.
            string commandName = "";
            string sentence = "";
            do
            {
                CurrentLineNumber++;
                PublishCurrentLineNumber();

                sentence = GetCurrentSentence();

                string[] words = sentence.Split(',');

                commandName = words[2].ToLower();

            } while (commandName != "if" && commandName != "elseif" && commandName != "else" && commandName != "ifend");

            ExecuteStatement(sentence);
        }

        private void AddCharaList(string charaName)
        {
            // Duplicates are ignored, and nothing is published in that case.
            if (!charaNameList.Contains(charaName))
            {
                charaNameList.Add(charaName);
                PublishCurrentCharacterLists();
            }
        }
        private void AddDictList(string dictName)
        {
            if (!dictNameList.Contains(dictName))
            {
                dictNameList.Add(dictName);
                PublishCurrentCharacterLists();
            }
        }


        // 登場キャラクター一覧を取得する
        public List<string> GetCharacterList()
        {
            // Returns the live list, not a copy.
            return charaNameList;
        }

        public List<string> GetDictionaryList()
        {
            return dictNameList;
        }


        /// <summary>
        /// 文字列をfloatに変換する
        /// </summary>
        /// <param name="str">変換対象の文字列</param>
        /// <param name="defaultNum">なにかエラーが起こったときの値</param>
        /// <returns></returns>
        private float ConvertToFloat(string str, float defaultNum = 0f)
        {
            // Null, empty or unparseable text gives defaultNum; parsing uses the current culture.
            return float.TryParse(str, out float result) ? result : defaultNum;
        }

        /// <summary>
        /// 文字列をintに変換する
        /// </summary>
        /// <param name="str">変換対象の文字列</param>
        /// <param name="defaultNum">なにかエラーが起こったときの値</param>
        /// <returns></returns>
        private int ConvertToInt(string str, int defaultNum = 0)
        {
            return int.TryParse(str, out int result) ? result : defaultNum;
        }

        // ★★★ 追加: キー=値ペアの文字列を解析するヘルパーメソッド ★★★
        /// <summary>
        /// "wait=0;key2=value2" 形式の文字列をキー=値の辞書に解析します。
        /// </summary>
        /// <param name="settingsString">解析する文字列</param>
        /// <returns>キーの大小を区別しない辞書。キーが見つからない場合は空の辞書を返す</returns>
        private Dictionary<string, string> ParseKeyValueSettings(string settingsString)
        {
            // キー検索を大小区別しないようにする
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null or blank input gives an empty dictionary rather than an error.
            if (string.IsNullOrWhiteSpace(settingsString))
            {
                return dictionary;
            }

            string[] pairs = settingsString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                // Splits at the first = only, so key=a=b gives key key and value a=b; pairs
                // without = are dropped.
                string[] keyValue = pair.Split(new char[] { '=' }, 2); // 最初の'='でのみ分割
                if (keyValue.Length == 2)
                {
                    string key = keyValue[0].Trim();
                    string value = keyValue[1].Trim();
                    if (!string.IsNullOrEmpty(key))
                    {
                        // A later duplicate key overwrites an earlier one regardless of letter
                        // case: Time=1;time=2 gives 2.
                        dictionary[key] = value;
                    }
                }
            }
            return dictionary;
        }


        /// <summary>
        /// nameとsettingsが「変数名=値」になっているのをimageSettingsに変換する
        /// </summary>
        /// <param name="parsedSettings">ImageSettingsインスタンス</param>
        /// <param name="settings">settingsの文字列</param>
        /// <returns></returns>
        private ImageSettings ParseSettings(ImageSettings parsedSettings, string settings)
        {
            // Applies the settings to the ImageSettings passed in and returns it, so fields not
            // named keep their starting values. Keys are matched in lower case, and empty entries
            // between semicolons are skipped.
            foreach (string keyValuePair in settings.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = keyValuePair.Split(new char[] { '=' }, 2); // 最初の'='でのみ分割

                // 有効な形式の確認
                if (keyValue.Length == 2)
                {
                    string varName = keyValue[0].Trim().ToLower();
                    string varValue = keyValue[1].Trim();

                    // スイッチ文を使って各プロパティを設定
                    switch (varName)
                    {
                        case "name":
                            parsedSettings.Name = varValue;
                            break;
                        case "sprite":
                            parsedSettings.SpriteName = varValue;
                            break;
                        case "bg":
                            parsedSettings.BackgroundSpriteName = varValue;
                            break;
                        case "parent":
                            parsedSettings.ParentName = varValue;
                            break;
                        case "x":
                            // Convert.ToInt32 throws on non-numeric text, and the exception leaves
                            // the command's handler before it advances.
                            parsedSettings.X = Convert.ToInt32(varValue);
                            break;
                        case "y":
                            parsedSettings.Y = Convert.ToInt32(varValue);
                            break;
                        case "layer":
                            parsedSettings.Layer = Convert.ToInt32(varValue);
                            break;
                        case "scale":
                            parsedSettings.Scale = Convert.ToInt32(varValue);
                            break;
                        case "color":
                            parsedSettings.ColorCode = varValue;
                            break;
                        case "lockcolor":
                            parsedSettings.LockColor = Convert.ToBoolean(varValue);
                            break;
                        case "visibled":
                            parsedSettings.Visibled = Convert.ToBoolean(varValue);
                            break;
                        case "time":
                            // time is parsed with the invariant culture, so 0.5 means half a
                            // second on any system locale; text that fails to parse throws.
                            parsedSettings.Time = float.Parse(varValue, System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "nextflag":
                            parsedSettings.NextFlag = Convert.ToBoolean(varValue);
                            break;
                        case "sename":
                            parsedSettings.SEName = varValue;
                            break;
                        case "outfit":
                            parsedSettings.Outfit = varValue;
                            break;
                        case "express":
                            parsedSettings.Expression = varValue;
                            break;
                        case "aspect": // アスペクト比制御
                            parsedSettings.PreserveAspect = Convert.ToBoolean(varValue);
                            break;
                        case "angle":
                            // 回転用の引数。パースに失敗した場合は無視する
                            if (float.TryParse(varValue, out float parsedAngle))
                            {
                                // angle and num use TryParse, so bad values are ignored instead of
                                // throwing.
                                parsedSettings.Angle = parsedAngle;
                            }
                            break;
                        case "num":
                            // 点滅回数用の引数。パースに失敗した場合は無視する
                            if (int.TryParse(varValue, out int parsedNum))
                            {
                                parsedSettings.Num = parsedNum;
                            }
                            break;
                        default:
                            // Unknown keys only log a warning and are otherwise ignored.
                            Debug.LogWarning("Unknown variable: " + varName);
                            break;
                    }
                }
            }

            return parsedSettings;
        }

        /// <summary>
        /// changefileコマンドで指定された引数をVariablesManagerに設定します。
        /// 例: com,changefile,init,arguments=10,20;types=int,int
        /// </summary>
        /// <param name="fileName">変更先のシナリオファイル名 (例: "init")</param>
        /// <param name="argumentValues">引数として渡す値のリスト (例: ["10", "20"])</param>
        /// <param name="argumentTypes">引数の型を示すリスト (例: ["int", "int"])</param>
        private void SetChangeFileArguments(string fileName, List<string> argumentValues, List<string> argumentTypes)
        {
            // Each value becomes a variable named after the target file and its position.
            // changefile init with arguments=10,20;types=int,int sets init_0 to 10 and init_1 to
            // 20, both as int. Missing types default to string.
            for (int i = 0; i < argumentValues.Count; i++)
            {
                string varName = $"{fileName}_{i}";
                string type = "string"; // デフォルトの型

                // typesが有効で、対応する型が存在する場合はそれを使用
                if (i < argumentTypes.Count && !string.IsNullOrEmpty(argumentTypes[i]))
                {
                    type = argumentTypes[i];
                }

                string value = argumentValues[i];

                // VariablesManager に設定
                try
                {
                    // A failure on one argument is logged, and the rest are still set.
                    VariablesManager.SetVariable(varName, "=", value, type);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"changefile引数設定エラー: 変数 '{varName}' の設定に失敗しました。エラー: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 選択肢終了処理
        /// </summary>
        public void ChoiceEnd()
        {
            // Clears and publishes the choice flag; it does not remove buttons.
            choiceFlag = false;
            PublishCurrentChoiceFlag();
        }

        /// <summary>
        /// 最新の選択肢の行のget
        /// </summary>        
        public int GetLatestChoiceLine()
        {
            return latestChoiceLine;
        }

        /// <summary>
        /// ファイル名、タグ名、ローカル行番号から、対応するグローバル行番号を特定するヘルパーメソッド。
        /// </summary>
        /// <param name="fileName">ジャンプ先のTextAssetの名前</param>
        /// <param name="tagName">ジャンプ先のタグ名。nullまたは空文字の場合はlocalLineNumberを使用</param>
        /// <param name="localLineNumber">ジャンプ先のファイル内の行番号 (0-indexed)</param>
        /// <returns>グローバル行番号</returns>
        /// <exception cref="ArgumentException">指定された行が存在しない場合にスローされます。</exception>
        private int GetGlobalLineNumber(string fileName, string tagName = null, int localLineNumber = 0)
        {
            // A linear scan of the mapping. With a tag, it returns the first line in the named
            // file that carries that tag; without one, the line with that zero-based local number.
            // File names must match exactly, including letter case.
            foreach (var entry in _lineMapping)
            {
                var (currentMappedFileName, currentMappedLocalLineNumber, currentMappedTagName) = entry.Value;

                if (!string.IsNullOrEmpty(tagName))
                {
                    // タグ名が指定された場合、ファイル名とタグ名の両方で一致を検索
                    if (currentMappedFileName == fileName && currentMappedTagName == tagName)
                    {
                        return entry.Key;
                    }
                }
                else
                {
                    // タグ名が指定されていない場合、ファイル名と localLineNumber で一致を検索
                    if (currentMappedFileName == fileName && currentMappedLocalLineNumber == localLineNumber)
                    {
                        return entry.Key;
                    }
                }
            }
            // No match raises ArgumentException, which changefile and tagjump catch.
            throw new ArgumentException($"ファイル名 '{fileName}', タグ名 '{tagName}', 行番号 '{localLineNumber}' に対応する行が存在しません。");
        }

        private int GetGlobalLineNumberByTagAcrossFiles(string tagName)
        {
            // Searches every file and ignores which file the found line belongs to.
            foreach (var entry in _lineMapping)
            {
                if (entry.Value.TagName != null && entry.Value.TagName == tagName)
                {
                    return entry.Key;
                }
            }
            throw new ArgumentException($"指定されたタグ名 '{tagName}' はどのファイルにも見つかりませんでした。");
        }

        public bool GetReadFlag()
        {
            // Reflects the line reached by the latest GoToTheNextLine, or the start line after
            // Start.
            return readFlag;
        }

        public Stack<int> GetLineNumberStack()
        {
            // Returns the live stack that changefile and return use.
            return _lineNumberStack;
        }
    }
}
