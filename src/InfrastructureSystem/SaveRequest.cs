/*
 * Immutable save request with one slot id. Null becomes an empty string, so the gateway rejects it
 * as blank instead of failing on null.
 */
namespace NovelGame.InfrastructureSystem
{
    public readonly struct SaveRequest
    {
        public SaveRequest(string slotId)
        {
            SlotId = slotId ?? string.Empty;
        }

        public string SlotId { get; }

        public string GetSummary()
        {
            return $"slotId={SlotId}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
