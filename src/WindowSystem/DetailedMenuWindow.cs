/*
 * Drives a DetailedMenu component from the BaseWindow lifecycle. The menu is shown when the window
 * finishes showing and closed when it finishes hiding, and it receives navigation, submit and
 * cancel input while the window is active and interactable.
 */
using UnityEngine;

namespace NovelGame.WindowSystem
{
    [AddComponentMenu("WindowSystem/Legacy/Detailed Menu Window")]
    public class DetailedMenuWindow : BaseWindow
    {
        /// <summary>
        /// DetailedMenu 実体への参照
        /// </summary>
        [SerializeField]
        private DetailedMenu _detailedMenu;

        protected override void Awake()
        {
            base.Awake();
            if (_detailedMenu == null)
            {
                // Falls back to a DetailedMenu on the same GameObject when none was assigned;
                // every later use tolerates it still being null.
                _detailedMenu = GetComponent<DetailedMenu>();
            }
        }

        protected override void OnWindowShown()
        {
            if (_detailedMenu != null)
            {
                _detailedMenu.ShowMenu();
            }
        }

        protected override void OnWindowHidden()
        {
            if (_detailedMenu != null)
            {
                _detailedMenu.CloseMenu();
            }
        }

        public override void HandleInput(Vector2 navigationInput, bool submitPressed, bool cancelPressed)
        {
            if (!IsActive) return;
            if (!_isInteractable) return;
            if (_detailedMenu == null) return;

            _detailedMenu.SetInput(navigationInput, submitPressed, cancelPressed);
        }
    }
}
