/*
 * Holds one choice session: an ordered list of choices, the selected index, and a current choice
 * id. BeginChoiceSession and EndChoiceSession reset the list and the selection. AddChoice fills
 * the list and starts a session when none is active. SelectChoice moves the selection and copies
 * the chosen id into CurrentChoiceId. SelectedChoiceIndex is -1 whenever nothing is selected.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    internal sealed class CurrentChoiceState
    {
        private readonly List<CurrentChoiceRequest> _choices = new();

        public bool IsChoiceSessionActive { get; private set; }
        public int ChoiceCount => _choices.Count;

        public void SetCurrentChoice(CurrentChoiceRequest request)
        {
            // Only the id changes here; SelectedChoiceIndex and the list stay as they were. The
            // fallback covers a default request whose ChoiceId is null.
            CurrentChoiceId = request.ChoiceId ?? string.Empty;
        }

        public void BeginChoiceSession(string choiceSessionId)
        {
            IsChoiceSessionActive = true;
            _choices.Clear();
            CurrentChoiceId = choiceSessionId ?? string.Empty;
            SelectedChoiceIndex = -1;
        }

        public void AddChoice(CurrentChoiceRequest request)
        {
            if (string.IsNullOrEmpty(request.ChoiceId))
            {
                return;
            }

            if (!IsChoiceSessionActive)
            {
                // Starting a session here sets CurrentChoiceId to empty, and the auto-select below
                // then overwrites it.
                BeginChoiceSession(string.Empty);
            }

            _choices.Add(request);
            if (SelectedChoiceIndex < 0)
            {
                // Trace with no active session: adding "a" then "b" puts "a" at 0 and selects it,
                // so CurrentChoiceId becomes "a". "b" goes to 1 and the selection stays at 0.
                // Duplicate ids are kept as separate entries.
                SelectChoice(0);
            }
        }

        public bool SelectChoice(int index)
        {
            if (index < 0 || index >= _choices.Count)
            {
                return false;
            }

            SelectedChoiceIndex = index;
            CurrentChoiceId = _choices[index].ChoiceId;
            return true;
        }

        public IReadOnlyList<CurrentChoiceRequest> GetChoices()
        {
            return _choices;
        }

        public bool TryGetChoice(int index, out CurrentChoiceRequest choice)
        {
            if (index < 0 || index >= _choices.Count)
            {
                choice = default;
                return false;
            }

            choice = _choices[index];
            return true;
        }

        public bool TryGetSelectedChoice(out CurrentChoiceRequest choice)
        {
            // With -1 selected this returns false and a default request whose strings are null.
            return TryGetChoice(SelectedChoiceIndex, out choice);
        }

        public void EndChoiceSession()
        {
            IsChoiceSessionActive = false;
            _choices.Clear();
            CurrentChoiceId = string.Empty;
            SelectedChoiceIndex = -1;
        }

        public void ClearCurrentChoice()
        {
            CurrentChoiceId = string.Empty;
            SelectedChoiceIndex = -1;
        }

        public void Clear()
        {
            EndChoiceSession();
        }

        public string CurrentChoiceId { get; private set; } = string.Empty;
        public int SelectedChoiceIndex { get; private set; } = -1;
    }
}
