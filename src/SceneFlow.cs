/*
 * Starts a one-second fade to black into the main scene, first stopping the music of any
 * BGMManager present so it is silenced before the fade begins.
 */
using UnityEngine;

namespace NovelGame
{
    public static class SceneFlow
    {
        private const string MainSceneName = "MainScene";
        private const float MainSceneFadeTime = 1f;

        public static void RequestMainSceneLoad()
        {
            StopPersistentBgmBeforeMainSceneLoad();
            Initiate.Fade(MainSceneName, Color.black, MainSceneFadeTime);
        }

        private static void StopPersistentBgmBeforeMainSceneLoad()
        {
            BGMManager bgm = Object.FindFirstObjectByType<BGMManager>();
            // With no BGMManager in the scene, nothing is stopped and the fade still proceeds.
            if (bgm == null)
            {
                return;
            }

            bgm.StopBGM(0f);
        }
    }
}
