/*
 * Immutable audio request holding an action, a clip id and a volume. The constructor turns a null
 * id into an empty string and raises a negative volume to 0.
 */
namespace NovelGame.InfrastructureSystem
{
    public readonly struct AudioPlaybackRequest
    {
        public AudioPlaybackRequest(AudioPlaybackAction action, string audioId, float volume = 1f)
        {
            Action = action;
            AudioId = audioId ?? string.Empty;
            Volume = volume < 0f ? 0f : volume;
        }

        public AudioPlaybackAction Action { get; }
        public string AudioId { get; }
        public float Volume { get; }
        /// <summary>
        /// Only the two play actions need a non-blank id; the gateway rejects such requests when
        /// the id is blank.
        /// </summary>
        public bool RequiresAudioId => Action == AudioPlaybackAction.PlayBgm || Action == AudioPlaybackAction.PlaySe;

        public string GetSummary()
        {
            return $"action={Action}, audioId={AudioId}, volume={Volume}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
