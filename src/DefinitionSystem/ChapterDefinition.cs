/*
 * Holds an immutable chapter record of id, display name and summary, and turns every null argument
 * into an empty string so the getters never return null.
 */
namespace NovelGame.DefinitionSystem
{
    public readonly struct ChapterDefinition
    {
        public ChapterDefinition(string chapterId, string displayName, string summary)
        {
            ChapterId = chapterId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Summary = summary ?? string.Empty;
        }

        public string ChapterId { get; }
        public string DisplayName { get; }
        public string Summary { get; }
    }
}
