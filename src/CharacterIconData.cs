/*
 * Serializable settings structs keyed by IconType. One pairs an icon type with a screen position.
 * The other holds the normal and enlarged scales and the durations for an icon that is enlarged,
 * held and then faded out.
 */
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// アイコンの種類ごとの表示位置を保持する構造体
    /// </summary>
    [System.Serializable]
    public struct CharacterIconData
    {
        public IconType iconType;         // アイコンの種類
        public Vector2 iconPosition;          // アイコン位置

    }

    /// <summary>
    /// アイコンの拡大→フェードアウト演出の設定
    /// </summary>
    [System.Serializable]
    public struct ScaleInFadeOutAnimationSettings
    {
        public IconType IconType;         // アイコンの種類
        public float normalScale;
        public float bigScale;
        public float bigScaleDuration;
        public float normalScaleDuration;
        public float holdDuration;
        public float fadeOutDuration;       // フェードアウトの持続時間
    }
}
