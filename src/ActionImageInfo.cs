/*
 * Holds one image command: the target image, the kind of action, target coordinates, duration,
 * whether the next command starts at once, visibility and a colour code, which GetColor turns into
 * a Unity Color.
 */
using UnityEngine;

namespace NovelGame
{
    public class ActionImageInfo
    {
        public string ImageName { get; set; }        // 動作の対象画像
        public ImageActionType ActionType { get; set; }  // 動作の種類（表示削除・移動・アニメーション）
        public int X { get; set; }                   // X座標 / 目標X座標
        public int Y { get; set; }                   // Y座標 / 目標Y座標
        public float Time { get; set; }              // 処理時間
        public bool NextFlag { get; set; }           // 次のコマンドへ同時に進むかどうか
        public bool Visibled { get; set; }           // 表示状態
        public string ColorCode { get; set; }        // 色コード

        public ActionImageInfo(string imageName, ImageActionType moveType, int x, int y, float time, 
            bool nextFlag, bool visibled, string colorCode = "white")
        {
            ImageName = imageName;
            ActionType = moveType;
            X = x;
            Y = y;
            Time = time;
            NextFlag = nextFlag;
            Visibled = visibled;
            // An explicit null colorCode also falls back to "white"; the default parameter covers
            // only an omitted argument.
            ColorCode = colorCode ?? "white";
        }

        /// <summary>
        /// 色コードからColor値を取得
        /// </summary>
        public Color GetColor()
        {
            // The conversion is left to ImageInfo.ParseColorCode and runs on every call, so
            // nothing is cached here.
            return ImageInfo.ParseColorCode(ColorCode);
        }
    }
}
