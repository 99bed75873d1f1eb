using Steamworks;
using UnityEngine;

namespace NovelGame
{
    /// <summary>
    /// Steam の実績を解除するシーン常駐のマネージャー。
    /// </summary>
    public class UserSteamManager : MonoBehaviour
    {
        public static UserSteamManager Instance { get; private set; }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                // DontDestroyOnLoad works only on root objects, as in SaveFileManager.
                if (transform.parent != null)
                {
                    transform.SetParent(null);
                }

                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Sets the achievement and stores it on Steam at once.
        /// </summary>
        public void UnlockAchievement(string achievementId)
        {
            if (string.IsNullOrEmpty(achievementId))
            {
                GameLogger.LogWarning("System", "実績IDが空です。");
                return;
            }

            if (!SteamUserStats.SetAchievement(achievementId) || !SteamUserStats.StoreStats())
            {
                GameLogger.LogWarning("System", $"実績 {achievementId} を解除できませんでした。");
            }
        }
    }
}
