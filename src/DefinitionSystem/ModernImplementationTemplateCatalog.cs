/*
 * Holds a fixed table of implementation template descriptions and returns it as a read-only list.
 * The table has one entry, built with positional arguments, so each value's meaning depends on its
 * position in the ModernImplementationTemplateDefinition constructor.
 */
using System.Collections.Generic;

namespace NovelGame.DefinitionSystem
{
    public static class ModernImplementationTemplateCatalog
    {
        /// <summary>
        /// Positions map as follows: 10 is DisplayOrder, then TemplateName, Category "safety",
        /// Scope "modern", Purpose, Input, the codexWork text, then the code, scene, validation and
        /// runtime conditions. The last argument, "ModernCurrentSessionStore", becomes
        /// TargetExamples.
        /// </summary>
        private static readonly ModernImplementationTemplateDefinition[] Templates =
        {
            new ModernImplementationTemplateDefinition(
                10,
                "ModernRetired_Template",
                "safety",
                "modern",
                "Modern code is kept as a retired reference while Gen2 becomes the main implementation.",
                "Existing Modern code.",
                "Keep the code compiling and avoid name collisions with Gen2.",
                "Modern side compiles after retreat renames.",
                "No scene requirement.",
                "No compile errors.",
                "Runtime path remains unchanged.",
                "ModernCurrentSessionStore"),
        };

        public static IReadOnlyList<ModernImplementationTemplateDefinition> GetTemplates()
        {
            // Returns the static array itself, typed as IReadOnlyList, so every caller shares one
            // instance.
            return Templates;
        }
    }

    public readonly struct ModernImplementationTemplateDefinition
    {
        /// <summary>
        /// TargetExamples is the only optional parameter and comes last in the list, though it is
        /// assigned right after Scope; a call that omits it gets an empty string.
        /// </summary>
        public ModernImplementationTemplateDefinition(
            int displayOrder,
            string templateName,
            string category,
            string scope,
            string purpose,
            string input,
            string codexWork,
            string codeCompletionCondition,
            string sceneCompletionCondition,
            string validationCondition,
            string runtimeCondition,
            string targetExamples = "")
        {
            // DisplayOrder is stored without a range check; every string is coalesced, so none is
            // null in a constructed value.
            DisplayOrder = displayOrder;
            TemplateName = templateName ?? string.Empty;
            Category = category ?? string.Empty;
            Scope = scope ?? string.Empty;
            TargetExamples = targetExamples ?? string.Empty;
            Purpose = purpose ?? string.Empty;
            Input = input ?? string.Empty;
            CodexWork = codexWork ?? string.Empty;
            CodeCompletionCondition = codeCompletionCondition ?? string.Empty;
            SceneCompletionCondition = sceneCompletionCondition ?? string.Empty;
            ValidationCondition = validationCondition ?? string.Empty;
            RuntimeCondition = runtimeCondition ?? string.Empty;
        }

        public int DisplayOrder { get; }
        public string TemplateName { get; }
        public string Category { get; }
        public string Scope { get; }
        public string TargetExamples { get; }
        public string Purpose { get; }
        public string Input { get; }
        public string CodexWork { get; }
        public string CodeCompletionCondition { get; }
        public string SceneCompletionCondition { get; }
        public string ValidationCondition { get; }
        public string RuntimeCondition { get; }
    }
}
