/*
 * Shows one scenario line at a time in a TextMeshPro main text and a name text, reveals its
 * characters over time, and decides each frame whether to move to the next scenario line on a
 * click, Submit, auto mode or skip mode. Start waits until GameManager reports that it is fully
 * loaded, takes its manager references, applies the options, restores the backlog and shows the
 * current line. After that, an outside caller must call the public novelUpdate every frame. A
 * scenario line is a comma-separated string whose field 2 is the speaker and field 3 is the body.
 * DisplayText turns backslash tags into TMP rich text, records the backlog in CurrentSessionStore,
 * and resets the reveal counters through NextLineInitial. Input handlers only set flags, and
 * novelUpdate consumes them.
 */
using System.Collections;
using System.Collections.Generic;
using NovelGame.CurrentSystem;
using TMP_Ruby;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame
{
    /// <summary>
    /// メインテキスト表示と直接的な入力処理を担当するコントローラークラス。
    /// </summary>
    [DisallowMultipleComponent]
    public class MainTextController : MonoBehaviour
    {
        #region Fields

        /// <summary>
        /// May be left unassigned; GameManagerRef fills it from the scene on first access.
        /// </summary>
        [SerializeField]
        private GameManager _gameManager;

        [Header("UIコンポーネントの関連付け")]
        [Tooltip("メインの文章を表示するためのTextMeshProUGUIコンポーネント")]
        [SerializeField]
        private TextMeshProUGUI _mainTextObject;

        [Tooltip("キャラクター名を表示するためのTextMeshProUGUIコンポーネント")]
        [SerializeField]
        private TextMeshProUGUI _nameTextObject;

        [Tooltip("クリックや入力の受付範囲となる透明なUIボタンオブジェクト")]
        [SerializeField]
        private GameObject _NovelButton;

        /// <summary>
        /// Looks up the first GameManager in the scene on demand and caches it. It returns null
        /// while none exists, which the wait loop in Start tolerates.
        /// </summary>
        private GameManager GameManagerRef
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
        /// MainText / MessageWindow が実体化された後、
        /// 所有者から新しい表示ターゲットを受け取って差し替える。
        /// </summary>
        public void ConfigureTextTargets(
            TextMeshProUGUI mainText,
            TextMeshProUGUI nameText)
        {
            // Both targets are required. If either is null, both old targets stay in place.
            if (mainText == null || nameText == null)
            {
                Debug.LogWarning("[MainTextController] Text targets are not assigned.");
                return;
            }

            _mainTextObject = mainText;
            _nameTextObject = nameText;
            // The ruby component is fetched again because it lives on the new main text object. If
            // it is null, display and length counting fall back to plain TMP text.
            tmpRuby = _mainTextObject.GetComponent<TextMeshProRuby>();
        }

        /// <summary>
        /// シナリオテキストの強調表示 (\b タグなど) に使用する色。Inspectorで設定されたデフォルト色を上書きします。
        /// </summary>
        [Space(10)]
        [Header("テキスト表示と演出の設定")]
        [Tooltip("シナリオ中の \\b タグで強調表示する際の色")]
        [SerializeField]
        private Color _emphasisColorForMain = Color.yellow;

        // オート送り時、最後の文字が表示された後にこの時間が経過すると次の行に進みます。
        private float autoWaitPhaseTime = GameConstants.Text.AUTO_WAIT_PHASE_TIME;
        // スキップモード時の次の行に進むまでの待ち時間。
        private float skipWaitPhaseTime = GameConstants.Text.SKIP_WAIT_PHASE_TIME;

        /// <summary>
        /// Counted in revealed logical characters. SetSpeedTime overwrites the Inspector value once
        /// Start applies the options.
        /// </summary>
        [SerializeField]
        [Tooltip("文字送り効果音を鳴らす文字数の間隔。値が小さいほど頻繁に鳴る。(例: 1なら毎文字, 3なら3文字ごと)")]
        private int displayCharSE;

        /// <summary>
        /// Logical characters revealed so far on the current line. It is compared with
        /// _sentenceLength, which CanGoToTheNextLine recomputes from the displayed text.
        /// </summary>
        private int _displayedSentenceLength;
        private int _sentenceLength;
        /// <summary>
        /// Accumulates frame time. One character is revealed each time it reaches _feedTime, the
        /// seconds per character.
        /// </summary>
        private float _time;
        private float _feedTime;
        /// <summary>
        /// Set by the button handler and cleared by novelUpdate when it acts on it, or by
        /// SetInteractionEnabled(false).
        /// </summary>
        private bool clicked = false;

        /// <summary>
        /// The backlog. The same list instance is handed to CurrentSessionStore and returned by
        /// GetLogTextList.
        /// </summary>
        private List<LogText> logTextList = new List<LogText>();
        /// <summary>
        /// Holds "speaker : body" for the most recent non-statement line, including a line
        /// redisplayed after a load.
        /// </summary>
        private string latestLogText = "";
        private bool _SubmitInputPressedThisFrame = false; // Submit入力を受け付けたかどうか

        /// <summary>
        /// Name passed to SEManager for the per-character text sound. DisplayText replaces it on
        /// every line.
        /// </summary>
        private string _currentVoiceSEName = "A_Char_springin";

        private bool _isReadSkipOptionEnabled = true; // 未読スキップを許可するオプションが有効か

        // オート進行に必要な経過時間
        private float currentAutoWaitTime = 0f;
        // スキップに必要な経過時間
        private float currentSkipWaitTime = 0f;

        private bool skipFlag; // スキップが有効かどうか
        private bool readSkipFlag; // 未読文章をスキップするかどうかの旧フラグ。
        /// <summary>
        /// Mirrors the text SE option. The character sound only plays while this is true.
        /// </summary>
        private bool _isTextSEActive;
        /// <summary>
        /// Gates both the click handler and Submit input. SetInteractionEnabled keeps it in sync
        /// with the button's CanvasGroup.
        /// </summary>
        private bool _interactionEnabled = true;

        private bool telepathyFlag; // テレパシーが発動しているかどうか

        // テキスト効果音
        private bool seFlag;

        // TMP_Rubyコンポーネント
        private TextMeshProRuby tmpRuby;

        // NovelButton の CanvasGroup でクリック貫通を防止する。
        private CanvasGroup _novelButtonCanvasGroup;

        // マネージャーへの参照
        [SerializeField]
        private UserScriptManager _userScriptManager;
        /// <summary>
        /// These manager fields are overwritten by EnsureLegacyReferences from the GameManager. If
        /// no GameManager exists, they are set to null.
        /// </summary>
        [SerializeField]
        private GameUpdateManager _gameUpdateManager;
        [SerializeField]
        private VariablesManager _variablesManager;
        [SerializeField]
        private ImageManager _imageManager;
        [SerializeField]
        private DisplayMenuBase _displayMenu;
        #endregion Fields

        #region Unity Methods

        private void Awake()
        {
        }

        private void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so a disabled controller receives no skip
            // toggles.
            GameEvents.OnSkipModeToggled += HandleSkipModeToggled;
        }

        private void OnDisable()
        {
            GameEvents.OnSkipModeToggled -= HandleSkipModeToggled;
        }

        /// <summary>
        /// スキップモードの切り替え時に、待機時間と文字送りSEをリセットする。
        /// </summary>
        private void HandleSkipModeToggled(bool isActive)
        {
            // Sets skipFlag at once, although novelUpdate recomputes it every frame from the menu
            // and read state.
            skipFlag = isActive;
            currentSkipWaitTime = 0f;
            // Clearing seFlag and stopping the sound means a skip toggle never leaves a text sound
            // playing mid-line.
            seFlag = false;
            if (SEManager.Instance != null)
            {
                SEManager.Instance.StopNovelTextSE();
            }

            if (!isActive)
            {
                // Only turning skip off restores normal speed here. While skip is on, novelUpdate
                // sets the time scale.
                Time.timeScale = 1f;
            }
        }

        /// <summary>
        /// ゲーム開始時に起動し、コントローラーを初期化します。
        /// </summary>
        /// <returns>IEnumerator</returns>
        IEnumerator Start()
        {
            // TMP_Rubyを割り当てる
            tmpRuby = _mainTextObject.GetComponent<TextMeshProRuby>();

            // セッションに保持されたメインテキストの状態を取得
            CurrentSessionStore.MainTextStateRequest currentTextState = CurrentSessionStore.Instance.CreateMainTextStateRequest();
            // Telepathy state comes from the session before loading finishes, so it is available
            // as soon as Start runs.
            telepathyFlag = currentTextState.TelepathyFlag;

            // NovelButtonにクリックイベントを追加
            Button button = _NovelButton.GetComponent<Button>();
            if (button != null)
            {
                // The listener is added once here. Clicks only set a flag that novelUpdate reads.
                button.onClick.AddListener(NovelButtonClicked);
            }
            _novelButtonCanvasGroup = GetOrCreateNovelButtonCanvasGroup();
            // Input stays off until the first line has been displayed and one more frame has
            // passed.
            SetInteractionEnabled(false);

            // A leftover timer from before Start would reveal characters early.
            _time = 0f; // Start時にタイマーをリセット

            // 全データの読み込みが完了するまで待つ。
            while (GameManagerRef == null || !GameManagerRef.IsFullyLoaded)
            {
                // Checks once per frame until GameManager exists and reports IsFullyLoaded.
                yield return null;
            }

            // Must run before any use of _userScriptManager, _variablesManager or the other
            // manager fields below.
            EnsureLegacyReferences();

            // GameManager の準備済み DTO から直接反映する。
            CurrentOptionStore.OptionRequest optionRequest = GameManagerRef.CreateCurrentOptionRequest();
            // Applies speed and auto timing before the first line is displayed.
            SetSpeedTime(optionRequest.TextSpeed);
            SetAutoDisplayTime(optionRequest.AutoDisplay);

            // ログリストの初期化/復元
            if (CurrentLineNumber > 0
                && currentTextState.LogTextList.Count > 0)
            {
                logTextList = currentTextState.LogTextList;
            }
            else
            {
                logTextList = new List<LogText>();
            }

            // メインシナリオの現在の文がステートメントなら実行する
            string currentSentence = _userScriptManager.GetCurrentSentence();
            bool isState = _userScriptManager.IsStatement(currentSentence);

            // GameManager から受け取った起動条件を、文表示の直前に MainText へ引き渡す。
            _isTextSEActive = optionRequest.TextSeEnabled;
            _isReadSkipOptionEnabled = optionRequest.ReadSkipEnabled;
            // Uses the same condition as the backlog restore, so a restored line is not appended
            // to the backlog a second time.
            bool isLoadFlagForDisplay = CurrentLineNumber > 0
                                        && currentTextState.LogTextList.Count > 0;
            // Called before ExecuteStatement so a statement line first clears both texts and
            // resets the reveal state.
            DisplayText(currentSentence, isState, isLoadFlagForDisplay);

            if (isState)
            {
                // Statement lines are executed here instead of being shown as text.
                _userScriptManager.ExecuteStatement(currentSentence);
            }
            else
            {
                if (!_gameUpdateManager.IsNovelMode)
                {
                    // For a text line, novel mode is switched on only if it is off.
                    _gameUpdateManager.TurnOnNovelMode();
                }
            }

            yield return null;
            // Input is enabled one frame after the first line is displayed.
            SetInteractionEnabled(true);
        }

        public bool IsSkipFlag()
        {
            return skipFlag;
        }

        /// <summary>
        /// オプションの値から文字送りのスピードを変更します
        /// </summary>
        /// <param name="time">0.01~0.99</param>
        public void SetSpeedTime(float time)
        {
            // The documented range 0.01 to 0.99 keeps _feedTime above zero. For example, 0.5 gives
            // 1/6 × 0.5 ≈ 0.083 seconds per character, 0.01 gives ≈ 0.165, and 0.99 gives ≈
            // 0.0017.
            _feedTime = (1f / 6f) * (1 - time);
            // 文字送りスピードに応じて、SE再生のタイミングを調整 (例: 高速なほど頻繁に鳴らす)
            displayCharSE = Mathf.Min(Mathf.Max(1, Mathf.RoundToInt(0.1f / _feedTime)), 5);
        }

        public void SetAutoDisplayTime(float time)
        {
            // A linear map from the option value to the seconds that auto mode waits after a line
            // is fully shown.
            autoWaitPhaseTime = GameConstants.Text.DEFAULT_AUTO_DISPLAY_INTERCEPT + (GameConstants.Text.DEFAULT_AUTO_DISPLAY_MULTIPLIER * time);
        }

        /// <summary>
        /// 毎フレームのゲームの更新処理
        /// </summary>
        public void novelUpdate()
        {
            // 文字送り効果音 (スキップ中でない場合)
            if (!skipFlag && _isTextSEActive && displayCharSE > 0
                && _displayedSentenceLength % displayCharSE == 0
                && _displayedSentenceLength + displayCharSE < _sentenceLength && seFlag)
            {
                // Plays when the revealed count is a multiple of displayCharSE and more than
                // displayCharSE characters remain. With an interval of 3 and a length of 10, it
                // plays at counts 0, 3 and 6, but not 9. Clearing seFlag allows at most one play
                // per reveal step.
                SEManager.Instance.PlayNovelTextSE(_currentVoiceSEName, 1f); // 文字送りSEの音量は1fに固定 (volumeは効果音設定で調整されるべき)
                seFlag = false;
            }

            // テキスト表示更新
            _time += Time.deltaTime;
            // At most one character is revealed per frame. The subtraction carries any excess time
            // forward, so a long frame catches up over the next frames.
            if (_time >= _feedTime)
            {
                _time -= _feedTime;
                // CanGoToTheNextLine also refreshes _sentenceLength, so the length check here uses
                // the current text.
                if (!CanGoToTheNextLine())
                {
                    seFlag = true;
                    _displayedSentenceLength++;
                    // TMP counts visible characters after ruby expansion, so the logical count is
                    // converted before it is assigned.
                    _mainTextObject.maxVisibleCharacters = GetExpandedVisibleCharacterCount(_displayedSentenceLength);
                }
            }

            // スキップ状態の更新は、オプション画面で最後に選ばれた値（起動時・オプション変更時に受け取る）を使う。
            EnsureLegacyReferences();
            bool readSkipOptionIsValid = _isReadSkipOptionEnabled;
            bool isActiveReadFlg = _userScriptManager.GetReadFlag();
            bool cheatSkip = SkipCheatGate.Enabled;
            bool menuSkip = _displayMenu.IsSkipActive() || cheatSkip;
            // The cheat gate always skips. Menu skip applies to every line when
            // _isReadSkipOptionEnabled is false, and only to lines whose read flag is set when it
            // is true.
            bool skipActive = cheatSkip || ((menuSkip && !readSkipOptionIsValid) || (menuSkip && readSkipOptionIsValid && isActiveReadFlg));

            skipFlag = skipActive;
            // When skipping reaches an unread line under that option, menu skip is switched off.
            // Skipping does not resume by itself on a later read line.
            if (!cheatSkip && menuSkip && readSkipOptionIsValid && !isActiveReadFlg)
            {
                // 未読スキップを無効にしている状態で未読文を読んだ場合はスキップを解除する。
                _displayMenu.TurnOffSkip();
                menuSkip = false;
                skipFlag = false;
            }

            // 次の行に進むための条件をチェック
            bool shouldGoToNextLine = clicked || _SubmitInputPressedThisFrame;
            // Checked again after the reveal step so this frame's newly revealed character counts.
            bool canGoToNextLine = CanGoToTheNextLine();

            // 進行が止まっている理由をデバッグ用に記録
            string stopReason;
            // The checks run in priority order: still revealing first, then the skip wait, then
            // the auto wait, and otherwise waiting for input.
            if (!canGoToNextLine)
            {
                stopReason = string.Format("TextRendering visible={0}/{1}", _displayedSentenceLength, _sentenceLength);
            }
            else if (skipFlag)
            {
                stopReason = string.Format("SkipWait elapsed={0:0.00}/{1:0.00}", currentSkipWaitTime, skipWaitPhaseTime);
            }
            else if (_displayMenu.IsAutoActive())
            {
                stopReason = string.Format("AutoWait elapsed={0:0.00}/{1:0.00}", currentAutoWaitTime, autoWaitPhaseTime);
            }
            else
            {
                stopReason = "WaitingForInput";
            }
            NovelDebugStateLogger.LogStopReason(stopReason);

            // Both comparisons are strict. The timers only grow while the line is fully shown, so
            // waiting starts once the last character appears.
            bool autoReady = _displayMenu.IsAutoActive() && currentAutoWaitTime > autoWaitPhaseTime;
            bool skipReady = skipFlag && currentSkipWaitTime > skipWaitPhaseTime;

            // 次の行への進行処理
            if (shouldGoToNextLine || autoReady || skipReady)
            {
                // Input flags are cleared even when the line is not finished. A first click
                // completes the reveal and a second click advances.
                clicked = false; // フラグをリセット
                _SubmitInputPressedThisFrame = false; // フラグをリセット
                currentAutoWaitTime = 0f; // 待機時間をリセット
                currentSkipWaitTime = 0f; // スキップ用待機時間をリセット

                if (canGoToNextLine) // 表示可能な文字がすべて表示されていれば、次の行へ
                {
                    // The event fires before the script moves, so listeners still see the outgoing
                    // line.
                    GameEvents.Trigger.LineAdvanced();
                    _userScriptManager.GoToTheNextLine();
                }
                else // まだ文字が表示中なら、現在の文をすぐに全表示する
                {
                    // Reveals the whole current line at once without advancing.
                    _displayedSentenceLength = _sentenceLength;
                    _mainTextObject.maxVisibleCharacters = GetExpandedVisibleCharacterCount(_displayedSentenceLength);
                }
            }

            // スキップモード時の時間加速
            if (skipFlag)
            {
                // Time.deltaTime is scaled by Time.timeScale, so during skip both the reveal and
                // the wait timers run faster.
                Time.timeScale = GameConstants.Text.SKIP_TIMESCALE; // 等倍の50倍
            }
            else
            {
                Time.timeScale = 1f;  // 等倍に戻す
            }

            // オート/スキップ中は、全文表示後の待機時間を加算する
            if (canGoToNextLine && (_displayMenu.IsAutoActive() || skipFlag))
            {
                // Both timers grow together whenever either mode is active, but each is only
                // checked against its own mode.
                currentAutoWaitTime += Time.deltaTime;
                currentSkipWaitTime += Time.deltaTime;
            }
        }

        #endregion Unity Methods

        #region Methods

        /// <summary>
        /// 次の行に進むことが出来るかを判定する
        /// 文が表示し終わっていればtrue
        /// </summary>
        public bool CanGoToTheNextLine()
        {
            // Besides answering the question, this call refreshes _sentenceLength, which
            // novelUpdate depends on.
            EnsureLegacyReferences();

            // 現在の文の本文に変数置換を適用する
            string[] sentence = _userScriptManager.GetCurrentSentence().Split(',');
            // The current sentence needs at least four comma-separated fields, or the index into
            // field 3 fails.
            _variablesManager.ReplaceVariablesInExpression(sentence[3]);

            // 文の長さを検出
            if (_mainTextObject.text == null || _mainTextObject.text == "")
            {
                // Statement lines set the text to null, so their length is 0 and they count as
                // finished immediately.
                _sentenceLength = 0;
            }
            else
            {
                // TMP_Ruby がある場合はルビを除いた論理文字数、なければTMP_TextのtextInfoから取る。
                _sentenceLength = tmpRuby != null
                    ? tmpRuby.LogicalCharacterCount
                    : _mainTextObject.textInfo.characterCount;
            }

            // True when the revealed count has reached or passed the length. An empty line is
            // always true.
            return _displayedSentenceLength >= _sentenceLength;
        }

        /// <summary>
        /// Converts a count of logical characters into TMP's visible-character count. Without
        /// TMP_Ruby the two counts are the same.
        /// </summary>
        private int GetExpandedVisibleCharacterCount(int logicalCharacterCount)
        {
            if (tmpRuby == null)
            {
                return logicalCharacterCount;
            }

            return tmpRuby.GetExpandedVisibleCharacterCount(logicalCharacterCount);
        }

        /// <summary>
        /// 次の行のテキスト表示を開始できるようにする
        /// </summary>
        /// <param name="enableTextSE">文字送りSEを有効にする場合はtrue</param>
        public void NextLineInitial(bool enableTextSE = true)
        {
            // Resets the reveal counter, timer and visible count so the new line starts hidden.
            _displayedSentenceLength = 0;
            _time = 0f; // 文字送りタイマーもリセット
            _mainTextObject.maxVisibleCharacters = 0;
            // For statement lines this is false, so the character sound cannot start on them.
            seFlag = enableTextSE; // 文字送りSEを再生するかどうか
            if (!enableTextSE)
            {
                // Marks the line as complete until CanGoToTheNextLine next recomputes the length
                // from the text.
                _sentenceLength = 0; // SEを鳴らさない場合は即座に表示完了扱いになるように
            }
        }

        /// <summary>
        /// 表示用ではない制御タグを取り除く。
        /// </summary>
        public static string RemoveCustomEscapes(string text)
        {
            // Removes the same tags that ParseTextForDisplay converts, leaving plain text. The
            // order matters: \blue, \small and \size go before \b, \se and the final backslash
            // removal, or "\blue" would lose only its "\b" part.
            text = text ?? string.Empty;
            text = text.Replace("\\red", "").Replace("\\endred", "")
                       .Replace("\\green", "").Replace("\\endgreen", "")
                       .Replace("\\blue", "").Replace("\\endblue", "")
                       .Replace("\\small", "").Replace("\\endsmall", "")
                       .Replace("\\medium", "").Replace("\\endmedium", "")
                       .Replace("\\large", "").Replace("\\endlarge", "");
            text = text.Replace("\\n", "");
            // Unlike ParseTextForDisplay, which converts single quotes into double quotes, both
            // kinds of quotes are dropped here.
            text = text.Replace("\"", "").Replace("\'", "");
            // Only six-digit hex colors are matched. Any other form loses only its backslash at
            // the end.
            text = new System.Text.RegularExpressions.Regex(@"\\color{#([0-9A-Fa-f]{6})}").Replace(text, "");
            text = text.Replace("\\endcolor", "");
            text = new System.Text.RegularExpressions.Regex(@"\\size{(\d+)}").Replace(text, "");
            text = text.Replace("\\endsize", "");
            // Legacy ruby markup is first normalized to the TMP_Ruby form so that a single remover
            // handles both forms.
            text = TMProRubyUtil.RemoveRubyTag(TMProRubyUtil.NormalizeLegacyRubyTags(text));
            text = new System.Text.RegularExpressions.Regex(@"\\[sS][eE]\{([^}]+)\}").Replace(text, "");
            text = text.Replace("\\b", "").Replace("\\endb", "");
            text = text.Replace("\\i", "").Replace("\\endi", "");
            // Any backslash not handled above is deleted.
            text = text.Replace("\\", "");
            return text;
        }        /// <summary>
        /// styled_segmentsから表示用のテキストを作成する時のテキスト整形処理
        /// </summary>
        /// <param name="text"></param>
        /// <param name="seFlag"></param>
        /// <returns></returns>
        public static string ParseTextForDisplay(string text, Color? emphasisColor, bool seFlag = false)
        {
            text = text ?? string.Empty;

            // \red タグをTextMeshProの<color=red>タグに置き換え
            text = text.Replace("\\red", "<color=red>")
                       .Replace("\\endred", "</color>");

            // \green タグをTextMeshProの<color=green>タグに置き換え
            text = text.Replace("\\green", "<color=green>")
                       .Replace("\\endgreen", "</color>");

            // \blue タグをTextMeshProの<color=blue>タグに置き換え
            text = text.Replace("\\blue", "<color=blue>")
                       .Replace("\\endblue", "</color>");

            // \small タグをTextMeshProの<size=30>タグに置き換え
            text = text.Replace("\\small", "<size=30>")
                       .Replace("\\endsmall", "</size>");

            // \medium タグをTextMeshProの<size=54>タグに置き換え
            text = text.Replace("\\medium", "<size=54>")
                       .Replace("\\endmedium", "</size>");

            // \large タグをTextMeshProの<size=90>タグに置き換え
            text = text.Replace("\\large", "<size=90>")
                       .Replace("\\endlarge", "</size>");

            // 改行タグの置き換え
            text = text.Replace("\\n", "\n");

            // シングルクォートをダブルクォートに置き換え（表示崩れ防止）
            text = text.Replace("\'", "\"");

            // \color{#RRGGBB} タグを<color=#RRGGBB>タグに置き換え
            text = new System.Text.RegularExpressions.Regex(@"\\color{#([0-9A-Fa-f]{6})}")
            .Replace(text, "<color=#$1>");
            // The shared </color> closing tag lets any \color opener be closed with \endcolor.
            text = text.Replace("\\endcolor", "</color>");

            // 強調色が指定されていれば \b タグを強調色に置き換え
            if (emphasisColor.HasValue)
            {
                // Produces RRGGBB without alpha or "#", so the "#" is added in the tag.
                string colorHex = ColorUtility.ToHtmlStringRGB(emphasisColor.Value);
                text = text.Replace("\\b", $"<color=#{colorHex}>");
                text = text.Replace("\\endb", "</color>");
            }

            // \b タグを<b>タグに置き換え（太字）
            text = text.Replace("\\b", "<b>");
            text = text.Replace("\\endb", "</b>");

            // \i タグを<i>タグに置き換え（斜体）
            text = text.Replace("\\i", "<i>");
            text = text.Replace("\\endi", "</i>");

            // \size{数値} タグを<size=数値>に置き換え
            text = new System.Text.RegularExpressions.Regex(@"\\size{(\d+)}")
            .Replace(text, "<size=$1>");
            text = text.Replace("\\endsize", "</size>");

            // 従来の <ruby=...> / </ruby> を TMP_Ruby の [ruby;...] / [eruby] へ正規化
            text = TMProRubyUtil.NormalizeLegacyRubyTags(text);

            // SEコマンドの処理（表示からは除去し、再生はするが止めない）
            text = new System.Text.RegularExpressions.Regex(@"\\[sS][eE]\{([^}]+)\}")
                                .Replace(text, m =>
                                {
                                    // The captured name runs up to the first "}". The command is
                                    // removed from the text whether or not seFlag fires the event.
                                    string seName = m.Groups[1].Value;
                                    if (seFlag)
                                    {
                                        GameEvents.Trigger.SERequested(seName);
                                    }
                                    return ""; // 表示テキストからはSEコマンド自体を削除
                                });

            // 残りの \ を除去
            text = text.Replace("\\", "");
            // Backslashes are removed before the punctuation guard so they are not counted as
            // visible content.
            return PreventLeadingJapanesePunctuation(text);
        }

        public static TMProRubyUtil.RubyTextMetrics GetTextDisplayMetrics(
            string text,
            Color? emphasisColor = null,
            bool shouldPlaySE = false)
        {
            // The text is parsed with the given SE setting, so passing shouldPlaySE as true also
            // fires \se events.
            return TMProRubyUtil.GetTextMetrics(ParseTextForDisplay(text, emphasisColor, shouldPlaySE));
        }

        /// <summary>
        /// 整形済みの本文を TMP_Ruby の展開後の文字列へ変換する。
        /// </summary>
        public static string ExpandTextForDisplay(
            string text,
            Color? emphasisColor = null,
            bool shouldPlaySE = false)
        {
            // Only the expanded string is kept from the metrics.
            return GetTextDisplayMetrics(text, emphasisColor, shouldPlaySE).ExpandedText;
        }

        /// <summary>
        /// 話者名を表示用に整形する。読み仮名付きの名前は読み仮名を小さく添える。
        /// </summary>
        public static string FormatSpeakerNameForDisplay(string speakerName)
        {
            string targetSpeakerName;
            string spokenName;

            // Any name starting with the anonymous prefix is shown as "？？？", whatever follows it.
            if (TryGetAnonymousVoiceSpeakerName(speakerName, out targetSpeakerName))
            {
                return "？？？";
            }

            // Names without a valid trailing reading, null included, are returned unchanged, with
            // null turned into empty.
            if (!TryParseSpeakerRuby(speakerName, out targetSpeakerName, out spokenName))
            {
                return speakerName ?? string.Empty;
            }

            // For example, "名前(なまえ)" becomes "名前<size=50%>(なまえ)</size>". The reading is shown at
            // half size in half-width brackets.
            return targetSpeakerName + "<size=50%>(" + spokenName + ")</size>";
        }

        /// <summary>
        /// 会話履歴へ保存する表示名を解決する。
        /// 名前管理に登録された話者はその表示名で保存する。
        /// 読み仮名を含む表記は名前部分だけを使い、未登録の話者は最後の空白以降の名前を使う。
        /// </summary>
        public static string GetSpeakerNameForBacklog(string speakerName)
        {
            string targetSpeakerName;
            string spokenName;
            string voiceSpeakerName;
            if (TryGetAnonymousVoiceSpeakerName(speakerName, out voiceSpeakerName))
            {
                return "？？？";
            }

            // The out arguments follow TryParseSpeakerRuby's order, so spokenName receives the
            // name part without the reading. Without a reading, the whole trimmed name is used.
            targetSpeakerName = TryParseSpeakerRuby(speakerName, out spokenName, out voiceSpeakerName)
                ? spokenName
                : (speakerName ?? string.Empty).Trim();

            // With no CharacterInfo instance, the registry lookup is skipped and the space rule
            // below applies.
            CharacterInfo character = CharacterInfo.Instance;
            if (character != null)
            {
                List<CharacterInfo.CharacterData> allCharacters = character.GetAllCharacters();
                for (int i = 0; i < allCharacters.Count; i++)
                {
                    CharacterInfo.CharacterData candidate = allCharacters[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    // Uses an ordinal comparison against either the full name or the display name.
                    // The first match in list order wins.
                    if (string.Equals(candidate.FullName, targetSpeakerName, System.StringComparison.Ordinal)
                        || string.Equals(candidate.DisplayName, targetSpeakerName, System.StringComparison.Ordinal))
                    {
                        return candidate.DisplayName;
                    }
                }
            }

            int separator = Mathf.Max(targetSpeakerName.LastIndexOf(' '), targetSpeakerName.LastIndexOf('\u3000'));
            if (separator >= 0 && separator + 1 < targetSpeakerName.Length)
            {
                return targetSpeakerName.Substring(separator + 1);
            }

            return targetSpeakerName;
        }

        /// <summary>
        /// 話者名から、音声SEを解決するための名前を取り出す。
        /// </summary>
        private static string GetSpeakerNameForVoiceSE(string speakerName)
        {
            string spokenName;
            string voiceSpeakerName;
            string ruby;
            // Blank names give empty, so the voice lookup receives an empty key.
            if (string.IsNullOrWhiteSpace(speakerName))
            {
                return string.Empty;
            }

            if (!TryGetAnonymousVoiceSpeakerName(speakerName, out voiceSpeakerName))
            {
                // For normal speakers, the voice key is the same name the backlog uses.
                return GetSpeakerNameForBacklog(speakerName);
            }

            // For anonymous speakers, the name after the prefix is used without its reading.
            // "？？？_名前(なまえ)" gives "名前".
            return TryParseSpeakerRuby(voiceSpeakerName, out spokenName, out ruby)
                ? spokenName
                : voiceSpeakerName;
        }

        /// <summary>
        /// 「？？？_」で始まる匿名話者の名前から、音声キーとなる話者名を取り出す。
        /// </summary>
        private static bool TryGetAnonymousVoiceSpeakerName(string speakerName, out string voiceSpeakerName)
        {
            // The prefix is three full-width question marks followed by an ASCII underscore.
            const string anonymousVoicePrefix = "？？？_";
            string normalizedName = (speakerName ?? string.Empty).Trim();
            if (!normalizedName.StartsWith(anonymousVoicePrefix, System.StringComparison.Ordinal))
            {
                voiceSpeakerName = string.Empty;
                return false;
            }

            voiceSpeakerName = normalizedName.Substring(anonymousVoicePrefix.Length).Trim();
            // The prefix alone leaves an empty name and returns false, so such a speaker is
            // treated as an ordinary name.
            return voiceSpeakerName.Length > 0;
        }

        /// <summary>
        /// 日本語名に続く半角または全角括弧の中身を読み仮名として分離する。
        /// </summary>
        private static bool TryParseSpeakerRuby(string speakerName, out string fullName, out string ruby)
        {
            string normalizedName = (speakerName ?? string.Empty).Trim();
            // The last opening bracket of either width is used, so only a reading at the end of
            // the name is found.
            int halfOpen = normalizedName.LastIndexOf('(');
            int fullWidthOpen = normalizedName.LastIndexOf('（');
            int open = Mathf.Max(halfOpen, fullWidthOpen);
            // This rejects a bracket at index 0 and cases with no room for a reading. "名()" has
            // length 3 and an opening bracket at 1, so 3 ≤ 3 rejects it.
            if (open <= 0 || normalizedName.Length <= open + 2)
            {
                fullName = normalizedName;
                ruby = string.Empty;
                return false;
            }

            // The closing bracket must match the width of the opening one. "名(な）" therefore fails.
            char expectedClose = normalizedName[open] == '(' ? ')' : '）';
            if (normalizedName[normalizedName.Length - 1] != expectedClose)
            {
                fullName = normalizedName;
                ruby = string.Empty;
                return false;
            }

            fullName = normalizedName.Substring(0, open).Trim();
            ruby = normalizedName.Substring(open + 1, normalizedName.Length - open - 2).Trim();
            // Both parts must be non-empty after trimming. "名(な)" gives the name "名" and the
            // reading "な".
            return fullName.Length > 0 && ruby.Length > 0;
        }

        /// <summary>
        /// 句読点の前に単語結合子を挟み、句読点が行頭に来ないようにする。
        /// </summary>
        public static string PreventLeadingJapanesePunctuation(string text)
        {
            // Inserts U+2060 (word joiner) before 、 or 。 when visible content comes earlier on the
            // same line. "あ。" gains a joiner, while a leading "。" does not.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            // The builder is only created at the first insertion. Input that needs no change is
            // returned as the same string instance.
            System.Text.StringBuilder builder = null;
            bool sawVisibleContent = false;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '\n' || ch == '\r')
                {
                    if (builder != null)
                    {
                        builder.Append(ch);
                    }
                    // A line break resets the check, so punctuation right after a break gets no
                    // joiner.
                    sawVisibleContent = false;
                    continue;
                }

                if (IsJapaneseSentencePunctuation(ch) && sawVisibleContent)
                {
                    // An existing joiner is not doubled, so running the method twice gives the
                    // same result.
                    if (i == 0 || text[i - 1] != '\u2060')
                    {
                        if (builder == null)
                        {
                            builder = new System.Text.StringBuilder(text.Length + 8);
                            builder.Append(text, 0, i);
                        }
                        builder.Append('\u2060');
                    }
                }

                if (builder != null)
                {
                    builder.Append(ch);
                }

                // Whitespace and joiners do not count as content. A rich-text tag such as "<b>"
                // does count.
                if (!char.IsWhiteSpace(ch) && ch != '\u2060')
                {
                    sawVisibleContent = true;
                }
            }

            return builder == null ? text : builder.ToString();
        }

        private static bool IsJapaneseSentencePunctuation(char value)
        {
            return value == '、' || value == '。';
        }

        /// <summary>
        /// Opens with a 1em right margin and switches to 0em just for each 、 or 。, then back. "あ、"
        /// becomes "&lt;margin-right=1em&gt;あ&lt;margin-right=0em&gt;、&lt;margin-right=1em&gt;".
        /// </summary>
        private static string ApplyMessageWindowWrapping(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            const string paddingClose = "<margin-right=1em>";
            System.Text.StringBuilder builder = new System.Text.StringBuilder(text.Length + paddingClose.Length);
            builder.Append(paddingClose);

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (IsJapaneseSentencePunctuation(ch))
                {
                    builder.Append("<margin-right=0em>");
                    builder.Append(ch);
                    builder.Append(paddingClose);
                }
                else
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        public void DisplayText(string sentence, bool isStatement, bool loadFlag = false)
        {
            // The line needs at least four comma-separated fields. Any text after a fourth comma
            // is not part of field 3 and is not shown.
            string[] sentences = sentence.Split(',');
            // sentences[0] はコマンド名 (例: 'text')
            // sentences[1] はキャラクターキー
            string speakerName = sentences[2]; // 表示用のスピーカー名 (フルネームの可能性あり)
            EnsureLegacyReferences();
            string scenarioText = _variablesManager.ReplaceVariablesInExpression(sentences[3]);
            // SE events are on here, so \se tags fire whenever a line is displayed, including the
            // redisplay after a load.
            string displayText = ParseTextForDisplay(
                scenarioText,
                _emphasisColorForMain,
                true);
            NovelDebugStateLogger.LogText(CurrentLineNumber, speakerName, scenarioText, isStatement);

            // ステートメント行では表示をクリアする
            if (isStatement)
            {
                // Statement lines show nothing and reset the voice to the default.
                _currentVoiceSEName = GetDefaultTalkSE();
                _mainTextObject.text = null;
                _nameTextObject.text = null;
            }
            else
            {
                string backlogSpeakerName = GetSpeakerNameForBacklog(speakerName);
                string voiceSpeakerName = GetSpeakerNameForVoiceSE(speakerName);
                // Without CharacterInfo, the default talk sound is used instead of a per-speaker
                // one.
                _currentVoiceSEName = CharacterInfo.Instance != null
                    ? CharacterInfo.Instance.GetVoiceSEForSpeaker(voiceSpeakerName)
                    : GetDefaultTalkSE();

                if (tmpRuby != null)
                {
                    // When TMP_Ruby is present, text goes through its Text property so ruby can be
                    // expanded. Writing the TMP text directly would bypass that.
                    tmpRuby.Text = ApplyMessageWindowWrapping(displayText);
                }
                else
                {
                    _mainTextObject.text = ApplyMessageWindowWrapping(displayText);
                }
                _nameTextObject.text = FormatSpeakerNameForDisplay(speakerName);
                // Listeners receive the parsed body without the margin tags, while the backlog
                // below stores the raw body with its tags.
                GameEvents.Trigger.TextDisplayed(backlogSpeakerName, displayText);
                _imageManager.UpdateCharacterColorState(speakerName);

                if (!loadFlag) // ロード直後ではない通常の表示の場合のみログに記録
                {
                    int currentLineNum = CurrentLineNumber;
                    // The line number comes from the session store at the moment of display.
                    logTextList.Add(new LogText(currentLineNum, backlogSpeakerName, scenarioText));
                    PublishCurrentLogTextList();
                }
                latestLogText = backlogSpeakerName + " : " + scenarioText;
            }

            // Reveal starts from zero on every call. Statement lines start complete and silent.
            NextLineInitial(!isStatement); // ステートメント行では文字送りSEを鳴らさない
        }

        private static string GetDefaultTalkSE()
        {
            string configuredDefault = CurrentSessionStore.Instance.DefaultTalkSE;
            // A blank configured value falls back to the built-in sound name.
            return string.IsNullOrWhiteSpace(configuredDefault)
                ? "A_Char_springin"
                : configuredDefault;
        }

        #endregion Methods

        #region Data Accessors and Persistence

        // 現在のバックログリストを取得
        public List<LogText> GetLogTextList() { return logTextList; }

        // 最新のログテキストを取得
        public string GetLatestLogText() { return latestLogText; }

        // テレパシー中かどうかを取得
        public bool SaveTelepathyFlag() { return telepathyFlag; }

        /// <summary>
        /// Each change is pushed to the session at once, together with the current backlog.
        /// </summary>
        public void TurnOnTelepathy()
        {
            telepathyFlag = true;
            PublishCurrentTelepathyFlag();
        }

        public void TurnOffTelepathy()
        {
            telepathyFlag = false;
            PublishCurrentTelepathyFlag();
        }

        public void SetTextSEActive(bool isActive)
        {
            _isTextSEActive = isActive;
        }

        /// <summary>
        /// オプションパネルが保持した型付き値を反映する。
        /// </summary>
        public void LoadOptions(CurrentOptionStore.OptionRequest optionRequest)
        {
            // A null request changes nothing.
            if (optionRequest == null)
            {
                return;
            }

            SetSpeedTime(optionRequest.TextSpeed);
            SetAutoDisplayTime(optionRequest.AutoDisplay);
            SetTextSEActive(optionRequest.TextSeEnabled);
            // Affects the skip decision in novelUpdate from the next frame on.
            _isReadSkipOptionEnabled = optionRequest.ReadSkipEnabled;
        }

        // 現在のバックログをセッションへ反映する
        private void PublishCurrentLogTextList()
        {
            // Both publish methods send the same full state, and the session receives the live
            // list instance.
            CurrentSessionStore.Instance.ApplyMainTextState(new CurrentSessionStore.MainTextState
            {
                LogTextList = logTextList,
                TelepathyFlag = telepathyFlag
            });
        }

        // 現在のテレパシー状態をセッションへ反映する
        private void PublishCurrentTelepathyFlag()
        {
            CurrentSessionStore.Instance.ApplyMainTextState(new CurrentSessionStore.MainTextState
            {
                LogTextList = logTextList,
                TelepathyFlag = telepathyFlag
            });
        }

        /// <summary>
        /// ロード処理の一部 (MainText固有部分)
        /// </summary>
        /// <param name="loadlog">ロードしたログのリスト</param>
        /// <param name="loadtelepathy">ロードしたテレパシー状態</param>
        public void LoadData(List<LogText> loadlog, bool loadtelepathy)
        {
            // The loaded list is adopted as it is, and later lines are appended to it.
            telepathyFlag = loadtelepathy;
            logTextList = loadlog;

            // セッションの値を更新
            PublishCurrentTelepathyFlag();
            PublishCurrentLogTextList();

            // 現在の行を再表示するための処理
            EnsureLegacyReferences();
            string currentSentence = _userScriptManager.GetCurrentSentence();
            bool isState = _userScriptManager.IsStatement(currentSentence);

            // Counters are reset so the restored line reveals from the start.
            _displayedSentenceLength = 0;
            _time = 0f;
            _mainTextObject.maxVisibleCharacters = 0;

            // isLoadFlag = true を渡す
            DisplayText(currentSentence, isState, true);
        }

        /// <summary>
        /// 保存されたメインテキスト状態から復元する。
        /// </summary>
        public void LoadData(CurrentSessionStore.MainTextStateRequest request)
        {
            if (request == null)
            {
                return;
            }

            // Delegates to the overload above. A null request changes nothing.
            LoadData(request.LogTextList, request.TelepathyFlag);
        }

        private int CurrentLineNumber
        {
            get
            {
                // Needs CurrentSessionStore.Instance to exist whenever it is read.
                return CurrentSessionStore.Instance.LineNumber;
            }
        }

        /// <summary>
        /// Replaces all five manager references from the GameManager on each call. If no
        /// GameManager is found, all five are set to null.
        /// </summary>
        private void EnsureLegacyReferences()
        {
            GameManager gameManager = GameManagerRef;
            if (gameManager == null)
            {
                _userScriptManager = null;
                _gameUpdateManager = null;
                _variablesManager = null;
                _imageManager = null;
                _displayMenu = null;
                return;
            }

            _userScriptManager = gameManager.userScriptManager;
            _gameUpdateManager = gameManager.gameUpdateManager;
            _variablesManager = gameManager.variablesManager;
            _imageManager = gameManager.imageManager;
            _displayMenu = gameManager.displayMenu;
        }

        #endregion Data Accessors and Persistence

        #region Input Handling

        /// <summary>
        /// NovelButtonのクリックを受け付ける。
        /// </summary>
        private void NovelButtonClicked()
        {
            // Clicks made while interaction is off are dropped, not queued.
            if (!_interactionEnabled)
            {
                return;
            }

            clicked = true;
        }

        /// <summary>
        /// Submit入力を受け付ける。NovelButtonが活性であることが前提である。
        /// </summary>
        private void OnSubmitInputPerformed()
        {
            if (!_interactionEnabled)
            {
                return;
            }

            // NovelButtonが非活性のときはSubmitを受け付けない。
            if (_NovelButton == null || !_NovelButton.activeInHierarchy)
            {
                return;
            }

            _SubmitInputPressedThisFrame = true;
            // The effect event is raised only for Submit, not for mouse clicks.
            GameEvents.Trigger.TextEffectTriggered("Submit");
        }

        /// <summary>
        /// Returns false, so navigation input is never consumed here.
        /// </summary>
        public bool HandleNavigationInputFromInputManager(Vector2 navigationInput)
        {
            return false;
        }

        /// <summary>
        /// Returns true only when the Submit was accepted. Otherwise the input manager can pass it
        /// on.
        /// </summary>
        public bool HandleSubmitInputFromInputManager()
        {
            if (!_interactionEnabled || _NovelButton == null || !_NovelButton.activeInHierarchy)
            {
                return false;
            }

            OnSubmitInputPerformed();
            return true;
        }

        public bool HandleCancelInputFromInputManager()
        {
            // Cancel is never consumed here.
            return false;
        }

        private CanvasGroup GetOrCreateNovelButtonCanvasGroup()
        {
            if (_NovelButton == null)
            {
                return null;
            }

            CanvasGroup canvasGroup = _NovelButton.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                // A CanvasGroup is added at runtime if the button lacks one, so
                // SetInteractionEnabled can always toggle raycasts.
                canvasGroup = _NovelButton.AddComponent<CanvasGroup>();
            }

            return canvasGroup;
        }

        public void SetInteractionEnabled(bool enabled)
        {
            // Disabling both ignores input and stops the button from blocking or receiving
            // raycasts.
            _interactionEnabled = enabled;

            if (_novelButtonCanvasGroup == null)
            {
                _novelButtonCanvasGroup = GetOrCreateNovelButtonCanvasGroup();
            }

            if (_novelButtonCanvasGroup != null)
            {
                _novelButtonCanvasGroup.interactable = enabled;
                _novelButtonCanvasGroup.blocksRaycasts = enabled;
            }

            if (!enabled)
            {
                // Pending input is discarded, so a click made before disabling cannot advance the
                // line later.
                clicked = false;
                _SubmitInputPressedThisFrame = false;
            }
        }
        #endregion Input Handling
    }
}
