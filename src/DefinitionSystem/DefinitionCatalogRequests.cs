/*
 * Wraps the inputs and output of DefinitionCatalog calls: a registration request that pairs an id
 * with any definition object, a lookup request holding only an id, and a snapshot of counts and
 * ids. Ids are coalesced to empty, so the catalog's whitespace checks always see a string rather
 * than null. Each type prints a one-line summary through ToString.
 */
namespace NovelGame.DefinitionSystem
{
    public readonly struct DefinitionRegistrationRequest
    {
        public DefinitionRegistrationRequest(string definitionId, object definition)
        {
            DefinitionId = definitionId ?? string.Empty;
            // Stored as given, possibly null; the catalog's Register discards requests whose
            // Definition is null.
            Definition = definition;
        }

        public string DefinitionId { get; }
        public object Definition { get; }

        public string GetSummary()
        {
            // Uses the runtime type's short name. A boxed RuleDefinition with id "x" gives
            // "definitionId=x, type=RuleDefinition", and a null definition gives "type=(null)".
            string type = Definition == null ? "(null)" : Definition.GetType().Name;
            return "definitionId=" + DefinitionId + ", type=" + type;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    public readonly struct DefinitionLookupRequest
    {
        public DefinitionLookupRequest(string definitionId)
        {
            DefinitionId = definitionId ?? string.Empty;
        }

        public string DefinitionId { get; }

        public string GetSummary()
        {
            return "definitionId=" + DefinitionId;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    public readonly struct DefinitionCatalogSnapshot
    {
        public DefinitionCatalogSnapshot(
            int count,
            System.Collections.Generic.IReadOnlyCollection<string> definitionIds,
            int scriptCommandCount,
            int ruleCount,
            int tagCount,
            int chapterCount,
            int assetCount,
            int uiVariantCount)
        {
            Count = count;
            // Stored as passed in. CreateSnapshot passes a fresh array, so later catalog changes
            // do not appear here.
            DefinitionIds = definitionIds;
            ScriptCommandCount = scriptCommandCount;
            RuleCount = ruleCount;
            TagCount = tagCount;
            ChapterCount = chapterCount;
            AssetCount = assetCount;
            UiVariantCount = uiVariantCount;
        }

        public int Count { get; }
        public System.Collections.Generic.IReadOnlyCollection<string> DefinitionIds { get; }
        public int ScriptCommandCount { get; }
        public int RuleCount { get; }
        public int TagCount { get; }
        public int ChapterCount { get; }
        public int AssetCount { get; }
        public int UiVariantCount { get; }

        public string GetSummary()
        {
            // Only the counts appear in the summary; DefinitionIds is left out.
            return "count=" + Count +
                   ", commands=" + ScriptCommandCount +
                   ", rules=" + RuleCount +
                   ", tags=" + TagCount +
                   ", chapters=" + ChapterCount +
                   ", assets=" + AssetCount +
                   ", variants=" + UiVariantCount;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
