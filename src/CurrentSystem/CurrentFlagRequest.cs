/*
 * Carries a flag id and a boolean value, storing a null id as empty; the summary prints the value
 * as True or False.
 */
namespace NovelGame.CurrentSystem
{
    public readonly struct CurrentFlagRequest
    {
        public CurrentFlagRequest(string flagId, bool value)
        {
            FlagId = flagId ?? string.Empty;
            Value = value;
        }

        public string FlagId { get; }
        public bool Value { get; }

        public string GetSummary()
        {
            return "flagId=" + FlagId + ", value=" + Value;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
