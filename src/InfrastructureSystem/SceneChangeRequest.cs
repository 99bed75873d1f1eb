/*
 * Immutable scene change request holding one scene name, with null turned into an empty string.
 */
namespace NovelGame.InfrastructureSystem
{
    public readonly struct SceneChangeRequest
    {
        public const string TitleSceneName = "TitleScene";

        /// <summary>
        /// Ready-made request for TitleSceneName; it is never blank, so the gateway always accepts
        /// it.
        /// </summary>
        public static readonly SceneChangeRequest TitleScene = new SceneChangeRequest(TitleSceneName);

        public SceneChangeRequest(string sceneName)
        {
            SceneName = sceneName ?? string.Empty;
        }

        public string SceneName { get; }

        public string GetSummary()
        {
            return $"sceneName={SceneName}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
