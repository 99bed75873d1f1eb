/*
 * Lets callers change the game mode through a CurrentModeState and reports accepted changes
 * through the callback passed in at construction. Each of the three mutators raises the callback
 * only when the state call returns true, passing the mode that was set, pushed or restored.
 */
using System;

namespace NovelGame.CurrentSystem
{
    public sealed class CurrentModeFacade
    {
        private readonly CurrentModeState _state;
        private readonly Action<GameSystemMode> _raiseModeChanged;

        internal CurrentModeFacade(CurrentModeState state, Action<GameSystemMode> raiseModeChanged)
        {
            _state = state;
            _raiseModeChanged = raiseModeChanged;
        }

        public GameSystemMode CurrentMode => _state.CurrentMode;

        public void SetMode(GameSystemMode mode)
        {
            if (_state.SetMode(mode))
            {
                _raiseModeChanged.Invoke(mode);
            }
        }

        public void PushMode(GameSystemMode mode)
        {
            if (_state.PushMode(mode))
            {
                _raiseModeChanged.Invoke(mode);
            }
        }

        public bool RestorePreviousMode()
        {
            if (_state.TryRestorePreviousMode(out GameSystemMode restoredMode))
            {
                _raiseModeChanged.Invoke(restoredMode);
                return true;
            }

            // When the state returns false, nothing is raised.
            return false;
        }
    }
}
