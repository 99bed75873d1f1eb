/*
 * Routes UI input to the choice session held in ModernCurrentSessionStore. Vertical navigation
 * moves the selected choice index, submit commits the selection through ChoiceFlowAdapter, and
 * cancel and back are always refused. Navigation and submit first check the local enabled flag and
 * whether a choice session is active, and change nothing when either check fails. MoveSelection
 * reads the choice count and selected index from the store, clamps the new index and writes it
 * back through SelectChoice.
 */
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.InputSystem;
using UnityEngine;

namespace NovelGame.WindowSystem
{
    /// <summary>
    /// choices DisplayArea 上の選択肢コンテンツを制御します。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("WindowSystem/V1/GameSystem/Choice List Content")]
    public sealed class ChoiceListContent : MonoBehaviour, IInteractiveContent, IBackHandler
    {
        [SerializeField] private string _contentId = "ChoicesContent";

        /// <summary>
        /// Set only by SetInteractionEnabled and starts true; while false, navigation and submit
        /// return false without touching the store.
        /// </summary>
        private bool _isEnabled = true;

        public string ContentId => _contentId;

        public void SetInteractionEnabled(bool enabled)
        {
            _isEnabled = enabled;
            ModernDebugTrace.Log(
                "UI",
                $"choice list interaction changed. enabled={enabled}, active={ModernCurrentSessionStore.Instance.IsChoiceSessionActive}",
                this);
        }

        public bool TryHandleNavigation(Vector2 navigationInput)
        {
            if (!_isEnabled || !ModernCurrentSessionStore.Instance.IsChoiceSessionActive)
            {
                ModernDebugTrace.Warning(
                    "UI",
                    $"choice navigation ignored. enabled={_isEnabled}, active={ModernCurrentSessionStore.Instance.IsChoiceSessionActive}",
                    this);
                return false;
            }

            // Positive y (up) moves toward index 0 and negative y moves toward the last choice.
            // The x axis is ignored, and zero y returns false so the input is reported as
            // unhandled.
            if (navigationInput.y > 0f)
            {
                return MoveSelection(-1);
            }

            if (navigationInput.y < 0f)
            {
                return MoveSelection(1);
            }

            return false;
        }

        public bool TryHandleSubmit()
        {
            if (!_isEnabled || !ModernCurrentSessionStore.Instance.IsChoiceSessionActive)
            {
                ModernDebugTrace.Warning(
                    "UI",
                    $"choice submit ignored. enabled={_isEnabled}, active={ModernCurrentSessionStore.Instance.IsChoiceSessionActive}",
                    this);
                return false;
            }

            // The committed choice is logged whether or not the commit succeeded; handled alone
            // decides the return value.
            bool handled = ChoiceFlowAdapter.Instance.TryCommitSelection(out CurrentChoiceRequest currentChoice);
            ModernDebugTrace.Log(
                "UI",
                $"choice submit executed. handled={handled}, choiceId={currentChoice.ChoiceId}, label={currentChoice.ChoiceLabel}",
                this);
            return handled;
        }

        public bool TryHandleCancel()
        {
            // Cancel and back always return false, so the choice list never consumes them.
            return false;
        }

        public bool TryHandleCommand(InteractionCommand command)
        {
            ModernDebugTrace.Log("UI", $"choice command received. command={command}", this);

            // Only Confirm is mapped, to submit; because of the short-circuit, TryHandleSubmit is
            // not called for any other command, and those return false.
            return command == InteractionCommand.Confirm && TryHandleSubmit();
        }

        public bool TryHandleBack()
        {
            return false;
        }

        private bool MoveSelection(int delta)
        {
            int choiceCount = ModernCurrentSessionStore.Instance.GetChoices().Count;
            if (choiceCount <= 0)
            {
                ModernDebugTrace.Warning("UI", "choice selection move ignored because there are no choices.", this);
                return false;
            }

            int currentIndex = ModernCurrentSessionStore.Instance.SelectedChoiceIndex;
            // A negative index means nothing is selected yet, so the first press lands on choice 0
            // whatever the direction. For example, index -1 with delta +1 gives 0, not 1.
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }
            else
            {
                currentIndex += delta;
            }

            // Clamps rather than wraps. With 3 choices, index 2 plus 1 gives 3, which clamps to 2;
            // index 0 minus 1 gives -1, which clamps to 0.
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }
            else if (currentIndex >= choiceCount)
            {
                currentIndex = choiceCount - 1;
            }

            // The store's result is passed back unchanged as the navigation result.
            bool changed = ModernCurrentSessionStore.Instance.SelectChoice(currentIndex);
            ModernDebugTrace.Log("UI", $"choice selection moved. nextIndex={currentIndex}, changed={changed}", this);
            return changed;
        }
    }
}
