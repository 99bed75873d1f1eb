/*
 * Wraps the choice buttons in a BaseWindow so they take part in the window stack. Open and Close
 * ignore repeated calls through _isOpening and _isClosing, which the shown and hidden callbacks
 * clear once the base class finishes its possibly animated transition. IsInputAllowed lets the
 * choices accept input only while they are the top window.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Choices Window Adapter")]
    public class ChoicesWindowAdapter : BaseWindow
    {
        /// <summary>
        /// ChoicesButtonController への参照
        /// </summary>
        private ChoicesButtonController _choices;

        /// <summary>
        /// 開始中フラグ
        /// </summary>
        private bool _isOpening = false;

        /// <summary>
        /// 終了中フラグ
        /// </summary>
        private bool _isClosing = false;

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize(ChoicesButtonController choices)
        {
            _choices = choices;
        }

        /// <summary>
        /// 選択肢を開く
        /// </summary>
        public void Open()
        {
            if (_isOpening) return;
            if (IsActive) return;

            // Open does nothing until Initialize has supplied a ChoicesButtonController.
            if (_choices == null) return;

            _isOpening = true;
            Show();
        }

        /// <summary>
        /// 選択肢を閉じる
        /// </summary>
        public void Close()
        {
            if (_isClosing) return;
            if (!IsActive) return;

            _isClosing = true;
            Hide();
        }

        /// <summary>
        /// 最前面のウィンドウであるときだけ入力を許可する
        /// </summary>
        public bool IsInputAllowed()
        {
            if (!IsActive) return false;
            if (!_isInteractable) return false;

            // With no WindowManager instance the top-window check is skipped and input is allowed.
            if (WindowManager.Instance == null) return true;
            return WindowManager.Instance.GetTopWindow() == (IWindow)this;
        }

        /// <summary>
        /// Choicesの表示完了時
        /// </summary>
        protected override void OnWindowShown()
        {
            _isOpening = false;
        }

        /// <summary>
        /// Choicesの非表示完了時
        /// </summary>
        protected override void OnWindowHidden()
        {
            _isClosing = false;
        }
    }
}
