/*
 * Yes/no confirmation window that stores two callbacks at Open and shows itself through the
 * inherited Show. When a button is clicked or cancel is pressed, it runs the matching callback and
 * then hides. Button listeners are attached in OnEnable and detached in OnDisable, so each
 * activation cycle subscribes exactly once. SetMessage changes the text independently of Open, so
 * callers may set it before or after opening.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Confirm Dialog")]
    public class ConfirmDialog : SpecialWindow, ISubWindow
    {
        /// <summary>
        /// メッセージ表示用テキスト
        /// </summary>
        [SerializeField]
        private Text _messageText;

        /// <summary>
        /// OKボタン
        /// </summary>
        [SerializeField]
        private Button _confirmButton;

        /// <summary>
        /// キャンセルボタン
        /// </summary>
        [SerializeField]
        private Button _cancelButton;

        /// <summary>
        /// OKボタン押下時コールバック
        /// </summary>
        private System.Action _onConfirm;

        /// <summary>
        /// キャンセルボタン押下時コールバック
        /// </summary>
        private System.Action _onCancel;

        /// <summary>
        /// 有効化時処理
        /// </summary>
        protected override void OnEnable()
        {
            try
            {
                // Base enable logic runs first, then the listeners are added; a missing button is
                // only logged, and that click path then does not exist.
                base.OnEnable();
                if (_confirmButton != null)
                {
                    _confirmButton.onClick.AddListener(OnConfirmPressed);
                }
                else
                {
                    Debug.LogWarning("[ConfirmDialog.OnEnable] _confirmButton is null");
                }

                if (_cancelButton != null)
                {
                    _cancelButton.onClick.AddListener(OnCancelPressed);
                }
                else
                {
                    Debug.LogWarning("[ConfirmDialog.OnEnable] _cancelButton is null");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConfirmDialog.OnEnable] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 無効化時処理
        /// </summary>
        protected override void OnDisable()
        {
            try
            {
                base.OnDisable();
                if (_confirmButton != null)
                {
                    // RemoveListener with the same method undoes the AddListener from OnEnable,
                    // which prevents a second subscription when the dialog is shown again.
                    _confirmButton.onClick.RemoveListener(OnConfirmPressed);
                }

                if (_cancelButton != null)
                {
                    _cancelButton.onClick.RemoveListener(OnCancelPressed);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConfirmDialog.OnDisable] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// 確認ダイアログを開く
        /// </summary>
        public void Open(System.Action onConfirm, System.Action onCancel)
        {
            try
            {
                // Both callbacks are replaced on every Open and either may be null; they stay
                // stored after the dialog closes.
                _onConfirm = onConfirm;
                _onCancel = onCancel;
                Show();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConfirmDialog.Open] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// ウィンドウを閉じる
        /// </summary>
        public void Close()
        {
            // Close only hides the dialog and invokes neither callback.
            Hide();
        }

        /// <summary>
        /// メッセージを設定する
        /// </summary>
        public void SetMessage(string message)
        {
            try
            {
                if (_messageText == null)
                {
                    Debug.LogWarning("[ConfirmDialog.SetMessage] _messageText is null");
                    return;
                }

                _messageText.text = message;
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConfirmDialog.SetMessage] Exception occurred: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// OKボタン押下時処理
        /// </summary>
        private void OnConfirmPressed()
        {
            try
            {
                // 決定ボタン押下時は登録済みコールバックを呼んでから閉じる
                if (_onConfirm != null)
                {
                    // The callback runs before Hide, so it sees the dialog still active; if it
                    // throws, the catch still hides the dialog and the exception is only logged.
                    _onConfirm();
                }
                Hide();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConfirmDialog.OnConfirmPressed] Exception occurred: {e.Message}\n{e.StackTrace}");
                Hide();
            }
        }

        /// <summary>
        /// キャンセルボタン押下時処理
        /// </summary>
        private void OnCancelPressed()
        {
            try
            {
                if (_onCancel != null)
                {
                    _onCancel();
                }
                // Same order as confirm: the cancel callback runs first, then Hide, including
                // after a callback exception.
                Hide();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConfirmDialog.OnCancelPressed] Exception occurred: {e.Message}\n{e.StackTrace}");
                Hide();
            }
        }

        /// <summary>
        /// 入力処理（BaseWindowオーバーライド）
        /// </summary>
        public override void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            if (!IsActive) return;
            if (!_isInteractable) return;
            // キャンセルのみ処理する
            if (cancelPressed)
            {
                // Sending keyboard cancel through OnCancelPressed gives it the same
                // callback-then-Hide behaviour as clicking the cancel button; confirmation happens
                // only through the button's click.
                OnCancelPressed();
            }
        }
    }
}
