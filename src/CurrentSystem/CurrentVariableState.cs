/*
 * Keeps the session's boolean flags and typed variables in two dictionaries keyed by id with
 * ordinal, case-sensitive comparison. Setters ignore empty ids and overwrite any existing entry,
 * getters report an empty id as absent, and Clear empties both.
 */
using System;
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    internal sealed class CurrentVariableState
    {
        private readonly Dictionary<string, bool> _flags = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly Dictionary<string, SessionVariableValue> _variables = new Dictionary<string, SessionVariableValue>(StringComparer.Ordinal);

        public void SetFlag(CurrentFlagRequest request)
        {
            if (string.IsNullOrEmpty(request.FlagId))
            {
                return;
            }

            _flags[request.FlagId] = request.Value;
        }

        public bool TryGetFlag(string flagId, out bool value)
        {
            if (string.IsNullOrEmpty(flagId))
            {
                value = false;
                return false;
            }

            // For an unknown id, TryGetValue leaves value false and returns false, matching the
            // empty-id case.
            return _flags.TryGetValue(flagId, out value);
        }

        public IReadOnlyCollection<string> GetFlagIds()
        {
            return _flags.Keys;
        }

        public void SetVariable(CurrentVariableRequest request)
        {
            if (string.IsNullOrEmpty(request.VariableId))
            {
                return;
            }

            _variables[request.VariableId] = request.Value;
        }

        public bool TryGetVariable(string variableId, out SessionVariableValue value)
        {
            if (string.IsNullOrEmpty(variableId))
            {
                value = SessionVariableValue.Empty;
                return false;
            }

            // An unknown id leaves the type's default value through TryGetValue, whereas an empty
            // id yields SessionVariableValue.Empty.
            return _variables.TryGetValue(variableId, out value);
        }

        public IReadOnlyCollection<string> GetVariableIds()
        {
            // Returns the dictionary's live key view, not a copy.
            return _variables.Keys;
        }

        public void Clear()
        {
            _flags.Clear();
            _variables.Clear();
        }
    }
}
