/*
 * Holds an immutable asset record of id, category and resource key, and replaces any null argument
 * with an empty string so readers never see null.
 */
namespace NovelGame.DefinitionSystem
{
    public readonly struct AssetDefinition
    {
        public AssetDefinition(string assetId, string category, string resourceKey)
        {
            AssetId = assetId ?? string.Empty;
            Category = category ?? string.Empty;
            ResourceKey = resourceKey ?? string.Empty;
        }

        public string AssetId { get; }
        public string Category { get; }
        public string ResourceKey { get; }
    }
}
