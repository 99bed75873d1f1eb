using UnityEngine;
using UnityEngine.UI;
using System;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// サブウィンドウが実装するインターフェース
    /// </summary>
    public interface ISubWindow
    {
        /// <summary>
        /// サブウィンドウを開く
        /// </summary>
        /// <param name="onConfirm">確定時のコールバック</param>
        /// <param name="onCancel">キャンセル時のコールバック</param>
        void Open(Action onConfirm, Action onCancel);

        /// <summary>
        /// サブウィンドウを閉じる
        /// </summary>
        void Close();
    }
}
