/*
 * Pairs a variable id with its SessionVariableValue for CurrentVariableState.SetVariable, turning
 * a null id into an empty one, which that method ignores.
 */
namespace NovelGame.CurrentSystem
{
    public readonly struct CurrentVariableRequest
    {
        public CurrentVariableRequest(string variableId, SessionVariableValue value)
        {
            VariableId = variableId ?? string.Empty;
            Value = value;
        }

        public string VariableId { get; }

        public SessionVariableValue Value { get; }

        public string GetSummary()
        {
            return "variableId=" + VariableId + ", " + Value.GetSummary();
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
