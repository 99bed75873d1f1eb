/*
 * Sample overlay window that opens and closes through BaseWindow Show/Hide and has a close button.
 * The button comes from the Inspector or, if that is unset, from a child named CloseButton. Its
 * click is wired to Close in Awake and unwired in OnDestroy. The opening and closing flags block
 * duplicate requests until the matching shown or hidden hook clears them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// 通常オーバーレイ用のサンプル。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Sample Overlay Window")]
    public class SampleOverlayWindow : BaseWindow
    {
        [SerializeField] private Button _closeButton;

        private bool _isOpening;
        private bool _isClosing;

        protected override void Awake()
        {
            base.Awake();

            if (_closeButton == null)
            {
                // Transform.Find with a plain name searches only direct children, so the button
                // must be an immediate child named CloseButton.
                Transform child = transform.Find("CloseButton");
                if (child != null)
                {
                    _closeButton = child.GetComponent<Button>();
                }
            }

            if (_closeButton != null)
            {
                _closeButton.onClick.AddListener(Close);
            }
        }

        private void OnDestroy()
        {
            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(Close);
            }
        }

        public void Open()
        {
            if (_isOpening || IsActive)
            {
                return;
            }

            _isOpening = true;
            Show();
        }

        public void Close()
        {
            // Close is ignored while the window is inactive, so a click on a hidden window's
            // button has no effect.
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
        }

        protected override void OnWindowHidden()
        {
            _isClosing = false;
        }
    }
}
