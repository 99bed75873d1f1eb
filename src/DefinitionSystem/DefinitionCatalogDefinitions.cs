/*
 * Defines the immutable value types the catalog stores for script commands, rules, tags and UI
 * variants. Every string argument is coalesced to empty, so a constructed value never holds null
 * text. default(T) still carries nulls, and DefinitionCatalog's IsNullOrWhiteSpace id checks
 * reject such values.
 */
namespace NovelGame.DefinitionSystem
{
    public readonly struct ScriptCommandDefinition
    {
        public ScriptCommandDefinition(
            string commandName,
            NovelGame.CommandSystem.ScriptCommandRouteTarget routeTarget,
            string subsystemName,
            string currentCategory,
            string summary,
            string extensionHint,
            string validatorName,
            string prefabTemplateName,
            bool isHighRisk,
            bool requiresValidatorReview)
        {
            CommandName = commandName ?? string.Empty;
            // The route target is an enum and is stored unchanged; the catalog derives the
            // subsystem, category, validator and template strings from it.
            RouteTarget = routeTarget;
            SubsystemName = subsystemName ?? string.Empty;
            CurrentCategory = currentCategory ?? string.Empty;
            Summary = summary ?? string.Empty;
            ExtensionHint = extensionHint ?? string.Empty;
            ValidatorName = validatorName ?? string.Empty;
            PrefabTemplateName = prefabTemplateName ?? string.Empty;
            // In the built-in registration both flags receive the same value: whether the command
            // appears in the high-risk list.
            IsHighRisk = isHighRisk;
            RequiresValidatorReview = requiresValidatorReview;
        }

        public string CommandName { get; }
        public NovelGame.CommandSystem.ScriptCommandRouteTarget RouteTarget { get; }
        public string SubsystemName { get; }
        public string CurrentCategory { get; }
        public string Summary { get; }
        public string ExtensionHint { get; }
        public string ValidatorName { get; }
        public string PrefabTemplateName { get; }
        public bool IsHighRisk { get; }
        public bool RequiresValidatorReview { get; }
    }

    public readonly struct RuleDefinition
    {
        public RuleDefinition(string ruleId, string summary)
        {
            RuleId = ruleId ?? string.Empty;
            Summary = summary ?? string.Empty;
        }

        public string RuleId { get; }
        public string Summary { get; }
    }

    public readonly struct TagDefinition
    {
        public TagDefinition(string tagId, string fileId, string summary)
        {
            TagId = tagId ?? string.Empty;
            // FileId is kept separately from TagId; the built-in tags use "default" or "title"
            // here.
            FileId = fileId ?? string.Empty;
            Summary = summary ?? string.Empty;
        }

        public string TagId { get; }
        public string FileId { get; }
        public string Summary { get; }
    }

    public readonly struct UiVariantDefinition
    {
        public UiVariantDefinition(string variantId, string summary)
        {
            // VariantId is the bucket key and, with the "ui-variant:" prefix, the key in the
            // combined map.
            VariantId = variantId ?? string.Empty;
            Summary = summary ?? string.Empty;
        }

        public string VariantId { get; }
        public string Summary { get; }
    }
}
