/*
 * Holds the active GameSystemMode plus a stack of earlier modes: PushMode saves the current mode
 * before switching, TryRestorePreviousMode pops it back, SetMode switches without touching the
 * stack, and Clear empties the stack and returns to Novel. Each change method returns whether the
 * mode actually differed.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    internal sealed class CurrentModeState
    {
        private readonly Stack<GameSystemMode> _history = new Stack<GameSystemMode>();

        public GameSystemMode CurrentMode { get; private set; }

        public bool SetMode(GameSystemMode mode)
        {
            if (CurrentMode == mode)
            {
                return false;
            }

            CurrentMode = mode;
            return true;
        }

        public bool PushMode(GameSystemMode mode)
        {
            if (CurrentMode == mode)
            {
                return false;
            }

            _history.Push(CurrentMode);
            CurrentMode = mode;
            return true;
        }

        public bool TryRestorePreviousMode(out GameSystemMode mode)
        {
            // An empty stack falls back to Novel, reporting true only when it is leaving some
            // other mode.
            if (_history.Count == 0)
            {
                mode = GameSystemMode.Novel;
                bool restored = CurrentMode != mode;
                CurrentMode = mode;
                return restored;
            }

            mode = _history.Pop();
            bool changed = CurrentMode != mode;
            CurrentMode = mode;
            return changed;
        }

        public void Clear()
        {
            _history.Clear();
            CurrentMode = GameSystemMode.Novel;
        }
    }
}
