/*
 * Lets a window manager open and close the quit confirmation through the BaseWindow Show/Hide
 * lifecycle, and forwards the shown and hidden hooks to a SceneSwitcher. Initialize must supply
 * the SceneSwitcher before Open is called, because Open does nothing without it. The _isOpening
 * and _isClosing flags block a second Open or Close while one is in progress, and each flag is
 * cleared in its matching hook.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// QuitConfirmationWindow を WindowManager 管理の overlay window に接続する adapter。
    /// 引数なし Open/Close は WindowManager から呼ばれる前提。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Quit Confirmation Window Adapter")]
    public class QuitConfirmationWindowAdapter : BaseWindow
    {
        private SceneSwitcher _sceneSwitcher;
        private bool _isOpening;
        private bool _isClosing;

        public void Initialize(SceneSwitcher sceneSwitcher)
        {
            _sceneSwitcher = sceneSwitcher;
        }

        public void Open()
        {
            if (_isOpening || IsActive)
            {
                return;
            }

            // Refuses to open without a SceneSwitcher, because the shown hook would then have
            // nothing to forward to.
            if (_sceneSwitcher == null)
            {
                return;
            }

            _isOpening = true;
            Show();
        }

        public void Close()
        {
            if (_isClosing || !IsActive)
            {
                return;
            }

            _isClosing = true;
            Hide();
        }

        protected override void OnWindowShown()
        {
            _isOpening = false;
            // The SceneSwitcher's own confirmation UI is shown only after this window has reported
            // itself shown.
            _sceneSwitcher?.ShowQuitConfirmationInternal();
        }

        protected override void OnWindowHidden()
        {
            _sceneSwitcher?.HideQuitConfirmationInternal();
            _isClosing = false;
        }
    }
}
