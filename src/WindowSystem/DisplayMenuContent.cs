/*
 * Cycles a selection through a fixed list of four quick-menu commands with horizontal input and
 * runs the selected command on submit. Commands either push Menu or Log mode onto
 * ModernCurrentSessionStore or flip the auto and skip flags; turning one of those flags on turns
 * the other off. Submit goes through TryHandleCommand, so submitted and direct commands share the
 * same enabled check and effects. Cancel is never handled here.
 */
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// displayMenu DisplayArea に置く標準コンテンツです。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/GameSystem/Display Menu Content")]
    public sealed class DisplayMenuContent : MonoBehaviour, IInteractiveContent
    {
        /// <summary>
        /// Array order is the navigation order. Index 0 (MenuToggle) is selected at start because
        /// _selectedIndex begins at 0.
        /// </summary>
        private static readonly InteractionCommand[] QuickMenuCommands =
        {
            InteractionCommand.MenuToggle,
            InteractionCommand.LogToggle,
            InteractionCommand.AutoToggle,
            InteractionCommand.SkipToggle
        };

        [SerializeField] private string _contentId = "DisplayMenuContent";

        /// <summary>
        /// Read only through GetSafeSelectedIndex, which clamps it into the array range before use.
        /// </summary>
        private int _selectedIndex;
        private bool _isEnabled = true;

        public string ContentId => _contentId;
        /// <summary>
        /// Reading this property can write _selectedIndex, because GetSafeSelectedIndex stores its
        /// clamped value.
        /// </summary>
        public InteractionCommand SelectedCommand => QuickMenuCommands[GetSafeSelectedIndex()];

        public void SetInteractionEnabled(bool enabled)
        {
            _isEnabled = enabled;
            ModernDebugTrace.Log("UI", $"display menu interaction changed. enabled={enabled}, selected={SelectedCommand}", this);
        }

        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            // Vertical or near-zero horizontal input returns false without moving the selection.
            if (!_isEnabled || Mathf.Approximately(navigationInput.x, 0f))
            {
                return false;
            }

            int currentIndex = GetSafeSelectedIndex();
            int nextIndex = currentIndex + (navigationInput.x > 0f ? 1 : -1);
            // Wraps around. Moving left from 0 gives 3 (SkipToggle), and moving right from 3 gives
            // 0 (MenuToggle).
            if (nextIndex < 0)
            {
                nextIndex = QuickMenuCommands.Length - 1;
            }
            else if (nextIndex >= QuickMenuCommands.Length)
            {
                nextIndex = 0;
            }

            _selectedIndex = nextIndex;
            ModernDebugTrace.Log("UI", $"display menu selection moved. index={_selectedIndex}, command={SelectedCommand}", this);
            return true;
        }

        public bool TryHandleSubmit()
        {
            ModernDebugTrace.Log("UI", $"display menu submit. enabled={_isEnabled}, command={SelectedCommand}", this);
            // When disabled, the short-circuit returns false before TryHandleCommand runs, so its
            // disabled warning is not logged from submit.
            return _isEnabled && TryHandleCommand(SelectedCommand);
        }

        public bool TryHandleCancel()
        {
            return false;
        }

        public bool TryHandleCommand(InteractionCommand command)
        {
            if (!_isEnabled)
            {
                ModernDebugTrace.Warning("UI", $"display menu command ignored because content is disabled. command={command}", this);
                return false;
            }

            ModernDebugTrace.Log("UI", $"display menu command received. command={command}", this);

            switch (command)
            {
                case InteractionCommand.MenuToggle:
                    // Menu and Log only push a mode onto the store; this content never pops or
                    // restores it.
                    ModernCurrentSessionStore.Instance.PushMode(GameSystemMode.Menu);
                    ModernDebugTrace.Log("UI", "display menu pushed Menu mode.", this);
                    return true;
                case InteractionCommand.LogToggle:
                    ModernCurrentSessionStore.Instance.PushMode(GameSystemMode.Log);
                    ModernDebugTrace.Log("UI", "display menu pushed Log mode.", this);
                    return true;
                case InteractionCommand.AutoToggle:
                    // The flag is read again after being set, so the skip reset follows the new
                    // value. Turning auto on also turns skip off, while turning auto off leaves
                    // skip as it was.
                    ModernCurrentSessionStore.Instance.SetAutoEnabled(!ModernCurrentSessionStore.Instance.IsAutoEnabled);
                    if (ModernCurrentSessionStore.Instance.IsAutoEnabled)
                    {
                        ModernCurrentSessionStore.Instance.SetSkipEnabled(false);
                    }
                    ModernDebugTrace.Log(
                        "UI",
                        $"display menu toggled auto. auto={ModernCurrentSessionStore.Instance.IsAutoEnabled}, skip={ModernCurrentSessionStore.Instance.IsSkipEnabled}",
                        this);
                    return true;
                case InteractionCommand.SkipToggle:
                    // Mirrors the auto case: turning skip on also turns auto off, while turning
                    // skip off leaves auto unchanged.
                    ModernCurrentSessionStore.Instance.SetSkipEnabled(!ModernCurrentSessionStore.Instance.IsSkipEnabled);
                    if (ModernCurrentSessionStore.Instance.IsSkipEnabled)
                    {
                        ModernCurrentSessionStore.Instance.SetAutoEnabled(false);
                    }
                    ModernDebugTrace.Log(
                        "UI",
                        $"display menu toggled skip. auto={ModernCurrentSessionStore.Instance.IsAutoEnabled}, skip={ModernCurrentSessionStore.Instance.IsSkipEnabled}",
                        this);
                    return true;
                // Any command outside the four, such as Confirm or Cancel, is reported as
                // unhandled.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clamps rather than wraps and keeps the clamped value. For example, 7 becomes 3 and -2
        /// becomes 0.
        /// </summary>
        private int GetSafeSelectedIndex()
        {
            if (_selectedIndex < 0)
            {
                _selectedIndex = 0;
            }
            else if (_selectedIndex >= QuickMenuCommands.Length)
            {
                _selectedIndex = QuickMenuCommands.Length - 1;
            }

            return _selectedIndex;
        }
    }
}
