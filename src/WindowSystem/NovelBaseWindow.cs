/*
 * Legacy window that ties its interactable state to the game's update mode. Enabling it switches a
 * found GameUpdateManager into Novel mode, and disabling it stores the manager's current mode and
 * then switches to wait mode. The manager is looked up afresh on every access, so neither branch
 * does anything when the scene has no GameManager. Input passed to this window is left unhandled.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// 旧 Novel 側ウィンドウ互換。
    /// interactable が有効になると Novel モードへ入り、無効になると前状態を記録して wait モードへ入ります。
    /// </summary>
    [AddComponentMenu("WindowSystem/Legacy/Novel Base Window")]
    public class NovelBaseWindow : BaseWindow
    {
        private GameUpdateManager.StateMode _previousMode;

        /// <summary>
        /// Searches the scene on each read and returns null when no GameManager is found; every
        /// caller checks for that null.
        /// </summary>
        private GameUpdateManager GameUpdateManager
        {
            get
            {
                GameManager gameManager = FindFirstObjectByType<GameManager>();
                return gameManager == null ? null : gameManager.gameUpdateManager;
            }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        public override void Show()
        {
            base.Show();
        }

        public override void Hide()
        {
            base.Hide();
        }

        public override void SetInteractable(bool interactable)
        {
            base.SetInteractable(interactable);

            if (interactable)
            {
                GameUpdateManager manager = GameUpdateManager;
                // Skipping when the manager is already in Novel mode avoids entering it again on
                // repeated enable calls.
                if (manager != null && !manager.IsNovelMode)
                {
                    manager.TurnOnNovelMode();
                }
            }
            else
            {
                GameUpdateManager manager = GameUpdateManager;
                if (manager != null)
                {
                    // Captured before the switch, so the stored value is the mode that was active
                    // just before wait mode.
                    _previousMode = manager.CurrentStateMode;
                    manager.TurnOnWaitMode();
                }
            }
        }

        public override void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            // Novel側は入力を吸わない。
        }

        public bool IsInteractable()
        {
            return _isInteractable;
        }
    }
}
