/*
 * Gives public callers access to the session's flags and variables by forwarding each call to the
 * internal CurrentVariableState, which ignores empty ids and overwrites existing entries. The id
 * lists returned are the state's own key collections rather than copies.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    public sealed class CurrentVariableFacade
    {
        private readonly CurrentVariableState _state;

        /// <summary>
        /// The state reference is stored unchecked and used by every member.
        /// </summary>
        internal CurrentVariableFacade(CurrentVariableState state)
        {
            _state = state;
        }

        public void SetFlag(CurrentFlagRequest request)
        {
            _state.SetFlag(request);
        }

        public bool TryGetFlag(string flagId, out bool value)
        {
            return _state.TryGetFlag(flagId, out value);
        }

        public IReadOnlyCollection<string> GetFlagIds()
        {
            return _state.GetFlagIds();
        }

        public void SetVariable(CurrentVariableRequest request)
        {
            _state.SetVariable(request);
        }

        public bool TryGetVariable(string variableId, out SessionVariableValue value)
        {
            return _state.TryGetVariable(variableId, out value);
        }

        public IReadOnlyCollection<string> GetVariableIds()
        {
            return _state.GetVariableIds();
        }
    }
}
