/*
 * Nested static classes that group game-wide constants by area: save, backlog, animation, camera,
 * effect text, UI, staff roll, text pacing, progress, options, audio, layers and paths. No state
 * is held and no code runs here. Every member is a const, so its value is copied into each caller
 * at compile time, and code in other assemblies must be rebuilt to see a change. Some groups only
 * make sense together: the two knockdown ratios, the auto-display factors and the decibel bounds.
 */
namespace NovelGame
{
    /// <summary>
    /// ゲーム全体で使用する定数を一元管理するクラス
    /// </summary>
    public static class GameConstants
    {
        /// <summary>
        /// 保存関連の定数
        /// </summary>
        public static class Save
        {
            public const int MAX_SAVE_SLOTS = 20;
            /// <summary>
            /// With one column, the 20 save slots form a single column of 20 rows.
            /// </summary>
            public const int GRID_COLUMNS = 1;
            /// <summary>
            /// The before and after bounds together cover 400 lines around a position, weighted
            /// three to one toward the lines that follow.
            /// </summary>
            public const int READ_CACHE_BEFORE_LINES = 100;
            public const int READ_CACHE_AFTER_LINES = 300;
        }

        /// <summary>
        /// ログ関連の定数
        /// </summary>
        public static class BackLog
        {
            public const int MAX_LOG_COUNT = 100;
            public const float SCROLL_SPEED = 3f;
        }

        /// <summary>
        /// アニメーション関連の定数
        /// </summary>
        public static class Animation
        {
            // ShowIcon KnockDown関連
            public const float KNOCKDOWN_ANTICIPATION_RATIO = 0.15f;    // 予備動作の時間比率
            /// <summary>
            /// The anticipation and fall ratios sum to 1.0 (0.15 + 0.85), so they split a single
            /// knockdown duration: for 1 s that is 0.15 s and 0.85 s. Changing one without the
            /// other breaks that sum.
            /// </summary>
            public const float KNOCKDOWN_FALL_RATIO = 0.85f;            // 落下の時間比率
            /// <summary>
            /// The anticipation angle has the opposite sign to the overshoot and impact angles.
            /// </summary>
            public const float KNOCKDOWN_ANTICIPATION_ANGLE = -8f;      // 予備動作の角度
            public const float KNOCKDOWN_OVERSHOOT_ANGLE = 120f;       // オーバーシュート角度
            public const float KNOCKDOWN_IMPACT_ANGLE = 60f;          // 衝撃で戻る角度

            // CharacterDisplayer関連
            public const float CAMERA_SHAKE_DURATION = 0.2f;              // カメラ振動の継続時間（秒）
            public const float CAMERA_SHAKE_MAGNITUDE = 12f;              // カメラ振動の強度（最大移動量）
            public const float CAMERA_SHAKE_ROTATION_MAGNITUDE = 1.5f;   // カメラ回転振動の強度
        }

        /// <summary>
        /// カメラ関連の定数
        /// </summary>
        public static class Camera
        {
            public const float SHAKE_FREQUENCY = 25f;                    // 振動の頻度
            public const float SHAKE_DECAY_POWER = 2f;                  // 振動の減衰係数
        }

        /// <summary>
        /// エフェクトテキスト関連の定数
        /// </summary>
        public static class EffectText
        {
            /// <summary>
            /// If the start delay comes before a fixed gap per character, ten characters take 0.13
            /// + 10 × 0.15 = 1.63 s.
            /// </summary>
            public const float TYPEWRITER_INTERVAL = 0.15f;             // タイプライター効果の文字間隔（秒）
            public const float TYPEWRITER_DELAY = 0.13f;                // タイプライター効果の開始遅延（秒）
            public const float FADE_IN_DURATION = 0.7f;                 // フェードインの持続時間（秒）
            public const float FADE_OUT_DURATION = 1.0f;                // フェードアウトの持続時間（秒）
            public const string SE_TYPEWRITER = "A_Typewriter";          // タイプライター効果時のSE名
            public const float DEFAULT_DISPLAY_TIME = 1.0f;             // デフォルトの表示時間（秒）
            public const float DEFAULT_FONT_SIZE = 36f;                 // デフォルトのフォントサイズ
        }

        /// <summary>
        /// UI関連の定数
        /// </summary>
        public static class UI
        {
            public const float NORMAL_ALPHA = 0.5f;                     // 通常時の透明度
            public const float HOVER_ALPHA = 1.0f;                      // ホバー時の透明度
            /// <summary>
            /// For buttons placed at BUTTON_LEFT_X plus index times this interval, the button at
            /// index 2 sits at x = 160 + 2 × 220 = 600.
            /// </summary>
            public const float BUTTON_INTERVAL_X = 220f;               // ボタン間のX軸間隔（ピクセル）
            public const int BUTTON_LEFT_X = 160;                       // ボタンの左端X座標（ピクセル）
            public const int BUTTON_Y = 470;                            // ボタンのY座標（ピクセル）
        }

        /// <summary>
        /// StaffRoll関連の定数
        /// </summary>
        public static class StaffRoll
        {
            public const float DEFAULT_SCROLL_SPEED = 50f;             // デフォルトのスクロール速度
        }

        /// <summary>
        /// Text関連の定数
        /// </summary>
        public static class Text
        {
            public const float AUTO_WAIT_PHASE_TIME = 1.25f;           // オート表示時の待機時間（秒）
            public const float SKIP_WAIT_PHASE_TIME = 0.1f;            // スキップ表示時の待機時間（秒）
            /// <summary>
            /// 0.16666667 is one sixth rounded to float precision.
            /// </summary>
            public const float DEFAULT_FEED_TIME_MULTIPLIER = 0.16666667f;    // バックログ経由送り時間の既定係数
            /// <summary>
            /// Taken as a line, the default auto display of 0.5 gives 0.5 × 2.3 + 0.1 = 1.25, the
            /// same value as AUTO_WAIT_PHASE_TIME.
            /// </summary>
            public const float DEFAULT_AUTO_DISPLAY_MULTIPLIER = 2.3f;        // オート表示秒数から行表示中待機時間への既定係数
            public const float DEFAULT_AUTO_DISPLAY_INTERCEPT = 0.1f;         // オート表示秒数から行表示中待機時間への既定切片
            public const float UNIT_FRAME = 0.016f;
            public const float SKIP_TIMESCALE = 50f;
        }

        /// <summary>
        /// Progress関連の定数
        /// </summary>
        public static class Progress
        {
            public const int MIN_PROGRESS_VALUE = 0;                    // プログレスの最小値
            public const int MAX_PROGRESS_VALUE = 100;                  // プログレスの最大値
            public const float DEFAULT_ANIMATION_DURATION = 0.5f;      // プログレスアニメーションの持続時間
        }

        /// <summary>
        /// ゲームオプション関連の定数
        /// </summary>
        public static class Option
        {
            public const float DEFAULT_BGM_VOLUME = 0.75f;
            public const float DEFAULT_SE_VOLUME = 0.75f;
            public const float DEFAULT_TEXT_SPEED = 0.75f;
            public const float DEFAULT_AUTO_DISPLAY = 0.5f;
            public const bool DEFAULT_READ_SKIP_FLAG = true;
            public const bool DEFAULT_TEXT_SE_FLAG = true;
        }

        /// <summary>
        /// Audio関連の定数
        /// </summary>
        public static class Audio
        {
            // BGMソース数（クロスフェード用）
            public const int BGM_AUDIO_SOURCE_COUNT = 4;
            // SE の初期生成数
            public const int SE_INITIAL_MANAGED_POOL_SIZE = 3;
            
            // Crossfade関連
            public const float DEFAULT_CROSSFADE_DURATION = 1.0f;
            public const float DEFAULT_FADEIN_DURATION = 1.0f;
            public const float DEFAULT_FADEOUT_DURATION = 0.5f;
            
            // ボリューム関連
            public const float MAX_DB = 7.5f;
            /// <summary>
            /// The bounds span 87.5 dB. MAX_DB is above 0 dB, so a volume mapped onto its top end
            /// boosts the signal rather than only cutting it.
            /// </summary>
            public const float MIN_DB = -80f;
            
            // UI Audio
            public const string SE_UI_CURSOR_MOVE = "A_CursorMove";
            public const string SE_UI_SUBMIT = "A_decision_lab";
            public const string SE_UI_SUBMIT_SAVE = "A_Addition_action";
            public const string SE_UI_CANCEL = "A_cancel_pocket";
            public const string SE_UI_BEEP = "A_beep_lab";
            public const string SE_NOVEL_TEXT = "A_Char_springin";
            public const string SE_NOVEL_TEXT_TELEPATHY = "A_Char_springin_telepathy";
        }

        /// <summary>
        /// Layer関連の定数
        /// </summary>
        public static class Layer
        {
            /// <summary>
            /// Read as a percentage, a scale of 100 means unscaled size.
            /// </summary>
            public const int DEFAULT_LAYER_ORDER = 10000;
            public const int DEFAULT_SCALE_PERCENT = 100;
        }

        /// <summary>
        /// パス関連の定数
        /// </summary>
        public static class Paths
        {
            /// <summary>
            /// These folder paths are relative to the Unity project root and use forward slashes.
            /// </summary>
            public const string SE_ROOT_FOLDER = "Assets/Audio/SE";
            public const string BGM_ROOT_FOLDER = "Assets/Audio/BGM";
            public const string EVENTS_IMAGE_FOLDER = "Assets/Images/Events"; // イベント画像の保存先 

            // セーブファイル関連
            public const string SAVE_FILE_NAME = "saveFileStorage.es3";           // セーブデータのファイル名
        }
    }
}
