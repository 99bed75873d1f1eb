/*
 * Carries a rule id and a subject key as an immutable value, with a one-line summary that also
 * serves as its string form.
 */
namespace NovelGame.DomainSystem
{
    public readonly struct DomainRuleEvaluationRequest
    {
        public DomainRuleEvaluationRequest(string ruleId, string subjectKey)
        {
            // Null arguments are stored as empty strings, so both properties are never null.
            RuleId = ruleId ?? string.Empty;
            SubjectKey = subjectKey ?? string.Empty;
        }

        public string RuleId { get; }
        public string SubjectKey { get; }

        public string GetSummary()
        {
            return $"ruleId={RuleId}, subjectKey={SubjectKey}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
