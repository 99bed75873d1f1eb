/*
 * Formats every log line with a fixed prefix, a local timestamp and a category tag, then routes it
 * to the Unity console at a severity chosen per helper. Each public helper only builds a message
 * string, appending optional context, reason or detail text when it is non-empty, and hands it to
 * the private Log method. Log drops anything below the minimum level, which is Debug in the editor
 * and Info in a player build, so Debug-level helpers print nothing outside the editor.
 */
using UnityEngine;
using System.Diagnostics;

namespace NovelGame
{
    /// <summary>
    /// ゲーム開発用の統一された警告・エラー出力システム
    /// </summary>
    public static class GameLogger
    {
        private const string LOG_PREFIX = "[NovelGame]";
        
        // ログレベル定義
        public enum LogLevel
        {
            /// <summary>
            /// Order matters: Log compares levels numerically, so Debug is lowest and Error
            /// highest, and inserting a new level shifts that filtering.
            /// </summary>
            Debug,
            Info,
            Warning,
            Error
        }
        
        /// <summary>
        /// 現在の最小ログレベル（エディタでは Debug、それ以外では Info）
        /// </summary>
        private static LogLevel MinLogLevel => Application.isEditor ? LogLevel.Debug : LogLevel.Info;
        
        /// <summary>
        /// アセット関連のログ出力
        /// </summary>
        public static void LogMissingAsset(string assetType, string assetName, string context = "")
        {
            string message = $"{assetType} '{assetName}' が見つかりません。";
            if (!string.IsNullOrEmpty(context))
                message += $" Context: {context}";
            
            Log(LogLevel.Warning, "Asset", message);
        }
        
        public static void LogAssetLoaded(string assetType, string assetName, int count = 1)
        {
            // With count 3 and assetName 'bg01' the plural form reports three assets and names
            // 'bg01' as the latest; any count of 1 or less, including 0 or negative, uses the
            // single form.
            string message = count > 1 ? $"{count}個の{assetType}を読み込みました。最新: '{assetName}'" 
                                       : $"{assetType} '{assetName}' を読み込みました。";
            Log(LogLevel.Debug, "Asset", message);
        }
        
        /// <summary>
        /// システム初期化関連のログ出力
        /// </summary>
        public static void LogInitializationStart(string componentName)
        {
            Log(LogLevel.Info, "Init", $"{componentName} の初期化を開始します。");
        }
        
        public static void LogInitializationComplete(string componentName)
        {
            Log(LogLevel.Info, "Init", $"{componentName} の初期化が完了しました。");
        }
        
        public static void LogInitializationError(string componentName, string reason = "")
        {
            string message = $"{componentName} の初期化に失敗しました。";
            if (!string.IsNullOrEmpty(reason))
                message += $" 理由: {reason}";
            
            Log(LogLevel.Error, "Init", message);
        }
        
        /// <summary>
        /// オーディオ関連のログ出力
        /// </summary>
        public static void LogAudioAction(string action, string audioName, string details = "")
        {
            string message = $"{action}: '{audioName}'";
            if (!string.IsNullOrEmpty(details))
                message += $" ({details})";
            
            Log(LogLevel.Debug, "Audio", message);
        }
        
        public static void LogAudioError(string action, string audioName, string error)
        {
            Log(LogLevel.Error, "Audio", $"{action} '{audioName}' でエラー: {error}");
        }
        
        /// <summary>
        /// ゲーム状態変更のログ出力
        /// </summary>
        public static void LogStateChange(string from, string to, string reason = "")
        {
            string message = $"状態変更: {from} → {to}";
            if (!string.IsNullOrEmpty(reason))
                message += $" ({reason})";
            
            Log(LogLevel.Info, "State", message);
        }
        
        /// <summary>
        /// セーブ・ロード関連のログ出力
        /// </summary>
        public static void LogSaveLoad(string action, string fileName, bool success, string details = "")
        {
            // The success flag picks both the level and the status word; Info and Error both pass
            // the filter in editor and player builds, so every save or load result is printed.
            LogLevel level = success ? LogLevel.Info : LogLevel.Error;
            string status = success ? "成功" : "失敗";
            string message = $"{action} {status}: '{fileName}'";
            if (!string.IsNullOrEmpty(details))
                message += $" - {details}";
            
            Log(level, "Save", message);
        }
        
        /// <summary>
        /// UI関連のログ出力
        /// </summary>
        public static void LogUIAction(string action, string element, string details = "")
        {
            string message = $"UI {action}: {element}";
            if (!string.IsNullOrEmpty(details))
                message += $" ({details})";
            
            Log(LogLevel.Debug, "UI", message);
        }
        
        /// <summary>
        /// パフォーマンス関連のログ出力
        /// </summary>
        public static void LogPerformance(string operation, float elapsedTime, string details = "")
        {
            // elapsedTime is printed in seconds with three decimals, so 0.12345 becomes 0.123; the
            // helper does no timing itself.
            string message = $"{operation} 完了時間: {elapsedTime:F3}秒";
            if (!string.IsNullOrEmpty(details))
                message += $" - {details}";
            
            Log(LogLevel.Debug, "Perf", message);
        }
        
        /// <summary>
        /// 一般的なエラーログ
        /// </summary>
        public static void LogError(string category, string message, System.Exception exception = null)
        {
            // An exception is appended on a new line using its ToString, which includes type,
            // message and stack trace; the level stays Error either way.
            if (exception != null)
                message += $"\nException: {exception}";
            
            Log(LogLevel.Error, category, message);
        }
        
        /// <summary>
        /// 一般的な警告ログ
        /// </summary>
        public static void LogWarning(string category, string message)
        {
            Log(LogLevel.Warning, category, message);
        }
        
        /// <summary>
        /// 一般的な情報ログ
        /// </summary>
        public static void LogInfo(string category, string message)
        {
            Log(LogLevel.Info, category, message);
        }
        
        /// <summary>
        /// 一般的なデバッグログ
        /// </summary>
        public static void LogDebug(string category, string message)
        {
            Log(LogLevel.Debug, category, message);
        }
        
        /// <summary>
        /// デバッグ情報（開発時のみ出力）
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        public static void LogDebugOnly(string category, string message)
        {
            // Because of the Conditional attribute, calls to this method and the evaluation of
            // their arguments are removed when UNITY_EDITOR is not defined, unlike LogDebug, whose
            // calls still run and are only filtered out in Log.
            Log(LogLevel.Debug, category, message);
        }
        
        /// <summary>
        /// 統計情報のログ出力
        /// </summary>
        public static void LogStatistics(string title, params (string key, object value)[] stats)
        {
            // The block is built by concatenation: a header, one indented key: value line per
            // pair, then a footer; with no pairs only header and footer are printed, and a null
            // value prints as empty.
            string message = $"=== {title} ===\n";
            foreach (var (key, value) in stats)
            {
                message += $"  {key}: {value}\n";
            }
            message += "==================";
            
            Log(LogLevel.Info, "Stats", message);
        }
        
        /// <summary>
        /// メモリ使用量のログ出力
        /// </summary>
        public static void LogMemoryUsage(string context = "")
        {
            // GC.GetTotalMemory(false) reports managed heap bytes without forcing a collection;
            // dividing by 1048576 (1024 × 1024) gives megabytes, so 5242880 bytes prints as 5.00
            // MB.
            float memoryMB = System.GC.GetTotalMemory(false) / 1048576f;
            string message = $"メモリ使用量: {memoryMB:F2} MB";
            if (!string.IsNullOrEmpty(context))
                message = $"{context} - {message}";
            
            Log(LogLevel.Debug, "Memory", message);
        }
        
        /// <summary>
        /// 内部ログ出力メソッド
        /// </summary>
        private static void Log(LogLevel level, string category, string message)
        {
            // 最小ログレベルをチェック
            if (level < MinLogLevel)
                return;
            
            // The resulting line looks like [NovelGame][14:03:07.250][Save] followed by the
            // message, with the time read from the local clock at the moment of logging.
            string timestamp = System.DateTime.Now.ToString("HH:mm:ss.fff");
            string fullMessage = $"{LOG_PREFIX}[{timestamp}][{category}] {message}";
            
            // Debug and Info share Debug.Log; only Warning and Error map to the console's warning
            // and error channels.
            switch (level)
            {
                case LogLevel.Debug:
                case LogLevel.Info:
                    UnityEngine.Debug.Log(fullMessage);
                    break;
                case LogLevel.Warning:
                    UnityEngine.Debug.LogWarning(fullMessage);
                    break;
                case LogLevel.Error:
                    UnityEngine.Debug.LogError(fullMessage);
                    break;
            }
        }
    }
}
