/*
 * Exposes the choice session held in CurrentChoiceState and defines CurrentChoiceRequest, the
 * id-and-label value that choices are stored as. Each facade member forwards directly to the
 * state, so rules such as auto-starting a session or auto-selecting the first choice live in the
 * state, not here. The constructor is internal, so only code in the same assembly can bind a
 * facade to a state.
 */
using System.Collections.Generic;

namespace NovelGame.CurrentSystem
{
    public sealed class CurrentChoiceFacade
    {
        private readonly CurrentChoiceState _state;

        internal CurrentChoiceFacade(CurrentChoiceState state)
        {
            _state = state;
        }

        public bool IsChoiceSessionActive => _state.IsChoiceSessionActive;
        public string CurrentChoiceId => _state.CurrentChoiceId;
        public int SelectedChoiceIndex => _state.SelectedChoiceIndex;
        public int ChoiceCount => _state.ChoiceCount;

        public void SetCurrentChoice(CurrentChoiceRequest request)
        {
            _state.SetCurrentChoice(request);
        }

        public void BeginChoiceSession(string choiceSessionId)
        {
            _state.BeginChoiceSession(choiceSessionId);
        }

        public void AddChoice(CurrentChoiceRequest request)
        {
            _state.AddChoice(request);
        }

        public bool SelectChoice(int index)
        {
            return _state.SelectChoice(index);
        }

        public IReadOnlyList<CurrentChoiceRequest> GetChoices()
        {
            return _state.GetChoices();
        }

        public bool TryGetChoice(int index, out CurrentChoiceRequest choice)
        {
            return _state.TryGetChoice(index, out choice);
        }

        public bool TryGetSelectedChoice(out CurrentChoiceRequest choice)
        {
            return _state.TryGetSelectedChoice(out choice);
        }

        public void EndChoiceSession()
        {
            _state.EndChoiceSession();
        }

        public void ClearCurrentChoice()
        {
            _state.ClearCurrentChoice();
        }
    }

    /// <summary>
    /// Both constructors coalesce the strings to empty. default(CurrentChoiceRequest), as returned
    /// by a failed TryGetChoice, skips the constructors and leaves both strings null.
    /// </summary>
    public readonly struct CurrentChoiceRequest
    {
        public CurrentChoiceRequest(string choiceId)
            : this(choiceId, string.Empty)
        {
        }

        public CurrentChoiceRequest(string choiceId, string choiceLabel)
        {
            ChoiceId = choiceId ?? string.Empty;
            ChoiceLabel = choiceLabel ?? string.Empty;
        }

        public string ChoiceId { get; }
        public string ChoiceLabel { get; }

        public string GetSummary()
        {
            // For id "yes" with no label this yields "choiceId=yes, label=", with nothing after
            // the equals sign.
            return "choiceId=" + ChoiceId + ", label=" + ChoiceLabel;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
