/*
 * Shows an overlay text described by a semicolon-separated parameter string: ParseFromString fills
 * a TextDisplayData, DisplayText places and styles a prefab instance and starts an entry effect,
 * and HandleExitAfterDelay later removes the text and advances the UserScriptManager unless
 * NextFlag already did so. The typewriter effect turns on the GameUpdateManager's wait mode and
 * the non-instant exit path restores the previous mode, so these coroutines together decide when
 * the script resumes. Manager references are refreshed from the scene's GameManager before each of
 * these stages.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using TMP_Ruby;
using NovelGame;

namespace NovelGame
{
    // テキストの表示に必要なデータを持つクラス
    public class TextDisplayData
    {
        public string DisplayMethod { get; set; } // 表示方法。
        public string ExitMethod { get; set; } // 退場方法。
        public Vector2 Position { get; set; } // 表示位置。
        public Color Color { get; set; } // 色
        public float Time { get; set; } // 表示時間。
        public float FontSize { get; set; } // フォントのサイズ。
        public string Text { get; set; } // テキスト。
        public bool NextFlag { get; set; } // テキスト表示と、次の処理を同時に行うか。

        // デフォルト値を設定するコンストラクタ。
        public TextDisplayData()
        {
            // These defaults apply to every key the parameter string omits or fails to parse:
            // instant entry and exit, origin position, white, and the configured display time and
            // font size.
            DisplayMethod = "instant";
            ExitMethod = "instant";
            Position = Vector2.zero;
            Color = Color.white;
            Time = GameConstants.EffectText.DEFAULT_DISPLAY_TIME;
            FontSize = GameConstants.EffectText.DEFAULT_FONT_SIZE;
            Text = "";
            NextFlag = false;
        }

        /// <summary>
        /// Splits on ';' and then on '=', skipping any piece without exactly two parts, so a value
        /// containing '=' is dropped and a text containing ';' is cut short. Keys are
        /// case-sensitive and a later key overwrites an earlier one; for example "in=fade; x=120;
        /// text=Hi" gives fade, position (120, 0) and text Hi, with everything else at its default.
        /// The string must not be null.
        /// </summary>
        public static TextDisplayData ParseFromString(string parameters)
        {
            TextDisplayData data = new TextDisplayData();
            string[] keyValues = parameters.Split(';');

            foreach (string keyValue in keyValues)
            {
                string[] parts = keyValue.Split('=');
                if (parts.Length != 2) continue;

                string key = parts[0].Trim();
                string value = parts[1].Trim();

                switch (key)
                {
                    case "in":
                        data.DisplayMethod = value;
                        break;
                    case "out":
                        data.ExitMethod = value;
                        break;
                    case "x":
                        if (float.TryParse(value, out float x))
                        {
                            // x and y are parsed separately and each keeps the other's current
                            // component, so either may be omitted or given in any order.
                            data.Position = new Vector2(x, data.Position.y);
                        }

                        break;
                    case "y":
                        if (float.TryParse(value, out float y))
                        {
                            data.Position = new Vector2(data.Position.x, y);
                        }

                        break;
                    case "time":
                        if (float.TryParse(value, out float time))
                        {
                            data.Time = time;
                        }

                        break;
                    case "color":
                        Color color;
                        if (ColorUtility.TryParseHtmlString(value, out color))
                        {
                            data.Color = color;
                        }
                        break;
                    case "fontsize":
                        if (float.TryParse(value, out float fontsize))
                        {
                            data.FontSize = fontsize;
                        }

                        break;
                    case "text":
                        // テキストはそのまま格納する。
                        data.Text = value;
                        break;
                    case "nextflag":
                        if (bool.TryParse(value, out bool nextFlag))
                        {
                            data.NextFlag = nextFlag;
                        }

                        break;
                    default:
                        Debug.LogWarning("不明なキー: " + key);
                        break;
                }
            }

            return data;
        }
    }

    [DisallowMultipleComponent]
    public class TextDisplayManager : MonoBehaviour
    {
        [Header("必須コンポーネント")]
        [Tooltip("テキストUIの元となるTextMeshProUGUIを持つプレハブ")]
        [SerializeField]
        private GameObject textPrefab;

        [Tooltip("生成したテキストオブジェクトを格納する親Transform（Hierarchy整理用）")]
        [SerializeField]
        private Transform textParent;

        [Header("Typewriter SE Test")]
        [Tooltip("テスト用に、タイプライター効果で鳴らすAudioClipを直接設定します。")]
        [SerializeField]
        private AudioClip _testTypewriterClip;

        [Header("Legacy References")]
        [SerializeField] private UserScriptManager _userScriptManager;
        [SerializeField] private GameUpdateManager _gameUpdateManager;

        /// <summary>
        /// Searches the scene for a GameManager on every call and, when one exists, overwrites both
        /// serialized references with its managers; when none is found the Inspector values remain
        /// in use.
        /// </summary>
        private void EnsureLegacyReferences()
        {
            var gameManager = FindFirstObjectByType<GameManager>();
            if (gameManager == null) return;

            _userScriptManager = gameManager.userScriptManager;
            _gameUpdateManager = gameManager.gameUpdateManager;
        }

        public void DisplayText(string parameters)
        {
            EnsureLegacyReferences();
            // TextDisplayDataクラスのインスタンスを生成し、パラメータを解析して代入する。
            TextDisplayData data = TextDisplayData.ParseFromString(parameters);

            // インスタンスを生成する。
            GameObject textObject = Instantiate(textPrefab, textParent);

            // テキストの位置を設定する。
            RectTransform rectTransform = textObject.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = data.Position;
            }
            else
            {
                Debug.LogWarning("RectTransform が見つかりません。位置の設定に失敗しました。");
            }

            // TextMeshProUGUIの取得
            TMP_Text tmpText = textObject.GetComponent<TMP_Text>();

            // ルビ対応のTextコンポーネント（TextMeshProRuby）の参照を取得する
            TextMeshProRuby rubyComponent = textObject.GetComponent<TextMeshProRuby>();

            // テキストをパースして代入（ルビ対応を含む）
            rubyComponent.Text = MainTextController.ParseTextForDisplay(data.Text, null, false);

            // テキストのメイン色を設定する（後ろで指定した色で上書き）
            tmpText.color = data.Color;

            // フォントサイズを設定する。
            tmpText.fontSize = data.FontSize;

            // 表示方法に応じたコルーチンを呼び出す。
            switch (data.DisplayMethod.ToLower())
            {
                // Method names are compared in lower case, so Fade also works; instant and unknown
                // names start no effect, and any effect runs alongside the exit timer, not before
                // it.
                case "fade":
                    StartCoroutine(FadeInText(tmpText));
                    break;
                case "typewriter":
                    StartCoroutine(TypewriterEffect(tmpText));
                    break;
                case "instant":
                    break;
                default:
                    Debug.LogWarning("不明な表示方法: " + data.DisplayMethod);
                    break;
            }

            // nextFlag が true の場合、ここで次の行へ進める。
            if (data.NextFlag)
            {
                // With NextFlag set, the script is advanced right away while the text stays on
                // screen; the exit coroutine then skips its own advance, so the line is not
                // advanced twice.
                _userScriptManager.GoToTheNextLine();
            }

            // 表示時間後に退場処理（フェードアウトや即時削除など）を実行し、
            // 完了後に GoToTheNextLine() で次のスクリプト行に進みます。
            StartCoroutine(HandleExitAfterDelay(textObject, tmpText, data));
        }

        /// <summary>
        /// The wait starts in the same frame as the entry effect, so data.Time includes the fade-in
        /// or typing time rather than following it.
        /// </summary>
        private IEnumerator HandleExitAfterDelay(GameObject textObject, TMP_Text tmpText, TextDisplayData data)
        {
            EnsureLegacyReferences();
            // 表示時間待機後に実行
            yield return new WaitForSeconds(data.Time);

            // fade waits for FadeOutText and then runs the shared ending; instant destroys the
            // text, advances only when NextFlag is false and returns early; an unknown name skips
            // the effect but still runs the shared ending.
            switch (data.ExitMethod.ToLower())
            {
                case "fade":
                    yield return StartCoroutine(FadeOutText(tmpText));
                    break;
                case "instant":
                    // 即時削除
                    Destroy(textObject);
                    if (!data.NextFlag)
                    {
                        _userScriptManager.GoToTheNextLine();
                    }

                    yield break; // 以降の処理は不要なので終了
                default:
                    Debug.LogWarning("不明な退場方法: " + data.ExitMethod);
                    break;
            }

            // フェードアウトまたは不明処理が終わってから共通処理
            // With NextFlag the script has already moved on and its own lines set the mode, so the
            // mode is restored only for a text that holds the script.
            if (!data.NextFlag)
            {
                _gameUpdateManager.RestorePreviousMode();
                _userScriptManager.GoToTheNextLine();
            }

            Destroy(textObject);
        }

        // フェードインコルーチン
        private IEnumerator FadeInText(TMP_Text tmpText)
        {
            // Alpha starts at 0 and rises by elapsed time over duration each frame; Clamp01 caps
            // it at 1, so a frame that overshoots the duration still ends fully opaque.
            tmpText.alpha = 0;
            float duration = GameConstants.EffectText.FADE_IN_DURATION; // フェードイン秒数
            float elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                tmpText.alpha = Mathf.Clamp01(elapsedTime / duration);
                yield return null;
            }
        }

        // タイプライター効果コルーチン
        private IEnumerator TypewriterEffect(TMP_Text tmpText)
        {
            EnsureLegacyReferences();
            // Wait mode stays on for the whole typing run; in this file the only call that
            // restores a mode is RestorePreviousMode in the shared ending of HandleExitAfterDelay.
            _gameUpdateManager.TurnOnWaitMode();

            float interval = GameConstants.EffectText.TYPEWRITER_INTERVAL; // 1文字を表示する間隔

            // 1文字を実際に表示するまでのディレイタイム。
            // これを「効果音再生のため」に使用する。
            float characterDisplayDelay = GameConstants.EffectText.TYPEWRITER_DELAY;

            // テキスト情報を確実に初期化
            tmpText.ForceMeshUpdate(false, false);

            // TextMeshProRuby の論理文字数を取得
            // TextMeshProRuby が無い場合は、通常の TMP_Text の文字数を使用
            var rubyText = tmpText.GetComponent<TextMeshProRuby>();
            // ForceMeshUpdate above fills textInfo, so characterCount and characterInfo are valid
            // before counting. With TextMeshProRuby the loop counts logical characters from
            // LogicalCharacterCount; otherwise it counts the rendered characters directly.
            int totalLogicalCharacters = rubyText != null ? rubyText.LogicalCharacterCount : tmpText.textInfo.characterCount;
            int logicalCharacterCount = 0;
            int expandedVisibleCharacterCount = 0;

            tmpText.maxVisibleCharacters = 0;

            // 1文字ずつ表示していく
            while (tmpText != null && logicalCharacterCount < totalLogicalCharacters)
            {
                // 表示対象の文字インデックス（expandedVisibleCharacterCountは次に表示する文字，
                // つまり今から表示する文字のインデックスを示す）
                int index = Mathf.Clamp(expandedVisibleCharacterCount, 0, tmpText.textInfo.characterCount - 1);

                // The index points at the next character to reveal, clamped into the rendered
                // range; its sound plays before the character appears and is skipped for
                // whitespace, so spaces and line breaks are silent.
                if (!char.IsWhiteSpace(tmpText.textInfo.characterInfo[index].character))
                {
                    // 効果音の再生

                    if (SEManager.Instance != null)
                    {
                        SEManager.Instance.PlaySE("A_Typewriter", 1.0f);
                    }
                }

                // 実際に表示するまでの待機
                if (characterDisplayDelay > 0)
                {
                    // During this wait the exit coroutine may destroy the object; the null check
                    // after the wait ends the run, because Unity's comparison treats a destroyed
                    // object as null.
                    yield return new WaitForSeconds(characterDisplayDelay);
                }

                // ディレイ -> 表示処理

                if (tmpText == null) yield break;

                // 次の文字を表示可能にする
                logicalCharacterCount++;
                // maxVisibleCharacters counts rendered characters, so with a TextMeshProRuby the
                // logical count is converted through GetExpandedVisibleCharacterCount; without one
                // the two counts are equal.
                expandedVisibleCharacterCount = rubyText != null
                    ? rubyText.GetExpandedVisibleCharacterCount(logicalCharacterCount)
                    : logicalCharacterCount;
                tmpText.maxVisibleCharacters = expandedVisibleCharacterCount;

                // 次の文字までの間隔
                float remainingIntervalTime = interval - characterDisplayDelay;

                // 残りの時間待機（表示済み文字の余韻）
                if (remainingIntervalTime > 0)
                {
                    // Each character takes the delay plus the rest of the interval, so an interval
                    // of 0.05 and a delay of 0.02 wait 0.02 before the reveal and 0.03 after it;
                    // if the delay exceeds the interval no extra wait is added.
                    yield return new WaitForSeconds(remainingIntervalTime);
                }
            }
        }

        // フェードアウトコルーチン
        private IEnumerator FadeOutText(TMP_Text tmpText)
        {
            float duration = GameConstants.EffectText.FADE_OUT_DURATION; // フェードアウト秒数
            float elapsedTime = 0f;
            // Fades from whatever alpha the text has now; Mathf.Lerp clamps its factor, so the
            // last frame lands exactly on 0 even when elapsed time passes the duration.
            float startAlpha = tmpText.alpha;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                tmpText.alpha = Mathf.Lerp(startAlpha, 0, elapsedTime / duration);
                yield return null;
            }
        }
    }
}
