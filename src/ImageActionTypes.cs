namespace NovelGame
{
    [System.Serializable]
    public struct KnockdownSettings
    {
        public float rotationAngle;           // 最終的な回転角度
        public float scaleReductionY;         // 横方向への縮小率
        public float dropDistance;            // 落下距離（Y軸移動量）
        public float fallSpeed;               // 落下速度の倍率
        /// <summary>
        /// This is a 0-1 fraction of the whole animation, not a time in seconds.
        /// </summary>
        public float swayTiming;              // 揺れのタイミング（0-1、完了時点での値）
        public float swayAngle;              // 揺れの角度（度数）
        /// <summary>
        /// Null means no sound is played on landing.
        /// </summary>
        public string landingSEName; // 着地時に再生するSE名（null の場合は SE を鳴らさない）
        public UnityEngine.AnimationCurve rotationCurve;  // 回転カーブ
        public UnityEngine.AnimationCurve scaleCurve;     // スケールカーブ
        public UnityEngine.AnimationCurve positionCurve;  // 位置（Y軸）カーブ
    }

    /// <summary>
    /// 画像演出の種類。
    /// </summary>
    public enum ImageActionType
    {
        /// <summary>
        /// Stored as an int when serialized, so new entries go at the end to keep saved values
        /// pointing at the same action.
        /// </summary>
        None,      // 演出なし
        Jump,      // 上へジャンプして元の場所に戻る
        DoubleJump,// 素早く2回短くジャンプ
        Shake,     // 弱く左右に揺らして戻す
        DashOut,   // 右上へ勢いよく出て消える
        DashIn,    // 右上から左下へ入ったあと、現在位置へ戻る
        FadeColor, // 真っ黒→現在色→真っ白→現在色
        ShowIcon,  // アイコン演出（ShowIcon用）
        Knockdown,  // 横に倒れる効果
        Scale,      // 拡大縮小
        Rotate,     // 回転
        Pulse,      // 拡大縮小しながらfadeOut
        Pendulum,   // 揺れ(振り子の様に左右に揺れながら減衰)
    }

    /// <summary>
    /// DashOut 演出用のタイミング設定。
    /// </summary>
    [System.Serializable]
    public struct DashOutSettings
    {
        public float initialVelocity; // 初速
        public float decelCoef;       // 減速係数
        /// <summary>
        /// The dash is treated as finished once its speed falls below this value.
        /// </summary>
        public float minAllowedSpeed; // 終了判定速度
    }
}
