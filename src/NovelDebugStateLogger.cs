/*
 * Writes engine-state trace messages to the Unity console as warnings, only while a static flag is
 * on. Each Log method except LogChoice builds a key from its arguments and skips output when the
 * key matches the last one of its own kind, so only consecutive repeats are suppressed. For
 * example, modes A, B, A are all written. SetEnabled clears every cached key, then writes the new
 * flag state. The startup hook has an empty body.
 */
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// 치트 스킵 문제 재현용 엔진 상태 로그.
    /// </summary>
    public static class NovelDebugStateLogger
    {
        private const string EditorPrefsKey = "NovelGame.NovelDebugStateLogger.EnabledForPlay";

        /// <summary>
        /// The four cache fields below hold the last written key per message kind, and null means
        /// nothing is cached.
        /// </summary>
        private static bool _enabled;
        private static string _lastMode;
        private static string _lastLine;
        private static string _lastText;
        private static string _lastStopReason;

        public static bool IsEnabled => _enabled;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyEditorStartupFlag()
        {
        }

        public static void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            // After this clear, the first message of each kind is written even if it matches the
            // one written before the toggle.
            ResetCache();
            // This runs without checking the flag, so disabling also produces a message.
            Write($"enabled={_enabled}");
        }

        public static void Disable()
        {
            SetEnabled(false);
        }

        public static void ResetCache()
        {
            _lastMode = null;
            _lastLine = null;
            _lastText = null;
            _lastStopReason = null;
        }

        public static void LogMode(string mode, string reason)
        {
            if (!_enabled)
            {
                return;
            }

            // For example, "Novel" with reason "click" gives key "Novel|click", and an identical
            // next call returns early.
            string key = $"{mode}|{reason}";
            if (_lastMode == key)
            {
                return;
            }

            _lastMode = key;
            Write($"[Mode] mode={mode}, reason={reason}");
        }

        public static void LogLine(
            int lineNumber,
            string fileName,
            int localLineNumber,
            string tagName,
            string commandName,
            bool isStatement)
        {
            if (!_enabled)
            {
                return;
            }

            // A change in any field, including isStatement alone, gives a new key and is written.
            string key = $"{lineNumber}|{fileName}|{localLineNumber}|{tagName}|{commandName}|{isStatement}";
            if (_lastLine == key)
            {
                return;
            }

            _lastLine = key;
            Write($"[Line] global={lineNumber}, file={fileName}, local={localLineNumber}, tag={tagName}, command={commandName}, isStatement={isStatement}");
        }

        public static void LogText(int lineNumber, string speaker, string text, bool isStatement)
        {
            if (!_enabled)
            {
                return;
            }

            string key = $"{lineNumber}|{speaker}|{text}|{isStatement}";
            if (_lastText == key)
            {
                return;
            }

            _lastText = key;
            Write($"[Text] line={lineNumber}, speaker={speaker}, isStatement={isStatement}, text={text}");
        }

        public static void LogStopReason(string reason)
        {
            if (!_enabled)
            {
                return;
            }

            // The cache starts as null, so a null reason right after a reset is suppressed.
            if (_lastStopReason == reason)
            {
                return;
            }

            _lastStopReason = reason;
            Write($"[Stop] {reason}");
        }

        public static void LogChoice(string kind, int lineNumber, string detail)
        {
            if (!_enabled)
            {
                return;
            }

            // There is no duplicate check here, so every call while enabled is written.
            Write($"[Choice] kind={kind}, line={lineNumber}, {detail}");
        }

        private static void Write(string message)
        {
            // ⚠ Write 레벨: Console에서 반드시 보이도록 Warning 사용
            Debug.LogWarning($"[NovelDebugState]{message}");
        }
    }
}
